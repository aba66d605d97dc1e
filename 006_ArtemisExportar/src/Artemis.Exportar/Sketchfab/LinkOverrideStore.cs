/*
 * Keeps per-link appearance overrides in memory and mirrors them to a plain-text file under the
 * user's application-data folder. Five static dictionaries, each keyed by link id, hold the
 * general color, per-material colors, per-material visibility, per-category colors and
 * per-material metallic/roughness pairs. Every getter, every setter and LimparVinculo first call
 * GarantirCarregado, so the file is read once before the first lookup or change. Every setter that
 * stores a value, and both clear methods, then call Salvar, which rewrites the whole file from all
 * five dictionaries. Disk errors are swallowed, so the store keeps working in memory when the file
 * cannot be read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Armazena customizacoes de cor/material de cada vinculo do SketchFab
    /// (cor geral, materiais e categorias do vinculo).
    /// 
    /// Persistencia em disco: os overrides sobrevivem entre sessoes.
    /// Carrega do disco na primeira chamada (lazy init) e salva em todo Set*.
    /// </summary>
    public static class LinkOverrideStore
    {
        // Caminho do arquivo de persistencia (texto puro, uma linha por override).
        private static readonly string PERSIST_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "sketchfab_overrides.cfg");

        // Lazy init: carrega do disco na primeira consulta.
        private static bool _carregado = false;

        /// <summary>
        /// Cheap to call repeatedly: after the first call it returns at once without touching the
        /// disk.
        /// </summary>
        public static void GarantirCarregado()
        {
            if (_carregado) return;
            // The flag is set before the load, so a load that throws is not retried on every later
            // call.
            _carregado = true;
            try { _CarregarDoDisco(); } catch { /* falha no IO nao impede a sessao */ }
        }

        /// <summary>
        /// Rewrites the whole file from memory and drops any IO exception, so a failed save leaves
        /// the in-memory values changed and the file stale until the next successful save.
        /// </summary>
        public static void Salvar()
        {
            try { _SalvarNoDisco(); } catch { /* idem */ }
        }

        // linkId -> cor geral RGB
        private static readonly Dictionary<long, byte[]> _corGeral = new Dictionary<long, byte[]>();

        // linkId -> (materialName -> cor).
        private static readonly Dictionary<long, Dictionary<string, byte[]>> _coresMateriais
            = new Dictionary<long, Dictionary<string, byte[]>>();

        // linkId -> (materialName -> visivel).
        private static readonly Dictionary<long, Dictionary<string, bool>> _visMateriais
            = new Dictionary<long, Dictionary<string, bool>>();

        // linkId -> (nomeCategoria -> cor). Tabela simples por categoria
        // do vinculo.
        private static readonly Dictionary<long, Dictionary<string, byte[]>> _coresCategorias
            = new Dictionary<long, Dictionary<string, byte[]>>();

        // linkId -> (materialName -> [metallic, roughness]). PBR override por
        // material.
        private static readonly Dictionary<long, Dictionary<string, float[]>> _pbrMateriais
            = new Dictionary<long, Dictionary<string, float[]>>();

        // ============ Cor geral do vinculo ============

        public static void SetCorGeral(long linkId, byte r, byte g, byte b)
        {
            GarantirCarregado();
            // Stores a fresh three-byte array that replaces any earlier general color for this
            // link, and the file is rewritten immediately.
            _corGeral[linkId] = new byte[] { r, g, b };
            Salvar();
        }

        public static byte[] GetCorGeral(long linkId)
        {
            // Returns the stored array itself, not a copy, or null when the link has no general
            // color; changing the returned bytes changes the store without saving.
            GarantirCarregado();
            byte[] c;
            return _corGeral.TryGetValue(linkId, out c) ? c : null;
        }

        public static bool TemCorGeral(long linkId)
        {
            GarantirCarregado();
            return _corGeral.ContainsKey(linkId);
        }

        // ============ Override por material ============

        public static void SetCorMaterial(long linkId, string materialName,
                                          byte r, byte g, byte b)
        {
            // A null or empty material name is ignored: nothing is stored and the file is not
            // rewritten.
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            Dictionary<string, byte[]> mat;
            // The inner per-link dictionary is created on first use, so a link with no material
            // colors has no entry at all in the outer table.
            if (!_coresMateriais.TryGetValue(linkId, out mat))
            {
                mat = new Dictionary<string, byte[]>();
                _coresMateriais[linkId] = mat;
            }
            mat[materialName] = new byte[] { r, g, b };
            Salvar();
        }

        public static byte[] GetCorMaterial(long linkId, string materialName)
        {
            // An empty name, an unknown link or an unknown material all give null.
            if (string.IsNullOrEmpty(materialName)) return null;
            GarantirCarregado();
            Dictionary<string, byte[]> mat;
            byte[] c;
            if (_coresMateriais.TryGetValue(linkId, out mat) &&
                mat.TryGetValue(materialName, out c))
                return c;
            return null;
        }

        public static void SetVisivelMaterial(long linkId, string materialName,
                                              bool visivel)
        {
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            Dictionary<string, bool> mat;
            if (!_visMateriais.TryGetValue(linkId, out mat))
            {
                mat = new Dictionary<string, bool>();
                _visMateriais[linkId] = mat;
            }
            mat[materialName] = visivel;
            Salvar();
        }

        public static bool GetVisivelMaterial(long linkId, string materialName)
        {
            // Visibility defaults to true: an empty name, an unknown link or a material never set
            // all return true, so only a stored false changes the result.
            if (string.IsNullOrEmpty(materialName)) return true;
            GarantirCarregado();
            Dictionary<string, bool> mat;
            bool v;
            if (_visMateriais.TryGetValue(linkId, out mat) &&
                mat.TryGetValue(materialName, out v))
                return v;
            return true; // default = visivel
        }

        // ============ PBR por material (metalness + roughness) ============
        // Valores limitados a [0..1] (roughness minimo 0.04).
        public static void SetPbrMaterial(long linkId, string materialName,
                                           float metallic, float roughness)
        {
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            Dictionary<string, float[]> mat;
            if (!_pbrMateriais.TryGetValue(linkId, out mat))
            {
                mat = new Dictionary<string, float[]>();
                _pbrMateriais[linkId] = mat;
            }
            // Clamp dos valores recebidos.
            float m = Math.Max(0f, Math.Min(1f, metallic));
            // Clamp example: metallic 1.5 becomes 1 and -0.2 becomes 0; roughness 0 becomes 0.04
            // and 2 becomes 1.
            float r = Math.Max(0.04f, Math.Min(1f, roughness));
            // The order {metallic, roughness} is the one the file writer, the loader and
            // GetPbrMaterial all rely on.
            mat[materialName] = new float[] { m, r };
            Salvar();
        }

        // Retorna { metallic, roughness } ou null se nao tem override pra esse
        // material.
        public static float[] GetPbrMaterial(long linkId, string materialName)
        {
            // Returns the stored two-element array itself, not a copy, or null when nothing is set
            // for this link and material.
            if (string.IsNullOrEmpty(materialName)) return null;
            GarantirCarregado();
            Dictionary<string, float[]> mat;
            float[] v;
            if (_pbrMateriais.TryGetValue(linkId, out mat) &&
                mat.TryGetValue(materialName, out v))
                return v;
            return null;
        }

        // ============ Cor por categoria ============

        public static void SetCorCategoria(long linkId, string nomeCat,
                                           byte r, byte g, byte b)
        {
            // Same pattern as the material colors, in a separate table keyed by category name; an
            // empty category name is ignored without saving.
            if (string.IsNullOrEmpty(nomeCat)) return;
            GarantirCarregado();
            Dictionary<string, byte[]> cats;
            if (!_coresCategorias.TryGetValue(linkId, out cats))
            {
                cats = new Dictionary<string, byte[]>();
                _coresCategorias[linkId] = cats;
            }
            cats[nomeCat] = new byte[] { r, g, b };
            Salvar();
        }

        public static byte[] GetCorCategoria(long linkId, string nomeCat)
        {
            if (string.IsNullOrEmpty(nomeCat)) return null;
            GarantirCarregado();
            Dictionary<string, byte[]> cats;
            byte[] c;
            if (_coresCategorias.TryGetValue(linkId, out cats) &&
                cats.TryGetValue(nomeCat, out c))
                return c;
            return null;
        }

        // ============ Reset ============

        // Remove TODOS os overrides desse vinculo (cor geral + materiais +
        // visibilidade + categorias + PBR).
        public static void LimparVinculo(long linkId)
        {
            // Removes the link from all five tables, even those where it has no entry, then saves;
            // afterwards getters fall back to null or, for visibility, to true.
            GarantirCarregado();
            _corGeral.Remove(linkId);
            _coresMateriais.Remove(linkId);
            _visMateriais.Remove(linkId);
            _coresCategorias.Remove(linkId);
            _pbrMateriais.Remove(linkId);
            Salvar();
        }

        public static void LimparTudo()
        {
            // Empties every table without loading the file first; the following save writes only
            // the header lines, so all overrides are gone from disk as well.
            _corGeral.Clear();
            _coresMateriais.Clear();
            _visMateriais.Clear();
            _coresCategorias.Clear();
            _pbrMateriais.Clear();
            Salvar();
        }

        // ============ Persistencia em disco ============

        private static void _SalvarNoDisco()
        {
            // Creates the Artemis folder if it does not exist yet, so the first save can write the
            // file.
            string dir = Path.GetDirectoryName(PERSIST_PATH);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            // Header lines start with #, which the loader skips; the timestamp is written but
            // never read back.
            sb.AppendLine("# ArtemisX Sketchfab — overrides de vinculos");
            sb.AppendLine("# Gerado " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();

            // Cada override em uma linha no formato:
            // LINKID|TIPO|PAYLOAD
            // tipos: cg (cor geral), cm (cor material), vm (visibilidade),
            //        cc (cor categoria)
            foreach (var kv in _corGeral)
                sb.AppendLine(kv.Key + "|cg|" + _Rgb(kv.Value));

            // Material color example: link 42, material A|B, color 176,176,176 is written as
            // 42|cm|A\pB|176,176,176.
            foreach (var ent in _coresMateriais)
                foreach (var mat in ent.Value)
                    sb.AppendLine(ent.Key + "|cm|" + _Esc(mat.Key) + "|" + _Rgb(mat.Value));

            foreach (var ent in _coresCategorias)
                foreach (var cat in ent.Value)
                    sb.AppendLine(ent.Key + "|cc|" + _Esc(cat.Key) + "|" + _Rgb(cat.Value));

            // Visibility is written as lowercase true or false; the loader accepts true in any
            // case and reads every other value as false.
            foreach (var ent in _visMateriais)
                foreach (var kv in ent.Value)
                    sb.AppendLine(ent.Key + "|vm|" + _Esc(kv.Key) + "|"
                        + (kv.Value ? "true" : "false"));

            // pm: PBR override (metallic+roughness por material name).
            // Float em InvariantCulture pra serializacao estavel.
            foreach (var ent in _pbrMateriais)
                foreach (var kv in ent.Value)
                    sb.AppendLine(ent.Key + "|pm|" + _Esc(kv.Key) + "|"
                        + kv.Value[0].ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "," + kv.Value[1].ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The file is replaced in full on each save, so entries removed from memory disappear
            // from disk; it is written as UTF-8 and read back as UTF-8, so non-ASCII names
            // round-trip.
            File.WriteAllText(PERSIST_PATH, sb.ToString(), Encoding.UTF8);
        }

        private static void _CarregarDoDisco()
        {
            // A missing file leaves the tables empty without error.
            if (!File.Exists(PERSIST_PATH)) return;
            string[] linhas = File.ReadAllLines(PERSIST_PATH, Encoding.UTF8);
            foreach (string raw in linhas)
            {
                // Trimming lets indented lines or lines ending in a carriage return parse; blank
                // lines and # header lines are then skipped.
                string l = raw?.Trim();
                if (string.IsNullOrEmpty(l) || l.StartsWith("#")) continue;
                // Splitting on | is why names are escaped on save: a raw | inside a name would
                // shift the color into the wrong field.
                string[] partes = l.Split('|');
                // Lines with fewer than three fields or a non-numeric link id are skipped; a line
                // whose type matches no branch below is ignored as well.
                if (partes.Length < 3) continue;
                long id;
                if (!long.TryParse(partes[0], out id)) continue;
                string tipo = partes[1];
                try
                {
                    // Each branch checks its own field count: cg needs three fields, the others
                    // four, and any extra fields are ignored.
                    if (tipo == "cg" && partes.Length >= 3)
                    {
                        var rgb = _ParseRgb(partes[2]);
                        if (rgb != null) _corGeral[id] = rgb;
                    }
                    else if (tipo == "cm" && partes.Length >= 4)
                    {
                        var rgb = _ParseRgb(partes[3]);
                        // Continue leaves the try block and moves to the next line, so a bad color
                        // drops only this entry.
                        if (rgb == null) continue;
                        Dictionary<string, byte[]> mat;
                        if (!_coresMateriais.TryGetValue(id, out mat))
                        {
                            mat = new Dictionary<string, byte[]>();
                            _coresMateriais[id] = mat;
                        }
                        // A later line with the same link and name overwrites an earlier one,
                        // since the indexer replaces the value.
                        mat[_Unesc(partes[2])] = rgb;
                    }
                    else if (tipo == "cc" && partes.Length >= 4)
                    {
                        var rgb = _ParseRgb(partes[3]);
                        if (rgb == null) continue;
                        Dictionary<string, byte[]> cats;
                        if (!_coresCategorias.TryGetValue(id, out cats))
                        {
                            cats = new Dictionary<string, byte[]>();
                            _coresCategorias[id] = cats;
                        }
                        cats[_Unesc(partes[2])] = rgb;
                    }
                    else if (tipo == "vm" && partes.Length >= 4)
                    {
                        // Any value other than true, compared case-insensitively, loads as false.
                        bool vis = string.Equals(partes[3], "true",
                                                 StringComparison.OrdinalIgnoreCase);
                        Dictionary<string, bool> mat;
                        if (!_visMateriais.TryGetValue(id, out mat))
                        {
                            mat = new Dictionary<string, bool>();
                            _visMateriais[id] = mat;
                        }
                        mat[_Unesc(partes[2])] = vis;
                    }
                    else if (tipo == "pm" && partes.Length >= 4)
                    {
                        // Example: 7|pm|Vidro|0.2,0.5 loads metallic 0.2 and roughness 0.5;
                        // invariant culture keeps the decimal separator a dot on both write and
                        // read, so the comma between the two numbers stays unambiguous.
                        string[] v = partes[3].Split(',');
                        if (v.Length != 2) continue;
                        float mtl, rgh;
                        if (!float.TryParse(v[0],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out mtl)) continue;
                        if (!float.TryParse(v[1],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out rgh)) continue;
                        Dictionary<string, float[]> mat;
                        if (!_pbrMateriais.TryGetValue(id, out mat))
                        {
                            mat = new Dictionary<string, float[]>();
                            _pbrMateriais[id] = mat;
                        }
                        mat[_Unesc(partes[2])] = new float[] { mtl, rgh };
                    }
                }
                catch { /* linha corrompida, ignora */ }
            }
        }

        private static string _Rgb(byte[] c)
        {
            // A null or short array is written as 0,0,0; indexing it instead would throw and the
            // whole save would be dropped by the catch in Salvar.
            if (c == null || c.Length < 3) return "0,0,0";
            // Example: {255, 128, 0} becomes 255,128,0.
            return c[0] + "," + c[1] + "," + c[2];
        }

        private static byte[] _ParseRgb(string s)
        {
            try
            {
                // A null input, a part that is not a number or a value above 255 such as 300 makes
                // Split or byte.Parse throw, and the catch turns that into null.
                string[] v = s.Split(',');
                // Exactly three parts are required: 1,2 and 1,2,3,4 both return null.
                if (v.Length != 3) return null;
                return new[] {
                    byte.Parse(v[0]), byte.Parse(v[1]), byte.Parse(v[2])
                };
            }
            catch { return null; }
        }

        // Escapa | e quebras no nome de material/categoria pra nao
        // quebrar o parsing. Raro mas defensivo.
        private static string _Esc(string s)
        {
            // Example: A|B becomes A\pB, a newline becomes a backslash followed by n, and a null
            // name becomes an empty string.
            return (s ?? "").Replace("|", "\\p").Replace("\n", "\\n");
        }

        private static string _Unesc(string s)
        {
            // Reverses the two replacements of _Esc, so A\pB reads back as A|B.
            return (s ?? "").Replace("\\p", "|").Replace("\\n", "\n");
        }

        // ============ Aux pra UI listar overrides ============

        public static IReadOnlyDictionary<string, byte[]> ListarCoresMateriais(long linkId)
        {
            GarantirCarregado();
            Dictionary<string, byte[]> mat;
            // Returns the live inner dictionary, so later SetCorMaterial calls show through it; a
            // link without material colors gets a new empty dictionary that is not kept in the
            // store.
            return _coresMateriais.TryGetValue(linkId, out mat)
                ? mat
                : new Dictionary<string, byte[]>();
        }
    }
}
