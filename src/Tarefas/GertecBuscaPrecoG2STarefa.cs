/*
 * Runs a TCP price-lookup server for the Gertec terminals. Executar accepts connections until the
 * token is cancelled and hands each terminal to Atender on its own task. Atender answers each
 * request with a database lookup through Consultar. The token is the shared stop signal: it stops
 * the listener and closes every open terminal, so blocked calls return. Consultar opens a fresh
 * connection for each request, so concurrent terminals never share one.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Principal;

namespace Tarefas
{
    // Servidor de preços para os terminais busca preço Gertec G2 S: o terminal envia "#<código>",
    // o servidor responde "#<descrição>|<preço>" ou "#nfound" quando o código não é encontrado.
    public class GertecBuscaPrecoG2STarefa : IDisposable
    {
        private readonly Action<string, string> log;
        private readonly int porta;
        private readonly int codigoEmpresa;
        /// <summary>
        /// Set by Executar and kept so that Dispose can stop it.
        /// </summary>
        private TcpListener servidor;

        public GertecBuscaPrecoG2STarefa(Action<string, string> log, int porta, int codigoEmpresa)
        {
            this.log = log;
            this.porta = porta;
            this.codigoEmpresa = codigoEmpresa;
        }

        public void Executar(CancellationToken token)
        {
            try
            {
                servidor = new TcpListener(IPAddress.Any, porta);
                servidor.Start();
                // Stopping the listener makes the blocked AcceptTcpClient throw, which is how the
                // loop ends on cancellation.
                token.Register(() => servidor.Stop());
                log($"Busca Preco Gertec aguardando terminais na porta {porta}", "INFO");

                while (!token.IsCancellationRequested)
                {
                    TcpClient terminal = servidor.AcceptTcpClient();
                    // Each terminal runs on its own task, so a slow client does not hold up
                    // accepting the next one.
                    Task.Run(() => Atender(terminal, token));
                }
            }
            catch (Exception erro)
            {
                // The exception that cancellation causes is expected and is not logged.
                if (!token.IsCancellationRequested)
                    log("Erro no servidor Busca Preco Gertec: " + erro.Message, "ERRO");
            }
        }

        private void Atender(TcpClient terminal, CancellationToken token)
        {
            // The client, its stream and the cancellation registration are disposed of together;
            // the registration closes the client when the token fires, so a pending Read returns.
            using (terminal)
            using (NetworkStream fluxo = terminal.GetStream())
            using (token.Register(terminal.Close))
            {
                log($"Terminal Gertec conectado: {terminal.Client.RemoteEndPoint}", "INFO");
                byte[] buffer = new byte[256];
                int lidos;
                try
                {
                    // Each Read is treated as one whole request of at most 256 bytes, and a return
                    // of 0 means the terminal closed the connection.
                    while (!token.IsCancellationRequested && (lidos = fluxo.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // "#7891000100103\r\n" becomes "7891000100103", and a read that holds only
                        // these framing characters is skipped.
                        string codigo = Encoding.ASCII.GetString(buffer, 0, lidos).Trim('#', '\r', '\n', ' ', '\0');
                        if (codigo == "")
                            continue;
                        string resposta = Consultar(codigo);
                        log($"Consulta Gertec {codigo}: {resposta}", "INFO");
                        // Encoded as ISO-8859-1 so that accented characters in descriptions take
                        // one byte each.
                        byte[] dados = Encoding.GetEncoding("ISO-8859-1").GetBytes("#" + resposta);
                        fluxo.Write(dados, 0, dados.Length);
                    }
                }
                catch (Exception) when (token.IsCancellationRequested) { }
                catch (Exception erro)
                {
                    log("Erro no terminal Busca Preco Gertec: " + erro.Message, "ERRO");
                }
            }
        }

        // Procura pelo EAN ou, se não houver, pelo código do produto.
        private string Consultar(string codigo)
        {
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(@"select prd.Descricao, pre.PrecoVenda from Produto prd
                join ProdutoPreco pre on pre.CodProduto = prd.Codigo and pre.CodEmp = @CodEmp
                where prd.Codigo in (select CodProduto from EAN where EAN = @Codigo) or cast(prd.Codigo as varchar(20)) = @Codigo", con))
            {
                cmd.Parameters.AddWithValue("@CodEmp", codigoEmpresa);
                cmd.Parameters.AddWithValue("@Codigo", codigo);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first matching row is used.
                    if (!dr.Read())
                        return "nfound";
                    string descricao = dr["Descricao"].ToString();
                    // The description is cut to 20 characters, and the price uses N2 in the
                    // thread's culture, so under pt-BR a price of 9.9 gives "REFRIGERANTE COLA
                    // 2L|R$ 9,90". A NULL price makes the cast throw; Atender logs that error and
                    // then closes the connection.
                    return (descricao.Length > 20 ? descricao.Substring(0, 20) : descricao) + "|R$ " + ((decimal)dr["PrecoVenda"]).ToString("N2");
                }
            }
        }

        public void Dispose()
        {
            servidor?.Stop();
        }
    }
}
