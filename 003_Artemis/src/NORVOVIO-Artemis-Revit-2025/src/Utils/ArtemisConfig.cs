/*
 * Reads user preferences from a key=value text file in the roaming application-data folder and
 * exposes them as typed static properties, each with a built-in default. The first property read
 * calls _Garantir, which parses the whole file once under a lock into a case-insensitive
 * dictionary. Every later property call looks its key up again in that cache, so edits on disk are
 * only seen after Recarregar clears the cache and raises ConfigChanged. Get treats a missing or
 * empty value as absent, and GetInt, GetDouble, GetBool and GetList parse on top of it, falling
 * back to the default when the text cannot be parsed. ViewerCondicoes is the one reader that skips
 * the cache and scans the file directly, because it needs every line of a repeated key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// All members are static and share the single cache in _vals, so every caller in the process
    /// sees the same settings.
    /// </summary>
    public static class ArtemisConfig
    {
        /// <summary>
        /// Recarregar raises this on the caller's thread after the reload has finished, so handlers
        /// that read properties get the new values; it fires even when the file does not exist.
        /// </summary>
        public static event Action ConfigChanged;
        /// <summary>
        /// Set to true only at the end of _Garantir, after _vals is built; it is checked once
        /// outside and once inside the lock so that only the first caller parses the file.
        /// </summary>
        private static bool _carregado = false;
        /// <summary>
        /// Null until the first _Garantir call, and cleared again by Recarregar; once built it maps
        /// trimmed keys to trimmed values, compared case-insensitively, so "Escala_Areas" and
        /// "escala_areas" are the same key.
        /// </summary>
        private static Dictionary<string, string> _vals;
        /// <summary>
        /// Guards building and clearing the cache; reads through Get do not take it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// SpecialFolder.ApplicationData resolves to the current user's roaming profile folder on
        /// Windows, so the preferences are per user.
        /// </summary>
        private static readonly string PREF_DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        /// <summary>
        /// Both the cached loader and ViewerCondicoes read this path as UTF-8, one key=value pair
        /// per line.
        /// </summary>
        private static readonly string PREF_PATH = Path.Combine(PREF_DIR, "preferencias.cfg");

        // ── Templates ─────────────────────────────────────────────────────
        public static string TemplateHidPrancha { get { return Get("tmpl_hid_prancha", "NORVOVIO - HID - Prancha"); } }
        /// <summary>
        /// Template names are returned as plain strings; this class does not check that a template
        /// with that name exists.
        /// </summary>
        public static string TemplateEsgPrancha { get { return Get("tmpl_esg_prancha", "NORVOVIO - ESG - Prancha"); } }
        public static string TemplateHidCorte { get { return Get("tmpl_hid_corte", "NORVOVIO - HID - Corte"); } }
        public static string TemplateEsgCorte { get { return Get("tmpl_esg_corte", "NORVOVIO - ESG - Corte"); } }
        public static string TemplateHid3D { get { return Get("tmpl_hid_3d", "NORVOVIO - HID - 3D - Prancha"); } }
        public static string TemplateEsg3D { get { return Get("tmpl_esg_3d", "NORVOVIO - ESG - 3D - Prancha"); } }
        /// <summary>
        /// The {area}, {subarea} and {detalhe} placeholders are returned verbatim with no
        /// substitution here, and a configured value replaces the whole pattern.
        /// </summary>
        public static string NomePlantaHid { get { return Get("nome_planta_hid", "{area} Hidraulico"); } }
        public static string NomePlantaEsg { get { return Get("nome_planta_esg", "{area} Sanitario"); } }
        public static string NomeDependHid { get { return Get("nome_depend_hid", "{area} - {subarea} Hidraulico"); } }
        public static string NomeDependEsg { get { return Get("nome_depend_esg", "{area} - {subarea} Sanitario"); } }
        public static string NomeCorteHid { get { return Get("nome_corte_hid", "{area} - {subarea} - {detalhe} Hidraulico"); } }
        public static string NomeCorteEsg { get { return Get("nome_corte_esg", "{area} - {subarea} - {detalhe} Sanitario"); } }
        public static string Nome3DHid { get { return Get("nome_3d_hid", "{area} - {subarea} - {detalhe} Hidraulico"); } }
        public static string Nome3DEsg { get { return Get("nome_3d_esg", "{area} - {subarea} - {detalhe} Sanitario"); } }
        public static string ParamTitulo { get { return Get("param_titulo", "Titulo da pagina"); } }
        /// <summary>
        /// _Garantir trims every value on load, so a trailing space typed after the dash in the
        /// file is lost, unlike the defaults, which keep it.
        /// </summary>
        public static string PrefixDetalhe { get { return Get("prefix_detalhe", "Det. - "); } }
        public static string PrefixCorte { get { return Get("prefix_corte", "Det. Corte - "); } }
        public static string Prefix3D { get { return Get("prefix_3d", "Det. 3D - "); } }

        // ── Escalas ───────────────────────────────────────────────────────
        public static int EscalaAreas { get { return GetInt("escala_areas", 100); } }
        /// <summary>
        /// GetInt drops everything after the decimal separator, so a stored "50,7" yields 50, and
        /// text that is not a number yields the default shown.
        /// </summary>
        public static int EscalaSubAreas { get { return GetInt("escala_subareas", 50); } }
        public static int EscalaDetalhes { get { return GetInt("escala_detalhes", 25); } }
        public static int EscalaCorte { get { return GetInt("escala_corte", 25); } }
        public static int Escala3D { get { return GetInt("escala_3d", 25); } }
        public static int EscalaElevacao { get { return GetInt("escala_elevacao", 25); } }

        // ── Offsets ───────────────────────────────────────────────────────
        public static double OffsetEsgMin { get { return GetDouble("offset_esg_min", 0.5); } }
        /// <summary>
        /// Offsets are parsed with the invariant culture after commas become dots, so "0,5" and
        /// "0.5" both give 0.5.
        /// </summary>
        public static double OffsetEsgMax { get { return GetDouble("offset_esg_max", 2.5); } }
        public static double OffsetHidMin { get { return GetDouble("offset_hid_min", 0.0); } }
        public static double OffsetHidMax { get { return GetDouble("offset_hid_max", 2.5); } }

        // ── Palavras-chave de sistema ─────────────────────────────────────
        public static string SisAF { get { return Get("sis_af", "fria, frio, abastecimento, agua"); } }
        /// <summary>
        /// Each keyword set comes back as one comma-separated string; GetList splits only on '|',
        /// so splitting these is left to the caller.
        /// </summary>
        public static string SisAQ { get { return Get("sis_aq", "quente, recircula"); } }
        public static string SisEG { get { return Get("sis_eg", "sanitario, esgoto, esgot"); } }
        public static string SisPL { get { return Get("sis_pl", "pluvial"); } }
        public static string SisCV { get { return Get("sis_cv", "ventilacao, ventila, vent"); } }
        public static string SisRC { get { return Get("sis_rc", "recirculacao, recircula"); } }
        public static string SisES { get { return Get("sis_es", "sabao"); } }
        public static string SisGD { get { return Get("sis_gd", "gordura, gorduroso, cozinha"); } }
        public static string SisDR { get { return Get("sis_dr", "irrigacao, drenagem"); } }
        public static string ParamClassificacao { get { return Get("param_classificacao", "Classificacao do sistema"); } }
        public static string ParamNomeSistema { get { return Get("param_nome_sistema", "Nome do sistema"); } }
        public static string ParamColuna { get { return Get("param_coluna", "Coluna"); } }
        public static string FamiliaColuna { get { return Get("fam_coluna", "Anotacao_Coluna_Norvovio"); } }
        public static string FamColunaFormato { get { return Get("fam_col_fmt", "Coluna - {sistema} - {direcao}"); } }
        /// <summary>
        /// Category names come back as text such as "OST_PipeCurves"; no conversion to
        /// BuiltInCategory happens here.
        /// </summary>
        public static string CatTubos { get { return Get("cat_tubos", "OST_PipeCurves"); } }
        public static string CatConexoes { get { return Get("cat_conexoes", "OST_PipeFitting"); } }
        public static string CatAcessorios { get { return Get("cat_acessorios", "OST_PipeAccessory"); } }
        public static string CatPecas { get { return Get("cat_pecas", "OST_PlumbingFixtures"); } }

        // ── Organizar Legendas — toggles individuais ──────────────────────
        public static bool OrgOrganizar { get { return GetBool("org_organizar", true); } }
        /// <summary>
        /// Each toggle is true unless the file holds "0" or "false"; any other text keeps the
        /// default true.
        /// </summary>
        public static bool OrgDuplicadas { get { return GetBool("org_duplicadas", true); } }
        public static bool OrgEscala { get { return GetBool("org_escala", true); } }
        public static bool OrgConflitos { get { return GetBool("org_conflitos", true); } }

        // ── Tolerâncias ───────────────────────────────────────────────────
        public static double TolDistBusca { get { return GetDouble("tol_dist_busca", 0.05); } }
        /// <summary>
        /// Note that this property reads the key tol_dist_grupo, so search the file by that key
        /// name rather than by the property name.
        /// </summary>
        public static double ToleranciaGrupo { get { return GetDouble("tol_dist_grupo", 0.5); } }
        public static double TolAngular { get { return GetDouble("tol_ang", 10.0); } }
        public static double TolMinColuna { get { return GetDouble("tol_min_coluna", 1.0); } }
        public static double EspHorizontalTags { get { return GetDouble("esp_h_tags", 10.0); } }
        public static double EspVerticalTags { get { return GetDouble("esp_v_tags", 8.0); } }

        // ── Diagnóstico e Idioma ──────────────────────────────────────────
        public static bool ExibirLog { get { return GetBool("diag_log", false); } }
        public static bool PararEmErros { get { return GetBool("diag_erros", false); } }
        /// <summary>
        /// BatchLogHabilitado defaults to true, while the two diagnostic flags above default to
        /// false.
        /// </summary>
        public static bool BatchLogHabilitado { get { return GetBool("diag_batchlog", true); } }
        public static string Idioma { get { return Get("idioma", "Portugues (PT-BR)"); } }

        // ── Tipos Tag Tubulação ───────────────────────────────────────────
        // Chave única compatível: "FamiliaAnnotSymbol : TipoNome" (formato legado).
        // Internamente lê tag_COL_familia + tag_COL_tipos e monta no formato legado.
        public static string TagTuboComprida { get { return _CompatFamTipo("tag_tubo_comprida"); } }
        /// <summary>
        /// These legacy getters never consult the _esgoto or _hidr keys, so a family set only for
        /// one discipline is not seen here.
        /// </summary>
        public static string TagTuboMedia { get { return _CompatFamTipo("tag_tubo_media"); } }
        public static string TagTuboCompacta { get { return _CompatFamTipo("tag_tubo_compacta"); } }

        // Getters de formato novo (familia + lista de tipos) — disciplina-agnóstico
        public static string TagTuboCompridaFamilia { get { return Get("tag_tubo_comprida_familia", ""); } }
        /// <summary>
        /// A type list comes from one '|'-separated value; for example "Curta | Longa" gives two
        /// entries, and an unset key gives an empty list, never null.
        /// </summary>
        public static List<string> TagTuboCompridaTipos { get { return GetList("tag_tubo_comprida_tipos"); } }
        public static string TagTuboMediaFamilia { get { return Get("tag_tubo_media_familia", ""); } }
        public static List<string> TagTuboMediaTipos { get { return GetList("tag_tubo_media_tipos"); } }
        public static string TagTuboCompactaFamilia { get { return Get("tag_tubo_compacta_familia", ""); } }
        public static List<string> TagTuboCompactaTipos { get { return GetList("tag_tubo_compacta_tipos"); } }

        // ── Tipos Tag Tubulação por disciplina ────────────────────────────
        // Cada disciplina (esgoto/hidr) pode ter combo próprio. Fallback: chave base.
        public static string TagTuboCompridaFamiliaEsgoto => _FamComFallback("tag_tubo_comprida_familia", "esgoto");
        /// <summary>
        /// Example: TagTuboCompridaFamiliaEsgoto first reads tag_tubo_comprida_familia_esgoto and,
        /// if that is missing or empty, tag_tubo_comprida_familia; if both are empty the result is
        /// "".
        /// </summary>
        public static List<string> TagTuboCompridaTiposEsgoto => _TiposComFallback("tag_tubo_comprida_tipos", "esgoto");

        public static string TagTuboMediaFamiliaEsgoto => _FamComFallback("tag_tubo_media_familia", "esgoto");
        public static List<string> TagTuboMediaTiposEsgoto => _TiposComFallback("tag_tubo_media_tipos", "esgoto");

        public static string TagTuboCompactaFamiliaEsgoto => _FamComFallback("tag_tubo_compacta_familia", "esgoto");
        public static List<string> TagTuboCompactaTiposEsgoto => _TiposComFallback("tag_tubo_compacta_tipos", "esgoto");

        public static string TagTuboCompridaFamiliaHidr => _FamComFallback("tag_tubo_comprida_familia", "hidr");
        public static List<string> TagTuboCompridaTiposHidr => _TiposComFallback("tag_tubo_comprida_tipos", "hidr");

        public static string TagTuboMediaFamiliaHidr => _FamComFallback("tag_tubo_media_familia", "hidr");
        public static List<string> TagTuboMediaTiposHidr => _TiposComFallback("tag_tubo_media_tipos", "hidr");

        public static string TagTuboCompactaFamiliaHidr => _FamComFallback("tag_tubo_compacta_familia", "hidr");
        public static List<string> TagTuboCompactaTiposHidr => _TiposComFallback("tag_tubo_compacta_tipos", "hidr");

        /// <summary>Retorna familia da disciplina; fallback na chave sem sufixo.</summary>
        private static string _FamComFallback(string baseKey, string disc)
        {
            // Get already returns "" for an empty stored value, so a blank discipline entry counts
            // as unset and the base key is used.
            string val = Get(baseKey + "_" + disc, "");
            if (!string.IsNullOrEmpty(val)) return val;
            return Get(baseKey, "");
        }

        /// <summary>Retorna lista de tipos da disciplina; fallback na chave sem sufixo.</summary>
        private static List<string> _TiposComFallback(string baseKey, string disc)
        {
            // The fallback depends on the count, not on whether the key exists: a discipline key
            // holding only separators such as "| |" parses to zero entries and falls through to
            // the base list.
            var lista = GetList(baseKey + "_" + disc);
            if (lista.Count > 0) return lista;
            return GetList(baseKey);
        }

        /// <summary>Monta "Familia : TipoNome" a partir de _familia + _tipos (compatibilidade legacy).</summary>
        private static string _CompatFamTipo(string baseKey)
        {
            // Example: tag_tubo_media_familia=TagFam with tag_tubo_media_tipos=A|B gives "TagFam :
            // A"; only the first type is used.
            var fam   = Get(baseKey + "_familia", "");
            var tipos = GetList(baseKey + "_tipos");
            if (!string.IsNullOrEmpty(fam) && tipos.Count > 0)
                return fam + " : " + tipos[0];
            // If either the family or the type list is empty, the new-format pair is ignored and
            // the old combined key (such as tag_tubo_media) is returned as stored, or "" if it is
            // absent.
            return Get(baseKey, ""); // formato antigo "Familia : Tipo"
        }

        // ── Fluxo / Comprimento tubulação ─────────────────────────────────
        public static string TagFluxoFamilia { get { return Get("fluxo_familia", ""); } }
        /// <summary>
        /// Flow and length tags have no built-in family, so an unset family returns "" and unset
        /// types return an empty list; callers must handle both.
        /// </summary>
        public static List<string> TagFluxoTipos { get { return GetList("fluxo_tipos"); } }
        public static string TagComprimentoFamilia { get { return Get("comprimento_familia", ""); } }
        public static List<string> TagComprimentoTipos { get { return GetList("comprimento_tipos"); } }

        // ── Anotações de Vista ────────────────────────────────────────────
        public static string AnotCorteFamilia { get { return Get("anot_corte_familia", ""); } }
        /// <summary>
        /// Each annotation kind pairs a family name with its own type list, read the same way as
        /// the pipe tag settings.
        /// </summary>
        public static List<string> AnotCorteTipos { get { return GetList("anot_corte_tipos"); } }
        public static string AnotTipoVistaFamilia { get { return Get("anot_tipo_vista_familia", ""); } }
        public static List<string> AnotTipoVistaTipos { get { return GetList("anot_tipo_vista_tipos"); } }
        public static string AnotViewerFamilia { get { return Get("anot_viewer_familia", ""); } }
        public static List<string> AnotViewerTipos { get { return GetList("anot_viewer_tipos"); } }
        public static string AnotElevacaoFamilia { get { return Get("anot_elevacao_familia", ""); } }
        public static List<string> AnotElevacaoTipos { get { return GetList("anot_elevacao_tipos"); } }
        public static string AnotChamadaFamilia { get { return Get("anot_chamada_familia", ""); } }
        public static List<string> AnotChamadaTipos { get { return GetList("anot_chamada_tipos"); } }

        // ── Condições de comparação Viewer ────────────────────────────────
        public static List<string> ViewerCondicoes
        {
            // This getter reads the file on every access instead of using the cache, because _vals
            // keeps only the last value of a repeated key, while here every viewer_condicao line
            // is wanted, in file order.
            get
            {
                _Garantir();
                var lista = new List<string>();
                // A missing file gives an empty list rather than an exception.
                if (!File.Exists(PREF_PATH)) return lista;
                try
                {
                    foreach (var ln in File.ReadAllLines(PREF_PATH, System.Text.Encoding.UTF8))
                    {
                        var t = ln.Trim();
                        // The key must be written with no space before '=': "viewer_condicao = x"
                        // does not start with "viewer_condicao=" and is skipped. The match itself
                        // ignores case.
                        if (t.StartsWith("viewer_condicao=", StringComparison.OrdinalIgnoreCase))
                            lista.Add(t.Substring("viewer_condicao=".Length));
                    }
                }
                catch { }
                // If reading fails, ReadAllLines throws before any line is added, so the list
                // comes back empty.
                return lista;
            }
        }

        // ── Poluição Visual ───────────────────────────────────────────────
        public static int PoluicaoAcessorio { get { return GetInt("poluicao_acessorio", 50); } }
        /// <summary>
        /// Parsed like the scales: whole numbers, with any decimal part dropped, and 50 when the
        /// key is unset or not a number.
        /// </summary>
        public static int PoluicaoEquipMec { get { return GetInt("poluicao_equipmec", 50); } }
        public static int PoluicaoEquipHidr { get { return GetInt("poluicao_equiphidr", 50); } }
        public static int PoluicaoEquipEle { get { return GetInt("poluicao_equipele", 50); } }

        // ── Detalhamento de Planta ────────────────────────────────────────
        public static bool DetPB_Tubos { get { return GetBool("det_pb_tubos", true); } }
        /// <summary>
        /// Each toggle in this group defaults to true and is looked up in the cache again on every
        /// access.
        /// </summary>
        public static bool DetPB_Colunas { get { return GetBool("det_pb_colunas", true); } }
        public static bool DetPB_Pecas { get { return GetBool("det_pb_pecas", true); } }
        public static bool DetPB_Conexoes { get { return GetBool("det_pb_conexoes", true); } }
        public static bool DetPB_Acessorios { get { return GetBool("det_pb_acessorios", true); } }
        public static bool DetPB_Cotas { get { return GetBool("det_pb_cotas", true); } }
        public static bool DetPB_Fluxo { get { return GetBool("det_pb_fluxo", true); } }
        public static bool DetPB_Comprimento { get { return GetBool("det_pb_comprimento", true); } }
        public static bool DetPB_AnotCorte { get { return GetBool("det_pb_anotcorte", true); } }
        public static bool DetPB_AnotTipoVista { get { return GetBool("det_pb_anottipovista", true); } }
        public static bool DetPB_AnotViewer { get { return GetBool("det_pb_anotviewer", true); } }
        public static bool DetPB_AnotElevacao { get { return GetBool("det_pb_anotelevacao", true); } }
        public static bool DetPB_Organizar { get { return GetBool("det_pb_organizar", true); } }
        // Tag por Linha — defaults false (linha individual é poluído). Ligar quando usuário precisa granularidade.
        public static bool DetPBL_Tubos { get { return GetBool("det_pbl_tubos", false); } }
        public static bool DetPBL_Colunas { get { return GetBool("det_pbl_colunas", false); } }
        public static bool DetPBL_Pecas { get { return GetBool("det_pbl_pecas", false); } }
        public static bool DetPBL_Conexoes { get { return GetBool("det_pbl_conexoes", false); } }
        public static bool DetPBL_Acessorios { get { return GetBool("det_pbl_acessorios", false); } }
        public static bool DetPBL_Cotas { get { return GetBool("det_pbl_cotas", false); } }
        public static bool DetPBL_Fluxo { get { return GetBool("det_pbl_fluxo", false); } }
        public static bool DetPBL_Comprimento { get { return GetBool("det_pbl_comprimento", false); } }
        public static bool DetPBL_AnotCorte { get { return GetBool("det_pbl_anotcorte", false); } }
        public static bool DetPBL_AnotTipoVista { get { return GetBool("det_pbl_anottipovista", false); } }
        public static bool DetPBL_AnotViewer { get { return GetBool("det_pbl_anotviewer", false); } }
        public static bool DetPBL_AnotElevacao { get { return GetBool("det_pbl_anotelevacao", false); } }
        /// <summary>
        /// The check stops at the first toggle that is on; when all are off it makes twelve
        /// separate cache lookups, one per DetPBL property.
        /// </summary>
        public static bool DetPBL_QualquerLigada
        {
            get
            {
                return DetPBL_Tubos || DetPBL_Colunas || DetPBL_Pecas || DetPBL_Conexoes ||
                       DetPBL_Acessorios || DetPBL_Cotas || DetPBL_Fluxo || DetPBL_Comprimento ||
                       DetPBL_AnotCorte || DetPBL_AnotTipoVista || DetPBL_AnotViewer || DetPBL_AnotElevacao;
            }
        }

        // ── Detalhamento de Corte ─────────────────────────────────────────
        public static bool DetCorte_Tubos { get { return GetBool("det_corte_tubos", true); } }
        public static bool DetCorte_Pecas { get { return GetBool("det_corte_pecas", true); } }
        public static bool DetCorte_Conexoes { get { return GetBool("det_corte_conexoes", true); } }
        public static bool DetCorte_Acessorios { get { return GetBool("det_corte_acessorios", true); } }
        public static bool DetCorte_Cotas { get { return GetBool("det_corte_cotas", true); } }
        public static bool DetCorte_Fluxo { get { return GetBool("det_corte_fluxo", true); } }
        public static bool DetCorte_Comprimento { get { return GetBool("det_corte_comprimento", true); } }
        public static bool DetCorte_AnotCorte { get { return GetBool("det_corte_anotcorte", true); } }
        public static bool DetCorte_AnotTipoVista { get { return GetBool("det_corte_anottipovista", true); } }
        public static bool DetCorte_AnotViewer { get { return GetBool("det_corte_anotviewer", true); } }
        public static bool DetCorte_AnotElevacao { get { return GetBool("det_corte_anotelevacao", true); } }
        public static bool DetCorte_Organizar { get { return GetBool("det_corte_organizar", true); } }

        // ── Detalhamento 3D ───────────────────────────────────────────────
        public static bool Det3D_Colunas { get { return GetBool("det_3d_colunas", true); } }
        /// <summary>
        /// Det3D_Tubos is the only toggle in this group that defaults to false.
        /// </summary>
        public static bool Det3D_Tubos { get { return GetBool("det_3d_tubos", false); } }
        public static bool Det3D_Pecas { get { return GetBool("det_3d_pecas", true); } }
        public static bool Det3D_Conexoes { get { return GetBool("det_3d_conexoes", true); } }
        public static bool Det3D_Acessorios { get { return GetBool("det_3d_acessorios", true); } }
        public static bool Det3D_Cotas { get { return GetBool("det_3d_cotas", true); } }
        public static bool Det3D_Fluxo { get { return GetBool("det_3d_fluxo", true); } }
        public static bool Det3D_Comprimento { get { return GetBool("det_3d_comprimento", true); } }
        public static bool Det3D_AnotCorte { get { return GetBool("det_3d_anotcorte", true); } }
        public static bool Det3D_AnotTipoVista { get { return GetBool("det_3d_anottipovista", true); } }
        public static bool Det3D_AnotViewer { get { return GetBool("det_3d_anotviewer", true); } }
        public static bool Det3D_AnotElevacao { get { return GetBool("det_3d_anotelevacao", true); } }
        public static bool Det3D_Organizar { get { return GetBool("det_3d_organizar", true); } }

        // ── Detalhamento Elevação ─────────────────────────────────────────
        public static bool DetElev_Tubos { get { return GetBool("det_elev_tubos", true); } }
        /// <summary>
        /// As in the other view groups, every toggle here defaults to true until the file sets "0"
        /// or "false".
        /// </summary>
        public static bool DetElev_Pecas { get { return GetBool("det_elev_pecas", true); } }
        public static bool DetElev_Conexoes { get { return GetBool("det_elev_conexoes", true); } }
        public static bool DetElev_Acessorios { get { return GetBool("det_elev_acessorios", true); } }
        public static bool DetElev_Cotas { get { return GetBool("det_elev_cotas", true); } }
        public static bool DetElev_Fluxo { get { return GetBool("det_elev_fluxo", true); } }
        public static bool DetElev_Comprimento { get { return GetBool("det_elev_comprimento", true); } }
        public static bool DetElev_AnotCorte { get { return GetBool("det_elev_anotcorte", true); } }
        public static bool DetElev_AnotTipoVista { get { return GetBool("det_elev_anottipovista", true); } }
        public static bool DetElev_AnotViewer { get { return GetBool("det_elev_anotviewer", true); } }
        public static bool DetElev_AnotElevacao { get { return GetBool("det_elev_anotelevacao", true); } }
        public static bool DetElev_Organizar { get { return GetBool("det_elev_organizar", true); } }

        // ── Prancha ───────────────────────────────────────────────────────
        public static string PranchaTitleBlock { get { return Get("prancha_titleblock", ""); } }
        /// <summary>
        /// Both default to "", which means not configured; the logo path is returned as stored,
        /// with no check that the file exists.
        /// </summary>
        public static string PranchaLogoPath { get { return Get("prancha_logo_path", ""); } }

        // ── API pública ───────────────────────────────────────────────────

        /// <summary>Força releitura do arquivo (após UI salvar alterações).</summary>
        public static void Recarregar()
        {
            // Clearing under the lock makes the next _Garantir rebuild from disk. The rebuild is
            // done here before the event fires, so ConfigChanged handlers read already-loaded
            // values.
            lock (_lock) { _carregado = false; _vals = null; }
            _Garantir();
            ConfigChanged?.Invoke();
        }

        /// <summary>Retorna valor bruto da chave, ou o padrão se não existir.</summary>
        public static string GetRaw(string chave, string padrao = "") => Get(chave, padrao);

        /// <summary>Retorna entradas de um prefixo, removendo o prefixo da chave.</summary>
        public static Dictionary<string, string> GetPrefixEntries(string prefixo)
        {
            // Example: prefix "det_pb" turns det_pb_tubos into "_tubos" but also picks up
            // det_pbl_tubos as "l_tubos", so pass the full prefix with its underscore. Unlike Get,
            // entries with empty values are returned as empty strings.
            _Garantir();
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _vals)
                if (kv.Key.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    d[kv.Key.Substring(prefixo.Length)] = kv.Value;
            return d;
        }

        /// <summary>
        /// Verifica se o arquivo preferencias.cfg existe.
        /// </summary>
        public static bool ArquivoExiste => File.Exists(PREF_PATH);

        /// <summary>
        /// Builds a new dictionary and only then marks the cache as loaded. If reading throws,
        /// ReadAllLines fails before any line is parsed, and the empty cache still counts as
        /// loaded, so every getter returns its default until Recarregar.
        /// </summary>
        private static void _Garantir()
        {
            if (_carregado) return;
            lock (_lock)
            {
                if (_carregado) return;
                _vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(PREF_PATH))
                {
                    try
                    {
                        foreach (var ln in File.ReadAllLines(PREF_PATH, System.Text.Encoding.UTF8))
                        {
                            var t = ln.Trim();
                            // After trimming, blank lines and lines that start with '#' are
                            // comments.
                            if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;
                            int eq = t.IndexOf('=');
                            // eq < 1 drops lines with no '=' (IndexOf gives -1) and lines that
                            // start with '=' (empty key). Only the first '=' splits, so "a=b=c"
                            // stores key a with value "b=c".
                            if (eq < 1) continue;
                            string k = t.Substring(0, eq).Trim();
                            string v = t.Substring(eq + 1).Trim();
                            // A repeated key overwrites the earlier entry, so the last line wins.
                            _vals[k] = v;
                        }
                    }
                    catch { }
                }
                _carregado = true;
            }
        }

        /// <summary>
        /// An empty stored value counts as absent, so "tmpl_hid_corte=" yields the default rather
        /// than an empty name; the file cannot set a setting to an empty string.
        /// </summary>
        private static string Get(string chave, string padrao)
        {
            _Garantir();
            string v;
            if (!_vals.TryGetValue(chave, out v) || string.IsNullOrEmpty(v)) return padrao;
            return v;
        }

        private static int GetInt(string chave, int padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // Example: "50,7" becomes "50.7", splits to "50" and parses as 50, and "-3.9" gives
            // -3; "1e3" has no dot, fails int parsing and gives the default.
            v = v.Replace(",", ".").Split('.')[0]; // aceita "50" ou "50.0"
            int r;
            return int.TryParse(v, out r) ? r : padrao;
        }

        private static double GetDouble(string chave, double padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // Commas become dots before parsing, so "1,234.5" becomes "1.234.5", fails to parse
            // and gives the default.
            v = v.Replace(",", ".");
            double r;
            // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point
            // and an exponent, but no thousands separators; the invariant culture keeps '.' as the
            // decimal mark whatever the Windows locale.
            return double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out r) ? r : padrao;
        }

        private static List<string> GetList(string chave)
        {
            string v = Get(chave, "");
            var lista = new List<string>();
            if (string.IsNullOrEmpty(v)) return lista;
            // Example: " A | B||C " gives A, B and C; each piece is trimmed and empty pieces are
            // skipped.
            foreach (var p in v.Split('|'))
            {
                var t = p.Trim();
                if (!string.IsNullOrEmpty(t)) lista.Add(t);
            }
            return lista;
        }

        private static bool GetBool(string chave, bool padrao)
        {
            string v = Get(chave, "");
            if (string.IsNullOrEmpty(v)) return padrao;
            // "1" and "0" must match exactly, while "true" and "false" ignore case; text such as
            // "yes" or "sim" returns the default, not false.
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return padrao;
        }
    }
}
