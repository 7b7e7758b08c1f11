/*
 * Base class for tests that drive a real Menu. It calls the Menu's non-public methods and fields
 * by reflection, runs scalar SQL against the local and cloud databases, and reads and writes the
 * API state and received mail under the folder named by TAREFAS_STUBS. Looping Menu routines run
 * on background threads until an expected log text appears, and Dispose stops them before
 * releasing the Menu. Derived constructors run after the Menu is initialized, so their data setup
 * comes next.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using System.Reflection;
using System.Windows.Forms;
using Principal;
using Tarefas;

namespace Tarefas.Tests
{
    // Um Menu real, com os componentes que o Menu inicializa, e acesso ao banco do ERP dos stand-ins.
    public abstract class Teste : IDisposable
    {
        /// <summary>
        /// The Menu under test. Every reflection call and every Log read goes through this
        /// instance, and Dispose releases it.
        /// </summary>
        protected readonly Menu menu;

        protected Teste()
        {
            // The initialization step is called right after construction, before any derived
            // constructor or test code runs.
            menu = new Menu();
            Chamar("InicializarComponentesTarefas");
        }

        protected object Chamar(string metodo, params object[] argumentos)
        {
            // Finds the method by name among public and non-public instance methods and passes the
            // arguments positionally. A void method yields null, and an exception thrown inside
            // the method arrives wrapped in TargetInvocationException.
            return typeof(Menu).GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(menu, argumentos);
        }

        protected T Campo<T>(string nome)
        {
            // Only non-public instance fields are found. For an unknown name GetField returns
            // null, and the GetValue call then throws.
            return (T)typeof(Menu).GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
        }

        /// <summary>
        /// Reads the log box text on every access, which is what lets RodarAte poll it.
        /// </summary>
        protected string Log => Campo<TextBox>("txtLog").Text;

        protected static object Sql(string sql, params object[] parametros)
        {
            return Sql(new ConexaoThread().Nova(), sql, parametros);
        }

        protected static object SqlNuvem(string sql, params object[] parametros)
        {
            return Sql(new ConexaoNuvem().conectar(), sql, parametros);
        }

        private static object Sql(SqlConnection con, string sql, object[] parametros)
        {
            using (con)
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                for (int i = 0; i < parametros.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, parametros[i]);
                return cmd.ExecuteScalar();
            }
        }

        protected static void Parametro(string nome, int codEmp, string valor)
        {
            // Deleting before inserting keeps one row per name and company, so a second call
            // simply replaces the value.
            Sql("delete from ParametroDinamico where Nome = @p0 and CodEmp = @p1; insert into ParametroDinamico (Nome, CodEmp, Valor) values (@p0, @p1, @p2)", nome, codEmp, valor);
        }

        // Duas empresas ativas com produtos, clientes e usuários; o banco em nuvem conhece a primeira.
        protected static void DadosBase()
        {
            // Clears every table the tests touch before inserting, so each test starts from the
            // same rows whatever the previous one left. ParametroDinamico is emptied too, so every
            // dynamic parameter starts absent.
            Sql(@"delete from Empresa; delete from Usuario; delete from Cliente; delete from FormaPagamento; delete from Secao;
                delete from Produto; delete from ProdutoPreco; delete from EAN; delete from ProdutoEstoque; delete from NCM;
                delete from VendaC; delete from VendaD; delete from ContaReceber; delete from VendaCancelamentoC; delete from NotaFiscalC;
                delete from VendaIntegracaoC; delete from VendaIntegracaoD; delete from VendaIntegracaoPagamento; delete from Ruptura;
                delete from ParametroDinamico;
                insert into Empresa (Codigo, NomeReduzido, Razao, Fantasia, Cnpj, Endereco, Estado, Email, EmailContador, Inativo) values
                    (1, 'LOJA UM', 'Mercado Um Ltda', 'Mercado Um', '11.222.333/0001-81', 'Rua A, 1', 'SP', 'loja1@teste.example', 'contador@teste.example', 'N'),
                    (2, 'LOJA DOIS', 'Mercado Dois Ltda', 'Mercado Dois', '22.333.444/0001-05', 'Rua B, 2', 'SP', 'loja2@teste.example', null, 'N');
                insert into Usuario (Codigo, Usuario, Inativo) values (1, 'ANA', 'N'), (2, 'BETO', 'N'), (3, 'CAIO', 'S');
                insert into Cliente (Codigo, Nome, Cpf, Rg, Endereco, Bairro, NumeroEndereco, NomeCidade, Telefone, Celular, Email, Inativo) values
                    (1, 'JOAO DA SILVA', '123.456.789-09', '12345', 'Rua C', 'Centro', '10', 'Campinas', '1933334444', '19999990000', 'joao@teste.example', 'N');
                insert into FormaPagamento (Codigo, Descricao, Inativo) values (1, 'DINHEIRO', 'N');
                insert into Secao (Codigo, Descricao) values (1, 'BEBIDAS');
                insert into Produto (Codigo, Descricao, CodSecao, Unidade, NCM, Ativo, ProdutoTransferido) values
                    (1, 'REFRIGERANTE COLA 2L', 1, 'UN', '22021000', 'S', 'N'), (2, 'AGUA MINERAL 500ML', 1, 'UN', '22011000', 'S', 'N');
                insert into ProdutoPreco (Codigo, CodProduto, CodEmp, PrecoCusto, PrecoVenda, PrecoVendaPrazo) values
                    (1, 1, 1, 5.00, 9.90, 10.50), (2, 2, 1, 1.00, 2.50, 2.75), (3, 1, 2, 5.10, 9.95, 10.60), (4, 2, 2, 1.10, 2.60, 2.80);
                insert into EAN (Codigo, EAN, CodProduto) values (1, '7891000100103', 1), (2, '7891000200206', 2);
                insert into ProdutoEstoque (CodProduto, CodEmp, EstoqueAtual, EstoqueMinimo) values (1, 1, 10, 2), (2, 1, 0, 5), (1, 2, 0, 1), (2, 2, 8, 1);
                insert into NCM (NCM) values ('22021000'), ('22011000');");
            // Cloud client 10 has company 1's CNPJ, which is what ties it to that company in the
            // tests.
            SqlNuvem(@"delete from Cliente; delete from UsuarioClienteObvaNo; delete from ControleBackupCliente;
                insert into Cliente (Codigo, Nome, Cpf, BloqueiaVendaCrediario) values (10, 'MERCADO UM LTDA', '11.222.333/0001-81', 'S');");
        }

        // Estado do stand-in da API (JSON que o testador preenche e lê).
        protected static string EstadoApi => Path.Combine(Environment.GetEnvironmentVariable("TAREFAS_STUBS"), "api.json");

        protected static JObject Api
        {
            // A missing file reads as an empty object. Each get parses the file again, so changes
            // to the returned object are lost unless assigned back, and set replaces the whole
            // file.
            get => File.Exists(EstadoApi) ? JObject.Parse(File.ReadAllText(EstadoApi)) : new JObject();
            set => File.WriteAllText(EstadoApi, value.ToString());
        }

        // E-mails que o stand-in SMTP recebeu para o destinatário, com as partes em base64 decodificadas.
        protected static string[] Emails(string destino)
        {
            // Keeps every file in Maildir/new that has an X-RcptTo line for the recipient. Each
            // one is split on blank lines, and every block that, when trimmed, has at least 8
            // characters all from the base64 alphabet is decoded as UTF-8. The blocks are then
            // rejoined with newlines.
            return Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TAREFAS_STUBS"), "Maildir", "new"))
                .Select(File.ReadAllText)
                .Where(m => m.Contains("X-RcptTo: " + destino))
                .Select(m => string.Join("\n", Regex.Split(m, @"\r?\n\r?\n").Select(b => Regex.IsMatch(b.Trim(), @"^[A-Za-z0-9+/=\r\n]{8,}$")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(b.Trim())) : b)))
                .ToArray();
        }

        // Rotinas contínuas do Menu que este teste iniciou: param no fim do teste, para não rodarem nos seguintes.
        private readonly System.Collections.Generic.List<System.Threading.Thread> rotinas = new System.Collections.Generic.List<System.Threading.Thread>();

        // Roda uma rotina contínua do Menu até o log mostrar o texto esperado.
        protected void RodarAte(string rotina, string esperado, int segundos = 60)
        {
            // The thread runs in the background so a looping routine does not keep the test
            // process alive. It is recorded so Dispose can stop it.
            var thread = new System.Threading.Thread(() => Chamar(rotina)) { IsBackground = true };
            rotinas.Add(thread);
            thread.Start();
            // Polls every 100 ms, so the default of 60 seconds allows up to 600 checks, and it
            // stops early once the text appears.
            for (int i = 0; i < segundos * 10 && !Log.Contains(esperado); i++)
                System.Threading.Thread.Sleep(100);
            // The log is used as the failure message, so a timeout shows what the routine wrote.
            Assert.True(Log.Contains(esperado), Log);
        }

        public void Dispose()
        {
            // Aborts each routine that RodarAte started and waits up to 10 seconds for it before
            // the Menu is disposed, so no loop runs on into the next test.
            foreach (var thread in rotinas)
            {
                thread.Abort();
                thread.Join(10000);
            }
            menu.Dispose();
        }
    }
}
