/*
 * Calls the menu window's handlers directly to test three things: startup logging and the tray
 * menu, exporting the log to a file, and pausing and resuming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tarefas.Tests
{
    public class JanelaTeste : Teste
    {
        [Fact]
        public void InicioEscreveNoLogEArmaOMenuDaBandeja()
        {
            Chamar("Menu_Load", null, EventArgs.Empty);

            Assert.Contains("Sistema de tarefas iniciado", Log);
            Assert.Equal(new[] { "Enviar Relatórios", "Fechar" }, new[] { Campo<NotifyIcon>("notifyTarefas").ContextMenu.MenuItems[0].Text, Campo<NotifyIcon>("notifyTarefas").ContextMenu.MenuItems[1].Text });
        }

        /// <summary>
        /// Flattens the control tree depth first, each parent before its children, so that controls
        /// nested inside a dialog can be searched.
        /// </summary>
        private static IEnumerable<Control> Controles(Control pai) =>
            pai.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controles(c)));

        [Fact]
        public void ExportarGravaOLogNoArquivoEscolhidoEmUtf8()
        {
            string arquivo = Path.Combine(Path.GetTempPath(), "tarefas-log-exportado.txt");
            File.Delete(arquivo);
            // Pausing first puts a known line into the log for the export to contain.
            Chamar("btnPausar_Click", null, EventArgs.Empty);

            // Responde como o usuário: escolhe o arquivo no diálogo de salvar e confirma a mensagem.
            Timer usuario = new Timer { Interval = 300 };
            // On each tick, every form other than the menu gets the target path in any file-name
            // box whose text ends in .txt, plus a click on Save or OK. This covers both the save
            // dialog and the confirmation message.
            usuario.Tick += (s, e) =>
            {
                foreach (Form janela in Application.OpenForms.Cast<Form>().Where(f => f != menu).ToList())
                {
                    List<Control> controles = Controles(janela).ToList();
                    ComboBox nome = controles.OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith(".txt"));
                    if (nome != null)
                        nome.Text = arquivo;
                    controles.OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "OK")?.PerformClick();
                }
            };
            usuario.Start();
            // This call blocks inside the modal dialogs while the timer keeps ticking in their
            // message loop.
            Chamar("btnExportar_Click", null, EventArgs.Empty);
            usuario.Stop();

            Assert.Contains("Sistema pausado pelo usuário", File.ReadAllText(arquivo, Encoding.UTF8));
            // The exported file must start with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(arquivo).Take(3));
            Assert.Contains("Logs exportados para: " + arquivo, Log);
        }

        [Fact]
        public void PausarERetomarTrocamStatusBotaoELog()
        {
            Chamar("btnPausar_Click", null, EventArgs.Empty);
            Assert.Equal("⏸ Sistema Pausado", Campo<Label>("lblStatus").Text);
            Assert.Contains("Retomar", Campo<Button>("btnPausar").Text);

            Chamar("btnPausar_Click", null, EventArgs.Empty);
            Assert.Equal("● Sistema em Execução", Campo<Label>("lblStatus").Text);
            Assert.Contains("Sistema pausado pelo usuário", Log);
            Assert.Contains("Sistema retomado pelo usuário", Log);
        }
    }
}
