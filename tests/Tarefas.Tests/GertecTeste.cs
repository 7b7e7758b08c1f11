/*
 * Starts the Gertec price server from the menu on port 6511 and talks to it as a terminal would.
 * It checks a lookup by EAN, a lookup by product code, and the reply for an unknown code.
 */
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tarefas.Tests
{
    public class GertecTeste : Teste
    {
        [Fact]
        public void TerminalRecebePrecoPorEanECodigoENaoEncontrado()
        {
            DadosBase();
            Parametro("UTILIZA_BUSCA_PRECO_GERTEC", 0, "S");
            Parametro("PORTA_BUSCA_PRECO_GERTEC", 0, "6511");

            menu.IniciarBuscaPrecoGertec();
            try
            {
                TcpClient terminal = null;
                // Retries the connection for up to 5 seconds, 50 tries 100 ms apart, while the
                // server starts.
                for (int i = 0; i < 50 && terminal == null; i++)
                    try { terminal = new TcpClient("127.0.0.1", 6511); } catch (SocketException) { System.Threading.Thread.Sleep(100); }
                using (terminal)
                {
                    NetworkStream fluxo = terminal.GetStream();
                    // Sends one "#code" request and reads a single reply, decoded as ISO-8859-1,
                    // which is the encoding the server writes.
                    string Consulta(string codigo)
                    {
                        byte[] dados = Encoding.ASCII.GetBytes("#" + codigo);
                        fluxo.Write(dados, 0, dados.Length);
                        byte[] resposta = new byte[256];
                        return Encoding.GetEncoding("ISO-8859-1").GetString(resposta, 0, fluxo.Read(resposta, 0, resposta.Length));
                    }
                    Assert.Equal("#REFRIGERANTE COLA 2L|R$ 9,90", Consulta("7891000100103"));
                    Assert.Equal("#AGUA MINERAL 500ML|R$ 2,50", Consulta("2"));
                    Assert.Equal("#nfound", Consulta("7890000000000"));

                    Sql("update ProdutoPreco set PrecoVenda = null where CodProduto = 2");
                    // With a NULL price, the server logs the error and closes the connection, so
                    // Read returns 0 bytes and the reply is empty.
                    Assert.Equal("", Consulta("2"));
                    Assert.Contains("Erro no terminal Busca Preco Gertec", Log);
                }
            }
            finally
            {
                Chamar("Menu_FormClosing", null, null);
            }
        }
    }
}
