/*
 * Exercises efeturaBackup against the test database. Each test sets SEQUENCIA and PASTABACKUP in
 * the parameters file, runs a backup for the store "LOJA UM", and then checks the local copy, the
 * uploaded file under TAREFAS_STUBS, the control rows and the next sequence number. Before each
 * test the constructor empties ControleBackupSistema and points PASTABACKUP at a temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Principal;
using Xunit;

namespace Tarefas.Tests
{
    public class BackupTeste : Teste
    {
        private readonly IniFile ini = IniFile.Parametros();
        private readonly string copia = Path.Combine(Path.GetTempPath(), "tarefas-copia-backup");
        private readonly string ftp = Path.Combine(Environment.GetEnvironmentVariable("TAREFAS_STUBS"), "ftp", "BackupClientes");

        public BackupTeste()
        {
            DadosBase();
            Sql("delete from ControleBackupSistema");
            ini.IniWriteValue("BACKUP", "PASTABACKUP", copia);
        }

        [Fact]
        public void BackupGeraCopiaEnviaPorFtpERegistra()
        {
            ini.IniWriteValue("BACKUP", "SEQUENCIA", "3");

            Chamar("efeturaBackup", "LOJA UM");

            // The expected file name joins the store name, with its space turned into an
            // underscore, to the sequence number: "LOJA UM" with 3 gives LOJA_UM_3.bkp.
            string arquivo = "LOJA_UM_3.bkp";
            Assert.True(new FileInfo(Path.Combine(copia, arquivo)).Length > 1024);
            Assert.Equal(File.ReadAllBytes(Path.Combine(copia, arquivo)), File.ReadAllBytes(Path.Combine(ftp, arquivo)));
            Assert.Contains("CREATE TABLE", File.ReadAllText(Path.Combine(ftp, arquivo)));
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ControleBackupSistema where Arquivo like '%LOJA_UM_3.bkp'")));
            Assert.Equal(10, SqlNuvem("select CodCliente from ControleBackupCliente where Arquivo = 'LOJA_UM_3.bkp'"));
            // After a successful backup, the sequence advances by one.
            Assert.Equal("4", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.Contains("Backup registrado no controle interno ObvaNo.", Log);
        }

        [Fact]
        public void SemPastaATelaAbreNaThreadDaJanelaEAPastaDigitadaRecebeACopia()
        {
            string digitada = Path.Combine(Path.GetTempPath(), "tarefas-pasta-digitada");
            if (Directory.Exists(digitada))
                Directory.Delete(digitada, true);
            ini.IniWriteValue("BACKUP", "SEQUENCIA", "1");
            ini.IniWriteValue("BACKUP", "PASTABACKUP", "");
            // Reading Handle creates the menu's window handle on the test thread, which is the
            // thread the Backup form is expected to open on.
            IntPtr janela = menu.Handle;
            bool? naThreadDaJanela = null;

            // Responde como o usuário: digita a pasta na tela de backup e salva.
            Timer usuario = new Timer { Interval = 300 };
            // Acts only once. It waits for a visible Backup form, records whether that form lives
            // on this thread, then types the folder and clicks Salvar through Invoke.
            usuario.Tick += (s, e) =>
            {
                Backup tela = Application.OpenForms.OfType<Backup>().FirstOrDefault(f => f.Visible);
                if (tela == null || naThreadDaJanela != null)
                    return;
                naThreadDaJanela = !tela.InvokeRequired;
                tela.Invoke(new Action(() =>
                {
                    tela.Controls.Find("txtPasta", false)[0].Text = digitada;
                    tela.Controls.OfType<Button>().First(b => b.Text == "Salvar").PerformClick();
                }));
            };
            usuario.Start();
            // The backup runs on a worker thread so that this thread stays free to pump messages
            // for the timer and the form.
            Task backup = Task.Run(() => Chamar("efeturaBackup", "LOJA UM"));
            // Pumps messages for up to 60 seconds, 600 rounds of 100 ms, and stops early when the
            // backup task ends.
            for (int i = 0; i < 600 && !backup.IsCompleted; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
            usuario.Stop();

            Assert.True(backup.IsCompleted, Log);
            Assert.True(naThreadDaJanela);
            Assert.Equal(digitada, ini.IniReadValue("BACKUP", "PASTABACKUP"));
            Assert.True(File.Exists(Path.Combine(digitada, "LOJA_UM_1.bkp")));
            Assert.True(File.Exists(Path.Combine(ftp, "LOJA_UM_1.bkp")));
        }

        [Fact]
        public void SequenciaVoltaAUmDepoisDaTerceiraENuvemNaoFazBackup()
        {
            ini.IniWriteValue("BACKUP", "SEQUENCIA", "4");
            Chamar("efeturaBackup", "LOJA UM");
            // A value of 4 is past the third copy, so the backup writes number 1 and leaves 2 as
            // the next value.
            Assert.Equal("2", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.True(File.Exists(Path.Combine(ftp, "LOJA_UM_1.bkp")));

            string banco = ini.IniReadValue("CONEXAO", "Banco");
            ini.IniWriteValue("CONEXAO", "Banco", "Nuvem");
            // The finally block restores the real database name even if the call throws, because
            // the other tests share the parameters file.
            try
            {
                Chamar("efeturaBackup", "LOJA UM");
            }
            finally
            {
                ini.IniWriteValue("CONEXAO", "Banco", banco);
            }
            // With Banco set to "Nuvem", no backup is made: the sequence stays at 2, no
            // LOJA_UM_2.bkp appears, and the control table keeps only the first row.
            Assert.Equal("2", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.False(File.Exists(Path.Combine(ftp, "LOJA_UM_2.bkp")));
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ControleBackupSistema")));
        }
    }
}
