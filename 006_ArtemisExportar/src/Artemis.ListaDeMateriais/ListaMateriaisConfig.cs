/*
 * Holds the options for building the materials list and stores them as key=value lines in a text
 * file under the user's ApplicationData\Artemis folder. Carregar starts from the class defaults
 * and overrides only the keys it recognises with values it can parse, so a missing, partial or
 * unreadable file still gives a usable config. Salvar rewrites the whole file with a comment
 * header, and ResetarParaPadrao deletes it so the next load returns defaults.
 */
using System;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Configuracoes que controlam o comportamento do CreateListaMateriais
    /// (tubos, barras, secoes, etc.). Editavel pelo BIM Manager via Preferencias.
    /// </summary>
    public class ListaMateriaisConfig
    {
        public ModoTubos            ModoTubos            { get; set; } = ModoTubos.Ambos;
        /// <summary>
        /// Bar length in metres; Carregar only accepts values above 0 and up to 24.
        /// </summary>
        public double               TamanhoBarra         { get; set; } = 6.0;   // metros
        /// <summary>
        /// No initializer, so these two start at their enum's zero value.
        /// </summary>
        public ModoSecoes           ModoSecoes           { get; set; }
        public ModoLayoutPavimentos ModoLayoutPavimentos { get; set; }
        public bool                 MostrarCategoria     { get; set; } = false;
    }

    public static class ListaMateriaisConfigManager
    {
        public static string GetConfigPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            // Creating the folder on every call lets Salvar write without checking for it first.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_ListaMateriais.cfg");
        }

        public static ListaMateriaisConfig Carregar()
        {
            var c = new ListaMateriaisConfig();
            string path = GetConfigPath();
            if (!File.Exists(path)) return c;

            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (var line in lines)
                {
                    // Lines without '=' are skipped, which covers the '#' header lines Salvar
                    // writes; a '#' line containing '=' falls through the switch instead.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains("=")) continue;
                    // Splitting at the first '=' keeps any later '=' inside the value.
                    int i = line.IndexOf('=');
                    // Keys are matched case-insensitively, so "modoTubos = Barras" sets ModoTubos;
                    // for repeated keys the last valid line wins.
                    string key = line.Substring(0, i).Trim().ToLowerInvariant();
                    string val = line.Substring(i + 1).Trim();

                    switch (key)
                    {
                        case "modotubos":
                            ModoTubos mt;
                            if (Enum.TryParse(val, true, out mt)) c.ModoTubos = mt;
                            break;
                        case "tamanhobarra":
                            double tb;
                            // Invariant culture means the decimal separator must be a dot, e.g.
                            // "6.5". Values outside 0 < tb <= 24 keep the current value.
                            if (double.TryParse(val, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out tb)
                                && tb > 0 && tb <= 24)
                                c.TamanhoBarra = tb;
                            break;
                        case "modosecoes":
                            ModoSecoes ms;
                            if (Enum.TryParse(val, true, out ms)) c.ModoSecoes = ms;
                            break;
                        case "modolayoutpavimentos":
                            ModoLayoutPavimentos lp;
                            if (Enum.TryParse(val, true, out lp)) c.ModoLayoutPavimentos = lp;
                            break;
                        case "mostrarcategoria":
                            bool mc;
                            if (bool.TryParse(val, out mc)) c.MostrarCategoria = mc;
                            break;
                    }
                }
            }
            catch { /* mantem defaults em caso de erro */ }

            // If reading fails partway, keys already applied are kept and the rest stay at their
            // defaults.
            return c;
        }

        public static void Salvar(ListaMateriaisConfig c)
        {
            if (c == null) return;

            var sb = new StringBuilder();
            sb.AppendLine("# Artemis - Lista de Materiais - Comportamento");
            sb.AppendLine("# ModoTubos: Metros | Barras | Ambos");
            sb.AppendLine("# ModoSecoes: ApenasPavimento | PavimentoComTotal | ApenasTotal");
            sb.AppendLine("# ModoLayoutPavimentos: Separado | Continuo");
            sb.AppendLine("# MostrarCategoria: true | false");
            sb.AppendLine("ModoTubos="            + c.ModoTubos.ToString());
            // At most two decimals with a dot, so Carregar reads it back; 6.0 is written as "6".
            sb.AppendLine("TamanhoBarra="         + c.TamanhoBarra.ToString("0.##",
                                                    System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("ModoSecoes="           + c.ModoSecoes.ToString());
            sb.AppendLine("ModoLayoutPavimentos=" + c.ModoLayoutPavimentos.ToString());
            sb.AppendLine("MostrarCategoria="     + (c.MostrarCategoria ? "true" : "false"));

            // Written as UTF-8 without a byte order mark, replacing the whole file.
            File.WriteAllText(GetConfigPath(), sb.ToString(), new UTF8Encoding(false));
        }

        public static void ResetarParaPadrao()
        {
            string path = GetConfigPath();
            // A failed delete is ignored, leaving the old file in effect for the next load.
            if (File.Exists(path)) { try { File.Delete(path); } catch { } }
        }
    }
}
