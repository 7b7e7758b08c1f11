using System;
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
