/*
 * Reads single values from the database, with a new connection for each call. One method fetches
 * one column or expression of a row looked up by Codigo. The other fetches a company parameter
 * from ParametroDinamico and creates it with a default the first time it is read. Both return
 * strings.
 */
using System.Data.SqlClient;

namespace Principal.Classes
{
    public class BuscaCampoTabela
    {
        // Valor de um campo do registro de Codigo informado; "" quando não existe.
        public string buscaCampoTabela(string campo, string tabela, string codigo)
        {
            // campo and tabela go into the SQL text as given, so campo may be an expression such
            // as isnull(Email, ''). Only Codigo is passed as a parameter.
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand($"select {campo} from {tabela} where Codigo = @Codigo", con))
            {
                // A codigo that is not an integer is sent as -1 instead of throwing.
                cmd.Parameters.AddWithValue("@Codigo", int.TryParse(codigo, out int cod) ? cod : -1);
                object valor = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the column is null.
                // DBNull.ToString() is also "", so both cases come back as "".
                return valor == null ? "" : valor.ToString();
            }
        }
    }

    public class BuscaParametroDinamicoThreadSafe
    {
        /// <summary>
        /// The field is static, so every instance in the process shares this one lock.
        /// </summary>
        private static readonly object trava = new object();

        // Lê o parâmetro da empresa; se não existe, cadastra com o padrão e devolve o padrão.
        public string buscaParametroDinamicoThreadSafe(string nome, int codEmp, string grupo, string descricao, string padrao)
        {
            // The lock covers both the select and the insert. Two threads in this process asking
            // for the same missing Nome and CodEmp therefore cannot both insert it.
            lock (trava)
            {
                using (SqlConnection con = new ConexaoThread().Nova())
                {
                    using (SqlCommand cmd = new SqlCommand("select Valor from ParametroDinamico where Nome = @Nome and CodEmp = @CodEmp", con))
                    {
                        cmd.Parameters.AddWithValue("@Nome", nome);
                        cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                        object valor = cmd.ExecuteScalar();
                        // A stored null Valor comes back as DBNull, not null, so this returns ""
                        // and no second row is inserted.
                        if (valor != null)
                            return valor.ToString();
                    }

                    using (SqlCommand cmd = new SqlCommand("insert into ParametroDinamico (Nome, CodEmp, Grupo, Descricao, Valor) values (@Nome, @CodEmp, @Grupo, @Descricao, @Valor)", con))
                    {
                        cmd.Parameters.AddWithValue("@Nome", nome);
                        cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                        cmd.Parameters.AddWithValue("@Grupo", grupo);
                        cmd.Parameters.AddWithValue("@Descricao", descricao);
                        cmd.Parameters.AddWithValue("@Valor", padrao);
                        cmd.ExecuteNonQuery();
                    }
                    // The caller gets padrao, which is the same value any later call will read
                    // back.
                    return padrao;
                }
            }
        }
    }
}
