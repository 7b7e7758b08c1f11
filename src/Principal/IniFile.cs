/*
 * Reads and writes key=value settings in an INI text file, by default Parametros.ini in the
 * application folder. Section and key names match case-insensitively. One static lock serializes
 * every read and write across all instances in the process. Each read rescans the whole file, and
 * each write rewrites the whole file as UTF-8 without a BOM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Principal
{
    // Leitura e gravação do Parametros.ini em código gerenciado (sem kernel32).
    public class IniFile
    {
        public string path;
        private static readonly object travaArquivo = new object();

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        // O Parametros.ini ao lado do executável.
        public static IniFile Parametros()
        {
            return new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Parametros.ini"));
        }

        public string IniReadValue(string Section, string Key)
        {
            lock (travaArquivo)
            {
                // A missing file and a missing key both give "", so callers cannot tell them
                // apart.
                if (!File.Exists(path))
                    return "";

                string secaoAtual = "";
                foreach (string bruta in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string linha = bruta.Trim();
                    if (linha.StartsWith("[") && linha.EndsWith("]"))
                        secaoAtual = linha.Substring(1, linha.Length - 2).Trim();
                    else if (secaoAtual.Equals(Section, StringComparison.OrdinalIgnoreCase) && linha.Contains("="))
                    {
                        int igual = linha.IndexOf('=');
                        // The first match in file order wins, even if the section appears again
                        // later.
                        if (linha.Substring(0, igual).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
                            return linha.Substring(igual + 1).Trim();
                    }
                }
                return "";
            }
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            lock (travaArquivo)
            {
                List<string> linhas = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
                string secaoAtual = null;
                // fimSecao is the index just after the last non-empty line of the requested
                // section, where a new key is inserted. It stays -1 when the section is absent.
                int fimSecao = -1;

                for (int i = 0; i < linhas.Count; i++)
                {
                    string linha = linhas[i].Trim();
                    if (linha.StartsWith("[") && linha.EndsWith("]"))
                    {
                        secaoAtual = linha.Substring(1, linha.Length - 2).Trim();
                        if (secaoAtual.Equals(Section, StringComparison.OrdinalIgnoreCase))
                            fimSecao = i + 1;
                        continue;
                    }
                    if (secaoAtual == null || !secaoAtual.Equals(Section, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (linha != "")
                        fimSecao = i + 1;
                    int igual = linha.IndexOf('=');
                    if (igual > 0 && linha.Substring(0, igual).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
                    {
                        // An existing key is replaced in place as Key=Value, losing the original
                        // spacing and the key's letter case.
                        linhas[i] = Key + "=" + Value;
                        File.WriteAllLines(path, linhas, new UTF8Encoding(false));
                        return;
                    }
                }

                if (fimSecao < 0)
                {
                    linhas.Add("[" + Section + "]");
                    fimSecao = linhas.Count;
                }
                // Example: with [A], x=1, a blank line and [B], writing A/y=2 inserts y=2 at index
                // 2, after x=1 and before the blank line. A missing section is appended at the end
                // with the key under it.
                linhas.Insert(fimSecao, Key + "=" + Value);
                File.WriteAllLines(path, linhas, new UTF8Encoding(false));
            }
        }
    }
}
