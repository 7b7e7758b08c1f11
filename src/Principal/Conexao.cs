using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace Principal
{
    // Conexão com o banco do ERP ([CONEXAO] do Parametros.ini).
    // conectar() abre e devolve sempre a mesma conexão que desconectar() fecha (uma por thread,
    // pois o Menu testa a conexão em nuvem numa tarefa enquanto a usa).
    public class Conexao
    {
        /// <summary>
        /// Each thread lazily gets its own SqlConnection, so desconectar on one thread never closes
        /// the connection another thread is using.
        /// </summary>
        private readonly ThreadLocal<SqlConnection> conexaoDaThread;

        public Conexao() : this("CONEXAO")
        {
        }

        protected Conexao(string secao)
        {
            // The ini is read once per instance, so later edits to Parametros.ini do not reach
            // existing instances. ConexaoThread rereads it on every call.
            string stringConexao = StringConexao(secao);
            conexaoDaThread = new ThreadLocal<SqlConnection>(() => new SqlConnection(stringConexao));
        }

        public static string StringConexao(string secao)
        {
            IniFile ini = IniFile.Parametros();
            return $"Data Source={ini.IniReadValue(secao, "Servidor")};Initial Catalog={ini.IniReadValue(secao, "Banco")};User ID=sa;Password={ini.IniReadValue(secao, "Senha")};";
        }

        public SqlConnection conectar()
        {
            SqlConnection conn = conexaoDaThread.Value;
            // Open throws on a connection that is not Closed, so a Broken one is closed first and
            // then reopened.
            if (conn.State != ConnectionState.Open)
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
                conn.Open();
            }
            return conn;
        }

        public void desconectar()
        {
            SqlConnection conn = conexaoDaThread.Value;
            if (conn.State != ConnectionState.Closed)
                conn.Close();
        }

        /// <summary>
        /// On success the thread's connection stays open.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                conectar();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // Banco de dados em nuvem da ObvaNo ([NUVEM]).
    public class ConexaoNuvem : Conexao
    {
        public ConexaoNuvem() : base("NUVEM")
        {
        }
    }

    // Banco de transferência de produtos ([TRANSFERENCIA]).
    public class ConexaoTransferencia : Conexao
    {
        public ConexaoTransferencia() : base("TRANSFERENCIA")
        {
        }
    }

    // Uma conexão nova e aberta para cada chamador (rotinas em threads).
    public class ConexaoThread
    {
        /// <summary>
        /// The caller owns the returned connection and must dispose it. Parametros.ini is reread on
        /// every call.
        /// </summary>
        public SqlConnection Nova()
        {
            SqlConnection con = new SqlConnection(Conexao.StringConexao("CONEXAO"));
            con.Open();
            return con;
        }
    }
}
