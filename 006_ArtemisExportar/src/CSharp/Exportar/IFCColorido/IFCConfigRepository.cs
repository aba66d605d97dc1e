/*
 * Keeps the list of IFCExportConfig presets: four built-ins created in code, plus user presets
 * kept as one JSON file each in an application data folder. File names come from _Sanitizar
 * applied to the preset name, and saving, deleting and renaming all use that same mapping.
 * Serialization walks the public properties of IFCExportConfig by reflection and writes a
 * one-level JSON object. Loading matches "key": value pairs with a regex and sets properties by
 * name, ignoring case and converting by property type. Built-ins are flagged IsBuiltIn, which
 * blocks saving them.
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
    /// Repositório de presets IFC. Lê configs built-in (definidas em C#) +
    /// configs do usuário em %APPDATA%\Artemis\IFCConfigs\*.json. Permite
    /// gravar, apagar, renomear, e importar/exportar configs em arquivo.
    /// </summary>
    public static class IFCConfigRepository
    {
        public static string PastaPresets
        {
            get
            {
                // The path is worked out on each access as <ApplicationData>\Artemis\IFCConfigs;
                // the folder is only created by Salvar.
                string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                return System.IO.Path.Combine(appData, "Artemis", "IFCConfigs");
            }
        }

        // ---------------------------------------------------------------
        // Listagem
        // ---------------------------------------------------------------
        public static List<IFCExportConfig> Listar()
        {
            // Built-ins come first in fixed order, followed by user presets sorted by name. A user
            // preset with a built-in's name is not merged, so both appear.
            List<IFCExportConfig> todas = new List<IFCExportConfig>();
            todas.AddRange(ObterBuiltIns());
            todas.AddRange(ListarDoUsuario());
            return todas;
        }

        public static List<IFCExportConfig> ListarDoUsuario()
        {
            List<IFCExportConfig> lista = new List<IFCExportConfig>();
            // A folder error returns an empty list, and a file that fails to load is skipped; this
            // method itself never throws.
            try
            {
                if (!Directory.Exists(PastaPresets)) return lista;
                foreach (string arq in Directory.GetFiles(PastaPresets, "*.json"))
                {
                    try
                    {
                        IFCExportConfig cfg = Carregar(arq);
                        // IsBuiltIn is forced false because a hand-edited file could set it, and a
                        // user file must stay editable and saveable.
                        if (cfg != null) { cfg.IsBuiltIn = false; lista.Add(cfg); }
                    }
                    catch { /* arquivo corrompido — ignorar */ }
                }
            }
            catch { }
            // Sorting uses the current culture, ignoring case.
            return lista.OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // ---------------------------------------------------------------
        // I/O simples (JSON custom, sem dependências externas)
        // ---------------------------------------------------------------
        public static IFCExportConfig Carregar(string pathJson)
        {
            // Returns null for a missing file, but read errors propagate to the caller.
            if (!File.Exists(pathJson)) return null;
            string raw = File.ReadAllText(pathJson, Encoding.UTF8);
            IFCExportConfig cfg = new IFCExportConfig();
            _DeserializarEm(cfg, raw);
            // A file with no or empty Nome takes its file name without extension as the preset
            // name.
            if (string.IsNullOrEmpty(cfg.Nome))
                cfg.Nome = Path.GetFileNameWithoutExtension(pathJson);
            return cfg;
        }

        public static string Salvar(IFCExportConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException("cfg");
            if (cfg.IsBuiltIn)
                throw new InvalidOperationException("Presets built-in não podem ser gravados. Duplique antes.");

            if (!Directory.Exists(PastaPresets)) Directory.CreateDirectory(PastaPresets);

            // Saving overwrites any preset whose sanitized name matches; e.g. "A/B" and "AB" both
            // map to AB.json.
            string nomeArq = _Sanitizar(cfg.Nome) + ".json";
            string target = Path.Combine(PastaPresets, nomeArq);
            File.WriteAllText(target, _Serializar(cfg), new UTF8Encoding(false));
            return target;
        }

        public static bool Excluir(string nome)
        {
            string arq = Path.Combine(PastaPresets, _Sanitizar(nome) + ".json");
            // Returns false when the file does not exist or File.Delete throws.
            if (!File.Exists(arq)) return false;
            try { File.Delete(arq); return true; } catch { return false; }
        }

        public static bool Renomear(string nomeAntigo, string nomeNovo)
        {
            string antigoArq = Path.Combine(PastaPresets, _Sanitizar(nomeAntigo) + ".json");
            string novoArq = Path.Combine(PastaPresets, _Sanitizar(nomeNovo) + ".json");
            // Renaming onto an existing name is refused rather than overwriting that preset.
            if (!File.Exists(antigoArq) || File.Exists(novoArq)) return false;
            try
            {
                File.Move(antigoArq, novoArq);
                // The file is reloaded and rewritten because the Nome stored inside the JSON would
                // still hold the old name after the move.
                IFCExportConfig cfg = Carregar(novoArq);
                if (cfg != null)
                {
                    cfg.Nome = nomeNovo;
                    File.WriteAllText(novoArq, _Serializar(cfg), new UTF8Encoding(false));
                }
                return true;
            }
            catch { return false; }
        }

        public static string ExportarParaArquivo(IFCExportConfig cfg, string destino)
        {
            // There is no IsBuiltIn check here, so built-in presets can be written to any path; an
            // existing file is overwritten.
            File.WriteAllText(destino, _Serializar(cfg), new UTF8Encoding(false));
            return destino;
        }

        public static IFCExportConfig ImportarDeArquivo(string origem)
        {
            // The imported preset is only returned, not saved; it reaches the preset folder only
            // through Salvar.
            return Carregar(origem);
        }

        // ---------------------------------------------------------------
        // Built-ins (presets de fábrica)
        // ---------------------------------------------------------------
        public static List<IFCExportConfig> ObterBuiltIns()
        {
            // Fresh instances are created on each call, so changes a caller makes to a built-in
            // never carry over to the next listing.
            return new List<IFCExportConfig>
            {
                _Coordenacao2x3CV2(),
                _ReferenciaIFC4(),
                _DesignTransferIFC4(),
                _ArtemisColoridoPadrao(),
            };
        }

        private static IFCExportConfig _Coordenacao2x3CV2()
        {
            // Version code 21 becomes IFC2x3CV2 through ExportadorIFCConfig._MapVersao; properties
            // not set here keep the IFCExportConfig defaults.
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
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _ReferenciaIFC4()
        {
            // Version code 25 becomes IFC4RV in ExportadorIFCConfig._MapVersao.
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
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _DesignTransferIFC4()
        {
            // Version code 26 becomes IFC4DTV in ExportadorIFCConfig._MapVersao.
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
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _ArtemisColoridoPadrao()
        {
            // Like the coordination preset this uses code 21 (IFC2x3CV2), but also enables Revit
            // and material property sets, visible-elements-only, active-view geometry, high LOD
            // and GUID storage.
            return new IFCExportConfig
            {
                Nome = "ArtemisX — Colorido (padrão)",
                IsBuiltIn = true,
                Descricao = "Configuração otimizada da ArtemisX para exportação colorida " +
                            "(preserva materiais e propriedades de sistema).",
                VersaoIFC = 21,
                TipoArquivo = IFCFileFormat.IFC,
                LimitesEspaco = 0,
                DividirParedesColunasDutosPorNivel = false,
                ExportarPsetsDoRevit = true,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                ExportarPsetsDoMaterial = true,
                SomenteElementosVisiveisNaVista = true,
                UsarVistaAtivaAoCriarGeometria = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Alto,
                ArmazenarIFCGUIDNoElemento = true,
                LocalDoProjeto = IFCSitePlacement.Shared,
                HeaderAplicacao = "ArtemisX",
            };
        }

        // ---------------------------------------------------------------
        // Serialização JSON manual (key-values) — simples e sem dependências
        // ---------------------------------------------------------------
        private static string _Serializar(IFCExportConfig cfg)
        {
            // Writes every public property of IFCExportConfig in the order reflection returns
            // them, one per line. IsBuiltIn is left out so a saved or exported file never marks
            // itself as built-in.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            var props = new List<KeyValuePair<string, string>>();
            foreach (PropertyInfo p in typeof(IFCExportConfig).GetProperties())
            {
                if (p.Name == "IsBuiltIn") continue; // ignora built-in flag
                object v = p.GetValue(cfg, null);
                props.Add(new KeyValuePair<string, string>(p.Name, _ValorJson(v)));
            }
            for (int i = 0; i < props.Count; i++)
            {
                sb.Append("  \"").Append(props[i].Key).Append("\": ").Append(props[i].Value);
                // The comma goes after every entry but the last, keeping the object valid JSON.
                if (i < props.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        private static string _ValorJson(object v)
        {
            // Enums are tested after int and written as their integer value, which _DeserializarEm
            // reads back with Enum.ToObject. A List<string> becomes a JSON array of escaped
            // strings. Any other non-null value is written as a quoted, escaped ToString().
            if (v == null) return "null";
            if (v is bool) return ((bool)v) ? "true" : "false";
            if (v is int) return ((int)v).ToString(CultureInfo.InvariantCulture);
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is Enum) return ((int)v).ToString(CultureInfo.InvariantCulture);
            var l = v as List<string>;
            if (l != null)
            {
                var lista = l.Select(s => "\"" + _Escape(s) + "\"");
                return "[" + string.Join(", ", lista) + "]";
            }
            return "\"" + _Escape(v.ToString()) + "\"";
        }

        private static string _Escape(string s)
        {
            // Backslashes are doubled first so the backslashes added for quotes and newlines are
            // not doubled again; carriage returns are dropped and newlines become \n.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        // ---------------------------------------------------------------
        // Deserialização JSON manual
        // ---------------------------------------------------------------
        private static void _DeserializarEm(IFCExportConfig cfg, string raw)
        {
            // Properties are looked up by name ignoring case, and keys with no matching writable
            // property are skipped. The value pattern accepts escaped strings, flat arrays,
            // integers or decimals, and the literals true, false and null. Each property is set
            // inside its own try, so one bad value does not stop the rest.
            Dictionary<string, PropertyInfo> props = typeof(IFCExportConfig).GetProperties()
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            Regex rx = new Regex(@"""([^""]+)""\s*:\s*(""(?:\\.|[^""\\])*""|\[[^\]]*\]|-?[0-9]+(?:\.[0-9]+)?|true|false|null)", RegexOptions.Singleline);
            foreach (Match m in rx.Matches(raw))
            {
                string key = m.Groups[1].Value;
                string val = m.Groups[2].Value;

                PropertyInfo pi;
                if (!props.TryGetValue(key, out pi) || !pi.CanWrite) continue;

                try
                {
                    Type t = pi.PropertyType;
                    // A JSON null gives a null string, and any bool value other than "true" in any
                    // case gives false.
                    if (t == typeof(string)) pi.SetValue(cfg, val == "null" ? null : _ParseStringJson(val), null);
                    else if (t == typeof(bool)) pi.SetValue(cfg, val.Equals("true", StringComparison.OrdinalIgnoreCase), null);
                    else if (t == typeof(int))
                    {
                        // A value that does not parse leaves iv at 0, so the property becomes 0.
                        int iv; int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv);
                        pi.SetValue(cfg, iv, null);
                    }
                    else if (t == typeof(double))
                    {
                        double dv; double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out dv);
                        pi.SetValue(cfg, dv, null);
                    }
                    else if (t.IsEnum)
                    {
                        // The integer is converted to the enum without checking that it names a
                        // defined member.
                        int iv; int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv);
                        pi.SetValue(cfg, Enum.ToObject(t, iv), null);
                    }
                    else if (t == typeof(List<string>))
                    {
                        // The brackets are stripped and each quoted item is unescaped; e.g.
                        // ["IfcSpace", "IfcGrid"] gives a two-item list.
                        string trimmed = val.Trim().TrimStart('[').TrimEnd(']');
                        List<string> lst = new List<string>();
                        foreach (Match mm in Regex.Matches(trimmed, @"""((?:\\.|[^""\\])*)"""))
                            lst.Add(_ParseStringJson(mm.Value));
                        pi.SetValue(cfg, lst, null);
                    }
                }
                catch { /* silencioso */ }
            }
        }

        private static string _ParseStringJson(string v)
        {
            // Removes the surrounding quotes, then resolves backslash escapes. \n becomes a
            // newline, and any other escaped character is kept as itself, e.g. \" becomes " and \\
            // becomes \.
            if (v == null) return "";
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
                v = v.Substring(1, v.Length - 2);
            StringBuilder sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (ch == '\\' && i + 1 < v.Length)
                {
                    char prox = v[++i];
                    sb.Append(prox == 'n' ? '\n' : prox);
                }
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string _Sanitizar(string nome)
        {
            // Null, empty, or names made only of invalid characters or spaces map to
            // "config.json".
            if (string.IsNullOrEmpty(nome)) return "config";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters are removed before trimming, so " a:b " becomes "ab".
            string limp = new string(nome.Where(c => !invalid.Contains(c)).ToArray()).Trim();
            return string.IsNullOrEmpty(limp) ? "config" : limp;
        }
    }
}
