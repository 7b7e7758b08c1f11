/*
 * Asks the IBPT products API for the tax rates of an NCM and wraps the answer in GenericResult.
 * Success tells the caller whether Result can be used. The token and an optional URL come from
 * Parametros.ini, and the CNPJ comes from the Empresa row with Codigo 1.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;

namespace Principal.Classes
{
    public class GenericResult<T>
    {
        public bool Success { get; set; }
        public T Result { get; set; }
    }

    // Resposta da API "De Olho no Imposto" do IBPT.
    public class ibptax
    {
        public string Nacional { get; set; }
        public string Estadual { get; set; }
        public string Importado { get; set; }
    }

    public class ImportarIBPT
    {
        public class listNCM
        {
            public string ncm { get; set; }
        }
    }

    public class IBPT
    {
        // Consulta as alíquotas do NCM na API de produtos do IBPT ([IBPT] URL e TOKEN, CNPJ da empresa 1).
        public GenericResult<ibptax> consultaNCM(string ncm, string uf, string ex)
        {
            IniFile ini = IniFile.Parametros();
            string url = ini.IniReadValue("IBPT", "URL");
            // An empty URL setting falls back to the built-in endpoint.
            if (url == "")
                url = "https://apidoni.ibpt.org.br/api/v1/produtos";

            // Dots, slashes and hyphens are removed. A missing company 1 gives an empty cnpj.
            string cnpj = new BuscaCampoTabela().buscaCampoTabela("Cnpj", "Empresa", "1")
                .Replace(".", "").Replace("/", "").Replace("-", "");

            // Every value except cnpj is URL-escaped, and a null ex is sent as empty.
            string consulta = $"{url}?token={Uri.EscapeDataString(ini.IniReadValue("IBPT", "TOKEN"))}&cnpj={cnpj}" +
                $"&codigo={Uri.EscapeDataString(ncm)}&uf={Uri.EscapeDataString(uf)}&ex={Uri.EscapeDataString(ex ?? "")}";

            try
            {
                using (HttpClient cliente = new HttpClient())
                {
                    HttpResponseMessage r = cliente.GetAsync(consulta).Result;
                    if (!r.IsSuccessStatusCode)
                        return new GenericResult<ibptax> { Success = false };

                    ibptax aliquotas = Newtonsoft.Json.JsonConvert.DeserializeObject<ibptax>(r.Content.ReadAsStringAsync().Result);
                    // Success also needs a non-null Nacional. An empty or unexpected body counts
                    // as failure even though Result is still returned.
                    return new GenericResult<ibptax> { Success = aliquotas?.Nacional != null, Result = aliquotas };
                }
            }
            catch (Exception)
            {
                // Network, timeout and JSON errors are all swallowed and reported only as Success
                // false.
                return new GenericResult<ibptax> { Success = false };
            }
        }
    }
}
