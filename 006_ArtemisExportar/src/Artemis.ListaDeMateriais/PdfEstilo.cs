/*
 * Holds the PDF style for the materials list (four colours, a font family and a base row font
 * size) and keeps it as key=value lines in ApplicationData\Artemis. The other font sizes are
 * computed from the base size with minimum floors, so only FonteTamanhoLinhas is stored. Carregar
 * starts from the defaults and accepts a colour only after _SanitizarHex normalises it, any
 * non-blank font name, and a size from 6 to 24; anything else keeps the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Estilo visual do PDF da Lista de Materiais. Editavel pelo BIM Manager via Preferencias.Acesso.
    /// Cores em hex "#RRGGBB". Tamanhos de fonte para os papeis principais do PDF.
    /// </summary>
    public class PdfEstilo
    {
        /// <summary>
        /// Colour defaults are already in the upper-case #RRGGBB form that _SanitizarHex produces.
        /// </summary>
        public string  CorHeader        { get; set; } = "#1E50A0";   // header das categorias
        public string  CorTotal         { get; set; } = "#E8F5E8";   // fundo das linhas TOTAL
        public string  CorTitulo        { get; set; } = "#0D1B3E";   // barra do titulo
        public string  CorCategoria     { get; set; } = "#6B4FA0";
        public string  FonteFamilia     { get; set; } = "Segoe UI";
        /// <summary>
        /// Base size from which the derived sizes below are scaled.
        /// </summary>
        public double  FonteTamanhoLinhas { get; set; } = 9.0;

        // Derivados, sempre a partir da principal.
        public double TamanhoTitulo  { get { return Math.Max(14, FonteTamanhoLinhas * 2.0); } }
        /// <summary>
        /// With the default 9: title 18, section 12.96, header 9.99, footer 8.01. At the minimum 6
        /// the floors take over, giving 14, 11, 9 and 7.
        /// </summary>
        public double TamanhoSecao   { get { return Math.Max(11, FonteTamanhoLinhas * 1.44); } }
        public double TamanhoHeader  { get { return Math.Max(9, FonteTamanhoLinhas * 1.11); } }
        public double TamanhoRodape  { get { return Math.Max(7, FonteTamanhoLinhas * 0.89); } }
    }

    public static class PdfEstiloManager
    {
        public static string GetConfigPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            // Same folder as the other Artemis settings files, created on demand.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_PdfEstilo.cfg");
        }

        public static PdfEstilo Carregar()
        {
            var e = new PdfEstilo();
            string path = GetConfigPath();
            if (!File.Exists(path)) return e;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (var line in lines)
                {
                    // Lines without '=' are skipped, including the '#' headers, and unknown keys
                    // fall through the switch.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains("=")) continue;
                    int i = line.IndexOf('=');
                    string key = line.Substring(0, i).Trim().ToLowerInvariant();
                    string val = line.Substring(i + 1).Trim();
                    switch (key)
                    {
                        case "corheader":   e.CorHeader = _SanitizarHex(val, e.CorHeader); break;
                        case "cortotal":    e.CorTotal  = _SanitizarHex(val, e.CorTotal);  break;
                        case "cortitulo":   e.CorTitulo = _SanitizarHex(val, e.CorTitulo); break;
                        case "corcategoria":e.CorCategoria = _SanitizarHex(val, e.CorCategoria); break;
                        case "fontefamilia":
                            // Any non-blank name is taken without checking that the font is
                            // installed.
                            if (!string.IsNullOrWhiteSpace(val)) e.FonteFamilia = val;
                            break;
                        case "fontetamanholinhas":
                            double t;
                            // Values not in dot-decimal form, or outside 6 to 24, keep the current
                            // size.
                            if (double.TryParse(val, System.Globalization.NumberStyles.Any,
                                                System.Globalization.CultureInfo.InvariantCulture, out t)
                                && t >= 6 && t <= 24)
                            {
                                e.FonteTamanhoLinhas = t;
                            }
                            break;
                    }
                }
            }
            catch { /* mantem defaults */ }
            return e;
        }

        public static void Salvar(PdfEstilo e)
        {
            if (e == null) return;
            var sb = new StringBuilder();
            sb.AppendLine("# Artemis - Estilo do PDF da Lista de Materiais");
            sb.AppendLine("# Cores em #RRGGBB. Fonte deve existir no Windows.");
            // Colours are written as held in memory; a value set in code without normalising is
            // only checked when the file is read back.
            sb.AppendLine("CorHeader="       + e.CorHeader);
            sb.AppendLine("CorTotal="        + e.CorTotal);
            sb.AppendLine("CorTitulo="       + e.CorTitulo);
            sb.AppendLine("CorCategoria="    + e.CorCategoria);
            sb.AppendLine("FonteFamilia="    + e.FonteFamilia);
            sb.AppendLine("FonteTamanhoLinhas=" +
                e.FonteTamanhoLinhas.ToString("0.##",
                    System.Globalization.CultureInfo.InvariantCulture));
            // Written as UTF-8 without a byte order mark, replacing the whole file.
            File.WriteAllText(GetConfigPath(), sb.ToString(), new UTF8Encoding(false));
        }

        public static void ResetarParaPadrao()
        {
            string path = GetConfigPath();
            // Deletion errors are swallowed; a file that survives keeps applying on the next load.
            if (File.Exists(path)) { try { File.Delete(path); } catch { } }
        }

        private static string _SanitizarHex(string entrada, string fallback)
        {
            if (string.IsNullOrWhiteSpace(entrada)) return fallback;
            string s = entrada.Trim();
            // A missing '#' is added, so "1e50a0" becomes "#1E50A0".
            if (!s.StartsWith("#")) s = "#" + s;
            // Only the six-digit form is accepted; short forms such as "#FFF" or a value with
            // alpha return the fallback.
            if (s.Length != 7) return fallback;
            for (int i = 1; i < 7; i++)
            {
                char c = s[i];
                bool ok = (c >= '0' && c <= '9') ||
                          (c >= 'a' && c <= 'f') ||
                          (c >= 'A' && c <= 'F');
                if (!ok) return fallback;
            }
            // Upper-casing makes equal colours compare and save identically.
            return s.ToUpperInvariant();
        }

        /// <summary>Fontes sugeridas para preencher combo. Apenas exemplo — qualquer string aceita.</summary>
        public static List<string> FontesSugeridas()
        {
            // A new list on each call, so callers may change it freely.
            return new List<string>
            {
                "Segoe UI", "Arial", "Calibri", "Verdana", "Tahoma", "Times New Roman", "Georgia", "Consolas"
            };
        }
    }
}
