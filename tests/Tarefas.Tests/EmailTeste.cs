/*
 * Tests the e-mail features against the test database and reads the sent messages back from the
 * Maildir folder under TAREFAS_STUBS. The constructor empties that folder and loads the base data.
 * It then adds two finished sales, each with one PIX receivable: one today for 12.40 and one
 * yesterday for 30.00. This lets each test tell which day a report covers.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tarefas.Tests
{
    public class EmailTeste : Teste
    {
        public EmailTeste()
        {
            // Clearing earlier messages lets Emails count only what this test sends.
            foreach (string email in Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TAREFAS_STUBS"), "Maildir", "new")))
                File.Delete(email);
            DadosBase();
            // A current DataUltimaAtualizacaoIBPTax keeps the main cycle from refreshing the IBPT
            // rates.
            Sql(@"update Parametros_tb set SistemaBloqueado = 'N', DataUltimaAtualizacaoIBPTax = getdate();
                insert into VendaC (CodCliente, NomeCliente, TotalVenda, CodEmp, DataMovimento, DataHora, Status)
                values (1, 'JOAO DA SILVA', 12.40, 1, cast(getdate() as date), getdate(), 'F'), (1, 'JOAO DA SILVA', 30.00, 1, DATEADD(DAY, -1, cast(getdate() as date)), getdate(), 'F');
                insert into ContaReceber (CodVendaC, CodCliente, Valor, TipoPagamento, CodEmp) select Codigo, 1, TotalVenda, 'PIX', 1 from VendaC;");
        }

        [Fact]
        public void CicloPrincipalEnviaXmlAoContadorERelatoriosDoDia()
        {
            // A 44-character access key made only of 3s, used to find the note again.
            string chave = new string('3', 44);
            Sql("insert into NotaFiscalC (CodVendaC, CodEmp, NumeroNota, ChaveAcesso, Xml, Status, EnviadoContador) values (1, 1, 1, @p0, '<NFe>nota um</NFe>', 'A', 'N')", chave);
            Parametro("ENVIA_BACKUP_SERVIDOR_OBVANO", 0, "N");

            // Runs the main cycle until its first round logs that it finished.
            RodarAte("executa", "Ciclo 1 concluído");

            Assert.Contains("Empresa Mercado Dois Ltda sem e-mail do contador cadastrado", Log);
            Assert.Contains("<NFe>nota um</NFe>", Emails("contador@teste.example").Single());
            Assert.Single(Emails("contador@teste.example"));
            // After sending, the note is flagged as sent to the accountant.
            Assert.Equal("S", Sql("select EnviadoContador from NotaFiscalC where ChaveAcesso = @p0", chave));
            // The store's daily report counts only today's 12.40 sale, not yesterday's.
            Assert.Contains("Total vendido: R$ 12,40", Emails("loja1@teste.example").Single());
            Assert.Contains("PIX: R$ 12,40", Emails("loja1@teste.example").Single());
        }

        [Fact]
        public void RelatorioPorEmailSaiUmaVezPorDiaComAsVendasDeOntem()
        {
            Parametro("EMAIL_ENVIA_RELATORIO_VENDAS", 0, "gerente@teste.example");

            Chamar("envioRelatorioEmail");
            Chamar("envioRelatorioEmail");

            string[] emails = Emails("gerente@teste.example");
            // The two calls give two messages in all, at least one of them carrying yesterday's
            // 30,00 total, and company 2 gets a last-send date.
            Assert.Equal(2, emails.Length);
            Assert.Contains(emails, e => e.Contains("Total vendido: R$ 30,00"));
            Assert.NotEqual(DBNull.Value, Sql("select DataUltimoEnvioRelatorioEmail from Empresa where Codigo = 2"));
        }

        [Fact]
        public void VendaAfvComNfeAutomaticaEmiteAutorizaEEnviaODanfe()
        {
            Parametro("INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL", 1, "S");
            Parametro("EMITIR_NFE_AUTOMATICAMENTE_APOS_INTEGRACAO_VENDA", 1, "S");
            // The API returns one pending order whose items add up to its total: 9.90 plus 2.50 is
            // 12.40, the same as its single cash receivable.
            Api = JObject.FromObject(new
            {
                afv_pedidos = new[] { new {
                    Codigo = "601", CNPJ = "11222333000181", CodCliente = "1", CodEmp = "1", CodVendedor = "7", Usuario = "ANA", TotalVenda = 12.40m,
                    DataMovimento = DateTime.Today, DataHoraMovimento = DateTime.Now, Status = "P",
                    Itens = new[] { new { CodProduto = "1", NomeProduto = "REFRIGERANTE COLA 2L", Quantidade = 1m, PrecoUnitario = 9.90m, PrecoTotal = 9.90m },
                                    new { CodProduto = "2", NomeProduto = "AGUA MINERAL 500ML", Quantidade = 1m, PrecoUnitario = 2.50m, PrecoTotal = 2.50m } },
                    Receber = new[] { new { CodCliente = 1, FormaPagamento = "DINHEIRO", DataMovimento = DateTime.Today, DataVencimento = DateTime.Today, CodEmp = 1, Valor = 12.40m } } } }
            });

            RodarAte("AFV", "Ciclo AFV #1 concluído");

            string chave = (string)Sql("select ChaveAcesso from NotaFiscalC where NumeroNota = 1 and CodEmp = 1");
            Assert.Contains($"NFe #1 emitida e enviada por e-mail", Log);
            // The authorization protocol must be recorded under the note's key in the API data.
            Assert.NotNull((string)Api["nfe"][chave]["nProt"]);
            Assert.Contains("Chave de acesso: " + chave, Emails("joao@teste.example").Single());
        }

        [Fact]
        public void NfeRejeitadaQuandoOTotalNaoBateComOsItens()
        {
            // A sale total of 50.00 against a single item of 9.90 is what triggers the rejection.
            int venda = Convert.ToInt32(Sql(@"insert into VendaC (CodCliente, NomeCliente, TotalVenda, CodEmp, DataMovimento, DataHora, Status)
                values (1, 'JOAO DA SILVA', 50.00, 1, cast(getdate() as date), getdate(), 'F'); select scope_identity()"));
            Sql("insert into VendaD (CodigoVendaC, Item, CodProduto, NomeProduto, Quantidade, PrecoVenda, PrecoTotal, Unidade) values (@p0, 1, 1, 'REFRIGERANTE COLA 2L', 1, 9.90, 9.90, 'UN')", venda);

            string retorno = new Principal.Classes.DocumentosEletronicos().emiteNotaFiscalVenda(venda.ToString(), true);

            // The rejected note leaves no NotaFiscalC row for the sale.
            Assert.StartsWith("Rejeição: Total da NF difere", retorno);
            Assert.Equal(0, Convert.ToInt32(Sql("select count(1) from NotaFiscalC where CodVendaC = @p0", venda)));
        }
    }
}
