/*
 * Covers two steps of the main cycle, the sales average and the stock-out rows, plus the IBPT
 * tax-rate update. The IBPT update reads per-NCM rates from the API data that AliquotasNaApi
 * builds.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tarefas.Tests
{
    public class MediaIBPTTeste : Teste
    {
        public MediaIBPTTeste()
        {
            DadosBase();
        }

        [Fact]
        public void CicloPrincipalCalculaMediaERupturaDasEmpresas()
        {
            // Each sale gets one item of 6 units: product 2 for company 1 and product 1 for
            // company 2. The 40-day-old sale and the sale with status 'A' must not count.
            Sql(@"update Parametros_tb set DataUltimaAtualizacaoIBPTax = getdate();
                insert into VendaC (CodCliente, TotalVenda, CodEmp, DataMovimento, Status) values
                    (1, 15, 1, DATEADD(DAY, -3, cast(getdate() as date)), 'F'), (1, 30, 2, cast(getdate() as date), 'F'),
                    (1, 99, 2, DATEADD(DAY, -40, cast(getdate() as date)), 'F'), (1, 99, 2, cast(getdate() as date), 'A');
                insert into VendaD (CodigoVendaC, CodProduto, Quantidade, PrecoTotal)
                    select Codigo, case when CodEmp = 1 then 2 else 1 end, 6, TotalVenda from VendaC;");
            Parametro("ENVIA_BACKUP_SERVIDOR_OBVANO", 0, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 1, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 2, "N");
            Parametro("EMPRESAS_CALCULO_MEDIA_VENDAS", 0, "1,2");
            // An existing stock-out row with an old average, which the cycle must update rather
            // than duplicate.
            Sql("insert into Ruptura (CodProduto, CodEmp, Data, MediaVenda, Estoque) values (1, 2, cast(getdate() as date), 9, 0)");

            RodarAte("executa", "Ciclo 1 concluído");

            // 0.2 is 6 units over 30 days for both companies; had the 'A' sale counted, company 2
            // would show 12 / 30 = 0.4.
            Assert.Equal(0.2m, Sql("select MediaVenda from ProdutoEstoque where CodProduto = 2 and CodEmp = 1"));
            Assert.Equal(0.2m, Sql("select MediaVenda from ProdutoEstoque where CodProduto = 1 and CodEmp = 2"));
            // Product 1 had no sale for company 1, so its average is 0.
            Assert.Equal(0m, Sql("select MediaVenda from ProdutoEstoque where CodProduto = 1 and CodEmp = 1"));
            // Both products end with a stock-out row for today with average 0.2 and zero stock.
            // Since there are exactly two rows in all, the old row was updated.
            Assert.Equal(2, Convert.ToInt32(Sql("select count(1) from Ruptura where MediaVenda = 0.2 and Estoque = 0 and Data = cast(getdate() as date)")));
            Assert.Equal(2, Convert.ToInt32(Sql("select count(1) from Ruptura")));
        }

        [Fact]
        public void ErroNumPassoNaoEncerraOCicloPrincipal()
        {
            Parametro("ENVIA_BACKUP_SERVIDOR_OBVANO", 0, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 1, "N");
            Parametro("ENVIA_XML_CONTADOR_AUTOMATICAMENTE", 2, "N");
            // A semicolon in place of the comma separator makes the averages step fail.
            Parametro("EMPRESAS_CALCULO_MEDIA_VENDAS", 0, "1;2");

            RodarAte("executa", "Ciclo 1 concluído");

            // The failure is logged, and the cycle still reaches its completion message.
            Assert.Contains("Erro no ciclo 1", Log);
        }

        private static void AliquotasNaApi(bool ambos)
        {
            // Rates for NCM 22021000, with state rates for SP and RJ; ambos adds 22011000 with an
            // SP rate only.
            JObject ncm = JObject.Parse(@"{""22021000"": {""Nacional"": 13.45, ""Importado"": 17.6, ""Estadual"": {""SP"": 18, ""RJ"": 20}}}");
            if (ambos)
                ncm["22011000"] = JObject.Parse(@"{""Nacional"": 7.5, ""Importado"": 9.1, ""Estadual"": {""SP"": 12}}");
            Api = new JObject { ["ibpt_token"] = "TOKEN_IBPT", ["ncm"] = ncm };
        }

        [Fact]
        public void IbptAtualizaAsAliquotasDeCadaNcmDaUf()
        {
            AliquotasNaApi(true);
            // A last update 40 days old makes atualizaIBPT fetch the rates again.
            Sql("update Parametros_tb set DataUltimaAtualizacaoIBPTax = DATEADD(DAY, -40, getdate())");

            Chamar("atualizaIBPT");

            Assert.Equal(13.45m, Sql("select AliqNacIBPTax from NCM where NCM = '22021000'"));
            // The state rate taken is the SP value, 18.
            Assert.Equal(18.00m, Sql("select AliqEstIBPTax from NCM where NCM = '22021000'"));
            Assert.Equal(17.60m, Sql("select AliqImpIBPTax from NCM where NCM = '22021000'"));
            Assert.Equal(12.00m, Sql("select AliqEstIBPTax from NCM where NCM = '22011000'"));
            Assert.Equal(DateTime.Today, ((DateTime)Sql("select DataUltimaAtualizacaoIBPTax from Parametros_tb")).Date);

            // Right after an update, a second call finds nothing to do.
            Chamar("atualizaIBPT");
            Assert.Contains("IBPT não precisa atualização", Log);
        }

        [Fact]
        public void IbptParaNoNcmQueAApiNaoConhece()
        {
            AliquotasNaApi(false);
            Sql("update Parametros_tb set DataUltimaAtualizacaoIBPTax = DATEADD(DAY, -40, getdate())");

            Chamar("atualizaIBPT");

            // Without 22011000 in the API data, its lookup fails and is logged. The update date is
            // still set to today, and the completion message is never written.
            Assert.Contains("Falha ao consultar NCM 22011000", Log);
            Assert.Equal(DateTime.Today, ((DateTime)Sql("select DataUltimaAtualizacaoIBPTax from Parametros_tb")).Date);
            Assert.DoesNotContain("Atualização IBPT concluída", Log);
        }
    }
}
