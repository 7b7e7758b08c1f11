/*
 * Tests the Menu's cloud routines: client block status, user data sent to the cloud database,
 * product transfer, and sales sync to the API JSON. Results are checked through the local
 * database, the cloud database, the transfer database, the API state file and the Menu's log. Each
 * test starts from the rows DadosBase resets in the constructor. Routines are invoked by name
 * through the base class, and the looping ones run on threads until a log line appears.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Principal;
using Xunit;

namespace Tarefas.Tests
{
    public class NuvemTeste : Teste
    {
        /// <summary>
        /// The base constructor has already built and initialized the Menu, so the data reset runs
        /// after that, once per test, since xUnit creates a new instance for each test.
        /// </summary>
        public NuvemTeste()
        {
            DadosBase();
        }

        /// <summary>
        /// Sets the backup flag for company 0 and the accountant XML flag for companies 1 and 2 to
        /// 'N', resets SistemaBloqueado to 'N' with today's IBPTax date, then runs executa until
        /// its first cycle ends. Starting from 'N' lets a test see whether the cycle changed the
        /// flag.
        /// </summary>
        private void CicloPrincipalSemEnvios()
        {
            Parametro("ENVIA_BACKUP_SERVIDOR_OBVANO", 0, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 1, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 2, "N");
            Sql("update Parametros_tb set SistemaBloqueado = 'N', DataUltimaAtualizacaoIBPTax = getdate()");
            RodarAte("executa", "Ciclo 1 concluído");
        }

        [Fact]
        public void CicloPrincipalGravaOBloqueioDoClienteNaApi()
        {
            CicloPrincipalSemEnvios();

            // Two companies because DadosBase inserts companies 1 and 2, both with Inativo 'N'.
            // The only cloud client, code 10, has company 1's CNPJ and BloqueiaVendaCrediario 'S',
            // matching the expected status S.
            Assert.Contains("2 empresa(s) encontrada(s)", Log);
            Assert.Contains("Status bloqueio: S", Log);
            Assert.Equal("S", Sql("select SistemaBloqueado from Parametros_tb"));
        }

        [Fact]
        public void CnpjDesconhecidoNaApiNaoMudaOBloqueio()
        {
            // With the cloud client's document changed to one that no local company has, the
            // lookup fails and the flag keeps the 'N' that CicloPrincipalSemEnvios set.
            SqlNuvem("update Cliente set Cpf = '99.999.999/0001-99'");

            CicloPrincipalSemEnvios();

            Assert.Contains("Cliente não encontrado na API", Log);
            Assert.Equal("N", Sql("select SistemaBloqueado from Parametros_tb"));
        }

        [Fact]
        public void DadosDoTarefasChegamAoBancoEmNuvem()
        {
            // ZECA is inserted first. The counts below, 2 in all and 2 among ANA and BETO, leave
            // exactly ANA and BETO, so ZECA is gone and CAIO, inactive in DadosBase, is not sent.
            SqlNuvem("insert into UsuarioClienteObvaNo (CodCliente, Usuario) values (10, 'ZECA')");

            Chamar("enviaDadoServidorObvaNo", "10");

            Assert.NotEqual(DBNull.Value, SqlNuvem("select DataHoraUltimaAberturaTarefas from Cliente where Codigo = 10"));
            Assert.Equal(2, Convert.ToInt32(SqlNuvem("select count(1) from UsuarioClienteObvaNo where CodCliente = 10")));
            Assert.Equal(2, Convert.ToInt32(SqlNuvem("select count(1) from UsuarioClienteObvaNo where CodCliente = 10 and Usuario in ('ANA', 'BETO')")));
        }

        [Fact]
        public void TransferenciaDeProdutosSoComParametroE()
        {
            // DadosBase deletes every dynamic parameter, so without
            // ENVIA_RECEBE_TRANSFERENCIA_PRODUTOS this call only logs that transfer is disabled.
            Chamar("enviaProdutosTransferencia");
            Assert.Contains("Transferência de produtos desabilitada nos parâmetros", Log);

            Parametro("ENVIA_RECEBE_TRANSFERENCIA_PRODUTOS", 0, "E");
            // Product 2 is marked as already transferred, so only product 1 should reach the
            // transfer database.
            Sql("update Produto set ProdutoTransferido = 'S' where Codigo = 2");
            Chamar("enviaProdutosTransferencia");

            // Opens a new transfer-database connection for each query and disposes it together
            // with the command.
            object Transferencia(string sql)
            {
                using (SqlConnection con = new ConexaoTransferencia().conectar())
                using (SqlCommand cmd = new SqlCommand(sql, con))
                    return cmd.ExecuteScalar();
            }
            // Product 1 brings its section, its single EAN and only company 1's price of 9.90.
            // Company 2's 9.95 row is not sent, so ProdutoPreco holds one row. Locally product 1
            // is then flagged 'S' as well, which gives the count of 2.
            Assert.Equal(1, Convert.ToInt32(Transferencia("select count(1) from Secao")));
            Assert.Equal("N", Transferencia("select ProdutoTransferido from Produto where Codigo = 1"));
            Assert.Equal(1, Convert.ToInt32(Transferencia("select count(1) from Produto")));
            Assert.Equal("7891000100103", Transferencia("select EAN from EAN"));
            Assert.Equal(9.90m, Transferencia("select PrecoVenda from ProdutoPreco where CodProduto = 1 and CodEmp = 1"));
            Assert.Equal(1, Convert.ToInt32(Transferencia("select count(1) from ProdutoPreco")));
            Assert.Equal(2, Convert.ToInt32(Sql("select count(1) from Produto where ProdutoTransferido = 'S'")));
        }

        [Fact]
        public void ComercialNuvemEnviaVendasCompletasClientesProdutosERemoveCanceladas()
        {
            // scope_identity comes back as a decimal, hence Convert.ToInt32 for the new sale code,
            // which the batch below reuses as @p0.
            int completa = Convert.ToInt32(Sql(@"insert into VendaC (CodCliente, NomeCliente, TotalVenda, CodEmp, DataMovimento, DataHora, Status)
                values (1, 'JOAO DA SILVA', 12.40, 1, cast(getdate() as date), getdate(), 'F'); select scope_identity()"));
            Sql(@"insert into VendaD (CodigoVendaC, CodProduto, NomeProduto, Quantidade, PrecoVenda, Unidade, CodEmp, PrecoTotal, PrecoCusto, DescontoTotal)
                values (@p0, 1, 'REFRIGERANTE COLA 2L', 1, 9.90, 'UN', 1, 9.90, 5, 0), (@p0, 2, 'AGUA MINERAL 500ML', 1, 2.50, 'UN', 1, 2.50, 1, 0);
                insert into ContaReceber (CodVendaC, CodCliente, NomeCliente, Valor, DataMovimento, DataVencimento, TipoPagamento, CodEmp)
                values (@p0, 1, 'JOAO DA SILVA', 12.40, getdate(), getdate(), 'DINHEIRO', 1)", completa);
            // A finished sale with no ContaReceber row, used to check that it is not marked as
            // sent.
            int semReceber = Convert.ToInt32(Sql(@"insert into VendaC (CodCliente, NomeCliente, TotalVenda, CodEmp, DataMovimento, DataHora, Status)
                values (1, 'JOAO DA SILVA', 9.90, 1, cast(getdate() as date), getdate(), 'F'); select scope_identity()"));
            Sql("insert into VendaCancelamentoC (CodVendaC, CodEmp) values (77, 1)");
            // Sale 77 is preloaded in the API state under company 1's CNPJ digits, so the run has
            // to remove it because of the cancellation above.
            Api = JObject.Parse(@"{""vendas"": {""11222333000181"": {""77"": {""CodVenda"": 77}}}}");

            RodarAte("enviaDadosComercialNuvem", "Ciclo #1 concluído");

            // Each read of Api parses the file again, so it is read once here.
            JObject api = Api;
            Assert.Equal(12.40m, (decimal)api["vendas"]["11222333000181"][completa.ToString()]["TotalVenda"]);
            Assert.Equal(2, api["itens"]["11222333000181"][completa.ToString()].Children().Count());
            Assert.Equal("DINHEIRO", (string)api["receber"]["11222333000181"][completa.ToString()][0]["TipoPagamento"]);
            Assert.Equal("S", Sql("select EnviadoServidor from VendaC where Codigo = @p0", completa));
            Assert.Equal(DBNull.Value, Sql("select EnviadoServidor from VendaC where Codigo = @p0", semReceber));
            // Clients and products are checked under company 2's CNPJ key. The 0 stock matches the
            // ProdutoEstoque row for product 1 in company 2.
            Assert.Equal("JOAO DA SILVA", (string)api["clientes"]["22333444000105"]["1"]["NomeCliente"]);
            Assert.Equal(0m, (decimal)api["produtos"]["22333444000105"]["1"]["EstoqueAtual"]);
            Assert.Null(api["vendas"]["11222333000181"]["77"]);
            Assert.Equal("S", Sql("select EnviadoServidor from VendaCancelamentoC where CodVendaC = 77"));
        }

        [Fact]
        public void ErroNumCicloNaoEncerraASincronizacaoNuvem()
        {
            // A sale with a null CodCliente makes the cycle fail.
            Sql(@"insert into VendaC (CodCliente, NomeCliente, TotalVenda, CodEmp, DataMovimento, DataHora, Status)
                values (null, 'CONSUMIDOR', 7.50, 1, cast(getdate() as date), getdate(), 'F')");

            RodarAte("enviaDadosComercialNuvem", "Ciclo #1 concluído");

            // RodarAte has already asserted that cycle 1 finished, so the error was logged without
            // stopping the loop.
            Assert.Contains("Erro na sincronização nuvem", Log);
        }
    }
}
