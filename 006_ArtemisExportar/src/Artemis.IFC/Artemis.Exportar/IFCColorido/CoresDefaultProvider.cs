using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Resolve cor a partir de vários sinais, em ordem de prioridade.
    /// 1) Vista ativa — override gráfico do elemento na vista,
    ///    ou num filtro presente na vista ativa (ParameterFilterElement). É a fonte mais explícita:
    ///    quando o BIM Manager pinta um sistema com filtro, queremos respeitar a mesma cor no IFC.
    /// 2) Preferências — nomes de sistema configurados por sigla levam à cor fixa da sigla.
    /// 3) Hardcoded por sigla AQ/RC/AF/... — fallback fixo.
    /// 4) Hardcoded por nome PT-BR no SystemType (substring).
    /// 5) Cinza neutro.
    /// </summary>
    public static class CoresDefaultProvider
    {
        /// <summary>
        /// Lookups ignore case. Key order decides which sigla _ExtrairSigla reports when a text
        /// contains more than one.
        /// </summary>
        private static readonly Dictionary<string, Color> HARDCODED = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "AF", new Color(32, 128, 200) },    // água fria — azul
            { "AQ", new Color(200, 64, 32) },     // água quente — vermelho-laranja
            { "EG", new Color(176, 96, 24) },     // esgoto — âmbar
            { "PL", new Color(48, 144, 160) },    // pluvial — azul-petróleo
            { "CV", new Color(128, 128, 128) },   // ventilação — cinza
            { "RC", new Color(200, 144, 32) },    // recirculação — âmbar
            { "ES", new Color(128, 96, 64) },     // esgoto secundário — marrom
            { "DR", new Color(64, 128, 64) },     // dreno — verde
        };

        /// <summary>
        /// This is the same grey (128, 128, 128) as the CV entry, so a CV system and an unresolved
        /// system look identical.
        /// </summary>
        private static readonly Color DEFAULT_COLOR = new Color(128, 128, 128);

        /// <summary>
        /// Resolve cor combinando vista ativa + classificação + nome do sistema.
        /// Vista ativa tem prioridade — se o usuário pintou aquele sistema naquela vista
        /// (override direto OU via filtro), o IFC nasce na mesma cor.
        /// </summary>
        public static Color ResolverCor(Document doc, View vistaAtiva, string nomeSistema, string classificacao, ElementId systemTypeId, ElementId amostraTuboId)
        {
            // 1) vista ativa primeiro — respeita pintura do usuário
            Color corVista = _TentarCorDaVista(doc, vistaAtiva, amostraTuboId);
            // A colour from the view returns at once, so it overrides both preferences and siglas.
            if (corVista != null) return corVista;

            // 2) preferências Artemis
            Color corPrefs = _TentarCorPorPreferencias(classificacao, nomeSistema);
            if (corPrefs != null) return corPrefs;

            // 3) hardcoded por sigla
            string sigla = _ExtrairSigla(nomeSistema, classificacao);
            if (sigla != null && HARDCODED.ContainsKey(sigla))
                return HARDCODED[sigla];

            // 4) hardcoded por keyword em nome (português)
            Color porNome = _TentarPorKeywordPT(nomeSistema, classificacao);
            if (porNome != null) return porNome;

            // 5) fallback
            return DEFAULT_COLOR;
        }

        /// <summary>
        /// Resolve cor a partir do nome de um tipo: vista ativa, depois sigla,
        /// depois keyword em português e, por fim, cinza neutro.
        /// </summary>
        public static Color ResolverCorPorTipo(Document doc, View vistaAtiva, string nomeTipo, ElementId amostraTuboId)
        {
            Color corVista = _TentarCorDaVista(doc, vistaAtiva, amostraTuboId);
            if (corVista != null) return corVista;

            string sigla = _ExtrairSigla(nomeTipo, nomeTipo);
            if (sigla != null && HARDCODED.ContainsKey(sigla))
                return HARDCODED[sigla];

            // Unlike ResolverCor, this path never consults the Artemis preferences.
            Color porNome = _TentarPorKeywordPT(nomeTipo);
            if (porNome != null) return porNome;

            return DEFAULT_COLOR;
        }

        /// <summary>
        /// Cor específica de subtipo a partir dos filtros da vista aplicados às amostras:
        /// - Para cada amostra: percorre os filtros da vista cuja categoria bate e cujo
        ///   ElementFilter aceita a amostra. Ignora filtros com visibilidade off e
        ///   overrides sem cor.
        /// - Descarta a cor igual à do pai (corPaiSistema), para que ela não dispute
        ///   com as cores próprias do subtipo.
        /// - Vence a cor com mais ocorrências. São avaliadas no máximo 30 amostras.
        /// Sem nenhuma cor própria, devolve null.
        /// </summary>
        public static Color ResolverCorEspecificaSubtipo(Document doc, View vista, IEnumerable<ElementId> amostras, Color corPaiSistema)
        {
            if (vista == null || amostras == null) return null;

            // Any unexpected exception ends the vote with null, which the caller treats as "no
            // colour of its own".
            try
            {
                // Map hash(RGB int) -> (Color representativo, count). Vence a cor que aparece
                // mais vezes entre as amostras (maior quorum). Exclui cor igual ao pai —
                // assim amostras "limpas" não são contabilizadas e a cor do pai prevalece.
                var acumulador = new Dictionary<int, _AccCor>();
                int amostrasContadas = 0;

                foreach (ElementId amostraId in amostras)
                {
                    // Null, invalid, missing or category-less samples are skipped before the
                    // counter, so they do not use up the 30-sample limit.
                    if (amostraId == null || amostraId == ElementId.InvalidElementId) continue;
                    Element amostraEl = doc.GetElement(amostraId);
                    if (amostraEl == null) continue;
                    ElementId catId = amostraEl.Category?.Id;
                    if (catId == null) continue;

                    // Every visible filter that matches adds a vote, so one sample can vote for
                    // several colours here. _TentarCorDaVista instead stops at the first filter.
                    var filtrosVista = vista.GetFilters();
                    foreach (ElementId filtroId in filtrosVista)
                    {
                        Element filtroEl = doc.GetElement(filtroId);
                        ParameterFilterElement pfe = filtroEl as ParameterFilterElement;
                        if (pfe == null) continue;

                        try
                        {
                            // If GetFilterVisibility throws, the filter is treated as visible and
                            // evaluation continues.
                            if (!vista.GetFilterVisibility(filtroId)) continue;
                        }
                        catch { /* ignora */ }

                        ICollection<ElementId> catsCobertas;
                        try { catsCobertas = pfe.GetCategories(); } catch { continue; }
                        if (catsCobertas == null) continue;

                        bool bateCategoria = false;
                        foreach (ElementId cid in catsCobertas)
                        {
                            if (cid == catId) { bateCategoria = true; break; }
                        }
                        if (!bateCategoria) continue;

                        try
                        {
                            ElementFilter ef = pfe.GetElementFilter();
                            // A null ElementFilter means only the category check applies, so every
                            // sample of a covered category passes.
                            if (ef != null && !ef.PassesFilter(doc, amostraId)) continue;
                        }
                        catch { continue; }

                        OverrideGraphicSettings ovr = vista.GetFilterOverrides(filtroId);
                        if (ovr == null) continue;
                        Color corA = _CorDoOverride(ovr);
                        if (corA == null) continue;
                        // Descarta cor idêntica ao pai — amostra "limpa" (sem filtro próprio) não
                        // deve contabilizar e disputar com a cor que queremos preservar.
                        if (corPaiSistema != null && corA.Red == corPaiSistema.Red
                            && corA.Green == corPaiSistema.Green && corA.Blue == corPaiSistema.Blue)
                            continue;

                        // Red, Green and Blue are bytes, so this packs them into 24 bits without
                        // collisions. For example, (32, 128, 200) becomes 32·65536 + 128·256 + 200
                        // = 2130120.
                        int key = (corA.Red << 16) | (corA.Green << 8) | corA.Blue;
                        if (!acumulador.TryGetValue(key, out _AccCor acc))
                        {
                            acc = new _AccCor { Cor = corA, N = 0 };
                            acumulador[key] = acc;
                        }
                        acc.N++;
                    }

                    // Samples that produced no vote still count toward the limit. At most 30
                    // samples that reach this point are examined, whatever their colours.
                    amostrasContadas++;
                    if (amostrasContadas >= 30) break;
                }

                if (acumulador.Count == 0) return null;

                _AccCor maior = null;
                foreach (var acc in acumulador.Values)
                {
                    // Strict greater-than keeps the earlier accumulator on a tie, so a tie goes to
                    // whichever colour the Dictionary enumerates first.
                    if (maior == null || acc.N > maior.N) maior = acc;
                }
                return maior != null ? maior.Cor : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Detecta a cor que a vista ativa pinta nas amostras (override do elemento ou
        /// filtro da vista), avaliando cada amostra individualmente. Vence a cor que
        /// aparece em mais amostras; são contadas no máximo 50 amostras com cor.
        /// Se nenhuma amostra tiver cor na vista, devolve null e o chamador usa o fallback.
        /// </summary>
        public static Color ResolverCorPorVistaMultiAmostra(Document doc, View vista, IEnumerable<ElementId> amostras)
        {
            if (vista == null || amostras == null) return null;

            try
            {
                // Map hash(RGB int) -> (Color representativo, count).
                // Cor que aparece em mais amostras vence (maioria).
                var acumulador = new Dictionary<int, _AccCor>();
                int amostrasContadas = 0;

                foreach (ElementId amostraId in amostras)
                {
                    // Within each sample, an element override beats any filter colour, as
                    // _TentarCorDaVista decides.
                    Color c = _TentarCorDaVista(doc, vista, amostraId);
                    if (c != null)
                    {
                        int key = (c.Red << 16) | (c.Green << 8) | c.Blue;
                        if (!acumulador.TryGetValue(key, out _AccCor acc))
                        {
                            acc = new _AccCor { Cor = c, N = 0 };
                            acumulador[key] = acc;
                        }
                        acc.N++;
                        // Only samples that resolved to a colour count toward the limit of 50. If
                        // few samples have a colour, the whole sequence is enumerated.
                        amostrasContadas++;
                        if (amostrasContadas >= 50) break;
                    }
                }

                if (acumulador.Count == 0) return null;

                // Retorna a cor com o maior N. Empate -> primeira inserida.
                _AccCor maior = null;
                foreach (var acc in acumulador.Values)
                {
                    if (maior == null || acc.N > maior.N) maior = acc;
                }
                return maior != null ? maior.Cor : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extrai a cor de um OverrideGraphicSettings numa ordem fixa de prioridade.
        /// A cor que o BIM Manager percebe visualmente é a Surface Foreground Pattern —
        /// ela tem prioridade sobre as linhas. Ordem aqui:
        ///   1. Surface Foreground Pattern Color   (pintura interna da vista)
        ///   2. Surface Background Pattern Color
        ///   3. Cut Foreground/Background           (hachura em corte)
        ///   4. Projection Line Color               (fallback de elemento sem hachura)
        ///   5. Cut Line Color                      (último recurso)
        /// Cada candidato precisa ser válido e diferente de preto.
        /// </summary>
        private static Color _CorDoOverride(OverrideGraphicSettings ovr)
        {
            // An exception from any getter abandons the remaining candidates and returns null,
            // even if a later one had a colour.
            try
            {
                Color c1 = ovr.SurfaceForegroundPatternColor;
                // Black counts as "no colour", so an override painted pure black is never picked
                // and the next candidate is tried.
                if (c1 != null && c1.IsValid && !_EhPretoOuZero(c1)) return c1;

                Color c2 = ovr.SurfaceBackgroundPatternColor;
                if (c2 != null && c2.IsValid && !_EhPretoOuZero(c2)) return c2;

                Color c3 = ovr.CutForegroundPatternColor;
                if (c3 != null && c3.IsValid && !_EhPretoOuZero(c3)) return c3;

                Color c4 = ovr.CutBackgroundPatternColor;
                if (c4 != null && c4.IsValid && !_EhPretoOuZero(c4)) return c4;

                Color c5 = ovr.ProjectionLineColor;
                if (c5 != null && c5.IsValid && !_EhPretoOuZero(c5)) return c5;

                Color c6 = ovr.CutLineColor;
                if (c6 != null && c6.IsValid && !_EhPretoOuZero(c6)) return c6;
            }
            catch { /* ignora; fallback chamador decide */ }

            return null;
        }

        /// <summary>Cor preta = "sem cor explícita".</summary>
        private static bool _EhPretoOuZero(Color c)
        {
            return c.Red == 0 && c.Green == 0 && c.Blue == 0;
        }

        private static Color _TentarCorDaVista(Document doc, View vista, ElementId amostraId)
        {
            if (vista == null || amostraId == null || amostraId == ElementId.InvalidElementId)
                return null;

            try
            {
                // 1) override individual do elemento na vista: cobre o caso "clique direito →
                //    Substituir gráficos na vista".
                OverrideGraphicSettings ovr = vista.GetElementOverrides(amostraId);
                if (ovr != null)
                {
                    Color c = _CorDoOverride(ovr);
                    if (c != null) return c;
                }

                // 2) filtro aplicado na vista: o usuário pintou o sistema via filtros da vista.
                //    O filtro existe mas Override individual está vazio.
                Element amostra = doc.GetElement(amostraId);
                if (amostra == null) return null;
                // A sample without a category gets a null catId, which matches no filter category,
                // so only its element override can colour it.
                ElementId catId = amostra.Category?.Id;

                var filtrosVista = vista.GetFilters();
                Color melhor = null;
                // The first filter in GetFilters order that matches and yields a colour wins, so
                // the order of filters in the view acts as priority.
                foreach (ElementId filtroId in filtrosVista)
                {
                    Element filtroEl = doc.GetElement(filtroId);
                    if (!(filtroEl is ParameterFilterElement pfe)) continue;

                    // 1) Categoria do filtro deve cobrir a categoria da amostra.
                    try
                    {
                        ICollection<ElementId> catsCobertas = pfe.GetCategories();
                        if (catsCobertas == null) continue;
                        bool bateCategoria = false;
                        foreach (ElementId cid in catsCobertas)
                        {
                            if (cid == catId) { bateCategoria = true; break; }
                        }
                        if (!bateCategoria) continue;
                    }
                    catch { continue; }

                    // 2) ElementFilter do filtro tem que aceitar a amostra (PassesFilter true).
                    //    Decisão por elemento combina categoria + regras do filtro.
                    try
                    {
                        ElementFilter ef = pfe.GetElementFilter();
                        if (ef != null && !ef.PassesFilter(doc, amostraId)) continue;
                    }
                    catch { continue; }

                    // 3) Filtro deve estar visível na vista + ter cor utilizável.
                    try
                    {
                        if (!vista.GetFilterVisibility(filtroId)) continue;
                    }
                    catch { /* GetFilterVisibility ausente -> ignora */ }

                    OverrideGraphicSettings ovrFiltro = vista.GetFilterOverrides(filtroId);
                    if (ovrFiltro == null) continue;
                    Color cFiltro = _CorDoOverride(ovrFiltro);
                    if (cFiltro != null) { melhor = cFiltro; break; }
                }

                return melhor;
            }
            catch { return null; }
        }

        private static Color _TentarCorPorPreferencias(string classif, string nome)
        {
            // The joined text always contains a space, so this returns null only when both inputs
            // are null, empty or whitespace. For example, null and null give " ".
            string alvo = ((classif ?? "") + " " + (nome ?? "")).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(alvo)) return null;

            var roleKeys = new (string roleKeyCsv, string sigla)[]
            {
                (ArtemisConfig.SisAQ, "AQ"),
                (ArtemisConfig.SisRC, "RC"),
                (ArtemisConfig.SisAF, "AF"),
                (ArtemisConfig.SisES, "ES"),
                (ArtemisConfig.SisEG, "EG"),
                (ArtemisConfig.SisPL, "PL"),
                (ArtemisConfig.SisCV, "CV"),
                (ArtemisConfig.SisDR, "DR"),
            };

            foreach (var (roleKeyCsv, sigla) in roleKeys)
            {
                if (string.IsNullOrWhiteSpace(roleKeyCsv)) continue;
                // The preference is a comma-separated list. Items are trimmed and lowercased, and
                // empty items are dropped.
                var keys = roleKeyCsv
                    .Split(',')
                    .Select(s => s.Trim().ToLowerInvariant())
                    .Where(s => s.Length > 0);
                // A preference key matches as a plain substring anywhere in classificação plus
                // nome. Roles are tried in array order, so an AQ match is chosen before an AF
                // match.
                if (keys.Any(k => alvo.Contains(k)))
                {
                    if (HARDCODED.ContainsKey(sigla))
                        return HARDCODED[sigla];
                }
            }
            return null;
        }

        /// <summary>
        /// Only keys of HARDCODED are ever returned, and the first key in enumeration order that
        /// matches wins.
        /// </summary>
        private static string _ExtrairSigla(params string[] textos)
        {
            foreach (var t in textos)
            {
                if (string.IsNullOrEmpty(t)) continue;
                foreach (string sigla in HARDCODED.Keys)
                {
                    // A sigla matches only when no letter is next to it. "AF-01" and "AF1" match,
                    // while "SAF" does not. The first text is checked against every sigla before
                    // the second text is considered.
                    if (Regex.IsMatch(t, @"(?<!\p{L})" + Regex.Escape(sigla) + @"(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        return sigla;
                }
            }
            return null;
        }

        // Tabela de keywords para PT-BR comum em projetos hidráulicos brasileiros.
        private static readonly (string nomeNorm, Color cor)[] NOMES_PT = new[]
        {
            ("agua fria",       new Color(32, 128, 200)),
            ("agua gelada",     new Color(0, 176, 224)),
            ("agua quente",     new Color(200, 64, 32)),
            ("recircul",        new Color(200, 144, 32)),
            ("pluvial",         new Color(48, 144, 160)),
            ("esgoto",          new Color(128, 96, 64)),
            ("gordur",          new Color(160, 112, 48)),
            ("ventil",          new Color(160, 160, 160)),
            ("condens",         new Color(96, 128, 192)),
            ("dren",            new Color(64, 128, 64)),
            ("irrig",           new Color(96, 192, 64)),
            ("reuso",           new Color(32, 160, 128)),
            ("combate",         new Color(224, 32, 32)),   // combate a incêndio
            ("incendio",        new Color(224, 32, 32)),
            ("gas",             new Color(240, 176, 0)),
            ("valvula",         new Color(128, 128, 160)),
        };

        /// <summary>
        /// Keywords are checked in table order and the first substring hit wins. That is why "agua
        /// fria" and "agua gelada" come before shorter stems. Keywords must be lowercase and
        /// unaccented because the text is normalized that way. "esgoto" here gives the ES colour,
        /// not the EG colour.
        /// </summary>
        private static Color _TentarPorKeywordPT(params string[] textos)
        {
            foreach (var t in textos)
            {
                if (string.IsNullOrEmpty(t)) continue;
                // Accents are stripped before lowercasing, so "Água Fria" becomes "agua fria" and
                // matches.
                string norm = _RemoverAcentos(t).ToLowerInvariant();
                foreach (var (kw, cor) in NOMES_PT)
                {
                    if (norm.Contains(kw)) return cor;
                }
            }
            return null;
        }

        private static string _RemoverAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // FormD splits letters such as "á" or "ç" into a base letter plus combining marks.
            // Dropping the NonSpacingMark characters leaves "a" or "c".
            string n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char ch in n)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            }
            // Recomposing keeps any remaining sequences in their composed form for the Contains
            // check.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Acumulador auxiliar da contagem de cores (cor + count).</summary>
        private sealed class _AccCor { public Color Cor; public int N; }
    }
}
