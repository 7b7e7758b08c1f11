/*
 * Writes sales into SQL Server from text values: the integration rows (VendaIntegracaoC header,
 * VendaIntegracaoD items, VendaIntegracaoPagamento payments), linked by Origem and CodigoOrigem,
 * and the internal sale (VendaC, VendaD, ContaReceber), linked by the code that insereVendaC
 * returns. Every insert goes through Executa, which opens its own connection for each call. Each
 * insert therefore commits on its own, and the methods share no state. A caller needs
 * insereVendaC's code before it calls insereVendaD and insereVendaPagamento. Money and quantity
 * strings pass through Valor, and optional integer codes pass through Inteiro, before they become
 * parameters.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;

namespace Principal.Classes
{
    public class Vendas
    {
        // Valores chegam como texto "N2" (1.234,56) ou com ponto decimal (1234.56).
        public static decimal Valor(string texto)
        {
            // Null, empty or blank text counts as zero, so an omitted discount or change never
            // fails the parse.
            if (string.IsNullOrWhiteSpace(texto))
                return 0;
            // The comma picks the culture. "1.234,56" goes through pt-BR, where the dot groups
            // thousands, and gives 1234.56. "1234.56" has no comma, so it is read with the
            // invariant culture, where the dot is the decimal point. NumberStyles.Number also
            // accepts a sign and surrounding spaces.
            return texto.Contains(",")
                ? decimal.Parse(texto, NumberStyles.Number, new CultureInfo("pt-BR"))
                : decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a numeric code into an int parameter, and turns empty, null or non-numeric text
        /// into DBNull so the column is stored as NULL; "15" gives 15 and "" gives NULL.
        /// </summary>
        private static object Inteiro(string texto)
        {
            return int.TryParse(texto, out int valor) ? (object)valor : DBNull.Value;
        }

        private static object Executa(string sql, params object[] campos)
        {
            // Each call gets a newly opened connection from ConexaoThread and disposes of it at
            // the end, so the methods can run from several threads at once without sharing a
            // connection.
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                // Steps by two over the name and value pairs. A null value is sent as an empty
                // string, while DBNull.Value from Inteiro or from the empty-date checks still
                // reaches the server as NULL.
                for (int i = 0; i < campos.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)campos[i], campos[i + 1] ?? "");
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Stores the header of a sale received from an integration with Integrado set to 'N';
        /// Origem and CodigoOrigem form the pair that the item and payment methods also write.
        /// </summary>
        public void insereVendaIntegracaoC(string origem, string codigoOrigem, string dataHora, string totalVenda, string desconto,
            string totalPago, string numeroPedido, string documento, string nomeCliente, string cpfCliente, string telefone,
            string tipoVenda, string endereco, string numero, string bairro, string cidade, string estado, string cep,
            string complemento, string email, string dataEntrega, string observacao, string codCliente, int codEmp, string codVendedor)
        {
            // DataHora is parsed with the thread's current culture. Only an exactly empty
            // dataEntrega becomes NULL; any other text must parse as a date, or the insert never
            // runs. CodCliente goes through Inteiro, while codVendedor stays text.
            Executa(@"insert into VendaIntegracaoC (Origem, CodigoOrigem, DataHora, TotalVenda, Desconto, TotalPago, NumeroPedido,
                Documento, NomeCliente, CpfCliente, Telefone, TipoVenda, Endereco, Numero, Bairro, Cidade, Estado, Cep, Complemento,
                Email, DataEntrega, Observacao, CodCliente, CodEmp, CodVendedor, Integrado)
                values (@Origem, @CodigoOrigem, @DataHora, @TotalVenda, @Desconto, @TotalPago, @NumeroPedido, @Documento, @NomeCliente,
                @CpfCliente, @Telefone, @TipoVenda, @Endereco, @Numero, @Bairro, @Cidade, @Estado, @Cep, @Complemento, @Email,
                @DataEntrega, @Observacao, @CodCliente, @CodEmp, @CodVendedor, 'N')",
                "@Origem", origem, "@CodigoOrigem", codigoOrigem, "@DataHora", DateTime.Parse(dataHora),
                "@TotalVenda", Valor(totalVenda), "@Desconto", Valor(desconto), "@TotalPago", Valor(totalPago),
                "@NumeroPedido", numeroPedido, "@Documento", documento, "@NomeCliente", nomeCliente, "@CpfCliente", cpfCliente,
                "@Telefone", telefone, "@TipoVenda", tipoVenda, "@Endereco", endereco, "@Numero", numero, "@Bairro", bairro,
                "@Cidade", cidade, "@Estado", estado, "@Cep", cep, "@Complemento", complemento, "@Email", email,
                "@DataEntrega", dataEntrega == "" ? (object)DBNull.Value : DateTime.Parse(dataEntrega), "@Observacao", observacao, "@CodCliente", Inteiro(codCliente),
                "@CodEmp", codEmp, "@CodVendedor", codVendedor);
        }

        /// <summary>
        /// Stores one item of an integration sale. Price, quantity, total and discount go through
        /// Valor, so "1,5" and "1.5" both store 1.5, and a non-numeric product code is stored as
        /// NULL.
        /// </summary>
        public void insereVendaIntegracaoD(string origem, string codigoOrigem, string codProduto, string nomeProduto,
            string precoUnitario, string quantidade, string precoTotal, string desconto, string unidade, string codigoBarras)
        {
            Executa(@"insert into VendaIntegracaoD (Origem, CodigoOrigem, CodProduto, NomeProduto, PrecoUnitario, Quantidade,
                PrecoTotal, Desconto, Unidade, CodigoBarras)
                values (@Origem, @CodigoOrigem, @CodProduto, @NomeProduto, @PrecoUnitario, @Quantidade, @PrecoTotal, @Desconto,
                @Unidade, @CodigoBarras)",
                "@Origem", origem, "@CodigoOrigem", codigoOrigem, "@CodProduto", Inteiro(codProduto), "@NomeProduto", nomeProduto,
                "@PrecoUnitario", Valor(precoUnitario), "@Quantidade", Valor(quantidade), "@PrecoTotal", Valor(precoTotal),
                "@Desconto", Valor(desconto), "@Unidade", unidade, "@CodigoBarras", codigoBarras);
        }

        /// <summary>
        /// Stores one payment of an integration sale; an empty dataVencimento becomes NULL, and an
        /// empty troco becomes zero through Valor.
        /// </summary>
        public void insereVendaIntegracaoPagamento(string origem, string codigoOrigem, string formaPagamento, string valor,
            string parcelado, string dataVencimento, int codEmp, string troco)
        {
            Executa(@"insert into VendaIntegracaoPagamento (Origem, CodigoOrigem, FormaPagamento, Valor, Parcelado, DataVencimento, CodEmp, Troco)
                values (@Origem, @CodigoOrigem, @FormaPagamento, @Valor, @Parcelado, @DataVencimento, @CodEmp, @Troco)",
                "@Origem", origem, "@CodigoOrigem", codigoOrigem, "@FormaPagamento", formaPagamento, "@Valor", Valor(valor),
                "@Parcelado", parcelado, "@DataVencimento", dataVencimento == "" ? (object)DBNull.Value : DateTime.Parse(dataVencimento),
                "@CodEmp", codEmp, "@Troco", Valor(troco));
        }

        // Grava a venda e devolve o seu código; "0" quando falha.
        public string insereVendaC(string codCliente, string nomeCliente, string cpfCnpj, string totalVenda, string valorRecebido,
            string desconto, string codEmp, string usuario, string observacao, string troco, string placa, string tipoVenda,
            string caixa, string codigoAFV, string codVendedor)
        {
            // Any failure, from int.Parse on codEmp to a database error, is caught and reported as
            // "0" rather than as an exception, so callers must check the result before they use it
            // as the sale code.
            try
            {
                // The batch inserts the row and then selects scope_identity(), which gives the
                // identity created by this insert in this scope. DataMovimento takes the server's
                // date, DataHora takes its date and time, and Status starts as 'A'.
                object codigo = Executa(@"insert into VendaC (CodCliente, NomeCliente, CpfCnpj, TotalVenda, ValorRecebido, Desconto,
                    CodEmp, Usuario, Observacao, Troco, Placa, TipoVenda, Caixa, CodigoAFV, CodVendedor, DataMovimento, DataHora, Status)
                    values (@CodCliente, @NomeCliente, @CpfCnpj, @TotalVenda, @ValorRecebido, @Desconto, @CodEmp, @Usuario, @Observacao,
                    @Troco, @Placa, @TipoVenda, @Caixa, @CodigoAFV, @CodVendedor, cast(getdate() as date), getdate(), 'A');
                    select scope_identity()",
                    "@CodCliente", Inteiro(codCliente), "@NomeCliente", nomeCliente, "@CpfCnpj", cpfCnpj,
                    "@TotalVenda", Valor(totalVenda), "@ValorRecebido", Valor(valorRecebido), "@Desconto", Valor(desconto),
                    "@CodEmp", int.Parse(codEmp), "@Usuario", usuario, "@Observacao", observacao, "@Troco", Valor(troco),
                    "@Placa", placa, "@TipoVenda", tipoVenda, "@Caixa", caixa, "@CodigoAFV", codigoAFV, "@CodVendedor", codVendedor);
                // scope_identity() comes back as a decimal, so it is converted to int before it
                // becomes text; 42 becomes "42".
                return Convert.ToInt32(codigo).ToString();
            }
            catch (Exception)
            {
                return "0";
            }
        }

        /// <summary>
        /// Stores one line of the sale whose code insereVendaC returned. codVendaC, item and codEmp
        /// use int.Parse and throw on empty or non-numeric text, while codProduto goes through
        /// Inteiro and becomes NULL instead.
        /// </summary>
        public void insereVendaD(string codVendaC, string codProduto, string nomeProduto, string quantidade, string precoVenda,
            string unidade, string item, string codEmp, string precoTotal, string precoCusto, string descontoTotal,
            string codigoBarras, string observacao)
        {
            Executa(@"insert into VendaD (CodigoVendaC, CodProduto, NomeProduto, Quantidade, PrecoVenda, Unidade, Item, CodEmp,
                PrecoTotal, PrecoCusto, DescontoTotal, CodigoBarras, Observacao)
                values (@CodigoVendaC, @CodProduto, @NomeProduto, @Quantidade, @PrecoVenda, @Unidade, @Item, @CodEmp, @PrecoTotal,
                @PrecoCusto, @DescontoTotal, @CodigoBarras, @Observacao)",
                "@CodigoVendaC", int.Parse(codVendaC), "@CodProduto", Inteiro(codProduto), "@NomeProduto", nomeProduto,
                "@Quantidade", Valor(quantidade), "@PrecoVenda", Valor(precoVenda), "@Unidade", unidade, "@Item", int.Parse(item),
                "@CodEmp", int.Parse(codEmp), "@PrecoTotal", Valor(precoTotal), "@PrecoCusto", Valor(precoCusto),
                "@DescontoTotal", Valor(descontoTotal), "@CodigoBarras", codigoBarras, "@Observacao", observacao);
        }

        /// <summary>
        /// Writes a receivable for the sale into ContaReceber; the dates arrive already typed, and
        /// only valor is parsed, through Valor.
        /// </summary>
        public void insereVendaPagamento(string codVendaC, string tipoPagamento, DateTime dataMovimento, DateTime dataVencimento,
            string valor, int codEmp, string usuario, int codCliente, string nomeCliente, string observacao)
        {
            Executa(@"insert into ContaReceber (CodVendaC, TipoPagamento, DataMovimento, DataVencimento, Valor, CodEmp, Usuario,
                CodCliente, NomeCliente, Observacao)
                values (@CodVendaC, @TipoPagamento, @DataMovimento, @DataVencimento, @Valor, @CodEmp, @Usuario, @CodCliente,
                @NomeCliente, @Observacao)",
                "@CodVendaC", int.Parse(codVendaC), "@TipoPagamento", tipoPagamento, "@DataMovimento", dataMovimento,
                "@DataVencimento", dataVencimento, "@Valor", Valor(valor), "@CodEmp", codEmp, "@Usuario", usuario,
                "@CodCliente", codCliente, "@NomeCliente", nomeCliente, "@Observacao", observacao);
        }
    }
}
