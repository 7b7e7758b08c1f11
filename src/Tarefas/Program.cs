/*
 * Starts a single-instance Windows Forms app: it moves the working directory to the executable's
 * folder, then exits quietly if an earlier process with the same name exists or if the named
 * global mutex already exists. Otherwise it runs the Menu form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tarefas
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced while Application.Run
        /// executes.
        /// </summary>
        static Mutex mutex;

        [STAThread]
        static void Main()
        {
            // Makes relative paths resolve against the executable's folder, whatever directory it
            // was launched from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // Verificação extra: se outro processo do mesmo executável, iniciado antes, já existir, encerrar silenciosamente
            if (JaExisteOutroProcessoTarefas())
                return;

            bool criadoNovo;
            mutex = new Mutex(true, "Global\\ObvaNo_Tarefas_Unico", out criadoNovo);

            if (!criadoNovo)
                return; // Já existe uma instância em execução → encerra silenciosamente

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Menu());
        }

        private static bool JaExisteOutroProcessoTarefas()
        {
            try
            {
                var atual = Process.GetCurrentProcess();
                string nomeExe = atual.ProcessName;

                // Ties on StartTime fall to the lower Id, so of two processes started together
                // only the higher Id quits.
                return Process.GetProcessesByName(nomeExe)
                              .Any(p => p.Id != atual.Id && (p.StartTime < atual.StartTime || p.StartTime == atual.StartTime && p.Id < atual.Id));
            }
            catch
            {
                // Any failure, such as reading another process's StartTime, counts as no other
                // process, leaving the mutex check to decide.
                return false;
            }
        }
    }
}
