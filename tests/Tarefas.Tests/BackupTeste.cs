using System;
using System.IO;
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

            string arquivo = "LOJA_UM_3.bkp";
            Assert.True(new FileInfo(Path.Combine(copia, arquivo)).Length > 1024);
            Assert.Equal(File.ReadAllBytes(Path.Combine(copia, arquivo)), File.ReadAllBytes(Path.Combine(ftp, arquivo)));
            Assert.Contains("CREATE TABLE", File.ReadAllText(Path.Combine(ftp, arquivo)));
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ControleBackupSistema where Arquivo like '%LOJA_UM_3.bkp'")));
            Assert.Equal(10, SqlNuvem("select CodCliente from ControleBackupCliente where Arquivo = 'LOJA_UM_3.bkp'"));
            Assert.Equal("4", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.Contains("Backup registrado no controle interno ObvaNo.", Log);
        }

        [Fact]
        public void SequenciaVoltaAUmDepoisDaTerceiraENuvemNaoFazBackup()
        {
            ini.IniWriteValue("BACKUP", "SEQUENCIA", "4");
            Chamar("efeturaBackup", "LOJA UM");
            Assert.Equal("2", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.True(File.Exists(Path.Combine(ftp, "LOJA_UM_1.bkp")));

            string banco = ini.IniReadValue("CONEXAO", "Banco");
            ini.IniWriteValue("CONEXAO", "Banco", "Nuvem");
            try
            {
                Chamar("efeturaBackup", "LOJA UM");
            }
            finally
            {
                ini.IniWriteValue("CONEXAO", "Banco", banco);
            }
            Assert.Equal("2", ini.IniReadValue("BACKUP", "SEQUENCIA"));
            Assert.False(File.Exists(Path.Combine(ftp, "LOJA_UM_2.bkp")));
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ControleBackupSistema")));
        }
    }
}
