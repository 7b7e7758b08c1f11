/*
 * Holds process-wide values (a company code and the version string) and reads single settings from
 * the Parametros_tb table.
 */
using System.Data.SqlClient;

namespace Principal
{
    public static class parametros
    {
        public static int codigoEmpresaObvaNo;
    }

    public static class Versao
    {
        public static string versao = "2.0.0";
    }

    public class BuscaParametros
    {
        // Lê um campo (ou expressão) da linha única de Parametros_tb.
        public string buscaParamentrosString(string campo)
        {
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand("select " + campo + " from Parametros_tb", con))
            {
                object valor = cmd.ExecuteScalar();
                return valor == null ? "" : valor.ToString();
            }
        }
    }
}
