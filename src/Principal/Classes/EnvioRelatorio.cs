/*
 * Sends e-mail through the SMTP settings in Parametros.ini and builds daily sales summaries for a
 * company. enviaEmail is shared: DocumentosEletronicos uses it for the DANFE and the accountant
 * XML, and both report methods use it with text from resumoVendas. envioRelatorioDiario sends
 * today's figures on every call. envioRelatorioDiarioEmail sends yesterday's figures at most once
 * a day, by checking and then updating DataUltimoEnvioRelatorioEmail.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Principal.Classes
{
    public class EnvioRelatorio
    {
        // Envia um e-mail pelo servidor SMTP de [EMAIL] do Parametros.ini.
        public static void enviaEmail(string destino, string assunto, string corpo, Dictionary<string, string> anexos = null)
        {
            IniFile ini = IniFile.Parametros();
            // The settings are read again on every call. int.Parse throws if Porta is missing or
            // not a number.
            using (SmtpClient smtp = new SmtpClient(ini.IniReadValue("EMAIL", "Servidor"), int.Parse(ini.IniReadValue("EMAIL", "Porta"))))
            using (MailMessage mensagem = new MailMessage(ini.IniReadValue("EMAIL", "Remetente"), destino, assunto, corpo))
            {
                // SSL and credentials are turned on only when Usuario is set. Otherwise the
                // message is sent without authentication.
                if (ini.IniReadValue("EMAIL", "Usuario") != "")
                {
                    smtp.EnableSsl = true;
                    smtp.Credentials = new NetworkCredential(ini.IniReadValue("EMAIL", "Usuario"), ini.IniReadValue("EMAIL", "Senha"));
                }
                mensagem.BodyEncoding = Encoding.UTF8;
                // A null anexos means no attachments. Each value is text, encoded as UTF-8 bytes
                // and attached under its key as the file name, with type application/xml.
                foreach (var anexo in anexos ?? new Dictionary<string, string>())
                    mensagem.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(anexo.Value)), anexo.Key, "application/xml"));
                // Send is synchronous and throws on SMTP failure. Each caller decides whether to
                // catch it.
                smtp.Send(mensagem);
            }
        }

        // Resumo das vendas finalizadas da empresa na data: quantidade, total e total por tipo de pagamento.
        private static string resumoVendas(SqlConnection con, int codEmp, DateTime data)
        {
            StringBuilder texto = new StringBuilder();
            // An aggregate without group by always returns one row, so Read is not checked. With
            // no sales, the count is 0 and isnull makes the total 0.
            using (SqlCommand cmd = new SqlCommand(@"select count(1) Quantidade, isnull(sum(TotalVenda), 0) Total from VendaC
                where CodEmp = @CodEmp and Status = 'F' and DataMovimento = @Data", con))
            {
                cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                cmd.Parameters.AddWithValue("@Data", data.Date);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    dr.Read();
                    texto.AppendLine($"Vendas em {data:dd/MM/yyyy}: {dr["Quantidade"]}");
                    texto.AppendLine($"Total vendido: R$ {Convert.ToDecimal(dr["Total"]):N2}");
                }
            }
            // Sums the ContaReceber values of the same finalized sales, one line per TipoPagamento
            // in sorted order. Payment types with no rows do not appear.
            using (SqlCommand cmd = new SqlCommand(@"select r.TipoPagamento, sum(r.Valor) Total from ContaReceber r
                join VendaC c on c.Codigo = r.CodVendaC
                where c.CodEmp = @CodEmp and c.Status = 'F' and c.DataMovimento = @Data
                group by r.TipoPagamento order by r.TipoPagamento", con))
            {
                cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                cmd.Parameters.AddWithValue("@Data", data.Date);
                using (SqlDataReader dr = cmd.ExecuteReader())
                    while (dr.Read())
                        texto.AppendLine($"{dr["TipoPagamento"]}: R$ {Convert.ToDecimal(dr["Total"]):N2}");
            }
            return texto.ToString();
        }

        public void envioRelatorioDiario(int codEmp, string nome)
        {
            // Uses Empresa.Email, not the accountant's address. An empty or null value skips the
            // report.
            string email = new BuscaCampoTabela().buscaCampoTabela("isnull(Email, '')", "Empresa", codEmp.ToString());
            if (email == "")
                return;
            // Reports today so far and records nothing, so every call sends the report again.
            using (SqlConnection con = new ConexaoThread().Nova())
                enviaEmail(email, $"Relatório diário de vendas - {nome}", resumoVendas(con, codEmp, DateTime.Today));
        }

        // Relatório de vendas do dia anterior, uma vez por dia (Empresa.DataUltimoEnvioRelatorioEmail).
        public void envioRelatorioDiarioEmail(int codEmp, string nome, string dataUltimoEnvio, string email)
        {
            // Skips the send when the last send date parses and is today or later. An empty or
            // unparseable value counts as never sent.
            if (DateTime.TryParse(dataUltimoEnvio, out DateTime ultimo) && ultimo.Date >= DateTime.Today)
                return;

            using (SqlConnection con = new ConexaoThread().Nova())
            {
                DateTime ontem = DateTime.Today.AddDays(-1);
                enviaEmail(email, $"Relatório de vendas de {ontem:dd/MM/yyyy} - {nome}", resumoVendas(con, codEmp, ontem));

                // The date is updated only after enviaEmail returns. A failed send leaves it
                // unchanged, so the next call tries again.
                using (SqlCommand cmd = new SqlCommand("update Empresa set DataUltimoEnvioRelatorioEmail = getdate() where Codigo = @CodEmp", con))
                {
                    cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
