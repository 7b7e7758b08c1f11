using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Windows.Forms;
using Principal;
using Tarefas;

namespace Tarefas.Tests
{
    // Um Menu real, com os componentes que o Menu inicializa, e acesso ao banco do ERP dos stand-ins.
    public abstract class Teste : IDisposable
    {
        protected readonly Menu menu;

        protected Teste()
        {
            menu = new Menu();
            Chamar("InicializarComponentesTarefas");
        }

        protected object Chamar(string metodo, params object[] argumentos)
        {
            return typeof(Menu).GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(menu, argumentos);
        }

        protected T Campo<T>(string nome)
        {
            return (T)typeof(Menu).GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
        }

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
            Sql("delete from ParametroDinamico where Nome = @p0 and CodEmp = @p1; insert into ParametroDinamico (Nome, CodEmp, Valor) values (@p0, @p1, @p2)", nome, codEmp, valor);
        }

        public void Dispose()
        {
            menu.Dispose();
        }
    }
}
