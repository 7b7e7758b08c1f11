/*
 * Uploads one local file over FTP in a single call. The address may first be replaced from the INI
 * file. The URI is then built from the address and the file's bare name, the file is streamed into
 * the request, and the server's final status decides success.
 */
using System;
using System.IO;
using System.Net;
using Principal;

namespace Tarefas
{
    public class BackupFTP
    {
        // Envia o arquivo para "host:porta/pasta"; [BACKUP] SERVIDORFTP, quando informado, substitui o endereço.
        public void Uploud(string endereco, string usuario, string senha, string arquivo)
        {
            IniFile ini = IniFile.Parametros();
            string servidor = ini.IniReadValue("BACKUP", "SERVIDORFTP");
            if (servidor != "")
                endereco = servidor;

            FtpWebRequest requisicao = (FtpWebRequest)WebRequest.Create($"ftp://{endereco.TrimEnd('/')}/{Path.GetFileName(arquivo)}");
            requisicao.Method = WebRequestMethods.Ftp.UploadFile;
            requisicao.Credentials = new NetworkCredential(usuario, senha);
            requisicao.UseBinary = true;
            requisicao.UsePassive = true;

            // The using blocks close the request stream before GetResponse is called, which the
            // upload needs in order to complete. A missing file makes OpenRead throw.
            using (FileStream origem = File.OpenRead(arquivo))
            using (Stream destino = requisicao.GetRequestStream())
                origem.CopyTo(destino);

            // Only ClosingData (226) or FileActionOK (250) count as success. Any other status
            // throws an IOException carrying the server's text.
            using (FtpWebResponse resposta = (FtpWebResponse)requisicao.GetResponse())
                if (resposta.StatusCode != FtpStatusCode.ClosingData && resposta.StatusCode != FtpStatusCode.FileActionOK)
                    throw new IOException(resposta.StatusDescription);
        }
    }
}
