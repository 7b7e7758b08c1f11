/*
 * Builds an NF-e model 55 XML for a sale and posts it to the URL in the NFE section of
 * Parametros.ini. When the reply has status 100, the note is stored in NotaFiscalC with status A
 * and EnviadoContador N. The stored rows feed the other two methods. enviarEmailDanfeAutomatico
 * mails one note's key, protocol and XML to the sale's client. envioXMLContadorNOVO mails a
 * company's pending XML to its accountant and then flags those notes S. Both send mail through
 * EnvioRelatorio.enviaEmail, passing attachments as file name to XML text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Principal.Classes
{
    // NF-e: emissão pelo serviço de autorização de [NFE] URL, e-mail do DANFE e envio dos XML ao contador.
    // A assinatura com o certificado da empresa não é feita.
    public class DocumentosEletronicos
    {
        /// <summary>
        /// Flat list of pairs: a state abbreviation followed by its code. A lookup finds the
        /// abbreviation and takes the next element.
        /// </summary>
        private static readonly string[] ufs = { "RO", "11", "AC", "12", "AM", "13", "RR", "14", "PA", "15", "AP", "16", "TO", "17",
            "MA", "21", "PI", "22", "CE", "23", "RN", "24", "PB", "25", "PE", "26", "AL", "27", "SE", "28", "BA", "29", "MG", "31",
            "ES", "32", "RJ", "33", "SP", "35", "PR", "41", "SC", "42", "RS", "43", "MS", "50", "MT", "51", "GO", "52", "DF", "53" };

        // Dígito verificador da chave de acesso: módulo 11 com pesos de 2 a 9 da direita para a esquerda.
        public static int digitoChave(string chave43)
        {
            // Example for "123": 3×2 + 2×3 + 1×4 = 16, 16 % 11 = 5, so the digit is 11 − 5 = 6. A
            // remainder of 0 or 1 gives 0.
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                // Subtracting '0' turns a digit character into its value, so every character is
                // expected to be a digit.
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>
        /// Always two decimals with a dot, whatever the machine culture. For example, 1234.5m gives
        /// "1234.50".
        /// </summary>
        private static string numero(decimal valor) => valor.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns one of four results: "OK" on success, "Venda não encontrada" when the sale is
        /// missing, the service's xMotivo on rejection, or the message of any exception. Nothing is
        /// stored unless the note is authorized.
        /// </summary>
        public string emiteNotaFiscalVenda(string codVendaC, bool automatico)
        {
            try
            {
                using (SqlConnection con = new ConexaoThread().Nova())
                {
                    XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
                    int codEmp;
                    decimal total;
                    XElement emit, dest;
                    string cnpj, uf, tipoPagamento;
                    // Returns one row per sale. Client fields fall back to the sale's NomeCliente
                    // and empty strings when there is no Cliente row. The payment type is the
                    // smallest TipoPagamento among the sale's ContaReceber rows, or DINHEIRO when
                    // there are none.
                    using (SqlCommand cmd = new SqlCommand(@"select c.CodEmp, c.TotalVenda, e.Cnpj, e.Razao, e.Estado, e.Endereco,
                        isnull(cli.Nome, c.NomeCliente) NomeCliente, isnull(cli.Cpf, '') Cpf, isnull(cli.Endereco, '') EnderecoCliente,
                        isnull((select min(TipoPagamento) from ContaReceber where CodVendaC = c.Codigo), 'DINHEIRO') TipoPagamento
                        from VendaC c join Empresa e on e.Codigo = c.CodEmp left join Cliente cli on cli.Codigo = c.CodCliente
                        where c.Codigo = @Codigo", con))
                    {
                        cmd.Parameters.AddWithValue("@Codigo", int.Parse(codVendaC));
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (!dr.Read())
                                return "Venda não encontrada";
                            // The direct casts expect CodEmp to be an int and TotalVenda a
                            // decimal. A null would throw, and the method would return the
                            // exception message.
                            codEmp = (int)dr["CodEmp"];
                            total = (decimal)dr["TotalVenda"];
                            // Only the digits of the CNPJ are kept, because they go into both emit
                            // and the access key.
                            cnpj = new string(dr["Cnpj"].ToString().Where(char.IsDigit).ToArray());
                            uf = dr["Estado"].ToString();
                            tipoPagamento = dr["TipoPagamento"].ToString();
                            emit = new XElement(ns + "emit", new XElement(ns + "CNPJ", cnpj), new XElement(ns + "xNome", dr["Razao"]),
                                new XElement(ns + "enderEmit", new XElement(ns + "xLgr", dr["Endereco"]), new XElement(ns + "UF", uf)));
                            // The CPF is reduced to digits and is empty when the sale has no
                            // registered client.
                            dest = new XElement(ns + "dest", new XElement(ns + "CPF", new string(dr["Cpf"].ToString().Where(char.IsDigit).ToArray())),
                                new XElement(ns + "xNome", dr["NomeCliente"]), new XElement(ns + "enderDest", new XElement(ns + "xLgr", dr["EnderecoCliente"])));
                        }
                    }

                    List<XElement> itens = new List<XElement>();
                    decimal somaItens = 0;
                    using (SqlCommand cmd = new SqlCommand(@"select d.CodProduto, d.NomeProduto, d.Unidade, d.Quantidade, d.PrecoVenda, d.PrecoTotal,
                        isnull(p.NCM, '') NCM from VendaD d left join Produto p on p.Codigo = d.CodProduto
                        where d.CodigoVendaC = @Codigo order by d.Item", con))
                    {
                        cmd.Parameters.AddWithValue("@Codigo", int.Parse(codVendaC));
                        using (SqlDataReader dr = cmd.ExecuteReader())
                            while (dr.Read())
                            {
                                // somaItens becomes vProd in the totals. vNF and vPag use the
                                // sale's TotalVenda instead, so the two totals can differ.
                                somaItens += (decimal)dr["PrecoTotal"];
                                // nItem numbers the items 1, 2, 3… in Item order, because Count is
                                // read before the new element is added.
                                itens.Add(new XElement(ns + "det", new XAttribute("nItem", itens.Count + 1),
                                    new XElement(ns + "prod", new XElement(ns + "cProd", dr["CodProduto"]), new XElement(ns + "xProd", dr["NomeProduto"]),
                                        new XElement(ns + "NCM", dr["NCM"]), new XElement(ns + "uCom", dr["Unidade"]),
                                        new XElement(ns + "qCom", ((decimal)dr["Quantidade"]).ToString("0.0000", CultureInfo.InvariantCulture)),
                                        new XElement(ns + "vUnCom", numero((decimal)dr["PrecoVenda"])), new XElement(ns + "vProd", numero((decimal)dr["PrecoTotal"])))));
                            }
                    }

                    int numeroNota;
                    // The next note number is counted per company: the highest NumeroNota plus 1,
                    // or 1 when the company has no notes.
                    using (SqlCommand cmd = new SqlCommand("select isnull(max(NumeroNota), 0) + 1 from NotaFiscalC where CodEmp = @CodEmp", con))
                    {
                        cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                        numeroNota = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Takes the element that follows the state abbreviation in ufs.
                    string cUF = ufs[Array.IndexOf(ufs, uf) + 1];
                    // An eight-digit code derived from the note number. Note 12 gives 12 × 7919 =
                    // 95028, padded to 00095028.
                    string codigoNumerico = (numeroNota * 7919 % 100000000).ToString("D8");
                    // The key has 43 characters: state code 2, yyMM 4, CNPJ padded to 14, "55" 2,
                    // "001" 3, note number 9, "1" 1 and the code 8. The check digit makes 44.
                    string chave43 = cUF + DateTime.Now.ToString("yyMM") + cnpj.PadLeft(14, '0') + "55" + "001" + numeroNota.ToString("D9") + "1" + codigoNumerico;
                    // cDV below is chave.Substring(43), the last character, so it always equals
                    // this digit.
                    string chave = chave43 + digitoChave(chave43);

                    // emit, dest and the items built above sit inside infNFe in that order.
                    // procEmi depends on automatico.
                    XDocument nfe = new XDocument(new XElement(ns + "NFe", new XElement(ns + "infNFe", new XAttribute("Id", "NFe" + chave), new XAttribute("versao", "4.00"),
                        new XElement(ns + "ide", new XElement(ns + "cUF", cUF), new XElement(ns + "cNF", codigoNumerico), new XElement(ns + "mod", "55"),
                            new XElement(ns + "serie", "1"), new XElement(ns + "nNF", numeroNota), new XElement(ns + "dhEmi", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
                            new XElement(ns + "tpEmis", "1"), new XElement(ns + "cDV", chave.Substring(43)), new XElement(ns + "procEmi", automatico ? "0" : "3")),
                        emit, dest, itens,
                        new XElement(ns + "total", new XElement(ns + "ICMSTot", new XElement(ns + "vProd", numero(somaItens)), new XElement(ns + "vNF", numero(total)))),
                        new XElement(ns + "pag", new XElement(ns + "detPag", new XElement(ns + "xPag", tipoPagamento), new XElement(ns + "vPag", numero(total)))))));
                    // The same unformatted text is both posted and stored, so the stored Xml
                    // matches what the service received.
                    string xml = nfe.ToString(SaveOptions.DisableFormatting);

                    IniFile ini = IniFile.Parametros();
                    XElement retorno;
                    using (HttpClient cliente = new HttpClient())
                    {
                        // .Result blocks until the reply arrives. The body is parsed whatever the
                        // HTTP status, and a non-XML reply throws into the catch.
                        HttpResponseMessage r = cliente.PostAsync(ini.IniReadValue("NFE", "URL"), new StringContent(xml, Encoding.UTF8, "application/xml")).Result;
                        retorno = XElement.Parse(r.Content.ReadAsStringAsync().Result);
                    }
                    // cStat, xMotivo and nProt are read as direct children of the reply's root,
                    // without a namespace. Any status other than 100 returns xMotivo and stores
                    // nothing.
                    if ((string)retorno.Element("cStat") != "100")
                        return (string)retorno.Element("xMotivo");

                    // The row is saved with series 1, status A and EnviadoContador N, which makes
                    // it eligible for envioXMLContadorNOVO.
                    using (SqlCommand cmd = new SqlCommand(@"insert into NotaFiscalC (CodVendaC, CodEmp, NumeroNota, Serie, ChaveAcesso, Xml, Protocolo,
                        ValorTotal, Status, DataEmissao, EnviadoContador) values (@CodVendaC, @CodEmp, @NumeroNota, 1, @ChaveAcesso, @Xml, @Protocolo,
                        @ValorTotal, 'A', getdate(), 'N')", con))
                    {
                        cmd.Parameters.AddWithValue("@CodVendaC", int.Parse(codVendaC));
                        cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                        cmd.Parameters.AddWithValue("@NumeroNota", numeroNota);
                        cmd.Parameters.AddWithValue("@ChaveAcesso", chave);
                        cmd.Parameters.AddWithValue("@Xml", xml);
                        cmd.Parameters.AddWithValue("@Protocolo", (string)retorno.Element("nProt"));
                        cmd.Parameters.AddWithValue("@ValorTotal", total);
                        cmd.ExecuteNonQuery();
                    }
                    return "OK";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // Envia ao cliente da venda os dados do DANFE e o XML da nota.
        public void enviarEmailDanfeAutomatico(string numeroNota, int codEmp)
        {
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(@"select n.NumeroNota, n.ChaveAcesso, n.Protocolo, n.ValorTotal, n.Xml, isnull(cli.Email, '') Email,
                isnull(cli.Nome, '') Nome, e.Razao from NotaFiscalC n join VendaC c on c.Codigo = n.CodVendaC join Empresa e on e.Codigo = n.CodEmp
                left join Cliente cli on cli.Codigo = c.CodCliente where n.NumeroNota = @NumeroNota and n.CodEmp = @CodEmp", con))
            {
                // int.Parse throws on a non-numeric numeroNota. This method has no catch, so any
                // error reaches the caller.
                cmd.Parameters.AddWithValue("@NumeroNota", int.Parse(numeroNota));
                cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Nothing is sent when the note is not found or the client has no e-mail. This
                    // includes sales without a client, where isnull makes Email ''.
                    if (!dr.Read() || dr["Email"].ToString() == "")
                        return;
                    string corpo = $"DANFE - {dr["Razao"]}\nCliente: {dr["Nome"]}\nNF-e nº {dr["NumeroNota"]} série 1\n" +
                        $"Chave de acesso: {dr["ChaveAcesso"]}\nProtocolo de autorização: {dr["Protocolo"]}\nValor total: R$ {(decimal)dr["ValorTotal"]:N2}";
                    // The single attachment is named by the access key plus -nfe.xml and holds the
                    // stored Xml text.
                    EnvioRelatorio.enviaEmail(dr["Email"].ToString(), $"NF-e nº {dr["NumeroNota"]} - {dr["Razao"]}", corpo,
                        new Dictionary<string, string> { { dr["ChaveAcesso"] + "-nfe.xml", dr["Xml"].ToString() } });
                }
            }
        }

        // Envia ao contador os XML das notas autorizadas da empresa ainda não enviados e os marca como enviados.
        public void envioXMLContadorNOVO(int codEmp, string nome, Action<string, string> log)
        {
            try
            {
                // The isnull expression reaches the SQL as written, so a null EmailContador comes
                // back as "".
                string email = new BuscaCampoTabela().buscaCampoTabela("isnull(EmailContador, '')", "Empresa", codEmp.ToString());
                if (email == "")
                {
                    log($"Empresa {nome} sem e-mail do contador cadastrado", "AVISO");
                    return;
                }

                Dictionary<string, string> anexos = new Dictionary<string, string>();
                using (SqlConnection con = new ConexaoThread().Nova())
                {
                    using (SqlCommand cmd = new SqlCommand(@"select ChaveAcesso, Xml from NotaFiscalC
                        where CodEmp = @CodEmp and Status = 'A' and isnull(EnviadoContador, 'N') = 'N'", con))
                    {
                        cmd.Parameters.AddWithValue("@CodEmp", codEmp);
                        using (SqlDataReader dr = cmd.ExecuteReader())
                            while (dr.Read())
                                anexos[dr["ChaveAcesso"] + "-nfe.xml"] = dr["Xml"].ToString();
                    }

                    if (anexos.Count == 0)
                    {
                        log($"Nenhum XML pendente de envio para o contador da empresa {nome}", "INFO");
                        return;
                    }

                    // All pending XML go in one message. If sending throws, the catch logs it and
                    // no note is flagged, so the notes stay pending for the next run.
                    EnvioRelatorio.enviaEmail(email, $"XML das notas fiscais - {nome}", $"Segue(m) {anexos.Count} XML de NF-e da empresa {nome}.", anexos);

                    foreach (string arquivo in anexos.Keys)
                        using (SqlCommand cmd = new SqlCommand("update NotaFiscalC set EnviadoContador = 'S' where ChaveAcesso = @Chave", con))
                        {
                            // The first 44 characters of the file name are the access key it was
                            // built from.
                            cmd.Parameters.AddWithValue("@Chave", arquivo.Substring(0, 44));
                            cmd.ExecuteNonQuery();
                        }
                }
                log($"{anexos.Count} XML enviado(s) para {email}", "SUCESSO");
            }
            catch (Exception ex)
            {
                // Any failure is logged as ERRO instead of being thrown, including a failure in
                // the updates after the e-mail went out.
                log("Erro ao enviar XML para o contador: " + ex.Message, "ERRO");
            }
        }
    }
}
