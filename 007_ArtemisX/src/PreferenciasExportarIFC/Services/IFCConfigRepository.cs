/*
 * Keeps IFC export presets: four fixed presets built in code, plus user presets stored as one JSON
 * file each under the roaming application-data folder. Listing puts the built-ins first, then the
 * user files sorted by name. Save, rename and delete all turn a preset name into a file path
 * through the same sanitizing step, so the file name, not the stored Nome, identifies a user
 * preset on disk. Serialization is done by hand: reflection writes every public property of
 * IFCExportConfig except IsBuiltIn, and loading matches "key": value pairs with a regex and
 * assigns each one according to the property's type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Repositório de presets de exportação IFC (configurações Artemis).
    /// Cada preset é gravado como um arquivo JSON em %APPDATA%\Artemis\IFCConfigs\
    /// (similar aos presets built-in do Revit Export IFC).
    ///
    /// Os presets built-in (read-only) ficam embutidos no código e somente o
    /// usuário pode adicionar/duplicar/renomear/excluir customizados.
    /// </summary>
    public static class IFCConfigRepository
    {
        /// <summary>
        /// The path is rebuilt on every access and the folder is not created here; only Salvar
        /// creates it.
        /// </summary>
        public static string PastaPresets
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "IFCConfigs");
            }
        }

        /// <summary>
        /// Nothing is de-duplicated, so a user file whose Nome equals a built-in's name appears
        /// twice.
        /// </summary>
        public static List<IFCExportConfig> Listar()
        {
            var lista = new List<IFCExportConfig>();
            lista.AddRange(ObterBuiltIns());
            lista.AddRange(ListarDoUsuario());
            return lista;
        }

        public static List<IFCExportConfig> ListarDoUsuario()
        {
            var lista = new List<IFCExportConfig>();
            try
            {
                // A missing folder means no user presets yet, so the result is an empty list
                // rather than an error.
                if (!Directory.Exists(PastaPresets)) return lista;
                foreach (string arq in Directory.GetFiles(PastaPresets, "*.json"))
                {
                    // The per-file try lets one unreadable or malformed file be skipped while the
                    // rest still load.
                    try
                    {
                        var c = Carregar(arq);
                        // A hand-edited file containing "IsBuiltIn": true would set the flag
                        // during loading, so it is forced back to false here to keep user presets
                        // writable by Salvar.
                        if (c != null) { c.IsBuiltIn = false; lista.Add(c); }
                    }
                    catch { }
                }
            }
            catch { }
            return (lista as IEnumerable<IFCExportConfig>).OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null only when the file is absent; read errors from File.ReadAllText propagate
        /// to the caller.
        /// </summary>
        public static IFCExportConfig Carregar(string pathJson)
        {
            if (!File.Exists(pathJson)) return null;
            string raw = File.ReadAllText(pathJson, Encoding.UTF8);
            var cfg = new IFCExportConfig();
            // Filling a fresh instance means any key missing from the file keeps the constructor's
            // default.
            _DeserializarEm(cfg, raw);
            // With no Nome in the file, the name falls back to the file name, e.g. "Obra 01.json"
            // becomes "Obra 01".
            if (string.IsNullOrEmpty(cfg.Nome))
                cfg.Nome = Path.GetFileNameWithoutExtension(pathJson);
            return cfg;
        }

        /// <summary>
        /// Writes to the sanitized Nome plus ".json" and overwrites any file already there, e.g.
        /// Nome "A/B" is saved as "AB.json" because '/' is an invalid file-name character.
        /// </summary>
        public static string Salvar(IFCExportConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            if (cfg.IsBuiltIn) throw new InvalidOperationException("Presets built-in não podem ser gravados. Duplique antes.");
            if (!Directory.Exists(PastaPresets)) Directory.CreateDirectory(PastaPresets);
            string nome = _Sanitizar(cfg.Nome) + ".json";
            string p = Path.Combine(PastaPresets, nome);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(p, _Serializar(cfg), new UTF8Encoding(false));
            return p;
        }

        public static bool Excluir(string nome)
        {
            // The name goes through the same sanitizing as Salvar, so it resolves to the file that
            // Salvar wrote for that Nome.
            string p = Path.Combine(PastaPresets, _Sanitizar(nome) + ".json");
            if (!File.Exists(p)) return false;
            // False covers both a missing file and a failed delete, so callers cannot tell the two
            // apart.
            try { File.Delete(p); return true; } catch { return false; }
        }

        public static bool Renomear(string nomeAntigo, string nomeNovo)
        {
            string pAntigo = Path.Combine(PastaPresets, _Sanitizar(nomeAntigo) + ".json");
            string pNovo = Path.Combine(PastaPresets, _Sanitizar(nomeNovo) + ".json");
            // Renaming never overwrites: it fails if the target file already exists, including
            // when both names sanitize to the same file.
            if (!File.Exists(pAntigo) || File.Exists(pNovo)) return false;
            try
            {
                var cfg = Carregar(pAntigo);
                if (cfg == null) return false;
                // The JSON keeps the raw new name, while the file name is its sanitized form.
                cfg.Nome = nomeNovo;
                // The new file is written before the old one is deleted; if the delete throws,
                // both files remain and the method returns false.
                File.WriteAllText(pNovo, _Serializar(cfg), new UTF8Encoding(false));
                File.Delete(pAntigo);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The destination is used as given, with no sanitizing and no built-in check. Because
        /// IsBuiltIn is never serialized, a built-in can be exported this way.
        /// </summary>
        public static string ExportarParaArquivo(IFCExportConfig cfg, string destino)
        {
            File.WriteAllText(destino, _Serializar(cfg), new UTF8Encoding(false));
            return destino;
        }

        public static IFCExportConfig ImportarDeArquivo(string origem)
        {
            // The preset is only loaded, not copied into the preset folder, and unlike
            // ListarDoUsuario its IsBuiltIn flag is not reset here.
            return Carregar(origem);
        }

        // ---------------------------------------------------------------
        // Built-ins
        // ---------------------------------------------------------------
        public static List<IFCExportConfig> ObterBuiltIns()
        {
            // New instances are built on each call, so callers can change a returned preset
            // without affecting later calls.
            return new List<IFCExportConfig>
            {
                _Coordenacao2x3CV2(),
                _ReferenciaIFC4(),
                _DesignTransferIFC4(),
                _ArtemisColoridoPadrao()
            };
        }

        private static IFCExportConfig _Coordenacao2x3CV2()
        {
            return new IFCExportConfig
            {
                Nome = "Vista de coordenação IFC 2x3 2.0",
                IsBuiltIn = true,
                Descricao = "IFC 2x3 Coordination View 2.0 — padrão para troca BIM interdisciplinar.",
                VersaoIFC = 21,
                TipoArquivo = IFCFileFormat.IFC,
                LimitesEspaco = 0,
                DividirParedesColunasDutosPorNivel = false,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Baixo,
                LocalDoProjeto = IFCSitePlacement.Shared
            };
        }

        private static IFCExportConfig _ReferenciaIFC4()
        {
            return new IFCExportConfig
            {
                Nome = "Vista de referência IFC4",
                IsBuiltIn = true,
                Descricao = "IFC4 Reference View — geometria apenas para referência.",
                VersaoIFC = 25,
                TipoArquivo = IFCFileFormat.IFC,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                IncluirElementosDeAco = true,
                ManterSuavizacaoComoTriangulacao = true,
                NivelDetalhe = IFCTessellationLOD.Medio,
                LocalDoProjeto = IFCSitePlacement.Shared
            };
        }

        private static IFCExportConfig _DesignTransferIFC4()
        {
            return new IFCExportConfig
            {
                Nome = "Vista de transferência de projeto IFC4",
                IsBuiltIn = true,
                Descricao = "IFC4 Design Transfer View — para continuar modelagem em outro software.",
                VersaoIFC = 26,
                TipoArquivo = IFCFileFormat.IFC,
                ExportarPsetsDoRevit = true,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                ExportarPsetsDoMaterial = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Alto,
                LocalDoProjeto = IFCSitePlacement.Shared
            };
        }

        /// <summary>
        /// Of the four built-ins, only this one limits export to elements visible in the view, uses
        /// the active view for geometry, stores the IFC GUID on elements and sets an application
        /// header.
        /// </summary>
        private static IFCExportConfig _ArtemisColoridoPadrao()
        {
            return new IFCExportConfig
            {
                Nome = "ArtemisX — Colorido (padrão)",
                IsBuiltIn = true,
                Descricao = "Configuração otimizada da ArtemisX para exportação colorida (preserva materiais e propriedades de sistema).",
                VersaoIFC = 21,
                TipoArquivo = IFCFileFormat.IFC,
                LimitesEspaco = 0,
                DividirParedesColunasDutosPorNivel = false,
                ExportarPsetsDoRevit = true,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                ExportarPsetsDoMaterial = true,
                SomenteElementosVisiveisNaVista = true,    // Colorido: respeita filtros ativos
                UsarVistaAtivaAoCriarGeometria = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Alto,
                ArmazenarIFCGUIDNoElemento = true,
                LocalDoProjeto = IFCSitePlacement.Shared,
                HeaderAplicacao = "ArtemisX"
            };
        }

        // ---------------------------------------------------------------
        // Serialização JSON manual (evita dependência de Newtonsoft.Json)
        // ---------------------------------------------------------------
        private static string _Serializar(IFCExportConfig cfg)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            var props = new List<KeyValuePair<string, string>>();
            // Reflection does not guarantee property order, so key order in the file may vary;
            // loading matches by name, so the order has no effect.
            foreach (var p in typeof(IFCExportConfig).GetProperties())
            {
                // The flag is left out so a file on disk never marks itself as built-in.
                if (p.Name == "IsBuiltIn") continue;
                object v = p.GetValue(cfg, null);
                props.Add(new KeyValuePair<string, string>(p.Name, _ValorJson(v)));
            }
            for (int i = 0; i < props.Count; i++)
            {
                var kv = props[i];
                sb.Append("  \"").Append(kv.Key).Append("\": ").Append(kv.Value);
                // Commas go only between entries, so the last pair has no trailing comma.
                if (i < props.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        private static string _ValorJson(object v)
        {
            if (v == null) return "null";
            if (v is bool) return ((bool)v) ? "true" : "false";
            if (v is int) return ((int)v).ToString(CultureInfo.InvariantCulture);
            // The "R" format with the invariant culture round-trips the value and always uses '.'
            // as the decimal point, e.g. 0.5 is written as 0.5 on a pt-BR system too.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            // Enums are stored as their numeric value, and loading converts that number back with
            // Enum.ToObject.
            if (v is Enum) return ((int)v).ToString(CultureInfo.InvariantCulture);
            if (v is List<string> ls)
            {
                var parts = ls.Select(s => "\"" + _Escape(s) + "\"");
                return "[" + string.Join(", ", parts) + "]";
            }
            // Any other type is written as its ToString text inside quotes.
            return "\"" + _Escape(v.ToString()) + "\"";
        }

        /// <summary>
        /// Null or empty text becomes an empty string. Carriage returns are dropped and line feeds
        /// become \n, so "a\r\nb" is written as a\nb and reloads as "a\nb".
        /// </summary>
        private static string _Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\r", "").Replace("\n", "\\n");
        }

        private static void _DeserializarEm(IFCExportConfig cfg, string raw)
        {
            // Key lookup ignores case, so "nome" and "Nome" fill the same property.
            var props = typeof(IFCExportConfig).GetProperties()
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            // par "chave": valor — capturando strings, números, bools, listas
            var re = new Regex(
                "\"([^\"]+)\"\\s*:\\s*(\"(?:\\\\.|[^\"\\\\])*\"|\\[[^\\]]*\\]|-?[0-9]+(?:\\.[0-9]+)?|true|false|null)",
                RegexOptions.Singleline);

            // Each match is one key with one value; values that are not quoted strings, bracket
            // lists, plain decimals, true, false or null are not captured.
            foreach (Match m in re.Matches(raw))
            {
                string key = m.Groups[1].Value;
                string val = m.Groups[2].Value;
                PropertyInfo prop;
                // Unknown keys and read-only properties are skipped silently.
                if (!props.TryGetValue(key, out prop)) continue;
                if (!prop.CanWrite) continue;
                try
                {
                    var t = prop.PropertyType;
                    if (t == typeof(string))
                        prop.SetValue(cfg, val == "null" ? null : _ParseStringJson(val), null);
                    else if (t == typeof(bool))
                        prop.SetValue(cfg, val.Equals("true", StringComparison.OrdinalIgnoreCase), null);
                    else if (t == typeof(int))
                    {
                        // A failed parse leaves 0, so a null or malformed value sets the property
                        // to 0.
                        int parsed; int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
                        prop.SetValue(cfg, parsed, null);
                    }
                    else if (t == typeof(double))
                    {
                        double parsed; double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
                        prop.SetValue(cfg, parsed, null);
                    }
                    else if (t.IsEnum)
                    {
                        int n; int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                        // Enum.ToObject accepts any integer, so an unparsed value becomes 0 even
                        // if 0 is not a named member.
                        prop.SetValue(cfg, Enum.ToObject(t, n), null);
                    }
                    else if (t == typeof(List<string>))
                    {
                        // A stored null list yields an empty list here rather than null, because
                        // "null" contains no quoted items.
                        var trimmed = val.Trim().TrimStart('[').TrimEnd(']');
                        var items = new List<string>();
                        foreach (Match mm in Regex.Matches(trimmed, "\"((?:\\\\.|[^\"\\\\])*)\""))
                            items.Add(_ParseStringJson(mm.Value));
                        prop.SetValue(cfg, items, null);
                    }
                }
                catch { /* ignora campos que não conformam */ }
            }
        }

        /// <summary>
        /// Removes one pair of outer quotes and unescapes only \\, \" and \n; any other backslash
        /// sequence such as \t is kept as typed.
        /// </summary>
        private static string _ParseStringJson(string v)
        {
            if (v == null) return "";
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
                v = v.Substring(1, v.Length - 2);
            var sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (ch == '\\' && i + 1 < v.Length)
                {
                    char nx = v[i + 1];
                    if (nx == '\\' || nx == '"') { sb.Append(nx); i++; continue; }
                    if (nx == 'n') { sb.Append('\n'); i++; continue; }
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string _Sanitizar(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "config";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters are removed and the result is trimmed. A name that ends
            // up empty maps to "config", so all presets without a usable name share config.json.
            string limpo = new string(nome.Where(c => Array.IndexOf(invalid, c) < 0).ToArray()).Trim();
            return string.IsNullOrEmpty(limpo) ? "config" : limpo;
        }
    }
}
