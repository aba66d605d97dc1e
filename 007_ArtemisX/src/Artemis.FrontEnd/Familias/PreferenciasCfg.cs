using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Leitura e gravação das linhas chave=valor de %APPDATA%\Artemis\preferencias.cfg pelas páginas
    /// novas (a mesma forma das páginas presentes: remove as linhas dos seus prefixos e acrescenta as novas).
    /// </summary>
    public static class PreferenciasCfg
    {
        public static string Caminho => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");

        /// <summary>Entradas (chave, valor) cujas linhas começam por um dos prefixos, na ordem do arquivo.</summary>
        public static List<KeyValuePair<string, string>> Ler(params string[] prefixos)
        {
            var lista = new List<KeyValuePair<string, string>>();
            if (!File.Exists(Caminho)) return lista;
            foreach (var l in File.ReadAllLines(Caminho))
            {
                int eq = l.IndexOf('=');
                if (eq < 1 || !prefixos.Any(p => l.StartsWith(p))) continue;
                lista.Add(new KeyValuePair<string, string>(l.Substring(0, eq), l.Substring(eq + 1)));
            }
            return lista;
        }

        /// <summary>Valor de uma chave, ou o padrão.</summary>
        public static string Valor(string chave, string padrao = "") =>
            Ler(chave + "=").Select(kv => kv.Value).LastOrDefault() ?? padrao;

        /// <summary>Remove as linhas dos prefixos e acrescenta as entradas.</summary>
        public static void Gravar(string[] prefixos, IEnumerable<KeyValuePair<string, string>> entradas)
        {
            var linhas = new List<string>();
            if (File.Exists(Caminho))
                foreach (var l in File.ReadAllLines(Caminho))
                    if (!prefixos.Any(p => l.StartsWith(p))) linhas.Add(l);
            foreach (var kv in entradas)
                linhas.Add(kv.Key + "=" + kv.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Caminho));
            File.WriteAllLines(Caminho, linhas);
        }
    }
}
