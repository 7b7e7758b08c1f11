using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tarefas.Tests
{
    public class AFVTeste : Teste
    {
        public AFVTeste()
        {
            DadosBase();
        }

        // Um pedido do aplicativo para cada empresa, com dois itens e uma conta a receber.
        private static void PedidosNaApi(string clienteEmpresa2 = "1")
        {
            JArray pedidos = new JArray();
            // Company 1's order always uses client 1. Company 2 uses the argument, so a test can
            // send an unknown client. Totals agree: 2 × 9.90 + 2.50 = 22.30 in TotalVenda and in
            // Receber.
            foreach (var (codigo, cnpj, emp, cliente) in new[] { ("501", "11222333000181", "1", "1"), ("502", "22333444000105", "2", clienteEmpresa2) })
                pedidos.Add(JObject.FromObject(new
                {
                    Codigo = codigo, CNPJ = cnpj, CodCliente = cliente, CodEmp = emp, CodVendedor = "7", Usuario = "ANA", TotalVenda = 22.30m,
                    Observacao = "Entregar cedo", DataMovimento = DateTime.Today, DataHoraMovimento = DateTime.Today.AddHours(9), Status = "P",
                    Itens = new[] { new { CodProduto = "1", NomeProduto = "REFRIGERANTE COLA 2L", Quantidade = 2m, PrecoUnitario = 9.90m, PrecoTotal = 19.80m },
                                    new { CodProduto = "2", NomeProduto = "AGUA MINERAL 500ML", Quantidade = 1m, PrecoUnitario = 2.50m, PrecoTotal = 2.50m } },
                    Receber = new[] { new { CodCliente = int.Parse(cliente), FormaPagamento = "BOLETO", DataMovimento = DateTime.Today,
                        DataVencimento = DateTime.Today.AddDays(30), Observacao = "", Usuario = "ANA", CodEmp = int.Parse(emp), Valor = 22.30m, ValorPago = 0m } }
                }));
            // Replaces the whole stub API state, not just the orders.
            Api = new JObject { ["afv_pedidos"] = pedidos };
        }

        /// <summary>
        /// Status of each order in API order: "I" after integration, "P" while pending.
        /// </summary>
        private static string[] StatusNaApi => Api["afv_pedidos"].Select(p => (string)p["Status"]).ToArray();

        [Fact]
        public void CargaAFVEnviaOsDadosDeCadaEmpresa()
        {
            // Empty API, so afv_carga is the only thing the call writes.
            Api = new JObject();

            Chamar("enviaCargaAFV");

            JObject carga = (JObject)Api["afv_carga"];
            Assert.Equal(9.90m, (decimal)carga["produtos"]["11222333000181"].First(p => (int)p["CodProduto"] == 1)["PrecoVenda"]);
            Assert.Equal(0m, (decimal)carga["produtos"]["22333444000105"].First(p => (int)p["CodProduto"] == 1)["EstoqueAtual"]);
            Assert.Equal("JOAO DA SILVA", (string)carga["clientes"]["22333444000105"][0]["Nome"]);
            Assert.Equal(new[] { "ANA", "BETO" }, carga["usuarios"]["11222333000181"].Select(u => (string)u["Usuario"]).OrderBy(u => u));
            Assert.Equal("DINHEIRO", (string)carga["formasPagamento"]["11222333000181"][0]["Descricao"]);
        }

        [Fact]
        public void IntegracaoAntigaGravaNasTabelasDeIntegracao()
        {
            PedidosNaApi();

            RodarAte("AFV", "Ciclo AFV #1 concluído");

            // Without INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL, orders of both companies go to the
            // integration tables: 2 headers and 2 × 2 items.
            Assert.Equal(2, Convert.ToInt32(Sql("select count(1) from VendaIntegracaoC where NomeCliente = 'JOAO DA SILVA' and TotalVenda = 22.30")));
            Assert.Equal(4, Convert.ToInt32(Sql("select count(1) from VendaIntegracaoD")));
            Assert.Equal(2.000m, Sql("select Quantidade from VendaIntegracaoD where CodigoOrigem = '501' and CodProduto = 1"));
            Assert.Equal(22.30m, Sql("select Valor from VendaIntegracaoPagamento where CodigoOrigem = '502'"));
            // DataHora must come from the order's DataHoraMovimento (9:00 today), not from the
            // time of insertion.
            Assert.Equal(DateTime.Today.AddHours(9), Sql("select DataHora from VendaIntegracaoC where CodigoOrigem = '501'"));
            Assert.Equal(new[] { "I", "I" }, StatusNaApi);
        }

        [Fact]
        public void IntegracaoNovaGravaAVendaFinalizadaMesmoComClienteDesconhecido()
        {
            // With the parameter "S" for both companies, orders go straight to VendaC as finished
            // sales.
            Parametro("INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL", 1, "S");
            Parametro("INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL", 2, "S");
            PedidosNaApi("999");

            RodarAte("AFV", "Ciclo AFV #1 concluído");

            // An unknown client is only logged. The sale and its receivable are still written with
            // code 999.
            Assert.Contains("Cliente 999 não encontrado no banco", Log);
            Assert.Equal(2, Convert.ToInt32(Sql("select count(1) from VendaC where Status = 'F' and TotalVenda = 22.30")));
            // The order carries no cost, so 5.10 must come from company 2's product data.
            Assert.Equal(5.10m, Sql("select d.PrecoCusto from VendaD d join VendaC c on c.Codigo = d.CodigoVendaC where c.CodEmp = 2 and d.CodProduto = 1"));
            Assert.Equal("BOLETO", Sql("select TipoPagamento from ContaReceber where CodCliente = 999"));
            Assert.Equal(DateTime.Today.AddDays(30), Sql("select DataVencimento from ContaReceber where CodCliente = 999"));
            Assert.Equal(new[] { "I", "I" }, StatusNaApi);
        }

        [Fact]
        public void FalhaAoBuscarItensOuContasDeixaOPedidoPendente()
        {
            Parametro("INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL", 1, "S");
            Parametro("INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL", 2, "S");
            PedidosNaApi();
            JObject api = Api;
            // An object with "erro" in place of an array stands for a failed fetch of that part of
            // the order.
            api["afv_pedidos"][0]["Itens"] = new JObject { ["erro"] = "tempo esgotado" };
            api["afv_pedidos"][1]["Receber"] = new JObject { ["erro"] = "tempo esgotado" };
            Api = api;

            RodarAte("AFV", "Ciclo AFV #1 concluído");

            Assert.Contains("Falha ao buscar itens da venda AFV #501", Log);
            Assert.Contains("Falha ao buscar contas a receber da venda AFV #502", Log);
            // Neither order may leave a partial sale behind.
            Assert.Equal(0, Convert.ToInt32(Sql("select count(1) from VendaC")));
            Assert.Equal(new[] { "P", "P" }, StatusNaApi);
        }

        [Fact]
        public void PedidoComErroNaoParaAIntegracaoDasOutrasEmpresas()
        {
            PedidosNaApi();
            JObject api = Api;
            // An empty CodEmp makes company 1's order fail. Company 2's order must still be
            // integrated.
            api["afv_pedidos"][0]["CodEmp"] = "";
            Api = api;

            RodarAte("AFV", "Ciclo AFV #1 concluído");

            Assert.Contains("Erro na integração AFV - Empresa LOJA UM", Log);
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from VendaIntegracaoC where CodigoOrigem = '502'")));
            Assert.Equal(new[] { "P", "I" }, StatusNaApi);
        }
    }
}
