/*
 * A small fixed dialog that edits one INI setting. The constructor loads the stored folder into
 * the text box. The "..." button lets the user pick a folder that replaces that text. Salvar
 * writes the trimmed text back and closes the form. Every read and write goes through the single
 * IniFile instance held in the ini field.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Principal;

namespace Tarefas
{
    // Configura a pasta da cópia local do backup ([BACKUP] PASTABACKUP).
    public class Backup : Form
    {
        private readonly IniFile ini = IniFile.Parametros();
        private readonly TextBox txtPasta = new TextBox { Left = 12, Top = 32, Width = 360, Name = "txtPasta" };
        private readonly Button btnPasta = new Button { Left = 380, Top = 30, Width = 40, Text = "...", Name = "btnPasta" };
        private readonly Button btnSalvar = new Button { Left = 300, Top = 70, Width = 120, Text = "Salvar", Name = "btnSalvar" };

        public Backup()
        {
            Text = "Pasta do backup";
            ClientSize = new System.Drawing.Size(434, 108);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Left = 12, Top = 12, Width = 400, Text = "Pasta para a cópia local do backup:" });
            Controls.Add(txtPasta);
            Controls.Add(btnPasta);
            Controls.Add(btnSalvar);
            // The saved value is loaded before the handlers are attached, so the box shows the
            // current setting when the form first opens.
            txtPasta.Text = ini.IniReadValue("BACKUP", "PASTABACKUP");
            btnPasta.Click += btnPasta_Click;
            btnSalvar.Click += btnSalvar_Click;
        }

        private void btnPasta_Click(object sender, EventArgs e)
        {
            // Opening the browser at the current text starts it from the saved folder. Cancelling
            // leaves the text unchanged, and the using block disposes the dialog afterwards.
            using (FolderBrowserDialog dialogo = new FolderBrowserDialog { SelectedPath = txtPasta.Text })
                if (dialogo.ShowDialog() == DialogResult.OK)
                    txtPasta.Text = dialogo.SelectedPath;
        }

        private void btnSalvar_Click(object sender, EventArgs e)
        {
            // Trimming drops spaces around a typed or pasted path. An empty box is saved as an
            // empty value, and nothing checks that the folder exists.
            ini.IniWriteValue("BACKUP", "PASTABACKUP", txtPasta.Text.Trim());
            Close();
        }
    }
}
