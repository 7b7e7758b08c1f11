/*
 * Runs a tray-resident Windows Forms monitor that waits 30 seconds after the window appears and
 * then waits for the local SQL Server. It then starts several endless background loops. The main
 * one repeats every six hours: log cleanup, block-status check, accountant XML mailing, database
 * backup, reports, sales averages, server sync, product transfer and tax-rate refresh. Optional
 * loops cover a two-hour sales-force data load, a 30-second sales-force order import, a 30-second
 * cloud sales sync and a price-check task. The worker fields stay null until
 * InicializarComponentesTarefas runs, so every loop must start after it. Each REST helper creates
 * its own HttpClient, blocks on .Result and forces TLS 1.2; every loop logs through AdicionarLog,
 * which marshals onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Principal;
using Principal.Classes;
using Principal.Variaveis;

namespace Tarefas
{
    /// <summary>
    /// Single form that owns both the on-screen log and every background routine. Background
    /// threads reach the form only through AdicionarLog, the Invoke that shows the Backup dialog,
    /// and the Invoke that calls Application.Exit.
    /// </summary>
    public class Menu : Form
    {

        /// <summary>
        /// These worker objects are shared by the background loops. They are created in
        /// InicializarComponentesTarefas, not in the constructor, so a loop started before that
        /// call would meet null references.
        /// </summary>
        private BuscaCampoTabela campo;
        private CargaAFV carga;
        private BuscaParametros parametro;
        private MediaVendas media;
        private BackupFTP ftp;
        private Ruptura ruptura;
        private DocumentosEletronicos doc;
        private Vendas venda;
        private BuscaParametroDinamicoThreadSafe pd;
        /// <summary>
        /// Reads and writes Parametros.ini in the program's folder. The BACKUP section holds the
        /// rotating SEQUENCIA counter, PASTABACKUP and the FTP user and password. The CONEXAO
        /// section names the database and server that efeturaBackup checks before backing up.
        /// </summary>
        private IniFile ini;
        /// <summary>
        /// Cancelled in Menu_FormClosing so the task started by IniciarBuscaPrecoGertec can stop.
        /// It stays null when that integration is disabled, which is why the closing code uses
        /// null-conditional calls.
        /// </summary>
        private CancellationTokenSource buscaPrecoGertecCts;
        private GertecBuscaPrecoG2STarefa buscaPrecoGertec;

        /// <summary>
        /// Root of every REST route used in this class. Each caller appends its own path, such as
        /// /cliente/buscar/{cnpj}, /sync/vendas or /sync/afv/vendas/proxima/{cnpj}.
        /// </summary>
        private const string API_BASE_URL = "http://api.obvano.example/api";

        private int codigovenda = 0;
        private int vencimentopadraomensalidade = 0;
        /// <summary>
        /// Toggled by btnPausar_Click. Within this class it is read only by timerAnimacao_Tick,
        /// which stops the status-label animation while the flag is true.
        /// </summary>
        private bool sistemaPausado = false;
        /// <summary>
        /// Shared command that enviaProdutosTransferencia reuses to flag local products as
        /// transferred. Its Connection, Parameters and CommandText are all reset before each use.
        /// </summary>
        SqlCommand comando = new SqlCommand();
        SqlCommand comandoBKP = new SqlCommand();

        public Menu()
        {
            InitializeComponent();
            // The path is anchored to the executable's folder rather than the working directory,
            // so an auto-start launch with a different current directory still finds the file.
            ini = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Parametros.ini"));
            InicializacaoTarefas.Configurar();
            // Startup work runs from the Shown event, after the window handle exists. The
            // background threads it leads to rely on that handle for AdicionarLog's Invoke and for
            // the Invoke calls that show dialogs or exit.
            Shown += new EventHandler(Menu_Shown);
        }

        /// <summary>
        /// Deletes ProdutoPrecoLog rows whose DataAlteracao is more than 90 days before the
        /// database server's clock. It runs at the start of every six-hour cycle of executa: a row
        /// changed 91 days ago is removed, one changed 89 days ago stays. Any error is logged and
        /// swallowed, so the rest of the cycle still runs.
        /// </summary>
        private void LimparLogProdutoPreco()
        {
            try
            {
                ConexaoThread c = new ConexaoThread();

                // Nova supplies a SqlConnection for this call alone. The using blocks dispose the
                // command and connection even when ExecuteNonQuery throws.
                using (SqlConnection con = c.Nova())
                {
                    string sql = @"
            DELETE FROM ProdutoPrecoLog
            WHERE DataAlteracao < DATEADD(DAY, -90, GETDATE())
        ";

                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        // ExecuteNonQuery returns the number of rows removed, which is zero when
                        // nothing was old enough. That count goes into the log line.
                        int linhas = cmd.ExecuteNonQuery();

                        AdicionarLog(
                            $"Limpeza do log de preço executada. " +
                            $"Registros excluídos: {linhas}",
                            "SUCESSO");
                    }
                }
            }
            catch (Exception ex)
            {
                AdicionarLog(
                    "Erro ao limpar log de preço: " + ex.Message,
                    "ERRO");
            }
        }

        /// <summary>
        /// Main maintenance loop, started once by IniciarRotinas on a pool thread. Each cycle runs
        /// the steps in a fixed order and then sleeps six hours. A failure that escapes a step's
        /// own handler skips the remaining steps of that cycle but not the loop, because the outer
        /// catch logs it and falls through to the sleep.
        /// </summary>
        void executa()
        {
            ConexaoThread conexao = new ConexaoThread();

            // posicao is never changed, so the while condition stays true for the life of the
            // process. cicloExecucao only numbers the start and end banners in the log.
            int posicao = 0;
            int cicloExecucao = 1;

            while (posicao == 0)
            {
                AdicionarLog($"═══ Ciclo {cicloExecucao} iniciado ═══", "INICIO");
                try
                {
                    // Runs before anything else in the cycle. It has its own catch, so a cleanup
                    // failure never stops the company query below.
                    LimparLogProdutoPreco();
                    string nomeEmpresa = "";
                    List<empresas> listandoEmpresas = new List<empresas>();

                    AdicionarLog("Buscando empresas ativas...", "DB");
                    // Only active companies are loaded. The first row read supplies nomeEmpresa,
                    // which later names the backup file.
                    string sql = "select Codigo, NomeReduzido, Razao, Cnpj from Empresa where Inativo = 'N'";

                    // The reader is drained and the connection disposed at the end of this block,
                    // before any HTTP request. No database connection stays open while the API
                    // call waits.
                    using (SqlConnection con = conexao.Nova())
                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        int contEmpresa = 0;
                        while (dr.Read())
                        {
                            // The query has no ORDER BY, so "first" is whichever active row the
                            // server returns first, not necessarily the lowest code.
                            if (contEmpresa == 0)
                                nomeEmpresa = dr["NomeReduzido"].ToString();

                            empresas emp = new empresas();
                            // int.Parse throws if Codigo is not numeric. That would abort the
                            // whole cycle through the outer catch.
                            emp.codigoEmpresa = int.Parse(dr["Codigo"].ToString());
                            emp.nomeEmpresa = dr["Razao"].ToString();
                            // Strips punctuation so the CNPJ can go straight into a URL path. For
                            // example, 12.345.678/0001-90 becomes 12345678000190.
                            string cnpj = dr["Cnpj"].ToString().Replace(".", "").Replace("-", "")
                                .Replace("(", "").Replace(")", "").Replace(",", "").Replace(" ", "").Replace("/", "");
                            emp.cnpj = cnpj;
                            listandoEmpresas.Add(emp);

                            contEmpresa++;
                        }
                        AdicionarLog($"{contEmpresa} empresa(s) encontrada(s)", "SUCESSO");
                    }

                    AdicionarLog("Verificando status de bloqueio no sistema ObvaNo...", "API");
                    // Stays empty unless the API lookup below succeeds. enviaDadoServidorObvaNo
                    // then skips the remote user upload.
                    string codigoClienteObvaNo = "";
                    try
                    {
                        string statusBloqueio = "";

                        // ServicePointManager is process-wide, so this forces TLS 1.2 for every
                        // later HTTPS call in the program. Each REST helper further down repeats
                        // the same assignment.
                        System.Net.ServicePointManager.SecurityProtocol =
                            System.Net.SecurityProtocolType.Tls12;

                        using (System.Net.Http.HttpClient cliente = new System.Net.Http.HttpClient())
                        {
                            // Only the first active company's CNPJ is checked. With no active
                            // company the index throws; the inner catch logs it and the cycle goes
                            // on with both statusBloqueio and codigoClienteObvaNo empty.
                            string urlConsulta =
                                API_BASE_URL + "/cliente/buscar/" + listandoEmpresas[0].cnpj;

                            // .Result blocks this pool thread until the response arrives. None of
                            // the loops in this class use await, so every network call here is
                            // synchronous from the loop's point of view.
                            HttpResponseMessage r = cliente.GetAsync(urlConsulta).Result;

                            if (r.IsSuccessStatusCode)
                            {
                                // A success body is deserialized by Json.NET. A body that reads as
                                // JSON null gives a null object, and both values then stay empty.
                                string json = r.Content.ReadAsStringAsync().Result;

                                ClienteInfo clienteInfo =
                                    Newtonsoft.Json.JsonConvert.DeserializeObject<ClienteInfo>(json);

                                if (clienteInfo != null)
                                {
                                    codigoClienteObvaNo = clienteInfo.Codigo;
                                    statusBloqueio = clienteInfo.BloqueiaVendaCrediario;

                                    AdicionarLog("Status bloqueio: " + statusBloqueio, "INFO");
                                }
                            }
                            else
                            {
                                // Any non-success status, not only a missing client, is logged
                                // with this message and leaves the block status untouched.
                                AdicionarLog("Cliente não encontrado na API", "AVISO");
                            }
                        }

                        // The database flag is touched only when the API returned a status. An API
                        // failure keeps the previous SistemaBloqueado value, and that value still
                        // governs the backup decision further down.
                        if (!string.IsNullOrWhiteSpace(statusBloqueio))
                        {
                            // Any value other than S, such as N or an unexpected code, is stored
                            // as N.
                            string sistemaBloqueado = statusBloqueio == "S" ? "S" : "N";

                            // The UPDATE has no WHERE clause, so it writes the flag to every row
                            // of Parametros_tb.
                            using (SqlConnection conBloqueio = conexao.Nova())
                            using (SqlCommand cmdBloqueio = new SqlCommand(
                                "UPDATE Parametros_tb SET SistemaBloqueado = @SistemaBloqueado",
                                conBloqueio))
                            {
                                cmdBloqueio.Parameters.AddWithValue(
                                    "@SistemaBloqueado",
                                    sistemaBloqueado);

                                cmdBloqueio.ExecuteNonQuery();
                            }

                            AdicionarLog("Parâmetro de bloqueio atualizado: " +
                                sistemaBloqueado, "SUCESSO");
                        }
                    }
                    catch (Exception ex)
                    {
                        AdicionarLog("Erro ao verificar bloqueio: " + ex.Message, "ERRO");
                    }

                    AdicionarLog("Iniciando envio de XML para contadores...", "EMAIL");
                    // Each active company decides for itself, through
                    // ENVIA_XML_CONTADOR_AUTOMATICAMENTE with default S, whether its
                    // fiscal-document XML is sent to the accountant.
                    foreach (var empresa in listandoEmpresas)
                    {
                        string buscaenvioXMLContador = pd.buscaParametroDinamicoThreadSafe(
                            "ENVIA_XML_CONTADOR_AUTOMATICAMENTE",
                            empresa.codigoEmpresa,
                            "GERAL",
                            "ENVIA O XML DAS NOTAS FISCAIS PARA O CONTADOR AUTOMATICAMENTE",
                            "S");

                        // Only an exact uppercase S enables sending. A lowercase s, a blank or any
                        // other value leaves that company out.
                        if (buscaenvioXMLContador == "S")
                        {
                            AdicionarLog($"--- Enviando XML - Empresa: {empresa.nomeEmpresa} ---", "INICIO");
                            // A fresh DocumentosEletronicos is created per company. The lambda
                            // routes its progress messages into this form's log with their own
                            // type tags.
                            DocumentosEletronicos doc = new DocumentosEletronicos();
                            doc.envioXMLContadorNOVO(empresa.codigoEmpresa, empresa.nomeEmpresa, (mensagem, tipo) => AdicionarLog(mensagem, tipo));
                            AdicionarLog($"--- Processo concluído - Empresa: {empresa.nomeEmpresa} ---", "FIM");
                        }
                    }

                    // The flag is re-read from the database rather than taken from the API step. A
                    // value stored in an earlier cycle therefore still blocks the backup when the
                    // API was unreachable this time. ISNULL maps a NULL flag to N.
                    string sistemaBloqueadoAtual = "N";

                    using (SqlConnection con = conexao.Nova())
                    using (SqlCommand cmd = new SqlCommand(
                        "select isnull(SistemaBloqueado,'N') SistemaBloqueado from Parametros_tb",
                        con))
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            sistemaBloqueadoAtual = dr["SistemaBloqueado"].ToString();
                    }

                    // Company code 0 is passed for this system-wide parameter, whose default is S.
                    string buscaBackup = pd.buscaParametroDinamicoThreadSafe(
                        "ENVIA_BACKUP_SERVIDOR_OBVANO",
                        0,
                        "GERAL",
                        "ENVIA ARQUIVO BACKUP",
                        "S");
                    // The backup runs only when it is enabled and the system is not blocked. When
                    // the backup is simply disabled, nothing is logged.
                    if (buscaBackup == "S" && sistemaBloqueadoAtual == "N")
                    {
                        AdicionarLog("Iniciando rotina de backup...", "BACKUP");
                        // nomeEmpresa is the NomeReduzido of the first company row, so the backup
                        // file is named after that company.
                        efeturaBackup(nomeEmpresa);
                    }
                    else
                    {
                        if (sistemaBloqueadoAtual == "S")
                            AdicionarLog("Backup cancelado: sistema bloqueado", "AVISO");
                    }

                    AdicionarLog("Enviando relatórios...", "EMAIL");
                    // Neither report method has its own try/catch. A failure in either skips the
                    // remaining steps of this cycle through the outer catch.
                    enviarRelatorios();
                    envioRelatorioEmail();

                    // The value is either N or a comma-separated list of company codes. For
                    // example, "1,3" runs the average and rupture calculations for company 1 and
                    // then for company 3.
                    string atualizaMedia = pd.buscaParametroDinamicoThreadSafe(
                        "EMPRESAS_CALCULO_MEDIA_VENDAS",
                        0,
                        "MEDIA_VENDAS",
                        "EMPRESAS QUE SERÃO REALIZADAS O CÁLCULO DE MÉDIA",
                        "N");

                    if (atualizaMedia != "N")
                    {
                        AdicionarLog("Calculando média de vendas e ruptura...", "INFO");
                        // An empty entry, such as the one a trailing comma in "1,3," produces,
                        // makes int.Parse throw. The parse happens before any calculation, so that
                        // ends the cycle early through the outer catch.
                        List<int> listaEmpresas = atualizaMedia.Split(',').Select(int.Parse).ToList();
                        foreach (int cod in listaEmpresas)
                        {
                            // For each code, calculaMediaVendas runs and then calculaRuptura,
                            // before moving on to the next code.
                            media.calculaMediaVendas(cod);
                            ruptura.calculaRuptura(cod);
                        }
                        AdicionarLog("Cálculos concluídos", "SUCESSO");
                    }

                    AdicionarLog("Enviando dados para servidor ObvaNo...", "API");
                    // Passes the client code from the API step, which may be empty.
                    enviaDadoServidorObvaNo(codigoClienteObvaNo);

                    AdicionarLog("Verificando produtos para transferência...", "INFO");
                    enviaProdutosTransferencia();

                    AdicionarLog("Atualizando IBPT...", "INFO");
                    // The last step of the cycle. It does real work only when 30 days have passed
                    // since the stored IBPT date.
                    atualizaIBPT();
                }
                catch (Exception ex)
                {
                    AdicionarLog($"Erro no ciclo {cicloExecucao}: " + ex.Message, "ERRO");
                }

                AdicionarLog($"═══ Ciclo {cicloExecucao} concluído - Aguardando 6 horas ═══", "FIM");
                cicloExecucao++;
                // 21,600,000 ms is 6 h × 3,600 s × 1,000 ms. The wait starts after all steps
                // finish, so cycles begin more than six hours apart.
                Thread.Sleep(21600000);
            }
        }

        /// <summary>
        /// Records on the remote database that this program started, then mirrors the local list of
        /// active users under the remote client code. Nothing happens unless conexao.IsConnected()
        /// is true. The user mirror is skipped when codigoClienteObvaNo is empty or there are no
        /// active users. Any exception is logged and swallowed.
        /// </summary>
        void enviaDadoServidorObvaNo(string codigoClienteObvaNo)
        {
            try
            {
                AdicionarLog("Iniciando envio de dados para servidor ObvaNo...", "API");
                Conexao conexao = new Conexao();
                ConexaoNuvem connNuvem = new ConexaoNuvem();
                bool naoPodeAbrirNuvem = false;

                Task<bool> conexaoNuvemRapidaTask = Task.Run(() =>
                {
                    try
                    {
                        connNuvem.conectar();
                        connNuvem.desconectar();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                });

                // IsConnected is checked on the local connection object. When it returns false the
                // method does nothing beyond its first log line.
                if (conexao.IsConnected())
                {
                    List<usuarioSistema> listaUsuarios = new List<usuarioSistema>();

                    AdicionarLog("Enviando dados de abertura do Tarefas...", "SUCESSO");
                    connNuvem.desconectar();

                    // The timestamp comes from getdate() on the remote server, not from the local
                    // clock.
                    string sql = "update Cliente set DataHoraUltimaAberturaTarefas = getdate() where Codigo = @CodCliente";

                    SqlCommand cmd = new SqlCommand(sql, connNuvem.conectar());
                    cmd.Parameters.AddWithValue("@CodCliente", codigoClienteObvaNo);
                    cmd.ExecuteNonQuery();
                    connNuvem.desconectar();

                    AdicionarLog("Enviado informação da abertura do Tarefas!", "SUCESSO");

                    conexao.desconectar();
                    string sqlConsultaUsuarios = "Select Usuario from Usuario where Inativo = 'N'";
                    SqlCommand consultaUsuarios = new SqlCommand(sqlConsultaUsuarios, conexao.conectar());
                    conexao.conectar();

                    using (IDataReader dr = consultaUsuarios.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            usuarioSistema u = new usuarioSistema
                            {
                                Usuario = dr["Usuario"].ToString()
                            };
                            listaUsuarios.Add(u);
                        }
                    }
                    conexao.desconectar();

                    // Both a non-empty user list and a known client code are needed. With no
                    // active users locally, the remote rows are left untouched rather than
                    // cleared.
                    if (listaUsuarios.Count > 0)
                    {
                        if (codigoClienteObvaNo != "")
                        {
                            AdicionarLog("Inicia envio de usuários para o banco da ObvaNo!", "SUCESSO");

                            // Delete-then-insert replaces the client's remote user list wholesale,
                            // so a user made inactive locally disappears remotely on the next run.
                            // An error after the delete leaves the remote list partly rebuilt
                            // until the next cycle.
                            string sqlDelete = "delete from UsuarioClienteObvaNo where CodCliente = @CodCliente";

                            SqlCommand cmdDelete = new SqlCommand(sqlDelete, connNuvem.conectar());
                            cmdDelete.Parameters.AddWithValue("@CodCliente", codigoClienteObvaNo);
                            cmdDelete.ExecuteNonQuery();

                            AdicionarLog("Deletando usuários!", "SUCESSO");

                            AdicionarLog($"Enviando {listaUsuarios.Count} usuário(s) para servidor ObvaNo...", "API");
                            connNuvem.conectar();

                            // One INSERT per local row. The query is not DISTINCT, so a user name
                            // that appears twice locally is inserted twice remotely.
                            foreach (usuarioSistema usuario in listaUsuarios)
                            {
                                AdicionarLog("Enviando usuário " + usuario.Usuario, "SUCESSO");

                                string sqlInsert = "INSERT INTO UsuarioClienteObvaNo (CodCliente, Usuario) VALUES (@CodCliente, @Usuario)";

                                SqlCommand cmdInsert = new SqlCommand(sqlInsert, connNuvem.conectar());
                                cmdInsert.Parameters.AddWithValue("@CodCliente", codigoClienteObvaNo);
                                cmdInsert.Parameters.AddWithValue("@Usuario", usuario.Usuario);
                                cmdInsert.ExecuteNonQuery();
                            }

                            connNuvem.desconectar();

                            AdicionarLog("Dados enviados com sucesso!", "SUCESSO");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                AdicionarLog("Erro ao enviar dados para o servidor: " + ex.Message, "ERRO");
            }
        }

        // ==================== EVENTOS ====================

        private void btnMinimizar_Click(object sender, EventArgs e)
        {
            // Hides the window to the tray. Only the notify icon's double-click handler, set in
            // ConfigurarNotifyIcon, brings it back. The balloon is requested for 3,000 ms.
            this.WindowState = FormWindowState.Minimized;
            this.Hide();
            this.ShowInTaskbar = false;
            notifyTarefas.ShowBalloonTip(3000, "Monitor em Execução",
                "O sistema continua monitorando em segundo plano", ToolTipIcon.Info);
        }

        private void btnPausar_Click(object sender, EventArgs e)
        {
            // The flag changes only visible state here: button text and colour, the status label,
            // the progress bar and a log line.
            sistemaPausado = !sistemaPausado;

            if (sistemaPausado)
            {
                btnPausar.Text = "▶\uFE0F  Retomar";
                btnPausar.BackColor = Color.FromArgb(16, 185, 129);
                lblStatus.Text = "⏸ Sistema Pausado";
                lblStatus.ForeColor = Color.FromArgb(245, 158, 11);
                // Hiding the progress bar also stops the dot animation, because timerAnimacao_Tick
                // checks progressBarStatus.Visible as well as the flag.
                progressBarStatus.Visible = false;
                AdicionarLog("Sistema pausado pelo usuário", "AVISO");
            }
            else
            {
                btnPausar.Text = "⏸\uFE0F  Pausar";
                btnPausar.BackColor = Color.FromArgb(245, 158, 11);
                lblStatus.Text = "● Sistema em Execução";
                lblStatus.ForeColor = Color.FromArgb(16, 185, 129);
                progressBarStatus.Visible = true;
                AdicionarLog("Sistema retomado pelo usuário", "SUCESSO");
            }
        }

        private void btnExportar_Click(object sender, EventArgs e)
        {
            try
            {
                // The default name embeds the current date and time in yyyyMMdd_HHmmss form, so
                // repeated exports do not collide.
                using (SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "Arquivo de Texto|*.txt|Arquivo de Log|*.log|Todos os Arquivos|*.*",
                    Title = "Exportar Logs",
                    FileName = $"ObvaNo_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                })
                {
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        // Exports only what the on-screen box still holds. AdicionarLog drops old
                        // lines once the box passes 1,000 lines, so earlier entries are not in the
                        // file.
                        File.WriteAllText(saveDialog.FileName, txtLog.Text, System.Text.Encoding.UTF8);
                        MessageBox.Show(
                            $"Logs exportados com sucesso!\n\nArquivo: {saveDialog.FileName}",
                            "Exportação Concluída",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

                        // This line is logged after the file is written, so it does not appear in
                        // the exported file itself.
                        AdicionarLog($"Logs exportados para: {saveDialog.FileName}", "SUCESSO");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erro ao exportar logs:\n{ex.Message}",
                    "Erro de Exportação",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                AdicionarLog($"Erro ao exportar logs: {ex.Message}", "ERRO");
            }
        }

        /// <summary>
        /// Cycles the trailing dots of the status label on each tick of the 50 ms timer: none, one,
        /// two, three, then none again. The EndsWith checks must go from longest to shortest,
        /// because text ending in "..." also ends in ".." and ".".
        /// </summary>
        private void timerAnimacao_Tick(object sender, EventArgs e)
        {
            // Animação de "pulsação" no status
            if (!sistemaPausado && progressBarStatus.Visible)
            {
                if (lblStatus.Text.EndsWith("..."))
                    lblStatus.Text = "● Sistema em Execução";
                else if (lblStatus.Text.EndsWith(".."))
                    lblStatus.Text = "● Sistema em Execução...";
                else if (lblStatus.Text.EndsWith("."))
                    lblStatus.Text = "● Sistema em Execução..";
                else
                    lblStatus.Text = "● Sistema em Execução.";
            }
        }

        /// <summary>
        /// Registers the tray double-click handler once, at load. A second call would attach a
        /// second handler, and the restore would run twice per double-click.
        /// </summary>
        private void ConfigurarNotifyIcon()
        {
            notifyTarefas.DoubleClick += (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
                this.BringToFront();
            };
        }

        /// <summary>
        /// Refreshes the national, imported and state tax rates of every NCM used by products, at
        /// most once every 30 days. The stored DataUltimaAtualizacaoIBPTax is read as dd/MM/yyyy
        /// text. When it plus 30 days is not in the future, the state of company 1 drives one
        /// consultaNCM call per distinct NCM. The date is restamped after a full pass, when there
        /// is no NCM, or at the first NCM whose query reports failure. Any of these pushes the next
        /// attempt 30 days out.
        /// </summary>
        private void atualizaIBPT()
        {
            AdicionarLog("Verificando necessidade de atualização IBPT...", "INFO");
            try
            {
                Conexao conexao = new Conexao();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conexao.conectar();

                // SQL Server style 103 renders the date as dd/MM/yyyy. DateTime.Parse then reads
                // that text with the thread's current culture.
                string Data = parametro.buscaParamentrosString("convert(varchar, DataUltimaAtualizacaoIBPTax, 103)");
                var data = DateTime.Parse(Data);
                var DataCalc = data.AddDays(30);

                // A stored date 29 days ago gives a DataCalc in the future and the update is
                // skipped. A date 30 or more days ago starts it.
                if (DataCalc <= DateTime.Now)
                {
                    AdicionarLog($"Última atualização IBPT: {data:dd/MM/yyyy} - Iniciando atualização", "INICIO");

                    BuscaCampoTabela campo = new BuscaCampoTabela();
                    // Reads Estado from the Empresa row with key 1, and only that state's rates
                    // are fetched. An empty state ends the method without restamping the date, so
                    // the update is tried again next cycle.
                    string estado = campo.buscaCampoTabela("Estado", "Empresa", "1");

                    if (estado == "")
                    {
                        AdicionarLog("Estado da empresa não encontrado - Cancelando atualização IBPT", "AVISO");
                        return;
                    }

                    List<ImportarIBPT.listNCM> listaNCM = new List<ImportarIBPT.listNCM>();
                    listaNCM.Clear();
                    try
                    {
                        conexao.desconectar();
                        // DISTINCT avoids querying the same NCM twice. Rows with an empty NCM are
                        // excluded, and NULL ones are excluded too, because NULL != '' never
                        // evaluates to true.
                        string sql = "select distinct(NCM) from Produto where NCM != ''";
                        SqlCommand cmmd = new SqlCommand(sql, conexao.conectar());
                        conexao.conectar();

                        SqlDataReader dr = cmmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                ImportarIBPT.listNCM ls = new ImportarIBPT.listNCM();
                                ls.ncm = dr["NCM"].ToString();
                                listaNCM.Add(ls);
                            }
                        }
                        AdicionarLog($"{listaNCM.Count} NCMs encontrados para atualização", "INFO");
                    }
                    catch (Exception erro)
                    {
                        // A failure while listing NCMs leaves listaNCM empty. The else branch
                        // further down then restamps the date as if there were nothing to update.
                        AdicionarLog("Erro ao buscar NCMs: " + erro.Message, "ERRO");
                    }

                    Principal.Classes.IBPT cl = new Principal.Classes.IBPT();

                    if (listaNCM.Count > 0)
                    {
                        int atualizados = 0;
                        int erros = 0;

                        for (int i = 0; i < listaNCM.Count; i++)
                        {
                            try
                            {
                                Principal.Classes.GenericResult<Principal.Classes.ibptax> x = cl.consultaNCM(listaNCM[i].ncm, estado, "");

                                // Success false is treated as fatal for the whole pass. The date
                                // is stamped and the method returns, so later NCMs wait for the
                                // next 30-day window.
                                if (x.Success)
                                {
                                    conexao.desconectar();
                                    conexao.conectar();
                                    // cmd is reused for every update, so Parameters is cleared
                                    // before the four values are added again.
                                    cmd.Parameters.Clear();
                                    cmd.CommandText = "update NCM set AliqNacIBPTax = @AliqNac, " +
                                        "AliqImpIBPTax = @AliqImp, " +
                                        "AliqEstIBPTax = @AliqEst, " +
                                        "DataUltimaAtualizacaoAliquota = getdate() where NCM = @NCM";
                                    cmd.Parameters.AddWithValue("@AliqNac", Convert.ToString(x.Result.Nacional) ?? "");
                                    cmd.Parameters.AddWithValue("@AliqImp", Convert.ToString(x.Result.Importado) ?? "");
                                    cmd.Parameters.AddWithValue("@AliqEst", Convert.ToString(x.Result.Estadual) ?? "");
                                    cmd.Parameters.AddWithValue("@NCM", listaNCM[i].ncm);
                                    cmd.ExecuteNonQuery();
                                    conexao.desconectar();
                                    atualizados++;
                                }
                                else
                                {
                                    erros++;
                                    AdicionarLog($"Falha ao consultar NCM {listaNCM[i].ncm}", "AVISO");

                                    conexao.desconectar();
                                    conexao.conectar();
                                    cmd.CommandText = "update Parametros_tb set DataUltimaAtualizacaoIBPTax = getdate()";
                                    cmd.ExecuteNonQuery();
                                    conexao.desconectar();
                                    return;
                                }


                            }
                            catch (Exception erro)
                            {
                                // Exceptions, unlike a Success=false result, are counted and the
                                // loop moves on to the next NCM. When there is an inner exception,
                                // its message replaces the outer one in the log.
                                erros++;
                                string msgErro = erro.Message;
                                if (erro.InnerException != null)
                                    msgErro = erro.InnerException.Message;

                                AdicionarLog($"Erro ao atualizar NCM {listaNCM[i].ncm}: {msgErro}", "ERRO");
                            }
                        }

                        conexao.desconectar();
                        conexao.conectar();
                        // Reached only when every NCM was either updated or threw, so the success
                        // and error counts logged below add up to listaNCM.Count.
                        cmd.CommandText = "update Parametros_tb set DataUltimaAtualizacaoIBPTax = getdate()";
                        cmd.ExecuteNonQuery();
                        conexao.desconectar();

                        AdicionarLog($"Atualização IBPT concluída - Sucessos: {atualizados}, Erros: {erros}", "SUCESSO");
                    }
                    else
                    {
                        conexao.desconectar();
                        conexao.conectar();
                        // The same restamp as after a full pass. Without it, a product table with
                        // no NCM values would repeat this branch every six hours.
                        cmd.CommandText = "update Parametros_tb set DataUltimaAtualizacaoIBPTax = getdate()";
                        cmd.ExecuteNonQuery();
                        conexao.desconectar();
                        AdicionarLog("Nenhum NCM encontrado para atualizar", "AVISO");
                    }
                }
                else
                {
                    AdicionarLog($"IBPT não precisa atualização - Última: {data:dd/MM/yyyy}", "INFO");
                }
            }
            catch (Exception erro)
            {
                AdicionarLog("Erro geral na atualização IBPT: " + erro.Message, "ERRO");
            }
        }

        /// <summary>
        /// Pushes locally untransferred products to the database reached through
        /// ConexaoTransferencia, together with sections, EANs and company-1 prices. It runs only
        /// when ENVIA_RECEBE_TRANSFERENCIA_PRODUTOS is E. All data is read into memory first and
        /// then written remotely. Products are flagged ProdutoTransferido = 'S' locally only at the
        /// very end, so an error midway leaves the whole batch pending for the next cycle. Every
        /// remote write deletes before it inserts, so a repeated run does not duplicate rows.
        /// </summary>
        private void enviaProdutosTransferencia()
        {
            string buscaTransferenciaProduto = pd.buscaParametroDinamicoThreadSafe(
                "ENVIA_RECEBE_TRANSFERENCIA_PRODUTOS",
                0,
                "TRANSFERENCIA_PRODUTOS",
                "ENVIA PRODUTOS PARA OUTRA EMPRESA OU RECEBE INFORMAÇÕES DOS PRODUTOS. E=ENVIA R=RECEBE N=NÃO ENVIA E NEM RECEBE. PADRÃO=N",
                "N");

            // R and N both lead to the else branch below; this method has no receiving path.
            if (buscaTransferenciaProduto == "E")
            {
                AdicionarLog("Iniciando transferência de produtos para nuvem...", "INICIO");
                try
                {
                    Conexao conexao = new Conexao();
                    ConexaoTransferencia conexaoTransferencia = new ConexaoTransferencia();
                    SqlCommand cmdTransferencia = new SqlCommand();
                    cmdTransferencia.Connection = conexaoTransferencia.conectar();

                    List<secaoTransferencia> listaSecoes = new List<secaoTransferencia>();
                    List<produtosTransferencia> listaProdutos = new List<produtosTransferencia>();
                    List<precoTransferencia> listaPreco = new List<precoTransferencia>();
                    List<EANTransferencia> listaEAN = new List<EANTransferencia>();

                    AdicionarLog("Buscando seções para transferência...", "DB");
                    conexao.desconectar();
                    // All sections are read, not only those used by pending products, because the
                    // remote Secao table is wiped and rebuilt from this list.
                    string sqlSecoesTransferencia = "select Codigo, Descricao from Secao";
                    SqlCommand cmdSecao = new SqlCommand(sqlSecoesTransferencia, conexao.conectar());
                    conexao.conectar();
                    SqlDataReader drSecao = cmdSecao.ExecuteReader();
                    if (drSecao.HasRows)
                    {
                        while (drSecao.Read())
                        {
                            secaoTransferencia ls = new secaoTransferencia();
                            ls.codigo = drSecao["Codigo"].ToString();
                            ls.descricao = drSecao["Descricao"].ToString();
                            listaSecoes.Add(ls);
                        }
                    }
                    conexao.desconectar();
                    AdicionarLog($"{listaSecoes.Count} seções encontradas", "INFO");

                    AdicionarLog("Buscando produtos não transferidos...", "DB");
                    conexao.desconectar();
                    // ISNULL makes a product whose flag was never set count as pending, so new
                    // rows with a NULL flag are included.
                    string sqlProdutoTransferencia = "select Codigo, Descricao, CodSecao, Unidade, NCM, ProdutoBal, TipoBalanca, CodigoBalanca, Ativo, CodTributacao, DescricaoBalanca, PermiteDecimal, DescricaoResumida from Produto where isnull(ProdutoTransferido,'N') = 'N'";
                    SqlCommand cmdProdutoTransferencia = new SqlCommand(sqlProdutoTransferencia, conexao.conectar());
                    conexao.conectar();
                    SqlDataReader drProdutoTransferencia = cmdProdutoTransferencia.ExecuteReader();
                    if (drProdutoTransferencia.HasRows)
                    {
                        while (drProdutoTransferencia.Read())
                        {
                            produtosTransferencia p = new produtosTransferencia();
                            p.codigo = drProdutoTransferencia["Codigo"].ToString();
                            p.descricao = drProdutoTransferencia["Descricao"].ToString();
                            p.codSecao = drProdutoTransferencia["CodSecao"].ToString();
                            p.unidade = drProdutoTransferencia["Unidade"].ToString();
                            p.NCM = drProdutoTransferencia["NCM"].ToString();
                            p.produtoBalanca = drProdutoTransferencia["ProdutoBal"].ToString();
                            p.tipoBalanca = drProdutoTransferencia["TipoBalanca"].ToString();
                            p.codigoBalanca = drProdutoTransferencia["CodigoBalanca"].ToString();
                            p.ativo = drProdutoTransferencia["Ativo"].ToString();
                            p.codTributacao = drProdutoTransferencia["CodTributacao"].ToString();
                            p.descricaoBalanca = drProdutoTransferencia["DescricaoBalanca"].ToString();
                            p.permiteDecimal = drProdutoTransferencia["PermiteDecimal"].ToString();
                            p.descricaoResumida = drProdutoTransferencia["DescricaoResumida"].ToString();
                            listaProdutos.Add(p);
                        }
                    }
                    conexao.desconectar();
                    AdicionarLog($"{listaProdutos.Count} produtos para transferir", "INFO");

                    // With no pending products, nothing at all is written remotely, sections
                    // included.
                    if (listaProdutos.Count > 0)
                    {
                        AdicionarLog("Buscando preços dos produtos...", "DB");
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexao.desconectar();
                            // Only company 1 prices are read. A product without such a row simply
                            // gets no price rows remotely.
                            string sqlPreco = "select Codigo, CodProduto, CodEmp, isnull(PrecoCusto,0) PrecoCusto, isnull(PrecoVenda,0) PrecoVenda, isnull(PrecoVendaPrazo,0) PrecoVendaPrazo from ProdutoPreco where CodProduto = @CodProduto and CodEmp = 1";
                            SqlCommand cmdPreco = new SqlCommand(sqlPreco, conexao.conectar());
                            cmdPreco.Parameters.AddWithValue("@CodProduto", listaProdutos[i].codigo);
                            conexao.conectar();
                            SqlDataReader drPreco = cmdPreco.ExecuteReader();
                            if (drPreco.HasRows)
                            {
                                while (drPreco.Read())
                                {
                                    precoTransferencia pt = new precoTransferencia();
                                    // decimal.Parse reads the text that ToString produced under
                                    // the same current culture, so the conversion round-trips.
                                    decimal custo = decimal.Parse(drPreco["PrecoCusto"].ToString());
                                    decimal preco = decimal.Parse(drPreco["PrecoVenda"].ToString());
                                    decimal preco2 = decimal.Parse(drPreco["PrecoVendaPrazo"].ToString());

                                    pt.codigo = drPreco["Codigo"].ToString();
                                    pt.codProduto = drPreco["CodProduto"].ToString();
                                    pt.codEmp = drPreco["CodEmp"].ToString();
                                    // N2 rounds to two decimals and adds group separators. The
                                    // text is converted back to dot-decimal form before the remote
                                    // insert further down.
                                    pt.precoCusto = custo.ToString("N2");
                                    pt.precoVenda = preco.ToString("N2");
                                    pt.precoPrazo = preco2.ToString("N2");
                                    listaPreco.Add(pt);
                                }
                            }
                            conexao.desconectar();
                        }
                        AdicionarLog($"{listaPreco.Count} preços encontrados", "INFO");

                        AdicionarLog("Buscando EANs dos produtos...", "DB");
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexao.desconectar();
                            string sqlEAN = "select Codigo, EAN, CodProduto from EAN where CodProduto = @CodProduto";
                            SqlCommand cmdEAN = new SqlCommand(sqlEAN, conexao.conectar());
                            cmdEAN.Parameters.AddWithValue("@CodProduto", listaProdutos[i].codigo);
                            conexao.conectar();
                            SqlDataReader drEAN = cmdEAN.ExecuteReader();
                            if (drEAN.HasRows)
                            {
                                while (drEAN.Read())
                                {
                                    EANTransferencia e = new EANTransferencia();
                                    e.codigo = drEAN["Codigo"].ToString();
                                    e.EAN = drEAN["EAN"].ToString();
                                    e.codigoProduto = drEAN["CodProduto"].ToString();
                                    listaEAN.Add(e);
                                }
                            }
                            conexao.desconectar();
                        }
                        AdicionarLog($"{listaEAN.Count} EANs encontrados", "INFO");

                        // If there are no local sections, the remote Secao table is left as it is
                        // rather than cleared.
                        if (listaSecoes.Count > 0)
                        {
                            AdicionarLog("Transferindo seções para nuvem...", "API");
                            conexaoTransferencia.desconectar();
                            conexaoTransferencia.conectar();
                            cmdTransferencia.Parameters.Clear();
                            // Deletes every remote section, not just the matching codes, so the
                            // remote table ends up mirroring the local Secao list exactly.
                            cmdTransferencia.CommandText = "delete from Secao";
                            cmdTransferencia.ExecuteNonQuery();
                            conexaoTransferencia.desconectar();

                            for (int i = 0; i < listaSecoes.Count; i++)
                            {
                                conexaoTransferencia.desconectar();
                                conexaoTransferencia.conectar();
                                cmdTransferencia.Parameters.Clear();
                                cmdTransferencia.CommandText = "insert into Secao (Codigo, Descricao) values (@Codigo, @Descricao)";
                                cmdTransferencia.Parameters.AddWithValue("@Codigo", listaSecoes[i].codigo);
                                cmdTransferencia.Parameters.AddWithValue("@Descricao", listaSecoes[i].descricao);
                                cmdTransferencia.ExecuteNonQuery();
                                conexaoTransferencia.desconectar();
                            }
                            AdicionarLog($"{listaSecoes.Count} seções transferidas", "SUCESSO");
                        }

                        AdicionarLog("Transferindo produtos para nuvem...", "API");
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexaoTransferencia.desconectar();
                            conexaoTransferencia.conectar();
                            cmdTransferencia.Parameters.Clear();
                            // Delete then insert acts as an upsert keyed by Codigo. The remote
                            // copy is always written with ProdutoTransferido 'N'.
                            cmdTransferencia.CommandText = "delete from Produto where Codigo = @Codigo";
                            cmdTransferencia.Parameters.AddWithValue("@Codigo", listaProdutos[i].codigo);
                            cmdTransferencia.ExecuteNonQuery();
                            conexaoTransferencia.desconectar();

                            conexaoTransferencia.desconectar();
                            conexaoTransferencia.conectar();
                            cmdTransferencia.Parameters.Clear();
                            cmdTransferencia.CommandText = "insert into Produto (Codigo, Descricao, CodSecao, Unidade, NCM, ProdutoBal, TipoBalanca, CodigoBalanca, Ativo, CodTributacao, DescricaoBalanca, PermiteDecimal, DescricaoResumida, ProdutoTransferido) values (@Codigo, @Descricao, @CodSecao, @Unidade, @NCM, @ProdutoBal, @TipoBalanca, @CodigoBalanca, @Ativo, @CodTributacao, @DescricaoBalanca, @PermiteDecimal, @DescricaoResumida, 'N')";
                            cmdTransferencia.Parameters.AddWithValue("@Codigo", listaProdutos[i].codigo);
                            cmdTransferencia.Parameters.AddWithValue("@Descricao", listaProdutos[i].descricao);
                            cmdTransferencia.Parameters.AddWithValue("@CodSecao", listaProdutos[i].codSecao);
                            cmdTransferencia.Parameters.AddWithValue("@Unidade", listaProdutos[i].unidade);
                            cmdTransferencia.Parameters.AddWithValue("@NCM", listaProdutos[i].NCM);
                            cmdTransferencia.Parameters.AddWithValue("@ProdutoBal", listaProdutos[i].produtoBalanca);
                            cmdTransferencia.Parameters.AddWithValue("@TipoBalanca", listaProdutos[i].tipoBalanca);
                            cmdTransferencia.Parameters.AddWithValue("@CodigoBalanca", listaProdutos[i].codigoBalanca);
                            cmdTransferencia.Parameters.AddWithValue("@Ativo", listaProdutos[i].ativo);
                            cmdTransferencia.Parameters.AddWithValue("@CodTributacao", listaProdutos[i].codTributacao);
                            cmdTransferencia.Parameters.AddWithValue("@DescricaoBalanca", listaProdutos[i].descricaoBalanca);
                            cmdTransferencia.Parameters.AddWithValue("@PermiteDecimal", listaProdutos[i].permiteDecimal);
                            cmdTransferencia.Parameters.AddWithValue("@DescricaoResumida", listaProdutos[i].descricaoResumida);
                            cmdTransferencia.ExecuteNonQuery();
                            conexaoTransferencia.desconectar();
                        }
                        AdicionarLog($"{listaProdutos.Count} produtos transferidos", "SUCESSO");

                        AdicionarLog("Transferindo EANs para nuvem...", "API");
                        int contEANs = 0;
                        // For each product, its remote EANs are deleted first, then every
                        // in-memory EAN whose codigoProduto matches is inserted. A product with no
                        // local EANs left ends up with none remotely.
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexaoTransferencia.desconectar();
                            conexaoTransferencia.conectar();
                            cmdTransferencia.Parameters.Clear();
                            cmdTransferencia.CommandText = "delete from EAN where CodProduto = @CodProduto";
                            cmdTransferencia.Parameters.AddWithValue("@CodProduto", listaProdutos[i].codigo);
                            cmdTransferencia.ExecuteNonQuery();
                            conexaoTransferencia.desconectar();
                            for (int j = 0; j < listaEAN.Count; j++)
                            {
                                if (listaEAN[j].codigoProduto == listaProdutos[i].codigo)
                                {
                                    conexaoTransferencia.desconectar();
                                    conexaoTransferencia.conectar();
                                    cmdTransferencia.Parameters.Clear();
                                    cmdTransferencia.CommandText = "insert into EAN (Codigo, EAN, CodProduto) values (@Codigo, @EAN, @CodProduto)";
                                    cmdTransferencia.Parameters.AddWithValue("@Codigo", listaEAN[j].codigo);
                                    cmdTransferencia.Parameters.AddWithValue("@EAN", listaEAN[j].EAN);
                                    cmdTransferencia.Parameters.AddWithValue("@CodProduto", listaEAN[j].codigoProduto);
                                    cmdTransferencia.ExecuteNonQuery();
                                    conexaoTransferencia.desconectar();
                                    contEANs++;
                                }
                            }
                        }
                        AdicionarLog($"{contEANs} EANs transferidos", "SUCESSO");

                        AdicionarLog("Transferindo preços para nuvem...", "API");
                        int contPrecos = 0;
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexaoTransferencia.desconectar();
                            conexaoTransferencia.conectar();
                            cmdTransferencia.Parameters.Clear();
                            cmdTransferencia.CommandText = "delete from ProdutoPreco where CodProduto = @CodProduto";
                            cmdTransferencia.Parameters.AddWithValue("@CodProduto", listaProdutos[i].codigo);
                            cmdTransferencia.ExecuteNonQuery();
                            conexaoTransferencia.desconectar();
                            for (int j = 0; j < listaPreco.Count; j++)
                            {
                                if (listaPreco[j].codProduto == listaProdutos[i].codigo)
                                {
                                    // Converts comma-decimal N2 text back to dot-decimal:
                                    // "1.234,50" first loses the thousands dot to become
                                    // "1234,50", then becomes "1234.50". This relies on the
                                    // current culture writing a comma as the decimal separator and
                                    // a dot as the group separator.
                                    string preco = listaPreco[j].precoVenda;
                                    preco = preco.Replace(".", "");
                                    preco = preco.Replace(',', '.');

                                    string precoCusto = listaPreco[j].precoCusto;
                                    precoCusto = precoCusto.Replace(".", "");
                                    precoCusto = precoCusto.Replace(',', '.');

                                    string precoPrazo = listaPreco[j].precoPrazo;
                                    precoPrazo = precoPrazo.Replace(".", "");
                                    precoPrazo = precoPrazo.Replace(',', '.');

                                    conexaoTransferencia.desconectar();
                                    conexaoTransferencia.conectar();
                                    cmdTransferencia.Parameters.Clear();
                                    cmdTransferencia.CommandText = "insert into ProdutoPreco (Codigo, CodProduto, CodEmp, PrecoCusto, PrecoVenda, PrecoVendaPrazo) values (@Codigo, @CodProduto, @CodEmp, @PrecoCusto, @PrecoVenda, @PrecoVendaPrazo)";
                                    cmdTransferencia.Parameters.AddWithValue("@Codigo", listaPreco[j].codigo);
                                    cmdTransferencia.Parameters.AddWithValue("@CodProduto", listaPreco[j].codProduto);
                                    cmdTransferencia.Parameters.AddWithValue("@CodEmp", listaPreco[j].codEmp);
                                    cmdTransferencia.Parameters.AddWithValue("@PrecoCusto", precoCusto);
                                    cmdTransferencia.Parameters.AddWithValue("@PrecoVenda", preco);
                                    cmdTransferencia.Parameters.AddWithValue("@PrecoVendaPrazo", precoPrazo);
                                    cmdTransferencia.ExecuteNonQuery();
                                    conexaoTransferencia.desconectar();
                                    contPrecos++;
                                }
                            }
                        }
                        AdicionarLog($"{contPrecos} preços transferidos", "SUCESSO");

                        AdicionarLog("Atualizando status dos produtos locais...", "DB");
                        // Runs after every remote write. A failure anywhere above leaves all
                        // products of this batch pending for the next cycle.
                        for (int i = 0; i < listaProdutos.Count; i++)
                        {
                            conexao.desconectar();
                            comando.Connection = conexao.conectar();
                            comando.Parameters.Clear();
                            comando.CommandText = "update Produto set ProdutoTransferido = 'S' where Codigo = @Codigo";
                            comando.Parameters.AddWithValue("@Codigo", listaProdutos[i].codigo);
                            comando.ExecuteNonQuery();
                            conexao.desconectar();
                        }

                        AdicionarLog("Transferência de produtos concluída com sucesso!", "SUCESSO");
                    }
                    else
                    {
                        AdicionarLog("Nenhum produto pendente de transferência", "INFO");
                    }
                }
                catch (Exception erro)
                {
                    AdicionarLog("Erro na transferência de produtos: " + erro.Message, "ERRO");
                }
            }
            else
            {
                AdicionarLog("Transferência de produtos desabilitada nos parâmetros", "INFO");
            }
        }

        /// <summary>
        /// Writes a full SQL Server backup of the configured database into a fixed local folder,
        /// rotating among three file slots numbered by the SEQUENCIA ini key. The file is then
        /// copied to PASTABACKUP, uploaded by FTP when larger than 1 KB, and recorded locally and
        /// remotely. The method returns early when the ini names no database, names Nuvem, or names
        /// no server. The exception types are split only to word the log line; each one ends the
        /// backup and passes through the finally that closes the connection.
        /// </summary>
        private void efeturaBackup(string nomeempresa)
        {
            Principal.Conexao cc = null;
            SqlConnection connBackup = null;
            string caminho = "";
            string pastaBackup = @"C:\ObvaNo";

            AdicionarLog($"Iniciando backup - Empresa: {nomeempresa}", "INFO");

            try
            {
                cc = new Conexao();

                int sequencia = 1;
                string sequenciaIni = ini.IniReadValue("BACKUP", "SEQUENCIA");

                // A missing or non-numeric value leaves sequencia at 1.
                if (!string.IsNullOrEmpty(sequenciaIni) &&
                    int.TryParse(sequenciaIni, out int seq))
                {
                    sequencia = seq;
                }

                // Values 1 to 3 are used as they are; 4 or more wraps to 1. Together with the +1
                // written after a good backup, the slots rotate 1, 2, 3, 1: after slot 3 the ini
                // holds 4, and the next run resets it.
                if (sequencia >= 4)
                {
                    sequencia = 1;
                    ini.IniWriteValue("BACKUP", "SEQUENCIA", "1");
                }
                string banco = ini.IniReadValue("CONEXAO", "Banco");
                // An empty name or Nuvem in any letter case ends the backup. This check comes
                // after the sequence reset above, so on such runs the ini may already have been
                // rewritten to 1.
                if (string.IsNullOrEmpty(banco) ||
                    banco.Equals("Nuvem", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string servidor = ini.IniReadValue("CONEXAO", "Servidor");
                if (string.IsNullOrEmpty(servidor))
                    return;

                if (string.IsNullOrEmpty(nomeempresa))
                    nomeempresa = "Backup";

                // Characters that are invalid or awkward in file names become underscores; for
                // example, "Loja A/B." becomes "Loja_A_B_".
                nomeempresa = nomeempresa.Replace(" ", "_")
                                         .Replace(".", "_")
                                         .Replace(",", "_")
                                         .Replace("-", "_")
                                         .Replace("/", "_")
                                         .Replace("\\", "_")
                                         .Replace(":", "_")
                                         .Replace("*", "_")
                                         .Replace("?", "_")
                                         .Replace("\"", "_")
                                         .Replace("<", "_")
                                         .Replace(">", "_")
                                         .Replace("|", "_");


                // The check skips CreateDirectory when the folder already exists. CreateDirectory
                // itself also creates any missing parent folders.
                if (!Directory.Exists(pastaBackup))
                    Directory.CreateDirectory(pastaBackup);

                caminho = Path.Combine(
                    pastaBackup,
                    $"{nomeempresa}_{sequencia}.bkp");

                // The slot file is deleted first so the backup writes a fresh file. If it is
                // locked or read-only beyond what SetAttributes clears, a timestamped name is used
                // instead and the slot file stays in place.
                if (File.Exists(caminho))
                {
                    try
                    {
                        File.SetAttributes(caminho, FileAttributes.Normal);
                        File.Delete(caminho);
                    }
                    catch
                    {
                        caminho = Path.Combine(
                            pastaBackup,
                            $"{nomeempresa}_{sequencia}_{DateTime.Now:yyyyMMddHHmmss}.bkp");
                    }
                }

                // Plain concatenation, so the string returned by StringConexao must end with a
                // semicolon for the extra keyword to parse.
                string connectionString =
                    Conexao.StringConexao("CONEXAO") + "Connection Timeout=300;";

                connBackup = new SqlConnection(connectionString);

                connBackup.Open();

                // A database name cannot be a parameter, so it is bracket-quoted with any ]
                // doubled: a]b becomes [a]]b]. The path goes in as @Caminho. FORMAT and INIT
                // overwrite any existing media in the file, and STATS = 10 reports progress every
                // 10 percent.
                string sqlBackup = $@"
            BACKUP DATABASE [{banco.Replace("]", "]]")}] 
            TO DISK = @Caminho 
            WITH FORMAT, 
                 INIT, 
                 STATS = 10";

                using (SqlCommand cmdBackup = new SqlCommand(sqlBackup, connBackup))
                {
                    cmdBackup.CommandTimeout = 1800; // 30 minutos
                    cmdBackup.Parameters.AddWithValue("@Caminho", caminho);
                    cmdBackup.ExecuteNonQuery();
                }

                connBackup.Close();
                connBackup.Dispose();
                connBackup = null;

                // TO DISK is resolved on the SQL Server machine. This existence check passes only
                // when the server writes to a file system this program sees at the same path.
                if (!File.Exists(caminho))
                {
                    LogErro($"Backup não foi criado: {caminho}");
                    return;
                }

                // Short pause before reading the size. A zero-length file counts as a failed
                // backup.
                Thread.Sleep(3000);

                var file = new FileInfo(caminho);
                if (file.Length == 0)
                {
                    LogErro($"Backup criado mas está vazio: {caminho}");
                    return;
                }

                // The slot counter advances here, before the copy and FTP steps. A later copy or
                // upload failure still moves the next run on to the next slot.
                ini.IniWriteValue("BACKUP", "SEQUENCIA", (sequencia + 1).ToString());

                string pastaBackupIni = ini.IniReadValue("BACKUP", "PASTABACKUP");
                // Abre a tela de configuração se a pasta não estiver definida
                if (string.IsNullOrWhiteSpace(pastaBackupIni))
                {
                    try
                    {
                        Backup f = new Backup();
                        // This method runs on a pool thread, so ShowDialog is invoked on the UI
                        // thread. The ini is read again afterwards to pick up what the dialog
                        // saved. Any error is ignored, and the local copy is skipped if the folder
                        // is still blank.
                        Invoke(new Action(() => f.ShowDialog()));
                        // recarrega depois que salvar
                        pastaBackupIni = ini.IniReadValue("BACKUP", "PASTABACKUP");
                    }
                    catch { }
                }

                // Em último caso, se ainda estiver vazio, cancela a cópia local
                if (!string.IsNullOrWhiteSpace(pastaBackupIni))
                {
                    try
                    {
                        if (!Directory.Exists(pastaBackupIni))
                            Directory.CreateDirectory(pastaBackupIni);

                        // The copy keeps the slot file name, so the destination folder also holds
                        // one file per slot and overwrites it on rotation.
                        string destino = Path.Combine(pastaBackupIni, Path.GetFileName(caminho));

                        if (File.Exists(destino))
                        {
                            File.SetAttributes(destino, FileAttributes.Normal);
                            File.Delete(destino);
                        }

                        // Tenta copiar com retry
                        bool copiado = false;
                        int tentativas = 0;
                        // Up to three attempts. An IOException on the first or second try waits 2
                        // s and retries; the third failure is logged and ends the copy. Other
                        // exception types go straight to the catch below.
                        while (tentativas < 3 && !copiado)
                        {
                            try
                            {
                                File.Copy(caminho, destino, true);
                                copiado = true;
                                LogSucesso($"Backup copiado para: {destino}");
                            }
                            catch (IOException)
                            {
                                tentativas++;
                                if (tentativas < 3)
                                    Thread.Sleep(2000);
                                else
                                    LogErro($"Falha ao copiar backup após {tentativas} tentativas");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogErro($"Erro na cópia local: {ex.Message}");
                    }
                }

                try
                {
                    // Another 2 s pause. The file must still exist and be larger than 1,024 bytes
                    // before it is uploaded; a 1,024-byte file is rejected.
                    Thread.Sleep(2000);
                    if (File.Exists(caminho))
                    {
                        var fileInfo = new FileInfo(caminho);
                        if (fileInfo.Length > 1024)
                        {
                            try
                            {
                                // The user and password come from the BACKUP section of the ini.
                                // The remote target is fixed in the code.
                                ftp.Uploud(
                                "203.0.113.10:2121/BackupClientes",
                                ini.IniReadValue("BACKUP", "USUARIOFTP"),
                                ini.IniReadValue("BACKUP", "SENHAFTP"),
                                caminho);

                                LogSucesso($"Backup enviado via FTP: {Path.GetFileName(caminho)}");
                                // Both registration calls run only after a successful upload, and
                                // each one catches its own errors.
                                RegistrarBackupSincronizadoFtp(caminho, fileInfo.Length);
                                RegistrarBackupSincronizadoObvaNo(caminho, fileInfo.Length);
                            }
                            catch (Exception ex)
                            {
                                LogErro($"Erro ao fazer upload FTP: {ex.Message}");
                            }


                        }
                        else
                        {
                            LogErro($"Arquivo de backup muito pequeno ({fileInfo.Length} bytes)");
                        }
                    }
                    else
                    {
                        LogErro("Arquivo de backup não encontrado para envio FTP");
                    }
                }
                catch (Exception ex)
                {
                    LogErro($"Erro no envio FTP: {ex.Message}");
                }

                AdicionarLog($"backup finalizado - Empresa: {nomeempresa}", "INFO");
            }
            catch (SqlException ex)
            {
                // SqlException.Number is logged so that different server-side backup errors can be
                // told apart in the file.
                LogErro($"Erro SQL: {ex.Message} | Número: {ex.Number}");
            }
            catch (IOException ex)
            {
                LogErro($"Erro de I/O: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                LogErro($"Erro de permissão: {ex.Message}");
            }
            catch (Exception ex)
            {
                LogErro($"Erro geral no backup: {ex.Message}");
            }
            finally
            {
                // Handles the paths where an exception left the connection open. After a normal
                // run connBackup is already null, and this block is skipped.
                if (connBackup != null)
                {
                    try
                    {
                        if (connBackup.State == System.Data.ConnectionState.Open)
                            connBackup.Close();
                        connBackup.Dispose();
                    }
                    catch { }
                }

                try { cc?.desconectar(); } catch { }
            }
        }

        /// <summary>
        /// Appends one timestamped line to a per-month text file in the Logs subfolder of the
        /// backup folder. Every error is swallowed so logging never interrupts the backup. These
        /// lines go only to the file, never to the on-screen log.
        /// </summary>
        private void LogErro(string mensagem)
        {
            try
            {
                string logDir = @"C:\ObvaNo\Logs";
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                // The yyyyMM part of the name starts a new file each month.
                string logFile = Path.Combine(logDir, $"backup_log_{DateTime.Now:yyyyMM}.txt");
                string linha = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ❌ ERRO: {mensagem}{Environment.NewLine}";
                File.AppendAllText(logFile, linha);
            }
            catch { }
        }

        /// <summary>
        /// Same folder, file and line format as LogErro, with a success marker instead of an error
        /// marker.
        /// </summary>
        private void LogSucesso(string mensagem)
        {
            try
            {
                string logDir = @"C:\ObvaNo\Logs";
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, $"backup_log_{DateTime.Now:yyyyMM}.txt");
                string linha = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ✅ SUCESSO: {mensagem}{Environment.NewLine}";
                File.AppendAllText(logFile, linha);
            }
            catch { }
        }

        /// <summary>
        /// Runs before Shown. It registers the tray restore handler, starts the marquee bar, and
        /// builds the tray menu. The menu's report item calls enviarRelatorios on the UI thread,
        /// and its close item exits the application.
        /// </summary>
        private void Menu_Load(object sender, EventArgs e)
        {
            AdicionarLog("Sistema de tarefas iniciado", "INICIO");
            ConfigurarNotifyIcon();
            progressBarStatus.Visible = true;
            progressBarStatus.Style = ProgressBarStyle.Marquee;
            progressBarStatus.MarqueeAnimationSpeed = 30;

            // Inicializa o menu de contexto
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add(new MenuItem("Enviar Relatórios",
                btnEnviarRelatorios_Click));
            contextMenu.MenuItems.Add(new MenuItem("Fechar", btnFechar_Click));
            notifyTarefas.ContextMenu = contextMenu;
        }

        /// <summary>
        /// async void so the 30-second wait does not block the UI thread; the control panel stays
        /// disabled meanwhile. InicializarComponentesTarefas has to finish before IniciarRotinas
        /// starts, because the loops read the fields it creates.
        /// </summary>
        private async void Menu_Shown(object sender, EventArgs e)
        {
            try
            {
                // Aguarda 30 segundos antes de iniciar as rotinas
                panelControls.Enabled = false;
                AdicionarLog("Aguardando 30 segundos para iniciar as rotinas...", "INFO");
                await Task.Delay(30000);

                // Inicializa os componentes
                AdicionarLog("Tempo de espera concluído. Inicializando componentes...", "INFO");
                InicializarComponentesTarefas();

                // Buttons are re-enabled once the worker fields exist; IniciarRotinas is then
                // started on a pool task and is not awaited.
                panelControls.Enabled = true;

                // Inicia as rotinas em thread separada
                Task.Run(() => IniciarRotinas());
            }
            catch (Exception ex)
            {
                AdicionarLog($"Erro ao iniciar Tarefas: {ex.Message}", "ERRO");
            }
        }

        /// <summary>
        /// Creates the shared worker objects. Every background routine reads these fields, so this
        /// must run before IniciarRotinas.
        /// </summary>
        private void InicializarComponentesTarefas()
        {
            campo = new Principal.Classes.BuscaCampoTabela();
            carga = new Principal.Classes.CargaAFV();
            parametro = new Principal.BuscaParametros();
            media = new Principal.Classes.MediaVendas();
            ftp = new Tarefas.BackupFTP();
            ruptura = new Principal.Classes.Ruptura();
            doc = new Principal.Classes.DocumentosEletronicos();
            venda = new Principal.Classes.Vendas();
            pd = new Principal.Classes.BuscaParametroDinamicoThreadSafe();
        }


        /// <summary>
        /// Runs on a pool thread. It first waits for the database; if that wait gives up, the
        /// application exits through Invoke on the UI thread. Otherwise it seeds the backup
        /// counter, starts executa, and, depending on parameters, starts the sales-force loops, the
        /// cloud sync loop and the price-check task. Each of these runs on its own pool task.
        /// </summary>
        private void IniciarRotinas()
        {
            try
            {
                if (!AguardarSqlDisponivel()) { Invoke(new Action(Application.Exit)); return; }
                string sequenciaIni = ini.IniReadValue("BACKUP", "SEQUENCIA");
                // Only an empty value is seeded with 1. efeturaBackup handles non-numeric or
                // out-of-range values on its own.
                if (sequenciaIni == "")
                {
                    ini.IniWriteValue("BACKUP", "SEQUENCIA", "1");
                    AdicionarLog("Contador de backup inicializado", "INFO");
                }

                AdicionarLog("Iniciando thread de execução principal", "INICIO");
                // executa is started without waiting for it. All loops run concurrently and share
                // only the worker fields and the log.
                Task.Run(() => executa());

                // Read for company 1. S starts both the two-hour data load and the 30-second order
                // import.
                string utilizaIntegracaoForcaVendas = pd.buscaParametroDinamicoThreadSafe("UTILIZA_INTEGRACAO_PEDIDO_FORCA_VENDAS", 1, "INTEGRAÇÃO", "UTILIZA APLICAÇÃO PARA INTEGRAÇÃO DE PEDIDOS ATRAVÉS DO APP FORÇA DE VENDAS. S=SIM N=NÃO. PADRÃO=N", "N");
                if (utilizaIntegracaoForcaVendas == "S")
                {
                    AdicionarLog("Iniciando envio de carga AFV", "INICIO");
                    Task.Run(() => EnvioCargaAFV());
                    AdicionarLog("Iniciando integração AFV", "INICIO");
                    Task.Run(() => AFV());
                }

                string utilizaComercialNuvem = pd.buscaParametroDinamicoThreadSafe("UTILIZA_COMERCIAL_NUVEM_APLICATIVO", 0, "INTEGRAÇÃO", "UTILIZA COMERCIAL EM NUVEM, PARA VER AS INFORMAÇÕES DE VENDAS PELO CELULAR. S=SIM N=NÃO. PADRÃO=N", "N");
                if (utilizaComercialNuvem == "S")
                {
                    AdicionarLog("Iniciando sincronização comercial nuvem", "INICIO");
                    Task.Run(() => enviaDadosComercialNuvem());
                }

                // Called on this same pool thread. It starts its own task and returns.
                IniciarBuscaPrecoGertec();
            }
            catch (Exception erro)
            {
                AdicionarLog("Erro ao iniciar rotinas: " + erro.Message, "ERRO");
            }
        }

        /// <summary>
        /// Reads the enable flag, the port and the company code, falling back to 6500 and 1 when
        /// parsing fails or gives zero or less. It then starts the task with a new cancellation
        /// source. The method is public, and a second call overwrites both buscaPrecoGertecCts and
        /// buscaPrecoGertec.
        /// </summary>
        public void IniciarBuscaPrecoGertec()
        {
            try
            {
                string utilizaBuscaPreco = pd.buscaParametroDinamicoThreadSafe("UTILIZA_BUSCA_PRECO_GERTEC", 0, "GERTEC", "UTILIZA INTEGRACAO COM BUSCA PRECO GERTEC VIA DLL. S=SIM, N=NÃO, PADRÃO=N", "N");
                if (utilizaBuscaPreco == "S")
                {
                    int porta = 6500;
                    int codigoEmpresa = 1;
                    // int.TryParse writes 0 to its out value on failure, and the checks below turn
                    // that back into the default. For example, "abc" gives 0 and then 6500.
                    int.TryParse(pd.buscaParametroDinamicoThreadSafe("PORTA_BUSCA_PRECO_GERTEC", 0, "GERTEC", "PORTA DO SERVIDOR DA DLL DO BUSCA PRECO GERTEC", "6500"), out porta);
                    int.TryParse(pd.buscaParametroDinamicoThreadSafe("CODEMP_BUSCA_PRECO_GERTEC", 0, "GERTEC", "CODIGO DA EMPRESA PARA CONSULTA DO PRECO DO BUSCA PRECO GERTEC", "1"), out codigoEmpresa);

                    if (porta <= 0) porta = 6500;
                    if (codigoEmpresa <= 0) codigoEmpresa = 1;

                    buscaPrecoGertecCts = new CancellationTokenSource();
                    buscaPrecoGertec = new GertecBuscaPrecoG2STarefa((mensagem, tipo) => AdicionarLog(mensagem, tipo), porta, codigoEmpresa);

                    AdicionarLog("Iniciando integracao Busca Preco Gertec G2 S", "INICIO");
                    Task.Run(() => buscaPrecoGertec.Executar(buscaPrecoGertecCts.Token));
                }
                else
                {
                    AdicionarLog("Integracao Busca Preco Gertec G2 S desabilitada nos parametros", "INFO");
                }
            }
            catch (Exception erro)
            {
                AdicionarLog("Erro ao iniciar Busca Preco Gertec G2 S: " + erro.Message, "ERRO");
            }
        }

        /// <summary>
        /// Every 30 seconds, for each active company, this pushes finished sales from the last
        /// three months that were not yet sent, with their items and receivables. It then sends the
        /// full active client list, active products with company prices and stock, and pending
        /// cancellations. A sale is flagged EnviadoServidor = 'S' only when its header, items and
        /// receivables all succeeded, so a partial failure is retried next cycle. Errors inside a
        /// cycle are logged and the loop goes on.
        /// </summary>
        private void enviaDadosComercialNuvem()
        {
            AdicionarLog("Iniciando sincronização Comercial Nuvem...", "INICIO");

            try
            {
                ConexaoThread conexao = new ConexaoThread();

                // posicao only numbers the log lines. It wraps from 119 back to 0, so cycle
                // numbers run from #1 to #119 and then restart at #1.
                int posicao = 0;

                while (true)
                {
                    AdicionarLog($"───── Ciclo de sincronização nuvem #{posicao + 1} ─────", "INFO");

                    try
                    {
                        AdicionarLog("Buscando empresas ativas para sincronização...", "DB");
                        List<CargaAFV.empresas> listandoEmpresas =
                            new List<CargaAFV.empresas>();

                        string sqlEmpresa = @"SELECT Codigo, Razao, Fantasia, CNPJ, Endereco, NomeReduzido 
                                       FROM Empresa WHERE Inativo = 'N'";

                        using (SqlConnection con = conexao.Nova())
                        using (SqlCommand cmd = new SqlCommand(sqlEmpresa, con))
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // This strip removes dots, commas, dashes and slashes. Unlike the
                                // one in executa, it leaves spaces and parentheses in place.
                                listandoEmpresas.Add(new CargaAFV.empresas
                                {
                                    codigo = dr["Codigo"].ToString(),
                                    Razao = dr["Razao"].ToString(),
                                    Fantasia = dr["Fantasia"].ToString(),
                                    Endereco = dr["Endereco"].ToString(),
                                    NomeReduzido = dr["NomeReduzido"].ToString(),
                                    CNPJ = dr["CNPJ"].ToString().Replace(".", "")
                                           .Replace(",", "").Replace("-", "").Replace("/", "")
                                });
                            }
                        }
                        AdicionarLog($"{listandoEmpresas.Count} empresa(s) encontrada(s) para sincronização", "SUCESSO");

                        foreach (CargaAFV.empresas emp in listandoEmpresas)
                        {
                            AdicionarLog($"═══ Processando empresa: {emp.NomeReduzido} ═══", "INICIO");
                            string codigoEmpresa = emp.codigo;

                            AdicionarLog($"Buscando vendas não enviadas (Empresa {codigoEmpresa})...", "DB");
                            List<envioVendaC> listaVendasC = new List<envioVendaC>();

                            // DATEADD(MONTH, -3, today) bounds the window. A finished sale dated
                            // four months ago is never sent, even if it is still unflagged.
                            string sqlVendas = @"
                        SELECT Codigo, CodCliente, NomeCliente, TotalVenda, DataMovimento, DataHora, CodEmp
                        FROM VendaC
                        WHERE Status = 'F'
                          AND DataMovimento >= DATEADD(MONTH, -3, CAST(GETDATE() AS DATE))
                          AND CodEmp = @ce
                          AND ISNULL(EnviadoServidor,'N') = 'N'";

                            using (SqlConnection con = conexao.Nova())
                            using (SqlCommand cmd = new SqlCommand(sqlVendas, con))
                            {
                                // codigoEmpresa is the Codigo column as text. SQL Server converts
                                // it when comparing it with CodEmp.
                                cmd.Parameters.AddWithValue("@ce", codigoEmpresa);

                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        // The direct casts require non-null columns of the
                                        // matching SQL types. A NULL or a different type throws
                                        // InvalidCastException, which ends this cycle for all
                                        // remaining companies.
                                        listaVendasC.Add(new envioVendaC
                                        {
                                            CodVenda = (int)dr["Codigo"],
                                            CodCliente = (int)dr["CodCliente"],
                                            NomeCliente = dr["NomeCliente"].ToString(),
                                            TotalVenda = (decimal)dr["TotalVenda"],
                                            DataMovimento = (DateTime)dr["DataMovimento"],
                                            DataHoraVenda = (DateTime)dr["DataHora"],
                                            CodEmp = (int)dr["CodEmp"],
                                            CNPJ = emp.CNPJ
                                        });
                                    }
                                }
                            }

                            if (listaVendasC.Count > 0)
                            {
                                AdicionarLog($"{listaVendasC.Count} venda(s) para enviar", "INFO");

                                foreach (envioVendaC venda in listaVendasC)
                                {
                                    AdicionarLog($"Enviando venda #{venda.CodVenda} - Cliente: {venda.NomeCliente}", "API");

                                    VendaCRequest dataC = new VendaCRequest
                                    {
                                        CodVenda = venda.CodVenda,
                                        TotalVenda = venda.TotalVenda,
                                        DataMovimento = venda.DataMovimento,
                                        DataHoraVenda = venda.DataHoraVenda,
                                        CodEmp = venda.CodEmp,
                                        CNPJ = venda.CNPJ,
                                        CodCliente = venda.CodCliente,
                                        NomeCliente = venda.NomeCliente
                                    };

                                    // The item and receivable lookups run even when the header
                                    // post failed. The three result flags are combined at the end.
                                    bool enviouVenda = true;

                                    if (EnviarVendaNuvem(dataC))
                                    {
                                        AdicionarLog($"Venda #{venda.CodVenda} enviada com sucesso", "SUCESSO");
                                    }
                                    else
                                    {
                                        AdicionarLog($"Falha ao enviar venda #{venda.CodVenda}", "ERRO");
                                        enviouVenda = false;
                                    }

                                    List<envioVendaD> listaItens = new List<envioVendaD>();

                                    string sqlItens = @"SELECT CodigoVendaC, CodProduto, NomeProduto, Quantidade, PrecoVenda,
                                                    Unidade, CodEmp, PrecoTotal, PrecoCusto, DescontoTotal
                                             FROM VendaD WHERE CodigoVendaC = @cv";

                                    using (SqlConnection con = conexao.Nova())
                                    using (SqlCommand cmd = new SqlCommand(sqlItens, con))
                                    {
                                        cmd.Parameters.AddWithValue("@cv", venda.CodVenda);

                                        using (SqlDataReader dr = cmd.ExecuteReader())
                                        {
                                            while (dr.Read())
                                            {
                                                listaItens.Add(new envioVendaD
                                                {
                                                    CodVendaC = (int)dr["CodigoVendaC"],
                                                    CodProduto = (int)dr["CodProduto"],
                                                    NomeProduto = dr["NomeProduto"].ToString(),
                                                    Quantidade = (decimal)dr["Quantidade"],
                                                    PrecoVenda = (decimal)dr["PrecoVenda"],
                                                    Unidade = dr["Unidade"].ToString(),
                                                    CodEmp = (int)dr["CodEmp"],
                                                    PrecoTotal = (decimal)dr["PrecoTotal"],
                                                    PrecoCusto = (decimal)dr["PrecoCusto"],
                                                    DescontoTotal = (decimal)dr["DescontoTotal"],
                                                    CNPJ = emp.CNPJ
                                                });
                                            }
                                        }
                                    }

                                    // Starts true so that a sale with no items can still be
                                    // flagged as sent.
                                    bool enviouItens = true;
                                    if (listaItens.Count > 0)
                                    {
                                        AdicionarLog($"Enviando {listaItens.Count} iten(s) da venda #{venda.CodVenda}", "API");

                                        var requestItens = listaItens.Select(item => new VendaDRequest
                                        {
                                            CodVendaC = item.CodVendaC,
                                            CodProduto = item.CodProduto,
                                            NomeProduto = item.NomeProduto,
                                            Quantidade = item.Quantidade,
                                            PrecoVenda = item.PrecoVenda,
                                            Unidade = item.Unidade,
                                            CodEmp = item.CodEmp,
                                            PrecoTotal = item.PrecoTotal,
                                            PrecoCusto = item.PrecoCusto,
                                            DescontoTotal = item.DescontoTotal,
                                            CNPJ = item.CNPJ
                                        }).ToList();

                                        if (EnviarItensVendaNuvem(requestItens))
                                            AdicionarLog($"Itens enviados com sucesso", "SUCESSO");
                                        else
                                        {
                                            enviouItens = false;
                                            AdicionarLog($"Falha ao enviar itens", "ERRO");
                                        }
                                    }
                                    List<envioContaReceber> listaReceber = new List<envioContaReceber>();

                                    string sqlReceber = @"SELECT CodVendaC, CodCliente, NomeCliente, Valor, DataMovimento, 
                                                DataVencimento, TipoPagamento, CodEmp
                                         FROM ContaReceber 
                                         WHERE CodVendaC = @cv";

                                    using (SqlConnection con = conexao.Nova())
                                    using (SqlCommand cmd = new SqlCommand(sqlReceber, con))
                                    {
                                        cmd.Parameters.AddWithValue("@cv", venda.CodVenda);

                                        using (SqlDataReader dr = cmd.ExecuteReader())
                                        {
                                            while (dr.Read())
                                            {
                                                listaReceber.Add(new envioContaReceber
                                                {
                                                    CodVendaC = (int)dr["CodVendaC"],
                                                    CodCliente = (int)dr["CodCliente"],
                                                    NomeCliente = dr["NomeCliente"].ToString(),
                                                    Valor = (decimal)dr["Valor"],
                                                    DataMovimento = (DateTime)dr["DataMovimento"],
                                                    DataVencimento = (DateTime)dr["DataVencimento"],
                                                    TipoPagamento = dr["TipoPagamento"].ToString(),
                                                    CodEmp = (int)dr["CodEmp"],
                                                    CNPJ = emp.CNPJ
                                                });
                                            }
                                        }
                                    }

                                    // Starts false, unlike the item flag. A sale without
                                    // receivable rows is never flagged and is picked up again each
                                    // cycle while it stays inside the three-month window.
                                    bool enviouReceber = false;

                                    if (listaReceber.Count > 0)
                                    {
                                        AdicionarLog($"Enviando {listaReceber.Count} conta(s) a receber", "API");

                                        var requestRecebimentos = listaReceber.Select(c => new ContaReceberRequest
                                        {
                                            CodVendaC = c.CodVendaC,
                                            CodCliente = c.CodCliente,
                                            NomeCliente = c.NomeCliente,
                                            Valor = c.Valor,
                                            DataMovimento = c.DataMovimento,
                                            DataVencimento = c.DataVencimento,
                                            TipoPagamento = c.TipoPagamento,
                                            CodEmp = c.CodEmp,
                                            CNPJ = c.CNPJ
                                        }).ToList();

                                        enviouReceber = EnviarContaReceberNuvem(requestRecebimentos);

                                        if (enviouReceber)
                                            AdicionarLog($"Contas a receber enviadas", "SUCESSO");
                                        else
                                            AdicionarLog($"Falha ao enviar contas a receber", "ERRO");
                                    }
                                    else
                                    {
                                        AdicionarLog(
                                            $"Venda #{venda.CodVenda} sem conta(s) a receber. Venda não será marcada como enviada.",
                                            "ERRO");
                                    }

                                    // All three flags must be true. The UPDATE also filters on
                                    // CodEmp, matching the way the sale was selected.
                                    if (enviouVenda && enviouItens && enviouReceber)
                                    {
                                        using (SqlConnection con = conexao.Nova())
                                        using (SqlCommand cmd = new SqlCommand(
                                            "UPDATE VendaC SET EnviadoServidor = 'S' WHERE Codigo = @cod AND CodEmp = @codEmp",
                                            con))
                                        {
                                            cmd.Parameters.AddWithValue("@cod", venda.CodVenda);
                                            cmd.Parameters.AddWithValue("@codEmp", venda.CodEmp);
                                            cmd.ExecuteNonQuery();
                                        }

                                        AdicionarLog($"Venda #{venda.CodVenda} enviada completamente",
                                            "SUCESSO");
                                    }
                                    else
                                    {
                                        AdicionarLog(
                                            $"Venda #{venda.CodVenda} não foi marcada como enviada porque faltou venda, itens ou receber",
                                            "ERRO");
                                    }
                                }
                            }
                            else
                            {
                                AdicionarLog($"Nenhuma venda pendente para empresa {emp.NomeReduzido}", "INFO");
                            }

                            AdicionarLog($"Sincronizando clientes (Empresa {codigoEmpresa})...", "API");
                            List<clientesNuvem> listaClientes = new List<clientesNuvem>();

                            // Not filtered by company, so each company sends the same full client
                            // list, tagged with its own CNPJ.
                            string sqlClientes =
                                "SELECT Codigo, Nome, ISNULL(Telefone,'') Telefone, ISNULL(Celular,'') Celular FROM Cliente WHERE Inativo='N'";

                            using (SqlConnection con = conexao.Nova())
                            using (SqlCommand cmd = new SqlCommand(sqlClientes, con))
                            using (SqlDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    listaClientes.Add(new clientesNuvem
                                    {
                                        Codigo = (int)dr["Codigo"],
                                        Nome = dr["Nome"].ToString(),
                                        Telefone = dr["Telefone"].ToString(),
                                        Celular = dr["Celular"].ToString(),
                                        CNPJ = emp.CNPJ
                                    });
                                }
                            }

                            // With no active clients nothing is sent, and no remote removal is
                            // requested.
                            if (listaClientes.Count > 0)
                            {
                                if (EnviarClientesNuvem(listaClientes))
                                    AdicionarLog($"{listaClientes.Count} clientes sincronizados", "SUCESSO");
                                else
                                    AdicionarLog($"Falha ao sincronizar clientes", "ERRO");
                            }

                            AdicionarLog($"Sincronizando produtos (Empresa {codigoEmpresa})...", "API");
                            List<produtosNuvem> listaProdutos = new List<produtosNuvem>();

                            // The inner joins drop products that lack a price or stock row for
                            // this company. ISNULL only covers NULL columns in rows that do exist.
                            string sqlProdutos = @"
                        SELECT prd.Codigo, prd.Descricao,
                               ISNULL(pre.PrecoCusto,0) PrecoCusto,
                               ISNULL(pre.PrecoVenda,0) PrecoVenda,
                               ISNULL(est.EstoqueAtual,0) EstoqueAtual,
                               ISNULL(est.EstoqueMinimo,0) EstoqueMinimo
                        FROM Produto prd
                        JOIN ProdutoPreco pre ON prd.Codigo = pre.CodProduto
                        JOIN ProdutoEstoque est ON est.CodProduto = prd.Codigo
                        WHERE pre.CodEmp = @ce
                          AND est.CodEmp = @ce
                          AND prd.Ativo = 'S'";

                            using (SqlConnection con = conexao.Nova())
                            using (SqlCommand cmd = new SqlCommand(sqlProdutos, con))
                            {
                                cmd.Parameters.AddWithValue("@ce", codigoEmpresa);

                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        listaProdutos.Add(new produtosNuvem
                                        {
                                            Codigo = (int)dr["Codigo"],
                                            Descricao = dr["Descricao"].ToString(),
                                            PrecoCusto = (decimal)dr["PrecoCusto"],
                                            PrecoVenda = (decimal)dr["PrecoVenda"],
                                            EstoqueAtual = (decimal)dr["EstoqueAtual"],
                                            EstoqueMinimo = (decimal)dr["EstoqueMinimo"],
                                            CNPJ = emp.CNPJ
                                        });
                                    }
                                }
                            }

                            if (listaProdutos.Count > 0)
                            {
                                if (EnviarProdutosNuvem(listaProdutos))
                                    AdicionarLog($"{listaProdutos.Count} produtos sincronizados", "SUCESSO");
                                else
                                    AdicionarLog($"Falha ao sincronizar produtos", "ERRO");
                            }

                            AdicionarLog($"Processando vendas canceladas (Empresa {codigoEmpresa})...", "DB");
                            List<vendasCanceladasNuvem> listaVendasCanceladas = new List<vendasCanceladasNuvem>();

                            // Only rows whose EnviadoServidor is NULL are pending. Any non-null
                            // value, S included, counts as done.
                            string sqlVendasCanceladas = @"SELECT CodVendaC 
                                         FROM VendaCancelamentoC 
                                         WHERE CodEmp = @ce AND EnviadoServidor IS NULL";

                            using (SqlConnection con = conexao.Nova())
                            using (SqlCommand cmd = new SqlCommand(sqlVendasCanceladas, con))
                            {
                                cmd.Parameters.AddWithValue("@ce", codigoEmpresa);
                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        listaVendasCanceladas.Add(new vendasCanceladasNuvem
                                        {
                                            Codigo = (int)dr["CodVendaC"],
                                            CNPJ = emp.CNPJ
                                        });
                                    }
                                }
                            }

                            if (listaVendasCanceladas.Count > 0)
                            {
                                AdicionarLog($"{listaVendasCanceladas.Count} venda(s) cancelada(s) para remover", "INFO");

                                foreach (var vendaCancelada in listaVendasCanceladas)
                                {
                                    // The cancellation is flagged only after the API confirms the
                                    // delete. On failure it stays NULL and is tried again next
                                    // cycle.
                                    if (RemoverVendaAFV(vendaCancelada.CNPJ, vendaCancelada.Codigo.ToString()))
                                    {
                                        using (SqlConnection con = conexao.Nova())
                                        using (SqlCommand cmd = new SqlCommand(
                                            "UPDATE VendaCancelamentoC SET EnviadoServidor = 'S' WHERE CodVendaC = @cod",
                                            con))
                                        {
                                            cmd.Parameters.AddWithValue("@cod", vendaCancelada.Codigo);
                                            cmd.ExecuteNonQuery();
                                        }
                                        AdicionarLog($"Venda cancelada #{vendaCancelada.Codigo} removida", "SUCESSO");
                                    }
                                    else
                                    {
                                        AdicionarLog($"Falha ao remover venda cancelada #{vendaCancelada.Codigo}", "ERRO");
                                    }
                                }
                            }
                            else
                            {
                                AdicionarLog("Nenhuma venda cancelada pendente", "INFO");
                            }

                            AdicionarLog($"═══ Empresa {emp.NomeReduzido} processada ═══", "FIM");
                        }
                    }
                    catch (Exception erro)
                    {
                        AdicionarLog("Erro na sincronização nuvem: " + erro.Message, "ERRO");
                    }

                    AdicionarLog($"───── Ciclo #{posicao + 1} concluído - Aguardando 30s ─────", "FIM");
                    // 30,000 ms between the end of one cycle and the start of the next.
                    Thread.Sleep(30000);
                    posicao++;
                    if (posicao >= 119) posicao = 0;
                }
            }
            catch (Exception erro)
            {
                // Only an exception thrown outside the per-cycle try reaches this catch, and
                // reaching it ends the sync loop for good.
                string erroInnerException = erro.InnerException?.Message ?? erro.Message;
                AdicionarLog($"Erro crítico na sincronização nuvem: {erroInnerException}", "ERRO");
            }
        }

        /// <summary>
        /// Sends an HTTP DELETE for one sale under a CNPJ. Any non-success status or exception
        /// yields false.
        /// </summary>
        public bool RemoverVendaAFV(string cnpj, string codigoVenda)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    // The CNPJ is escaped with Uri.EscapeDataString; the sale code goes into the
                    // path unchanged.
                    string url = $"{API_BASE_URL}/sync/afv/vendas/{Uri.EscapeDataString(cnpj)}/{codigoVenda}";

                    var resposta = cliente.DeleteAsync(url).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Maps the in-memory products to ProdutoRequest, renaming Codigo to CodProduto, and posts
        /// them all in one JSON array. Returns true only for a success status code.
        /// </summary>
        public bool EnviarProdutosNuvem(List<produtosNuvem> lista)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/produtos/upsert";

                    var produtos = lista.Select(p => new ProdutoRequest
                    {
                        CodProduto = p.Codigo,
                        Descricao = p.Descricao,
                        PrecoCusto = p.PrecoCusto,
                        PrecoVenda = p.PrecoVenda,
                        EstoqueAtual = p.EstoqueAtual,
                        EstoqueMinimo = p.EstoqueMinimo,
                        CNPJ = p.CNPJ
                    }).ToList();

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(produtos);

                    // UTF-8 application/json body. Json.NET writes property names exactly as
                    // declared, such as CodProduto, so the request classes define the JSON keys
                    // the server receives.
                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PostAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as EnviarProdutosNuvem, renaming Codigo and Nome to CodCliente and
        /// NomeCliente. The whole list goes in one request, so a single failure reports the whole
        /// batch as failed.
        /// </summary>
        public bool EnviarClientesNuvem(List<clientesNuvem> lista)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/clientes/upsert";

                    var clientes = lista.Select(c => new ClienteRequest
                    {
                        CodCliente = c.Codigo,
                        NomeCliente = c.Nome,
                        Telefone = c.Telefone,
                        Celular = c.Celular,
                        CNPJ = c.CNPJ
                    }).ToList();

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(clientes);

                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PostAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the receivables of one sale as a JSON array. Returns true only on a success
        /// status, and false on any other status or exception.
        /// </summary>
        public bool EnviarContaReceberNuvem(List<ContaReceberRequest> contas)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/contasReceber";

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(contas);

                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PostAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts all items of one sale in a single array. A false result sets enviouItens to false
        /// for that sale.
        /// </summary>
        public bool EnviarItensVendaNuvem(List<VendaDRequest> itens)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/vendas/itens";

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(itens);

                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PostAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Wraps the single sale in a one-element list, so the body is a JSON array like the other
        /// sync routes.
        /// </summary>
        public bool EnviarVendaNuvem(VendaCRequest venda)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {

                    string url = $"{API_BASE_URL}/sync/vendas";

                    var lista = new List<VendaCRequest> { venda };

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(lista);

                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PostAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the API for the next pending sales-force sale of a CNPJ and copies the first
        /// element of the returned list into the out parameters. The outs are preset to empty
        /// strings and zero so every return path leaves them assigned. Returns false on a
        /// non-success status, an empty or null list, or any exception. AFV treats false or an
        /// empty code as nothing to do for that company.
        /// </summary>
        public bool BuscarProximaVendaAFV(
    string cnpj,
    out string codigoVenda,
    out string codCliente,
    out decimal totalVenda,
    out string observacaoVenda,
    out string dataHoraMovimento,
    out string dataMovimento,
    out string codigoVendedor,
    out string codigoEmpresa,
    out string usuarioVenda)
        {
            usuarioVenda = string.Empty;
            codigoEmpresa = string.Empty;
            codigoVendedor = string.Empty;
            dataMovimento = string.Empty;
            dataHoraMovimento = string.Empty;
            observacaoVenda = string.Empty;
            codCliente = string.Empty;
            codigoVenda = string.Empty;
            totalVenda = 0;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/afv/vendas/proxima/{Uri.EscapeDataString(cnpj)}";

                    var resposta = cliente.GetAsync(url).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;

                        return false;
                    }

                    string json = resposta.Content.ReadAsStringAsync().Result;

                    var vendas = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<VendaAFVResponse>>(json);

                    if (vendas == null || vendas.Count == 0)
                    {

                        return false;
                    }

                    // Only the first element is used, even if the API returns several.
                    var venda = vendas.First();

                    codigoVenda = venda.Codigo;
                    codCliente = venda.CodCliente;
                    totalVenda = venda.TotalVenda;
                    observacaoVenda = venda.Observacao ?? "";
                    // Both dates leave as text in yyyy-MM-dd HH:mm:ss form. Only dataHoraMovimento
                    // is used afterwards, and only in the integration-table path of AFV.
                    dataMovimento = venda.DataMovimento.ToString("yyyy-MM-dd HH:mm:ss");
                    dataHoraMovimento = venda.DataHoraMovimento.ToString("yyyy-MM-dd HH:mm:ss");
                    codigoVendedor = venda.CodVendedor;
                    codigoEmpresa = venda.CodEmp;
                    usuarioVenda = venda.Usuario;


                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Started when the sales-force parameter is S. Every two hours it runs enviaCargaAFV and
        /// logs how many companies were covered. An error skips straight to the wait.
        /// </summary>
        private void EnvioCargaAFV()
        {
            AdicionarLog("Iniciando tarefa de envio de carga AFV...", "INICIO");

            try
            {
                int posicao = 1;

                while (true)
                {
                    AdicionarLog($"═══ Ciclo de envio de carga AFV #{posicao} ═══", "INICIO");

                    try
                    {
                        AdicionarLog("Enviando carga AFV para API...", "API");

                        var response = enviaCargaAFV();

                        AdicionarLog($"{response.Count} empresa(s) processadas na carga AFV", "SUCESSO");
                    }
                    catch (Exception erro)
                    {
                        AdicionarLog("Erro ao enviar carga AFV: " + erro.Message, "ERRO");
                    }

                    AdicionarLog($"═══ Ciclo #{posicao} concluído - Aguardando 2 horas ═══", "FIM");
                    // 7,200,000 ms is 2 h × 3,600 s × 1,000 ms, counted from the end of each run.
                    Thread.Sleep(7200000);
                    posicao++;
                }
            }
            catch (Exception erro)
            {
                AdicionarLog("Erro crítico no envio de carga AFV: " + erro.Message, "ERRO");
            }
        }
        /// <summary>
        /// Imports sales-force orders every 30 seconds, taking at most one pending sale per company
        /// per cycle. The sale is written either to the integration tables, when
        /// INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL is N, or straight into VendaC and VendaD with
        /// payments, an optional invoice and status F. After that it is reported to the API as
        /// integrated. Each company runs in its own try, so one company's error does not stop the
        /// others.
        /// </summary>
        private void AFV()
        {
            AdicionarLog("Iniciando integração AFV (Automação Força de Vendas)...", "INICIO");

            try
            {
                ConexaoThread conexao = new ConexaoThread();

                int posicao = 0;

                // Read once before the loop, so a company activated later is not imported until
                // the program restarts.
                List<CargaAFV.empresas> listaEmpresas = new List<CargaAFV.empresas>();

                string sqlEmpresas = @"SELECT Codigo, Razao, Fantasia, CNPJ, Endereco, NomeReduzido 
                               FROM Empresa WHERE Inativo = 'N'";

                using (SqlConnection con = conexao.Nova())
                using (SqlCommand cmd = new SqlCommand(sqlEmpresas, con))
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        listaEmpresas.Add(new CargaAFV.empresas
                        {
                            codigo = dr["Codigo"].ToString(),
                            Razao = dr["Razao"].ToString(),
                            Fantasia = dr["Fantasia"].ToString(),
                            Endereco = dr["Endereco"].ToString(),
                            NomeReduzido = dr["NomeReduzido"].ToString(),
                            CNPJ = dr["CNPJ"].ToString().Replace(".", "")
                                   .Replace(",", "").Replace("-", "").Replace("/", "")
                        });
                    }
                }

                AdicionarLog(
                    $"{listaEmpresas.Count} empresa(s) configuradas para AFV",
                    "INFO");

                while (true)
                {
                    AdicionarLog($"───── Ciclo AFV #{posicao + 1} ─────", "INFO");

                    List<Tarefas.Menu.produtosAFV> listaProdutosAFV =
                        new List<Tarefas.Menu.produtosAFV>();

                    foreach (CargaAFV.empresas empresa in listaEmpresas)
                    {
                        try
                        {
                            // The list is reused across companies, so it must be cleared before
                            // each company's items are added.
                            listaProdutosAFV.Clear();

                            AdicionarLog(
                                $"═══ Processando vendas AFV - Empresa: {empresa.NomeReduzido} " +
                                $"(CNPJ: {empresa.CNPJ}) ═══",
                                "INICIO");

                            // ==========================================
                            // BUSCAR PRÓXIMA VENDA
                            // ==========================================
                            string codigoVenda = "";
                            string codCliente = "";
                            decimal totalVenda = 0;
                            string observacaoVenda = "";
                            string dataMovimento = "";
                            string dataHoraMovimento = "";
                            string codigoVendedor = "";
                            string codigoEmpresa = "";
                            string usuarioVenda = "";

                            AdicionarLog(
                                $"Buscando próxima venda AFV pendente (CNPJ: {empresa.CNPJ})...",
                                "API");

                            var resultadoVenda = BuscarProximaVendaAFV(
                                empresa.CNPJ,
                                out codigoVenda,
                                out codCliente,
                                out totalVenda,
                                out observacaoVenda,
                                out dataHoraMovimento,
                                out dataMovimento,
                                out codigoVendedor,
                                out codigoEmpresa,
                                out usuarioVenda
                            );

                            // continue moves on to the next company; nothing is reported to the
                            // API for this one.
                            if (!resultadoVenda || string.IsNullOrEmpty(codigoVenda))
                            {
                                AdicionarLog(
                                    $"Nenhuma venda AFV pendente para empresa {empresa.NomeReduzido}",
                                    "INFO");

                                continue;
                            }

                            AdicionarLog(
                                $"Venda AFV encontrada: #{codigoVenda} - " +
                                $"Cliente: {codCliente} - " +
                                $"Total: R$ {totalVenda:N2}",
                                "SUCESSO");

                            // ==========================================
                            // BUSCAR CLIENTE
                            // ==========================================
                            AdicionarLog(
                                $"Buscando dados do cliente {codCliente}...",
                                "DB");

                            string nomeCliente = "";
                            string cpfCliente = "";
                            string rgCliente = "";
                            string enderecoCliente = "";
                            string bairroCliente = "";
                            string numeroCliente = "";
                            string cidadeCliente = "";
                            string telefoneCliente = "";

                            string sqlCliente = @"
                        SELECT Nome, Cpf, Rg, Endereco, Bairro, NumeroEndereco, NomeCidade, Telefone 
                        FROM Cliente WHERE Codigo = @Codigo";

                            using (SqlConnection con = conexao.Nova())
                            using (SqlCommand cmd = new SqlCommand(sqlCliente, con))
                            {
                                // codCliente is the API's text value, compared with
                                // Cliente.Codigo. An unknown code leaves every client field empty,
                                // but the import still goes on.
                                cmd.Parameters.AddWithValue("@Codigo", codCliente);

                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    if (dr.Read())
                                    {
                                        nomeCliente = dr["Nome"].ToString();
                                        cpfCliente = dr["Cpf"].ToString();
                                        // SqlDataReader tries a case-insensitive match when there
                                        // is no exact name match, so "RG" finds the Rg column
                                        // selected above.
                                        rgCliente = dr["RG"].ToString();
                                        enderecoCliente = dr["Endereco"].ToString();
                                        bairroCliente = dr["Bairro"].ToString();
                                        numeroCliente = dr["NumeroEndereco"].ToString();
                                        cidadeCliente = dr["NomeCidade"].ToString();
                                        telefoneCliente = dr["Telefone"].ToString();

                                        AdicionarLog(
                                            $"Cliente encontrado: {nomeCliente}",
                                            "SUCESSO");
                                    }
                                    else
                                    {
                                        AdicionarLog(
                                            $"Cliente {codCliente} não encontrado no banco",
                                            "AVISO");
                                    }
                                }
                            }

                            // Fixed 3 s pause between the client lookup and the item request,
                            // applied to every imported sale.
                            System.Threading.Thread.Sleep(3000);

                            // ==========================================
                            // BUSCAR ITENS DA VENDA
                            // ==========================================
                            AdicionarLog(
                                $"Buscando itens da venda AFV #{codigoVenda}...",
                                "API");

                            var itens = BuscarItensVendaAFV(
                                codigoVenda,
                                empresa.CNPJ
                            );

                            // null means the request failed, as opposed to an empty list. The sale
                            // is skipped, and the API is not told it was integrated.
                            if (itens == null)
                            {
                                AdicionarLog(
                                    $"Falha ao buscar itens da venda AFV #{codigoVenda}",
                                    "ERRO");

                                continue;
                            }

                            if (itens.Count > 0)
                            {
                                AdicionarLog(
                                    $"{itens.Count} iten(s) encontrado(s)",
                                    "SUCESSO");

                                foreach (var item in itens)
                                {
                                    // Quantities and prices become N2 text here and are passed to
                                    // the insert methods as text; under a comma-decimal culture,
                                    // 2.5 becomes "2,50".
                                    listaProdutosAFV.Add(
                                        new Tarefas.Menu.produtosAFV
                                        {
                                            codigoProduto = item.CodProduto,
                                            nomeProduto = item.NomeProduto,
                                            quantidade = item.Quantidade.ToString("N2"),
                                            precoUnitario = item.PrecoUnitario.ToString("N2"),
                                            precoTotal = item.PrecoTotal.ToString("N2")
                                        });
                                }
                            }
                            else
                            {
                                AdicionarLog(
                                    $"Nenhum item encontrado para venda #{codigoVenda}",
                                    "AVISO");
                            }

                            // ==========================================
                            // BUSCAR CONTA A RECEBER
                            // ==========================================
                            AdicionarLog(
                                $"Buscando contas a receber da venda AFV #{codigoVenda}...",
                                "API");

                            var contasReceber = BuscarContasReceberAFV(
                                codigoVenda,
                                empresa.CNPJ
                            );

                            // The ?. operator makes this check false for null, so a failed request
                            // logs nothing here. The path chosen below decides whether null
                            // matters.
                            if (contasReceber?.Count > 0)
                                AdicionarLog(
                                    $"{contasReceber.Count} conta(s) a receber encontrada(s)",
                                    "SUCESSO");


                            // int.Parse throws when the API sent a non-numeric or empty CodEmp.
                            // The company's catch logs it and nothing is written.
                            string buscaIntegracao = pd.buscaParametroDinamicoThreadSafe(
                                "INTEGRA_VENDA_AUTOMATICAMENTE_COMERCIAL",
                                int.Parse(codigoEmpresa),
                                "INTEGRACAO",
                                "AUTOMÁTICO AFV → COMERCIAL",
                                "N");


                            // N, the default, selects the integration-table path. Any other value
                            // selects the direct VendaC path.
                            if (buscaIntegracao == "N")
                            {
                                AdicionarLog(
                                    $"Integrando venda #{codigoVenda} no modo COMMERCIAL (antigo)...",
                                    "INFO");

                                venda.insereVendaIntegracaoC(
                                    "AFV",
                                    codigoVenda,
                                    dataHoraMovimento,
                                    totalVenda.ToString("N2"),
                                    "0",
                                    totalVenda.ToString("N2"),
                                    codigoVenda,
                                    "",
                                    nomeCliente,
                                    cpfCliente,
                                    telefoneCliente,
                                    "P",
                                    enderecoCliente,
                                    "",
                                    bairroCliente,
                                    cidadeCliente,
                                    "",
                                    "",
                                    "",
                                    "",
                                    DateTime.Now.ToShortDateString(),
                                    observacaoVenda,
                                    codCliente,
                                    1,
                                    codigoVendedor);

                                string ultcodigointegracao =
                                    buscaCodigoVendaIntegracaoC();

                                foreach (var item in listaProdutosAFV)
                                {
                                    venda.insereVendaIntegracaoD(
                                        "AFV",
                                        codigoVenda,
                                        item.codigoProduto,
                                        item.nomeProduto,
                                        item.precoUnitario,
                                        item.quantidade,
                                        item.precoTotal,
                                        "",
                                        "",
                                        item.codigoProduto);
                                }

                                // This path records a single DINHEIRO payment for the full total
                                // and does not use contasReceber.
                                venda.insereVendaIntegracaoPagamento(
                                    "AFV",
                                    codigoVenda,
                                    "DINHEIRO",
                                    totalVenda.ToString("N2"),
                                    "N",
                                    "",
                                    1,
                                    "0,00");

                                AdicionarLog(
                                    $"Venda #{codigoVenda} integrada no COMMERCIAL",
                                    "SUCESSO");
                            }
                            else
                            {
                                AdicionarLog(
                                    $"Integrando venda #{codigoVenda} no modo SERVIDOR (novo)...",
                                    "INFO");

                                // Unlike the integration path, the direct path needs the
                                // receivables request to have succeeded. An empty list is accepted
                                // and simply inserts no payments.
                                if (contasReceber == null)
                                {
                                    AdicionarLog(
                                        $"Falha ao buscar contas a receber da venda AFV #{codigoVenda}",
                                        "ERRO");

                                    continue;
                                }

                                // Builds dot-decimal text from the total: under a comma-decimal
                                // culture, 1234.5 gives "1.234,50", then "1234,50", then
                                // "1234.50".
                                string valorRecebido =
                                    totalVenda.ToString("N2")
                                    .Replace(".", "")
                                    .Replace(',', '.');

                                // insereVendaC returns the new sale code as text. "0" means
                                // failure, and the company is then skipped before any items or
                                // payments are written.
                                string codigoEVC =
                                    venda.insereVendaC(
                                        codCliente,
                                        campo.buscaCampoTabela(
                                            "Nome",
                                            "Cliente",
                                            codCliente),
                                        "",
                                        valorRecebido,
                                        valorRecebido,
                                        "0",
                                        codigoEmpresa,
                                        usuarioVenda,
                                        observacaoVenda,
                                        "0",
                                        "",
                                        "P",
                                        "1",
                                        codigoVenda,
                                        codigoVendedor);

                                // ======================================
                                // VALIDAÇÃO DO RETORNO DA VENDA
                                // ======================================
                                if (codigoEVC == "0")
                                {
                                    AdicionarLog(
                                        "Erro ao inserir VendaC - Código retornado: 0",
                                        "ERRO");

                                    continue;
                                }

                                AdicionarLog(
                                    $"VendaC inserida com código: {codigoEVC}",
                                    "SUCESSO");

                                // ======================================
                                // INSERIR ITENS
                                // ======================================
                                AdicionarLog(
                                    $"Inserindo {listaProdutosAFV.Count} iten(s) na VendaD...",
                                    "DB");

                                foreach (var item in listaProdutosAFV)
                                {
                                    string unidade = "";
                                    string precoCusto = "";

                                    // Unit and cost are read per item for the sale's company. A
                                    // product with no price row for that company goes in with an
                                    // empty unit and cost.
                                    string sqlUnidade = @"
                                SELECT Unidade, pre.PrecoCusto 
                                FROM Produto prd 
                                INNER JOIN ProdutoPreco pre ON pre.CodProduto = prd.Codigo 
                                WHERE prd.Codigo = @prod AND pre.CodEmp = @emp";

                                    using (SqlConnection con = conexao.Nova())
                                    using (SqlCommand cmd = new SqlCommand(sqlUnidade, con))
                                    {
                                        cmd.Parameters.AddWithValue("@prod", item.codigoProduto);
                                        cmd.Parameters.AddWithValue("@emp", codigoEmpresa);

                                        using (SqlDataReader dr = cmd.ExecuteReader())
                                        {
                                            if (dr.Read())
                                            {
                                                unidade = dr["Unidade"].ToString();
                                                precoCusto =
                                                    decimal.Parse(dr["PrecoCusto"].ToString()).ToString("N2");
                                            }
                                        }
                                    }

                                    // produtosAFV has no Equals override, so IndexOf finds this
                                    // exact object. The line numbers come out as 1, 2, 3 in list
                                    // order.
                                    venda.insereVendaD(
                                        codigoEVC,
                                        item.codigoProduto,
                                        item.nomeProduto,
                                        item.quantidade,
                                        item.precoUnitario,
                                        unidade,
                                        (listaProdutosAFV.IndexOf(item) + 1).ToString(),
                                        codigoEmpresa,
                                        item.precoTotal,
                                        precoCusto,
                                        "0",
                                        "",
                                        "");
                                }

                                AdicionarLog(
                                    "Itens inseridos com sucesso",
                                    "SUCESSO");

                                // ======================================
                                // INSERIR PAGAMENTOS
                                // ======================================
                                AdicionarLog(
                                    $"Inserindo {contasReceber.Count} pagamento(s)...",
                                    "DB");

                                foreach (var receber in contasReceber)
                                {
                                    venda.insereVendaPagamento(
                                        codigoEVC,
                                        receber.FormaPagamento,
                                        receber.DataMovimento,
                                        receber.DataVencimento,
                                        receber.Valor.ToString("N2"),
                                        receber.CodEmp,
                                        receber.Usuario,
                                        receber.CodCliente,
                                        campo.buscaCampoTabela(
                                            "Nome",
                                            "Cliente",
                                            receber.CodCliente.ToString()),
                                        receber.Observacao);
                                }

                                AdicionarLog(
                                    "Pagamentos inseridos com sucesso",
                                    "SUCESSO");

                                // ======================================
                                // EMITIR NFE AUTOMÁTICA
                                // ======================================
                                string buscaEmitirNFC = pd.buscaParametroDinamicoThreadSafe(
                                    "EMITIR_NFE_AUTOMATICAMENTE_APOS_INTEGRACAO_VENDA",
                                    int.Parse(codigoEmpresa),
                                    "INTEGRACAO",
                                    "EMITIR NFE AUTO",
                                    "N");

                                // Emission depends on a per-company parameter whose default is N.
                                // A failed emission is logged, but the sale is still finalized and
                                // reported as integrated.
                                if (buscaEmitirNFC == "S")
                                {
                                    AdicionarLog(
                                        $"Emitindo NFe automática para venda {codigoEVC}...",
                                        "INFO");

                                    // The method returns "OK" on success; any other text is logged
                                    // as the error message.
                                    string sucessoNfc =
                                        doc.emiteNotaFiscalVenda(
                                            codigoEVC,
                                            true);

                                    if (sucessoNfc == "OK")
                                    {
                                        string nfc = "";

                                        // The invoice number is looked up by sale code after
                                        // emission. If no row is found, nfc stays empty and is
                                        // still passed to the e-mail call.
                                        string sqlNfc = @"select NumeroNota from NotaFiscalC where CodVendaC = @cod";

                                        using (SqlConnection con = conexao.Nova())
                                        using (SqlCommand cmd = new SqlCommand(sqlNfc, con))
                                        {
                                            cmd.Parameters.AddWithValue("@cod", codigoEVC);

                                            using (SqlDataReader dr = cmd.ExecuteReader())
                                            {
                                                if (dr.Read())
                                                    nfc = dr["NumeroNota"].ToString();
                                            }
                                        }

                                        doc.enviarEmailDanfeAutomatico(
                                            nfc,
                                            int.Parse(codigoEmpresa));

                                        AdicionarLog(
                                            $"NFe #{nfc} emitida e enviada por e-mail",
                                            "SUCESSO");
                                    }
                                    else
                                    {
                                        AdicionarLog(
                                            $"Erro ao emitir NFe: {sucessoNfc}",
                                            "ERRO");
                                    }
                                }

                                // ======================================
                                // FINALIZAR VENDA
                                // ======================================
                                AdicionarLog(
                                    $"Finalizando venda {codigoEVC}...",
                                    "DB");

                                // Status F is set last in this path, after items, payments and the
                                // optional invoice.
                                using (SqlConnection con = conexao.Nova())
                                using (SqlCommand cmd =
                                    new SqlCommand(
                                        "update VendaC set Status = 'F' where Codigo = @cod",
                                        con))
                                {
                                    cmd.Parameters.AddWithValue("@cod", codigoEVC);
                                    cmd.ExecuteNonQuery();
                                }

                                AdicionarLog(
                                    $"Venda {codigoEVC} finalizada",
                                    "SUCESSO");
                            }

                            // ==========================================
                            // ATUALIZAR STATUS NA API
                            // ==========================================
                            AdicionarLog(
                                $"Atualizando status da venda AFV #{codigoVenda} para 'Integrada'...",
                                "API");

                            // Reached by both paths. A false result is only logged, so the sale is
                            // already in the local database while the API still holds its old
                            // status.
                            if (AtualizarStatusVendaAFV(codigoVenda))
                                AdicionarLog(
                                    "Status atualizado com sucesso",
                                    "SUCESSO");
                            else
                                AdicionarLog(
                                    "Falha ao atualizar status",
                                    "ERRO");

                            AdicionarLog(
                                $"═══ Venda AFV #{codigoVenda} processada completamente ═══",
                                "FIM");
                        }
                        catch (Exception erro)
                        {
                            AdicionarLog(
                                $"Erro na integração AFV - Empresa {empresa.NomeReduzido}: " + erro.Message,
                                "ERRO");
                        }
                    }

                    AdicionarLog(
                        $"───── Ciclo AFV #{posicao + 1} concluído - Aguardando 30s ─────",
                        "FIM");

                    // Each cycle waits 30 s after the last company. posicao only numbers log lines
                    // and wraps at 119.
                    Thread.Sleep(30000);

                    posicao++;

                    if (posicao >= 119)
                        posicao = 0;
                }
            }
            catch (Exception erro)
            {
                AdicionarLog(
                    "Erro crítico no AFV: " + erro.Message,
                    "ERRO");
            }
        }

        /// <summary>
        /// PUTs {"Status":"I"} to the sale's status route, built from an anonymous object. Returns
        /// true only on a success status.
        /// </summary>
        public bool AtualizarStatusVendaAFV(string codigoVenda)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/afv/vendas/{codigoVenda}/status";

                    var corpo = new { Status = "I" };

                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(corpo);

                    var conteudo = new System.Net.Http.StringContent(
                        jsonBody,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var resposta = cliente.PutAsync(url, conteudo).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the request fails, gets a non-success status or throws. Otherwise it
        /// returns the deserialized list, which may be empty. Callers read null as failure and an
        /// empty list as no receivables.
        /// </summary>
        public List<ReceberAFVResponse> BuscarContasReceberAFV(string codigoVenda, string cnpj)
        {
            List<ReceberAFVResponse> contas = null;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/afv/vendas/{codigoVenda}/receber/{Uri.EscapeDataString(cnpj)}";

                    var resposta = cliente.GetAsync(url).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return contas;
                    }

                    string json = resposta.Content.ReadAsStringAsync().Result;

                    contas = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<ReceberAFVResponse>>(json);
                }
            }
            catch (Exception)
            {
            }

            return contas;
        }

        /// <summary>
        /// Same contract as BuscarContasReceberAFV, for the sale's items: null on failure, and a
        /// possibly empty list on success.
        /// </summary>
        public List<ItemAFVResponse> BuscarItensVendaAFV(string codigoVenda, string cnpj)
        {
            List<ItemAFVResponse> itens = null;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                using (var cliente = new System.Net.Http.HttpClient())
                {
                    string url = $"{API_BASE_URL}/sync/afv/vendas/{codigoVenda}/itens/{Uri.EscapeDataString(cnpj)}";

                    var resposta = cliente.GetAsync(url).Result;

                    if (!resposta.IsSuccessStatusCode)
                    {
                        string erro = resposta.Content.ReadAsStringAsync().Result;
                        return itens;
                    }

                    string json = resposta.Content.ReadAsStringAsync().Result;

                    itens = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<ItemAFVResponse>>(json);
                }
            }
            catch (Exception)
            {
            }

            return itens;
        }

        /// <summary>
        /// Gets the company list from carga.cargaEmpresa and feeds it to the product, client, user
        /// and payment-method loads, in that order. The returned list's count is what EnvioCargaAFV
        /// logs. An exception in any load skips the later loads for that cycle.
        /// </summary>
        private List<CargaAFV.empresas> enviaCargaAFV()
        {
            List<CargaAFV.empresas> empresasCarga = carga.cargaEmpresa();

            AdicionarLog("Enviando carga de produtos AFV", "INFO");
            carga.cargaProdutos(empresasCarga);

            AdicionarLog("Enviando carga de clientes AFV", "INFO");
            carga.cargaCliente(empresasCarga);

            AdicionarLog("Enviando carga de usuários AFV", "INFO");
            carga.cargaUsuario(empresasCarga);

            AdicionarLog("Enviando carga de forma de pagamento AFV", "INFO");
            carga.cargaFormaPagamento(empresasCarga);

            return empresasCarga;
        }

        /// <summary>
        /// Company row as read by executa: an integer code, Razao as the name, and the CNPJ with
        /// punctuation removed.
        /// </summary>
        public class empresas
        {
            public int codigoEmpresa { get; set; }
            public string nomeEmpresa { get; set; }
            public string cnpj { get; set; }
        }
        /// <summary>
        /// One active user name, read by enviaDadoServidorObvaNo for the remote user mirror.
        /// </summary>
        public class usuarioSistema
        {
            public string Usuario { get; set; }
        }
        /// <summary>
        /// Deserialized from the client lookup in executa. Codigo becomes the remote client code,
        /// and BloqueiaVendaCrediario decides the SistemaBloqueado flag.
        /// </summary>
        public class ClienteInfo
        {
            public string Codigo { get; set; }
            public string Nome { get; set; }
            public string BloqueiaVendaCrediario { get; set; }
            public int Nivel { get; set; }
            public string ClienteMensalista { get; set; }
        }

        /// <summary>
        /// Sale header read from VendaC by enviaDadosComercialNuvem, tagged with the company CNPJ
        /// and copied field by field into VendaCRequest.
        /// </summary>
        public class envioVendaC
        {
            public int CodVenda { get; set; }
            public decimal TotalVenda { get; set; }
            public DateTime DataMovimento { get; set; }
            public int CodEmp { get; set; }
            public DateTime DataHoraVenda { get; set; }
            public string CNPJ { get; set; }
            public int CodCliente { get; set; }
            public string NomeCliente { get; set; }
        }
        /// <summary>
        /// Sale item read from VendaD. It mirrors VendaDRequest, which is the type actually
        /// serialized.
        /// </summary>
        public class envioVendaD
        {
            public int CodVendaC { get; set; }
            public int CodProduto { get; set; }
            public string NomeProduto { get; set; }
            public decimal Quantidade { get; set; }
            public decimal PrecoVenda { get; set; }
            public string Unidade { get; set; }
            public int CodEmp { get; set; }
            public decimal PrecoTotal { get; set; }
            public decimal PrecoCusto { get; set; }
            public decimal DescontoTotal { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Receivable row read from ContaReceber and copied into ContaReceberRequest for posting.
        /// </summary>
        public class envioContaReceber
        {
            public int CodVendaC { get; set; }
            public int CodCliente { get; set; }
            public string NomeCliente { get; set; }
            public decimal Valor { get; set; }
            public DateTime DataMovimento { get; set; }
            public DateTime DataVencimento { get; set; }
            public string TipoPagamento { get; set; }
            public string CNPJ { get; set; }
            public int CodEmp { get; set; }
        }

        /// <summary>
        /// Product with company prices and stock as read for the cloud sync; converted to
        /// ProdutoRequest before sending.
        /// </summary>
        public class produtosNuvem
        {
            public int Codigo { get; set; }
            public string Descricao { get; set; }
            public decimal PrecoCusto { get; set; }
            public decimal PrecoVenda { get; set; }
            public decimal EstoqueAtual { get; set; }
            public decimal EstoqueMinimo { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Pending cancellation: the cancelled sale code plus the CNPJ used in the delete route.
        /// </summary>
        public class vendasCanceladasNuvem
        {
            public int Codigo { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Active client whose phone and mobile were ISNULL-mapped to empty text; converted to
        /// ClienteRequest before sending.
        /// </summary>
        public class clientesNuvem
        {
            public int Codigo { get; set; }
            public string Nome { get; set; }
            public string Telefone { get; set; }
            public string Celular { get; set; }
            public string CNPJ { get; set; }
        }
        /// <summary>
        /// Body element for the products upsert route; its property names are the JSON keys.
        /// </summary>
        public class ProdutoRequest
        {
            public int CodProduto { get; set; }
            public string Descricao { get; set; }
            public decimal PrecoCusto { get; set; }
            public decimal PrecoVenda { get; set; }
            public decimal EstoqueAtual { get; set; }
            public decimal EstoqueMinimo { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Body element for the clients upsert route.
        /// </summary>
        public class ClienteRequest
        {
            public int CodCliente { get; set; }
            public string NomeCliente { get; set; }
            public string Telefone { get; set; }
            public string Celular { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Body element for the receivables route. Json.NET writes the DateTime values in its
        /// default ISO 8601 form.
        /// </summary>
        public class ContaReceberRequest
        {
            public int CodVendaC { get; set; }
            public int CodCliente { get; set; }
            public string NomeCliente { get; set; }
            public decimal Valor { get; set; }
            public DateTime DataMovimento { get; set; }
            public DateTime DataVencimento { get; set; }
            public string TipoPagamento { get; set; }
            public int CodEmp { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Body element for the sale items route.
        /// </summary>
        public class VendaDRequest
        {
            public int CodVendaC { get; set; }
            public int CodProduto { get; set; }
            public string NomeProduto { get; set; }
            public decimal Quantidade { get; set; }
            public decimal PrecoVenda { get; set; }
            public string Unidade { get; set; }
            public int CodEmp { get; set; }
            public decimal PrecoTotal { get; set; }
            public decimal PrecoCusto { get; set; }
            public decimal DescontoTotal { get; set; }
            public string CNPJ { get; set; }
        }

        /// <summary>
        /// Body element for the sale route, always sent inside a one-element array.
        /// </summary>
        public class VendaCRequest
        {
            public int CodVenda { get; set; }
            public decimal TotalVenda { get; set; }
            public DateTime DataMovimento { get; set; }
            public int CodEmp { get; set; }
            public DateTime DataHoraVenda { get; set; }
            public string CNPJ { get; set; }
            public int CodCliente { get; set; }
            public string NomeCliente { get; set; }
        }

        /// <summary>
        /// Shape of the next-pending-sale response. Codes arrive as strings, and CodEmp is later
        /// parsed with int.Parse.
        /// </summary>
        public class VendaAFVResponse
        {
            public string Codigo { get; set; }
            public string CodCliente { get; set; }
            public string Usuario { get; set; }
            public decimal TotalVenda { get; set; }
            public string Observacao { get; set; }
            public DateTime DataHoraMovimento { get; set; }
            public DateTime DataMovimento { get; set; }
            public string CodVendedor { get; set; }
            public string CodEmp { get; set; }
            public string CNPJ { get; set; }
        }

        public class AtualizaStatusRequest
        {
            public string Status { get; set; } = "I";
        }

        /// <summary>
        /// Receivable returned for a sales-force sale. FormaPagamento, both dates, Valor, CodEmp,
        /// Usuario, CodCliente and Observacao feed insereVendaPagamento.
        /// </summary>
        public class ReceberAFVResponse
        {
            public int CodCliente { get; set; }
            public string FormaPagamento { get; set; }
            public DateTime DataMovimento { get; set; }
            public DateTime DataVencimento { get; set; }
            public string Observacao { get; set; }
            public string Usuario { get; set; }
            public int CodEmp { get; set; }
            public DateTime? DataPagamento { get; set; }
            public decimal Valor { get; set; }
            public decimal ValorPago { get; set; }
        }

        /// <summary>
        /// Item returned for a sales-force sale; its numeric values become N2 text in produtosAFV.
        /// </summary>
        public class ItemAFVResponse
        {
            public string CodProduto { get; set; }
            public string NomeProduto { get; set; }
            public decimal Quantidade { get; set; }
            public decimal PrecoUnitario { get; set; }
            public decimal PrecoTotal { get; set; }
        }

        private class receber
        {
            public int CodCliente { get; set; }
            public string FormaPagamento { get; set; }
            public string DataMovimento { get; set; }
            public string DataVencimento { get; set; }
            public string Observacao { get; set; }
            public string Usuario { get; set; }
            public int CodEmp { get; set; }
            public string DataPagamento { get; set; }
            public decimal Valor { get; set; }
            public decimal ValorPago { get; set; }
        }

        /// <summary>
        /// Item staged as text between the API response and the insert calls, with every number
        /// already N2-formatted.
        /// </summary>
        public class produtosAFV
        {
            public string codigoProduto { get; set; }
            public string nomeProduto { get; set; }
            public string quantidade { get; set; }
            public string precoUnitario { get; set; }
            public string precoTotal { get; set; }
        }

        /// <summary>
        /// These empty handlers are subscribed in InitializeComponent; removing one also requires
        /// removing its Paint subscription there.
        /// </summary>
        private void panelControls_Paint(object sender, PaintEventArgs e)
        {
        }

        private void panelStatus_Paint(object sender, PaintEventArgs e)
        {
        }

        private void panelMain_Paint(object sender, PaintEventArgs e)
        {
        }

        private void panelTop_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Taken only on the UI thread, because AdicionarLog sends calls from other threads there
        /// before reaching the lock.
        /// </summary>
        private readonly object logLock = new object();

        /// <summary>
        /// Log entry point used by every routine. Calls from other threads are re-sent through
        /// Invoke, which blocks the caller until the UI thread has appended the line. Each line
        /// reads [dd/MM/yyyy HH:mm:ss], then the icon, the type padded to 8 characters, and "|
        /// message". Once the box passes 1,000 lines the oldest 100 are dropped, so 1,001 lines
        /// shrink to 901.
        /// </summary>
        private void AdicionarLog(string mensagem, string tipo = "INFO")
        {
            if (txtLog.InvokeRequired)
            {
                // Invoke rather than BeginInvoke, so a background loop waits until its line is
                // shown before it continues.
                txtLog.Invoke(new Action(() => AdicionarLog(mensagem, tipo)));
            }
            else
            {
                lock (logLock)
                {
                    string hora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    string icone = ObterIconeTipo(tipo);

                    string linha =
                $"[{hora}] {icone} {tipo.PadRight(8)} | {mensagem}{Environment.NewLine}";

                    txtLog.AppendText(linha);


                    if (txtLog.Lines.Length > 1000)
                    {
                        var linhas = txtLog.Lines.Skip(100).ToArray();
                        txtLog.Lines = linhas;
                    }

                    // Moving the caret to the end and scrolling keeps the newest line visible,
                    // including right after a trim.
                    txtLog.SelectionStart = txtLog.Text.Length;
                    txtLog.ScrollToCaret();
                }
            }
        }

        /// <summary>
        /// Maps a tag, uppercased first, to its icon. Any tag not listed, INFO included, gets the
        /// information icon. A null tipo would throw at ToUpper.
        /// </summary>
        private string ObterIconeTipo(string tipo)
        {
            switch (tipo.ToUpper())
            {
                case "SUCESSO":
                    return "✅";
                case "ERRO":
                    return "❌";
                case "AVISO":
                    return "⚠\uFE0F";
                case "INICIO":
                    return "🔄";
                case "FIM":
                    return "✔\uFE0F";
                case "BACKUP":
                    return "💾";
                case "EMAIL":
                    return "📧";
                case "API":
                    return "🌐";
                case "DB":
                    return "🗄\uFE0F";
                default:
                    return "ℹ\uFE0F";
            }
        }

        /// <summary>
        /// Asks for confirmation, then clears the box and logs the clearing, so the box never stays
        /// completely empty.
        /// </summary>
        private void btnLimparLog_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Deseja limpar o log?", "Confirmação",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                txtLog.Clear();
                AdicionarLog("Log limpo pelo usuário", "AVISO");
            }
        }

        /// <summary>
        /// Returns the highest VendaIntegracaoC code as text, or "0" if the query returns no row.
        /// On an empty table MAX yields NULL, whose DBNull value turns into an empty string rather
        /// than "0".
        /// </summary>
        private string buscaCodigoVendaIntegracaoC()
        {
            ConexaoThread open = new ConexaoThread();
            string codigo = "0";

            string sql = "SELECT MAX(Codigo) AS Codigo FROM VendaIntegracaoC";

            using (SqlConnection connection = open.Nova())
            using (SqlCommand cmm = new SqlCommand(sql, connection))
            {
                using (SqlDataReader dr = cmm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        codigo = dr["Codigo"]?.ToString() ?? "0";
                    }
                }
            }

            return codigo;
        }

        /// <summary>
        /// Calls envioRelatorioDiario once per active company, with its code and short name, while
        /// the reader stays open. It runs from executa and also from the tray menu item on the UI
        /// thread.
        /// </summary>
        private void enviarRelatorios()
        {
            ConexaoThread conexao = new ConexaoThread();
            Principal.Classes.EnvioRelatorio rel = new Principal.Classes.EnvioRelatorio();

            string sql = "SELECT Codigo, NomeReduzido FROM Empresa WHERE Inativo = 'N'";

            using (SqlConnection wCon = conexao.Nova())
            using (SqlCommand wCmd = new SqlCommand(sql, wCon))
            using (SqlDataReader wDr = wCmd.ExecuteReader())
            {
                while (wDr.Read())
                {
                    rel.envioRelatorioDiario(
                        int.Parse(wDr["Codigo"].ToString()),
                        wDr["NomeReduzido"].ToString());
                }
            }
        }

        /// <summary>
        /// Sends the daily sales report by e-mail for each active company, but only when
        /// EMAIL_ENVIA_RELATORIO_VENDAS holds an address; blank, the default, turns it off.
        /// DataUltimoEnvioRelatorioEmail is passed as text, so a NULL arrives as an empty string.
        /// </summary>
        private void envioRelatorioEmail()
        {
            ConexaoThread conexao = new ConexaoThread();
            Principal.Classes.EnvioRelatorio rel = new Principal.Classes.EnvioRelatorio();

            string buscaEmail = pd.buscaParametroDinamicoThreadSafe(
                "EMAIL_ENVIA_RELATORIO_VENDAS",
                0,
                "VENDA",
                "EMAIL PARA ENVIO DE RELATÓRIO DE VENDAS DIARIAMENTE AUTOMATICAMENTE, SEM INFORMAÇÃO DE EMAIL NÃO SERÁ ENVIADO O RELATÓRIO",
                "");

            if (!string.IsNullOrWhiteSpace(buscaEmail))
            {
                string sql = @"SELECT Codigo, NomeReduzido, DataUltimoEnvioRelatorioEmail 
                             FROM Empresa 
                             WHERE Inativo = 'N'";

                using (SqlConnection wCon = conexao.Nova())
                using (SqlCommand wCmd = new SqlCommand(sql, wCon))
                using (SqlDataReader wDr = wCmd.ExecuteReader())
                {
                    while (wDr.Read())
                    {
                        rel.envioRelatorioDiarioEmail(
                            int.Parse(wDr["Codigo"].ToString()),
                            wDr["NomeReduzido"].ToString(),
                            wDr["DataUltimoEnvioRelatorioEmail"].ToString(),
                            buscaEmail);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a row to the local ControleBackupSistema table after a successful upload, with the
        /// full local path, the size and the machine name. A blank path is stored as NULL. Errors
        /// go only to the on-screen log.
        /// </summary>
        private void RegistrarBackupSincronizadoFtp(string arquivo, long tamanhoBytes)
        {
            try
            {
                ConexaoThread conexao = new ConexaoThread();

                string sql = @"
INSERT INTO ControleBackupSistema
(
    DataHoraSincronizado,
    Arquivo,
    TamanhoBytes,
    Computador
)
VALUES
(
    GETDATE(),
    @Arquivo,
    @TamanhoBytes,
    @Computador
)
";

                using (SqlConnection con = conexao.Nova())
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    // The (object) cast lets the conditional return either DBNull.Value or the
                    // string.
                    cmd.Parameters.AddWithValue("@Arquivo",
                        string.IsNullOrWhiteSpace(arquivo) ? (object)DBNull.Value : arquivo);

                    cmd.Parameters.AddWithValue("@TamanhoBytes", tamanhoBytes);
                    cmd.Parameters.AddWithValue("@Computador", Environment.MachineName);

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AdicionarLog($"Erro ao gravar backup sincronizado no banco: {ex.Message}", "ERRO");
            }
        }

        /// <summary>
        /// Signals the price-check task to stop, then disposes it and the tray icon, so the icon
        /// leaves the tray at once. Errors are ignored so closing always goes ahead. The other
        /// loops get no signal and end with the process.
        /// </summary>
        private void Menu_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                buscaPrecoGertecCts?.Cancel();
                buscaPrecoGertec?.Dispose();
                notifyTarefas.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the CNPJ and name of the Empresa row with code 1 and looks up the remote client
        /// code by that CNPJ. When found, the code is stored in
        /// Principal.parametros.codigoEmpresaObvaNo. It then inserts a remote ControleBackupCliente
        /// row with the file name, size, machine and program version. An unknown client is recorded
        /// with a NULL code rather than skipped.
        /// </summary>
        private void RegistrarBackupSincronizadoObvaNo(string arquivo, long tamanhoBytes)
        {
            try
            {
                ConexaoThread conexaoLocal = new ConexaoThread();
                string cnpjCliente = "";
                string nomeCliente = "";

                // ISNULL(Razao, ISNULL(NomeReduzido, '')) falls back to the short name only when
                // Razao is NULL, not when it is an empty string.
                using (SqlConnection conLocal = conexaoLocal.Nova())
                using (SqlCommand cmdLocal = new SqlCommand(@"
SELECT TOP 1 
    ISNULL(Cnpj, '') AS Cnpj,
    ISNULL(Razao, ISNULL(NomeReduzido, '')) AS NomeCliente
FROM Empresa 
WHERE Codigo = 1
", conLocal))
                using (SqlDataReader dr = cmdLocal.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // Strips dots, dashes, slashes and spaces so the value can match the
                        // REPLACE-normalized Cpf in BuscarCodigoClienteObvaNo.
                        cnpjCliente = dr["Cnpj"].ToString()
                            .Replace(".", "")
                            .Replace("-", "")
                            .Replace("/", "")
                            .Replace(" ", "");

                        nomeCliente = dr["NomeCliente"].ToString();
                    }
                }



                string codigoClienteObvaNo = BuscarCodigoClienteObvaNo(cnpjCliente);
                // int.Parse throws if the remote code is not numeric. The outer catch then skips
                // the insert as well.
                if (codigoClienteObvaNo != "")
                    Principal.parametros.codigoEmpresaObvaNo = int.Parse(codigoClienteObvaNo);


                ConexaoNuvem conexao = new ConexaoNuvem();

                using (SqlConnection con = conexao.conectar())
                using (SqlCommand cmd = new SqlCommand(@"
INSERT INTO ControleBackupCliente
(
    CodCliente,
    Cnpj,
    NomeCliente,
    DataHoraUltimaSincronizacao,
    Arquivo,
    TamanhoBytes,
    Computador,
    VersaoSistema
)
VALUES
(
    @CodCliente,
    @Cnpj,
    @NomeCliente,
    GETDATE(),
    @Arquivo,
    @TamanhoBytes,
    @Computador,
    @VersaoSistema
)
", con))
                {
                    cmd.Parameters.AddWithValue(
                        "@CodCliente",
                        string.IsNullOrWhiteSpace(codigoClienteObvaNo) ? (object)DBNull.Value : codigoClienteObvaNo);

                    cmd.Parameters.AddWithValue("@Cnpj", cnpjCliente);
                    cmd.Parameters.AddWithValue("@NomeCliente", nomeCliente);
                    // Only the file name is stored remotely; the local table keeps the full path.
                    cmd.Parameters.AddWithValue("@Arquivo", Path.GetFileName(arquivo));
                    cmd.Parameters.AddWithValue("@TamanhoBytes", tamanhoBytes);
                    cmd.Parameters.AddWithValue("@Computador", Environment.MachineName);
                    cmd.Parameters.AddWithValue("@VersaoSistema", Versao.versao);

                    cmd.ExecuteNonQuery();
                }

                conexao.desconectar();

                AdicionarLog("Backup registrado no controle interno ObvaNo.", "SUCESSO");
            }
            catch (Exception ex)
            {
                AdicionarLog($"Erro ao registrar backup no controle ObvaNo: {ex.Message}", "ERRO");
            }
        }

        /// <summary>
        /// Finds the remote client whose Cpf, with dots, dashes and slashes removed, equals the
        /// given digits; a stored 12.345.678/0001-90 matches 12345678000190. Returns an empty
        /// string for a blank CNPJ, no match, a NULL code or any error.
        /// </summary>
        private string BuscarCodigoClienteObvaNo(string cnpj)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cnpj))
                    return "";

                ConexaoNuvem conexao = new ConexaoNuvem();

                using (SqlConnection con = conexao.conectar())
                using (SqlCommand cmd = new SqlCommand(@"
SELECT TOP 1 Codigo
FROM Cliente
WHERE REPLACE(REPLACE(REPLACE(Cpf, '.', ''), '-', ''), '/', '') = @Cnpj
", con))
                {
                    cmd.Parameters.AddWithValue("@Cnpj", cnpj);

                    object retorno = cmd.ExecuteScalar();

                    return retorno == null || retorno == DBNull.Value
                        ? ""
                        : retorno.ToString();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Polls the local database until both Parametros_tb and Empresa exist, trying every 15 s
        /// for up to five minutes by default, which allows about 20 attempts. Each probe has a
        /// 10-second command timeout. A false result makes IniciarRotinas close the application.
        /// </summary>
        private bool AguardarSqlDisponivel(int tempoMaximoMinutos = 5)
        {
            DateTime fim = DateTime.Now.AddMinutes(tempoMaximoMinutos);

            while (DateTime.Now < fim)
            {
                try
                {
                    AdicionarLog(
                        "Verificando disponibilidade do SQL Server...",
                        "DB"
                    );

                    ConexaoThread conexao = new ConexaoThread();

                    using (SqlConnection con = conexao.Nova())
                    using (SqlCommand cmdTeste = new SqlCommand(@"
SELECT COUNT(1)
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_NAME IN ('Parametros_tb', 'Empresa')
", con))
                    {
                        cmdTeste.CommandTimeout = 10;

                        int retorno = Convert.ToInt32(cmdTeste.ExecuteScalar());

                        // A count of 2 means both tables are present. The >= also accepts a higher
                        // count, which occurs when a name exists in more than one schema. A
                        // database with only one of the tables keeps waiting.
                        if (retorno >= 2)
                        {
                            AdicionarLog(
                                "SQL Server disponível. Iniciando rotinas.",
                                "SUCESSO"
                            );

                            return true;
                        }
                        else
                        {
                            AdicionarLog(
                                "SQL conectou, mas tabelas principais ainda não foram localizadas.",
                                "AVISO"
                            );
                        }
                    }
                }
                catch (Exception ex)
                {
                    AdicionarLog(
                        "SQL ainda indisponível: " + ex.Message,
                        "AVISO"
                    );
                }

                // The 15 s wait follows both a failed connection and a connection where the tables
                // were not yet found.
                Thread.Sleep(15000);
            }

            AdicionarLog(
                "SQL Server não ficou disponível dentro do tempo limite. Tarefas será encerrado.",
                "ERRO"
            );

            return false;
        }

        /// <summary>
        /// Exits the whole application, ending every background loop with it. It is wired to the
        /// close button and to the tray close item.
        /// </summary>
        private void btnFechar_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Runs the per-company report sending on the UI thread, so the window does not respond
        /// until it finishes.
        /// </summary>
        private void btnEnviarRelatorios_Click(object sender, EventArgs e)
        {
            enviarRelatorios();
        }

        // ==================== DESIGNER ====================

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Tray icon; it is the only way back to the window once btnMinimizar hides it or the form
        /// starts minimized.
        /// </summary>
        private NotifyIcon notifyTarefas;
        private Panel panelTop;
        private Label lblTitulo;
        private Label lblSubtitulo;
        private Button btnMinimizar;
        private Button btnFecharForm;
        private Panel panelControls;
        private Button btnLimparLog;
        private Button btnPausar;
        private Button btnExportar;
        private Panel panelMain;
        private TextBox txtLog;
        private Panel panelStatus;
        private Label lblStatus;
        private Label lblVersao;
        private ProgressBar progressBarStatus;
        private ToolTip toolTipInfo;
        /// <summary>
        /// Enabled in InitializeComponent with a 50 ms interval; drives timerAnimacao_Tick.
        /// </summary>
        private System.Windows.Forms.Timer timerAnimacao;

        /// <summary>
        /// Disposes components, which owns the tray icon, the tooltip and the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the borderless 1200×720 window. It has a top bar with minimize and close buttons,
        /// a strip with clear, pause and export, a read-only multiline log box, and a status bar
        /// with a progress bar and a version label. The form starts minimized and out of the
        /// taskbar with the tray icon visible, so it runs in the background until restored from the
        /// tray.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Menu));
            this.notifyTarefas = new NotifyIcon(this.components);
            this.panelTop = new Panel();
            this.btnFecharForm = new Button();
            this.btnMinimizar = new Button();
            this.lblSubtitulo = new Label();
            this.lblTitulo = new Label();
            this.panelControls = new Panel();
            this.btnExportar = new Button();
            this.btnPausar = new Button();
            this.btnLimparLog = new Button();
            this.panelMain = new Panel();
            this.txtLog = new TextBox();
            this.panelStatus = new Panel();
            this.progressBarStatus = new ProgressBar();
            this.lblVersao = new Label();
            this.lblStatus = new Label();
            this.toolTipInfo = new ToolTip(this.components);
            this.timerAnimacao = new System.Windows.Forms.Timer(this.components);
            this.panelTop.SuspendLayout();
            this.panelControls.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.panelStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyTarefas
            // 
            this.notifyTarefas.BalloonTipIcon = ToolTipIcon.Info;
            this.notifyTarefas.BalloonTipText = "Monitor de Tarefas está em execução";
            this.notifyTarefas.BalloonTipTitle = "ObvaNo - Tarefas";
            this.notifyTarefas.Icon = ((Icon)(resources.GetObject("notifyTarefas.Icon")));
            this.notifyTarefas.Text = "ObvaNo - Monitor de Tarefas";
            this.notifyTarefas.Visible = true;
            // 
            // panelTop
            // 
            this.panelTop.BackColor = Color.FromArgb(21, 100, 148);
            this.panelTop.Controls.Add(this.btnFecharForm);
            this.panelTop.Controls.Add(this.btnMinimizar);
            this.panelTop.Controls.Add(this.lblSubtitulo);
            this.panelTop.Controls.Add(this.lblTitulo);
            this.panelTop.Dock = DockStyle.Top;
            this.panelTop.Location = new Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new Size(1200, 80);
            this.panelTop.TabIndex = 0;
            this.panelTop.Paint += new PaintEventHandler(this.panelTop_Paint);
            // 
            // btnFecharForm
            // 
            this.btnFecharForm.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnFecharForm.BackColor = Color.FromArgb(239, 68, 68);
            this.btnFecharForm.FlatAppearance.BorderSize = 0;
            this.btnFecharForm.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 38, 38);
            this.btnFecharForm.FlatStyle = FlatStyle.Flat;
            this.btnFecharForm.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.btnFecharForm.ForeColor = Color.White;
            this.btnFecharForm.Location = new Point(1148, 20);
            this.btnFecharForm.Name = "btnFecharForm";
            this.btnFecharForm.Size = new Size(40, 40);
            this.btnFecharForm.TabIndex = 4;
            this.btnFecharForm.Text = "×";
            this.toolTipInfo.SetToolTip(this.btnFecharForm, "Fechar aplicação");
            this.btnFecharForm.UseVisualStyleBackColor = false;
            this.btnFecharForm.Click += new EventHandler(this.btnFechar_Click);
            // 
            // btnMinimizar
            // 
            this.btnMinimizar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnMinimizar.BackColor = Color.FromArgb(45, 45, 48);
            this.btnMinimizar.FlatAppearance.BorderSize = 0;
            this.btnMinimizar.FlatAppearance.MouseOverBackColor = Color.FromArgb(62, 62, 66);
            this.btnMinimizar.FlatStyle = FlatStyle.Flat;
            this.btnMinimizar.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.btnMinimizar.ForeColor = Color.White;
            this.btnMinimizar.Location = new Point(1098, 20);
            this.btnMinimizar.Name = "btnMinimizar";
            this.btnMinimizar.Size = new Size(40, 40);
            this.btnMinimizar.TabIndex = 3;
            this.btnMinimizar.Text = "−";
            this.toolTipInfo.SetToolTip(this.btnMinimizar, "Minimizar para bandeja");
            this.btnMinimizar.UseVisualStyleBackColor = false;
            this.btnMinimizar.Click += new EventHandler(this.btnMinimizar_Click);
            // 
            // lblSubtitulo
            // 
            this.lblSubtitulo.AutoSize = true;
            this.lblSubtitulo.Font = new Font("Segoe UI", 9.75F);
            this.lblSubtitulo.ForeColor = Color.White;
            this.lblSubtitulo.Location = new Point(20, 51);
            this.lblSubtitulo.Name = "lblSubtitulo";
            this.lblSubtitulo.Size = new Size(312, 17);
            this.lblSubtitulo.TabIndex = 1;
            this.lblSubtitulo.Text = "Sistema Inteligente de Automação e Monitoramento";
            // 
            // lblTitulo
            // 
            this.lblTitulo.AutoSize = true;
            this.lblTitulo.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
            this.lblTitulo.ForeColor = Color.White;
            this.lblTitulo.Location = new Point(17, 16);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Size = new Size(296, 32);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "ObvaNo Monitor 360°";
            // 
            // panelControls
            // 
            this.panelControls.BackColor = Color.FromArgb(30, 30, 33);
            this.panelControls.Controls.Add(this.btnExportar);
            this.panelControls.Controls.Add(this.btnPausar);
            this.panelControls.Controls.Add(this.btnLimparLog);
            this.panelControls.Dock = DockStyle.Top;
            this.panelControls.Location = new Point(0, 80);
            this.panelControls.Name = "panelControls";
            this.panelControls.Padding = new Padding(20, 15, 20, 15);
            this.panelControls.Size = new Size(1200, 70);
            this.panelControls.TabIndex = 1;
            this.panelControls.Paint += new PaintEventHandler(this.panelControls_Paint);
            // 
            // btnExportar
            // 
            this.btnExportar.BackColor = Color.FromArgb(16, 185, 129);
            this.btnExportar.Dock = DockStyle.Left;
            this.btnExportar.FlatAppearance.BorderSize = 0;
            this.btnExportar.FlatStyle = FlatStyle.Flat;
            this.btnExportar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnExportar.ForeColor = Color.White;
            this.btnExportar.Location = new Point(320, 15);
            this.btnExportar.Margin = new Padding(10, 0, 0, 0);
            this.btnExportar.Name = "btnExportar";
            this.btnExportar.Size = new Size(150, 40);
            this.btnExportar.TabIndex = 2;
            this.btnExportar.Text = "📥  Exportar";
            this.toolTipInfo.SetToolTip(this.btnExportar, "Exportar logs para arquivo");
            this.btnExportar.UseVisualStyleBackColor = false;
            this.btnExportar.Click += new EventHandler(this.btnExportar_Click);
            // 
            // btnPausar
            // 
            this.btnPausar.BackColor = Color.FromArgb(245, 158, 11);
            this.btnPausar.Dock = DockStyle.Left;
            this.btnPausar.FlatAppearance.BorderSize = 0;
            this.btnPausar.FlatStyle = FlatStyle.Flat;
            this.btnPausar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnPausar.ForeColor = Color.White;
            this.btnPausar.Location = new Point(170, 15);
            this.btnPausar.Margin = new Padding(10, 0, 0, 0);
            this.btnPausar.Name = "btnPausar";
            this.btnPausar.Size = new Size(150, 40);
            this.btnPausar.TabIndex = 1;
            this.btnPausar.Text = "⏸\uFE0F  Pausar";
            this.toolTipInfo.SetToolTip(this.btnPausar, "Pausar/Retomar monitoramento");
            this.btnPausar.UseVisualStyleBackColor = false;
            this.btnPausar.Click += new EventHandler(this.btnPausar_Click);
            // 
            // btnLimparLog
            // 
            this.btnLimparLog.BackColor = Color.FromArgb(79, 70, 229);
            this.btnLimparLog.Dock = DockStyle.Left;
            this.btnLimparLog.FlatAppearance.BorderSize = 0;
            this.btnLimparLog.FlatStyle = FlatStyle.Flat;
            this.btnLimparLog.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnLimparLog.ForeColor = Color.White;
            this.btnLimparLog.Location = new Point(20, 15);
            this.btnLimparLog.Name = "btnLimparLog";
            this.btnLimparLog.Size = new Size(150, 40);
            this.btnLimparLog.TabIndex = 0;
            this.btnLimparLog.Text = "🗑\uFE0F  Limpar Log";
            this.toolTipInfo.SetToolTip(this.btnLimparLog, "Limpar todos os registros do log");
            this.btnLimparLog.UseVisualStyleBackColor = false;
            this.btnLimparLog.Click += new EventHandler(this.btnLimparLog_Click);
            // 
            // panelMain
            // 
            this.panelMain.BackColor = Color.FromArgb(22, 22, 25);
            this.panelMain.Controls.Add(this.txtLog);
            this.panelMain.Dock = DockStyle.Fill;
            this.panelMain.Location = new Point(0, 150);
            this.panelMain.Name = "panelMain";
            this.panelMain.Padding = new Padding(20);
            this.panelMain.Size = new Size(1200, 520);
            this.panelMain.TabIndex = 2;
            this.panelMain.Paint += new PaintEventHandler(this.panelMain_Paint);
            // 
            // txtLog
            // 
            this.txtLog.BackColor = Color.FromArgb(17, 17, 20);
            this.txtLog.BorderStyle = BorderStyle.None;
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Cascadia Code", 9.75F);
            this.txtLog.ForeColor = Color.FromArgb(229, 231, 235);
            this.txtLog.Location = new Point(20, 20);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Size = new Size(1160, 480);
            this.txtLog.TabIndex = 0;
            // 
            // panelStatus
            // 
            this.panelStatus.BackColor = Color.FromArgb(21, 100, 148);
            this.panelStatus.Controls.Add(this.progressBarStatus);
            this.panelStatus.Controls.Add(this.lblVersao);
            this.panelStatus.Controls.Add(this.lblStatus);
            this.panelStatus.Dock = DockStyle.Bottom;
            this.panelStatus.Location = new Point(0, 670);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new Size(1200, 50);
            this.panelStatus.TabIndex = 3;
            this.panelStatus.Paint += new PaintEventHandler(this.panelStatus_Paint);
            // 
            // progressBarStatus
            // 
            this.progressBarStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBarStatus.Location = new Point(200, 20);
            this.progressBarStatus.Name = "progressBarStatus";
            this.progressBarStatus.Size = new Size(870, 10);
            this.progressBarStatus.Style = ProgressBarStyle.Marquee;
            this.progressBarStatus.TabIndex = 2;
            this.progressBarStatus.Visible = false;
            // 
            // lblVersao
            // 
            this.lblVersao.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lblVersao.AutoSize = true;
            this.lblVersao.Font = new Font("Segoe UI", 8.25F);
            this.lblVersao.ForeColor = Color.Cyan;
            this.lblVersao.Location = new Point(1082, 18);
            this.lblVersao.Name = "lblVersao";
            this.lblVersao.Size = new Size(99, 13);
            this.lblVersao.TabIndex = 1;
            this.lblVersao.Text = "v2.0.0 | Build 2026";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblStatus.ForeColor = Color.Cyan;
            this.lblStatus.Location = new Point(20, 17);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(137, 15);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "● Sistema em Execução";
            // 
            // timerAnimacao
            // 
            this.timerAnimacao.Enabled = true;
            this.timerAnimacao.Interval = 50;
            this.timerAnimacao.Tick += new EventHandler(this.timerAnimacao_Tick);
            // 
            // Menu
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(17, 17, 20);
            this.ClientSize = new Size(1200, 720);
            this.Controls.Add(this.panelMain);
            this.Controls.Add(this.panelControls);
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.panelStatus);
            this.Font = new Font("Segoe UI", 9F);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new Size(1000, 600);
            this.Name = "Menu";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ObvaNo - Monitor de Tarefas 360°";
            this.WindowState = FormWindowState.Minimized;
            this.FormClosing += new FormClosingEventHandler(this.Menu_FormClosing);
            this.Load += new EventHandler(this.Menu_Load);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.panelControls.ResumeLayout(false);
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
