/*
 * Four plain data classes whose properties are all strings, with no parsing, defaults or checks,
 * so values such as prices arrive exactly as read and any conversion is left to the code that
 * consumes them.
 */
namespace Principal.Variaveis
{
    public class secaoTransferencia
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class produtosTransferencia
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string codSecao { get; set; }
        public string unidade { get; set; }
        public string NCM { get; set; }
        public string produtoBalanca { get; set; }
        public string tipoBalanca { get; set; }
        public string codigoBalanca { get; set; }
        public string ativo { get; set; }
        public string codTributacao { get; set; }
        public string descricaoBalanca { get; set; }
        public string permiteDecimal { get; set; }
        public string descricaoResumida { get; set; }
    }

    /// <summary>
    /// Prices are held as text, so reading them as numbers depends on the active culture; under
    /// pt-BR, decimal.Parse("10,50") gives 10.5, while "10.50" is not read as ten and a half.
    /// </summary>
    public class precoTransferencia
    {
        public string codigo { get; set; }
        public string codProduto { get; set; }
        public string codEmp { get; set; }
        public string precoCusto { get; set; }
        public string precoVenda { get; set; }
        public string precoPrazo { get; set; }
    }

    public class EANTransferencia
    {
        public string codigo { get; set; }
        public string EAN { get; set; }
        public string codigoProduto { get; set; }
    }
}
