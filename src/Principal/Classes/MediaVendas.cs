/*
 * Computes stock statistics per company, each with a single SQL statement. calculaMediaVendas
 * stores each product's average daily sales in ProdutoEstoque.MediaVenda. calculaRuptura copies
 * today's out-of-stock products with a positive MediaVenda into Ruptura. Because it reads the
 * stored average, Ruptura reflects the last calculaMediaVendas run.
 */
using System.Data.SqlClient;

namespace Principal.Classes
{
    public class MediaVendas
    {
        // Média diária de quantidade vendida de cada produto nas vendas finalizadas dos últimos 30 dias da empresa.
        public void calculaMediaVendas(int codEmp)
        {
            // Dividing by a fixed 30 averages over calendar days, not days with sales: 60 units in
            // the window gives 2. Products without sales get 0. The window starts at midnight 30
            // days before today, so today's sales count.
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(@"
                update ProdutoEstoque set MediaVenda = isnull((
                    select sum(d.Quantidade) from VendaD d
                    join VendaC c on c.Codigo = d.CodigoVendaC
                    where c.Status = 'F' and c.CodEmp = @CodEmp and d.CodProduto = ProdutoEstoque.CodProduto
                      and c.DataMovimento >= DATEADD(DAY, -30, CAST(GETDATE() AS DATE))), 0) / 30
                where CodEmp = @CodEmp", con))
            {
                cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                cmd.ExecuteNonQuery();
            }
        }
    }

    public class Ruptura
    {
        // Registra as rupturas do dia: produtos que vendem (média acima de zero) e estão sem estoque.
        public void calculaRuptura(int codEmp)
        {
            // Today's rows are deleted first, so a second run on the same day replaces them
            // instead of duplicating them. A null stock counts as zero.
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(@"
                delete from Ruptura where CodEmp = @CodEmp and Data = CAST(GETDATE() AS DATE);
                insert into Ruptura (CodProduto, CodEmp, Data, MediaVenda, Estoque)
                select CodProduto, CodEmp, CAST(GETDATE() AS DATE), MediaVenda, EstoqueAtual from ProdutoEstoque
                where CodEmp = @CodEmp and MediaVenda > 0 and isnull(EstoqueAtual, 0) <= 0", con))
            {
                cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
