/*
 * Loads the support content index from the first candidate folder holding an indice.json, turning
 * it into typed categories, tutorials, FAQ entries and tours. IndiceLoader walks the folders in
 * order, reads the file as UTF-8 and hands the text to JsonLeve, which builds nested
 * Dictionary<string, object> and List<object> values. It then maps each known key onto the info
 * classes through getters that fall back to defaults. The parsed index and the folder it came from
 * are kept in static fields shared by all callers: Carregar fills the index cache under a lock,
 * InvalidarCache clears both, and CaminhoArquivo resolves relative content paths against the
 * remembered folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Suporte.Conteudo
{
    /// <summary>
    /// Category entry mapped from one object of the "categorias" array; every field is an empty
    /// string when its key is missing or its value is not a string.
    /// </summary>
    public class CategoriaInfo
    {
        public string Id;
        public string Nome;
        public string CorClaro;
        public string CorEscuro;
        public string Icone;
    }

    /// <summary>
    /// Tutorial entry from the "tutoriais" array. Tags and Relacionados start as empty lists, and
    /// the parser replaces them with lists that drop non-string items, so neither is null after
    /// loading.
    /// </summary>
    public class TutorialInfo
    {
        public string Id;
        public string Titulo;
        public string Descricao;
        public string Categoria;
        public string Nivel;
        /// <summary>
        /// Truncated from the JSON number, so 7.9 becomes 7; 0 when absent.
        /// </summary>
        public int DuracaoMin;
        public string ArquivoMd;
        public string Thumb;
        public string Gif;
        public string ComandoRibbon;
        public List<string> Tags = new List<string>();
        public List<string> Relacionados = new List<string>();
        public bool Destaque;
    }

    /// <summary>
    /// FAQ entry from the "faq" array; Uteis is 0 when the key is missing or not numeric.
    /// </summary>
    public class FAQInfo
    {
        public string Id;
        public string Pergunta;
        public string Categoria;
        public string Ancora;
        public int Uteis;
    }

    /// <summary>
    /// Tour entry from the "tours" array; Passos and DuracaoSeg are whole numbers truncated from
    /// JSON numbers.
    /// </summary>
    public class TourInfo
    {
        public string Id;
        public string Titulo;
        public string Descricao;
        public int Passos;
        public int DuracaoSeg;
        public string Icone;
        public bool Destaque;
    }

    /// <summary>
    /// Whole parsed index. The four lists are never null: absent or non-array sections leave them
    /// empty.
    /// </summary>
    public class IndiceConteudo
    {
        public string VersaoAtual;
        public string DataVersaoAtual;
        public List<CategoriaInfo> Categorias = new List<CategoriaInfo>();
        public List<TutorialInfo> Tutoriais = new List<TutorialInfo>();
        public List<FAQInfo> FAQ = new List<FAQInfo>();
        public List<TourInfo> Tours = new List<TourInfo>();
    }

    /// <summary>Carrega o indice.json usando um parser leve de JSON com Dictionary/List nativos (sem depender de Newtonsoft).</summary>
    public static class IndiceLoader
    {
        /// <summary>
        /// Guards the cache fill in Carregar and the reset in InvalidarCache.
        /// </summary>
        private static readonly object _lock = new object();
        private static IndiceConteudo _cache;
        /// <summary>
        /// Folder the last successful read came from, or an empty string once every candidate
        /// failed; null means no read has run since start or since the last invalidation.
        /// </summary>
        private static string _pastaConteudoCache;

        public static IndiceConteudo Carregar()
        {
            lock (_lock)
            {
                // The fallback empty index is cached as well, so a missing file is not looked for
                // again until InvalidarCache runs.
                if (_cache != null) return _cache;
                _cache = _LerIndice();
                return _cache;
            }
        }

        public static void InvalidarCache()
        {
            // Clears both caches so the next Carregar or PastaConteudo reads from the candidate
            // folders again.
            lock (_lock) { _cache = null; _pastaConteudoCache = null; }
        }

        public static string PastaConteudo()
        {
            if (_pastaConteudoCache != null) return _pastaConteudoCache;
            // Runs a full read only for its side effect of setting the folder; the parsed result
            // is dropped and the index cache is left as it was.
            _LerIndice();
            return _pastaConteudoCache ?? "";
        }

        public static string CaminhoArquivo(string relativo)
        {
            if (string.IsNullOrWhiteSpace(relativo)) return "";
            // Forward slashes from the JSON become the platform separator, e.g. "gifs/a.gif"
            // becomes <folder>\gifs\a.gif on Windows; with no folder found the result stays
            // relative.
            return Path.Combine(PastaConteudo(), relativo.Replace('/', Path.DirectorySeparatorChar));
        }

        private static IndiceConteudo _LerIndice()
        {
            var pastas = _PastasCandidatas();
            foreach (var pasta in pastas)
            {
                try
                {
                    var idx = System.IO.Path.Combine(pasta, "indice.json");
                    // Folders without the file are skipped without raising.
                    if (!System.IO.File.Exists(idx)) continue;
                    var json = System.IO.File.ReadAllText(idx, new System.Text.UTF8Encoding(false));
                    // Parse errors, such as the FormatException for an unexpected character, land
                    // in the catch below and the next folder is tried; the folder is recorded only
                    // after a parse succeeds.
                    var res = _Parse(json);
                    _pastaConteudoCache = pasta;
                    return res;
                }
                catch { /* tenta proxima pasta */ }
            }
            // fallback: indice vazio
            _pastaConteudoCache = "";
            // The fallback carries "?" as its version, so callers still get a non-empty version
            // text.
            return new IndiceConteudo { VersaoAtual = "?", DataVersaoAtual = "" };
        }

        /// <summary>
        /// Candidate folders in priority order: the per-user AppData copy, then a Conteudo folder
        /// beside the executing assembly, then a fixed source folder. The first one holding a
        /// readable indice.json wins.
        /// </summary>
        private static List<string> _PastasCandidatas()
        {
            var lista = new List<string>();

            // 1) Conteudo extraído em AppData
            lista.Add(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "Conteudo"));

            // 2) Pasta do plugin
            try
            {
                var dll = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var pasta = System.IO.Path.GetDirectoryName(dll);
                // Location can be empty, e.g. for assemblies loaded from bytes, so only a real
                // directory is added.
                if (!string.IsNullOrEmpty(pasta))
                    lista.Add(System.IO.Path.Combine(pasta, "Conteudo"));
            }
            catch { }

            // 3) Pasta de origem do conteúdo
            lista.Add(@"W:\Meu Drive\Artemis\Artemis\FrontEnd\Suporte\Conteudo");

            return lista;
        }

        // ---------- JSON parser leve (Dictionary/List) ----------
        private static IndiceConteudo _Parse(string json)
        {
            // A top-level value that is not an object yields an index with empty lists and null
            // version fields.
            var root = JsonLeve.Parse(json) as Dictionary<string, object>;
            var ind = new IndiceConteudo();
            if (root == null) return ind;
            ind.VersaoAtual = JsonLeve.GetStr(root, "versao_atual");
            ind.DataVersaoAtual = JsonLeve.GetStr(root, "data_versao_atual");

            // Each helper tolerates missing keys: GetList gives an empty list, and GetStr, GetInt
            // and GetBool give "", 0 and false.
            foreach (var cat in JsonLeve.GetList(root, "categorias"))
            {
                ind.Categorias.Add(new CategoriaInfo
                {
                    Id = JsonLeve.GetStr(cat, "id"),
                    Nome = JsonLeve.GetStr(cat, "nome"),
                    CorClaro = JsonLeve.GetStr(cat, "cor_claro"),
                    CorEscuro = JsonLeve.GetStr(cat, "cor_escuro"),
                    Icone = JsonLeve.GetStr(cat, "icone"),
                });
            }
            foreach (var tut in JsonLeve.GetList(root, "tutoriais"))
            {
                ind.Tutoriais.Add(new TutorialInfo
                {
                    Id = JsonLeve.GetStr(tut, "id"),
                    Titulo = JsonLeve.GetStr(tut, "titulo"),
                    Descricao = JsonLeve.GetStr(tut, "descricao"),
                    Categoria = JsonLeve.GetStr(tut, "categoria"),
                    Nivel = JsonLeve.GetStr(tut, "nivel"),
                    DuracaoMin = JsonLeve.GetInt(tut, "duracao_min"),
                    ArquivoMd = JsonLeve.GetStr(tut, "arquivo_md"),
                    Thumb = JsonLeve.GetStr(tut, "thumb"),
                    Gif = JsonLeve.GetStr(tut, "gif"),
                    ComandoRibbon = JsonLeve.GetStr(tut, "comando_ribbon"),
                    Tags = JsonLeve.GetStrList(tut, "tags"),
                    Relacionados = JsonLeve.GetStrList(tut, "relacionados"),
                    Destaque = JsonLeve.GetBool(tut, "destaque"),
                });
            }
            foreach (var fa in JsonLeve.GetList(root, "faq"))
            {
                ind.FAQ.Add(new FAQInfo
                {
                    Id = JsonLeve.GetStr(fa, "id"),
                    Pergunta = JsonLeve.GetStr(fa, "pergunta"),
                    Categoria = JsonLeve.GetStr(fa, "categoria"),
                    Ancora = JsonLeve.GetStr(fa, "ancora"),
                    Uteis = JsonLeve.GetInt(fa, "uteis"),
                });
            }
            foreach (var tour in JsonLeve.GetList(root, "tours"))
            {
                ind.Tours.Add(new TourInfo
                {
                    Id = JsonLeve.GetStr(tour, "id"),
                    Titulo = JsonLeve.GetStr(tour, "titulo"),
                    Descricao = JsonLeve.GetStr(tour, "descricao"),
                    Passos = JsonLeve.GetInt(tour, "passos"),
                    DuracaoSeg = JsonLeve.GetInt(tour, "duracao_seg"),
                    Icone = JsonLeve.GetStr(tour, "icone"),
                    Destaque = JsonLeve.GetBool(tour, "destaque"),
                });
            }
            return ind;
        }
    }

    // ---------------------- JSON parser leve ----------------------
    internal static class JsonLeve
    {
        /// <summary>
        /// Skips leading whitespace and parses one value; any text after it is ignored. The result
        /// is a Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool or null.
        /// </summary>
        public static object Parse(string s)
        {
            int i = 0;
            _PularEspacos(s, ref i);
            return _ParseValor(s, ref i);
        }

        public static string GetStr(object o, string chave, string padrao = "")
        {
            // A value of another type, such as the number 3 or null, gives padrao rather than its
            // text.
            if (o is Dictionary<string, object> d && d.TryGetValue(chave, out var v))
                return v as string ?? padrao;
            return padrao;
        }

        public static int GetInt(object o, string chave, int padrao = 0)
        {
            if (o is Dictionary<string, object> d && d.TryGetValue(chave, out var v))
            {
                // Numbers from this parser are always double, so this branch handles them,
                // truncating toward zero: -2.7 becomes -2. The later branches also accept numeric
                // strings such as "12".
                if (v is double dd) return (int)dd;
                if (v is long ll) return (int)ll;
                if (v is int ii) return ii;
                if (int.TryParse(v?.ToString(), out var r)) return r;
            }
            return padrao;
        }

        public static bool GetBool(object o, string chave, bool padrao = false)
        {
            if (o is Dictionary<string, object> d && d.TryGetValue(chave, out var v))
            {
                if (v is bool b) return b;
                // Also accepts the string "true"; any other text, including "True", falls back to
                // padrao.
                if (v?.ToString() == "true") return true;
            }
            return padrao;
        }

        public static List<object> GetList(object o, string chave)
        {
            if (o is Dictionary<string, object> d && d.TryGetValue(chave, out var v))
                if (v is List<object> l) return l;
            return new List<object>();
        }

        public static List<string> GetStrList(object o, string chave)
        {
            var l = new List<string>();
            foreach (var x in GetList(o, chave))
                if (x is string s) l.Add(s);
            return l;
        }

        // ---------- internos ----------
        private static object _ParseValor(string s, ref int i)
        {
            // Dispatches on the first non-space character; anything that does not start a string,
            // object, array, boolean or null is parsed as a number. An 'n' is taken as null and
            // four characters are skipped without being checked.
            _PularEspacos(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '"') return _ParseString(s, ref i);
            if (c == '{') return _ParseObjeto(s, ref i);
            if (c == '[') return _ParseArray(s, ref i);
            if (c == 't' || c == 'f') return _ParseBool(s, ref i);
            if (c == 'n') { i += 4; return null; }
            return _ParseNumero(s, ref i);
        }

        private static Dictionary<string, object> _ParseObjeto(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; // '{'
            while (true)
            {
                _PularEspacos(s, ref i);
                // Reaching the end of input before the closing brace ends the object with the
                // members read so far.
                if (i < s.Length && s[i] == '}') { i++; break; }
                if (i >= s.Length) break;
                // Commas are skipped rather than required, so members separated only by whitespace
                // are read as well.
                if (s[i] == ',') { i++; continue; }
                var chave = _ParseString(s, ref i);
                _PularEspacos(s, ref i);
                // The colon is consumed when present; if it is absent, the value is still read.
                if (i < s.Length && s[i] == ':') i++;
                var val = _ParseValor(s, ref i);
                // A repeated key keeps its last value.
                d[chave] = val;
            }
            return d;
        }

        private static List<object> _ParseArray(string s, ref int i)
        {
            var l = new List<object>();
            i++; // '['
            while (true)
            {
                _PularEspacos(s, ref i);
                // Like objects, arrays end at ']' or at the end of input, and commas are optional
                // separators.
                if (i < s.Length && s[i] == ']') { i++; break; }
                if (i >= s.Length) break;
                if (s[i] == ',') { i++; continue; }
                l.Add(_ParseValor(s, ref i));
            }
            return l;
        }

        private static string _ParseString(string s, ref int i)
        {
            // Called where a quote is expected; any other character gives an empty string without
            // moving the index.
            if (s[i] != '"') return "";
            i++;
            var sb = new System.Text.StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    switch (s[i])
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case '/': sb.Append('/'); break;
                        case 'u':
                            if (i + 4 < s.Length)
                            {
                                int cp;
                                if (int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out cp))
                                    sb.Append((char)cp);
                                i += 4;
                            }
                            break;
                        // Unknown escapes keep the escaped character, so \q becomes q, and \b and
                        // \f become plain b and f.
                        default: sb.Append(s[i]); break;
                    }
                    i++;
                }
                else sb.Append(s[i++]);
            }
            // Steps over the closing quote; an unterminated string returns what was collected up
            // to the end of input.
            if (i < s.Length) i++;
            return sb.ToString();
        }

        private static double _ParseNumero(string s, ref int i)
        {
            int start = i;
            // Collects the sign, digits, dots and exponent marks, then converts with the invariant
            // culture so '.' is always the decimal point.
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '-' || s[i] == '+')) i++;
            // When no number character was consumed, the input is not valid at this point, and the
            // exception aborts the whole parse.
            if (i == start) throw new FormatException("Caractere inesperado na posicao " + i);
            // A malformed run such as 1.2.3 fails TryParse and becomes 0.
            double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d);
            return d;
        }

        private static bool _ParseBool(string s, ref int i)
        {
            if (i + 4 <= s.Length && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (i + 5 <= s.Length && s.Substring(i, 5) == "false") { i += 5; return false; }
            // When neither literal matches, one character is consumed and false is returned, so
            // parsing continues.
            i++;
            return false;
        }

        private static void _PularEspacos(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}
