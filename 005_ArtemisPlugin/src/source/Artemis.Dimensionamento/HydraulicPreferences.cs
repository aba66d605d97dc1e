/*
 * Keeps the sizing settings and user-defined fixtures and stores them as a plain key=value text
 * file. Save and Load use a fixed path under the user's application-data folder, while ExportTo
 * and ImportFrom take any path. All four go through _WriteToFile and _ReadFromFile, and
 * _ParseCustomFixture decodes each custom fixture line. Reading starts from a default instance and
 * overwrites only the keys it can parse, and both directions swallow exceptions, so a failed save
 * or load gives no signal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Preferencias de dimensionamento hidraulico persistidas em arquivo .cfg.
    /// Exportavel/importavel entre maquinas.
    /// </summary>
    public class HydraulicPreferences
    {
        /// <summary>Metodo preferido (Hunter ou Fixture Flow).</summary>
        public HydraulicMethod PreferredMethod { get; set; } = default;

        /// <summary>
        /// Built once when the class is first used; Save and Load both target this file.
        /// </summary>
        private static readonly string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "dimensionamento_prefs.cfg");

        /// <summary>Pressao inicial valida para continuar o dimensionamento (m.c.a).</summary>
        public double InitialPressure { get; set; } = 15.0;

        /// <summary>Velocidade maxima admissivel na tubulacao (m/s).</summary>
        public double MaxVelocity { get; set; } = 3.0;

        /// <summary>Raio de busca para tubulacoes conectadas (metros).</summary>
        public double SearchRadius { get; set; } = 50.0;

        /// <summary>Se true, considerar conexoes virtuais ao calcular.</summary>
        public bool ConsiderVirtualConnections { get; set; } = true;

        /// <summary>Aparelhos customizados pelo usuario (persistidos).</summary>
        public Dictionary<string, FixtureHydraulicData> CustomFixtures { get; set; }
            = new Dictionary<string, FixtureHydraulicData>();

        /// <summary>Salva preferencias no arquivo padrao.</summary>
        public void Save() => _WriteToFile(_filePath);

        /// <summary>Carrega preferencias do arquivo padrao. Retorna defaults se nao existir.</summary>
        public static HydraulicPreferences Load() => _ReadFromFile(_filePath);

        /// <summary>Exporta preferencias para um caminho especificado.</summary>
        public void ExportTo(string path)
        {
            // Only a blank path raises here. Write failures are swallowed inside _WriteToFile, so
            // a normal return does not prove the file was written.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Caminho de exportacao nao pode ser vazio.");
            _WriteToFile(path);
        }

        /// <summary>Importa preferencias de um caminho especificado.</summary>
        public static HydraulicPreferences ImportFrom(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Caminho de importacao nao pode ser vazio.");
            // Unlike Load, which falls back to defaults, importing from a missing file throws so
            // the caller can report it.
            if (!File.Exists(path))
                throw new FileNotFoundException("Arquivo de preferencias nao encontrado.", path);
            return _ReadFromFile(path);
        }

        // ─── IO core ─────────────────────────────────────────────────

        private void _WriteToFile(string path)
        {
            // Any exception from creating the folder or writing the file is caught and discarded;
            // the caller receives no indication.
            try
            {
                // GetDirectoryName yields an empty string for a bare file name; in that case no
                // folder is created and the path is used as given.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Numbers use the invariant culture so the separator is '.', matching the
                // invariant parse on load. F2 rounds, so a MaxVelocity of 1.234 is stored as
                // "1.23". The enum is written by name, and the date header is a comment that
                // loading ignores.
                var lines = new List<string>
                {
                    "# ArtemisX - Dimensionamento Hidraulico - Preferencias",
                    "# Gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    "",
                    $"metodo={PreferredMethod}",
                    $"pressao_inicial={InitialPressure.ToString("F2", CultureInfo.InvariantCulture)}",
                    $"velocidade_maxima={MaxVelocity.ToString("F2", CultureInfo.InvariantCulture)}",
                    $"raio_busca={SearchRadius.ToString("F2", CultureInfo.InvariantCulture)}",
                    $"conexoes_virtuais={(ConsiderVirtualConnections ? "true" : "false")}",
                };

                // Custom fixtures: key -> "type;flow;weight;minPressure;system;description"
                if (CustomFixtures != null && CustomFixtures.Count > 0)
                {
                    lines.Add("");
                    lines.Add("# Custom fixtures: fixture_CHAVE=tipo;vazao;peso;pressaoMin;sistema;descricao");
                    foreach (var kvp in CustomFixtures)
                    {
                        if (kvp.Value == null) continue;
                        var f = kvp.Value;
                        // ';' separates the fields of a fixture line, so any semicolon in the type
                        // or description becomes a comma to keep the field count intact.
                        var type = (f.FixtureType ?? "").Replace(";", ",");
                        // Precision differs per field: flow keeps four decimals (0.15 becomes
                        // "0.1500"), weight two and minimum pressure one. FixtureTypePT is not
                        // written; loading sets it equal to the type.
                        var flow = f.FlowRate.ToString("F4", CultureInfo.InvariantCulture);
                        var weight = f.HydraulicWeight.ToString("F2", CultureInfo.InvariantCulture);
                        var minP = f.MinPressure.ToString("F1", CultureInfo.InvariantCulture);
                        // A null system is written as "AF", the same default the parser applies to
                        // a missing system.
                        var sys = f.System ?? "AF";
                        var desc = (f.Description ?? "").Replace(";", ",");
                        lines.Add($"fixture_{kvp.Key}={type};{flow};{weight};{minP};{sys};{desc}");
                    }
                }

                File.WriteAllLines(path, lines, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Fail silently - preferences are not critical
            }
        }

        private static HydraulicPreferences _ReadFromFile(string path)
        {
            var prefs = new HydraulicPreferences();
            // A blank or missing path returns the defaults from the property initializers.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return prefs;

            try
            {
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with '#', such as the header, are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                        continue;

                    var eqIdx = line.IndexOf('=');
                    // Lines without '=', or starting with '=', are ignored. Only the first '='
                    // splits the line, so a value may itself contain '='.
                    if (eqIdx <= 0) continue;

                    // The key is lower-cased so matching ignores case. A value that fails to parse
                    // leaves that setting at its default.
                    var key = line.Substring(0, eqIdx).Trim().ToLowerInvariant();
                    var value = line.Substring(eqIdx + 1).Trim();

                    switch (key)
                    {
                        case "metodo":
                            if (Enum.TryParse<HydraulicMethod>(value, true, out var m))
                                prefs.PreferredMethod = m;
                            break;
                        case "pressao_inicial":
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pi))
                                prefs.InitialPressure = pi;
                            break;
                        case "velocidade_maxima":
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mv))
                                prefs.MaxVelocity = mv;
                            break;
                        case "raio_busca":
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rb))
                                prefs.SearchRadius = rb;
                            break;
                        case "conexoes_virtuais":
                            // Any value other than "true" (any case) or "1" sets this to false. A
                            // missing line keeps the default of true.
                            prefs.ConsiderVirtualConnections = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
                            break;
                        default:
                            if (key.StartsWith("fixture_"))
                            {
                                // fixture_CHAVE=tipo;vazao;peso;pressMin;sistema;descricao
                                var fixtureKey = line.Substring(8, eqIdx - 8).Trim();
                                _ParseCustomFixture(prefs, fixtureKey, value);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Fail silently - preferences are not critical
            }

            // If an exception stops the loop, settings read before it are kept.
            return prefs;
        }

        private static void _ParseCustomFixture(
            HydraulicPreferences prefs, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var parts = value.Split(';');
            // A fixture needs at least type, flow and weight. A shorter line, a blank type or an
            // unparseable number drops the fixture without notice.
            if (parts.Length < 3) return;

            var type = parts[0].Trim();
            if (string.IsNullOrEmpty(type)) return;

            if (!double.TryParse(parts[1].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var flow)) return;
            if (!double.TryParse(parts[2].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var weight)) return;

            // Optional fields default when missing. "Filtro;0.1;0.3" gives MinPressure 5.0, System
            // "AF" and an empty description. An unparseable pressure also keeps 5.0, and fields
            // after the sixth are ignored.
            double minP = 5.0;
            if (parts.Length > 3 && double.TryParse(parts[3].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var mp))
                minP = mp;

            var sys = parts.Length > 4 ? parts[4].Trim() : "AF";
            if (string.IsNullOrEmpty(sys)) sys = "AF";

            var desc = parts.Length > 5 ? parts[5].Trim() : "";

            // The indexer overwrites, so a later line with the same key replaces an earlier one.
            prefs.CustomFixtures[key] = new FixtureHydraulicData
            {
                FixtureType = type,
                FixtureTypePT = type,
                FlowRate = flow,
                HydraulicWeight = weight,
                MinPressure = minP,
                System = sys,
                Description = desc,
            };
        }
    }
}
