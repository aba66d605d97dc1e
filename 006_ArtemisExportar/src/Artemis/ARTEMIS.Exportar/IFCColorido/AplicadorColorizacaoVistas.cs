/*
 * Colours pipe curves in Revit views by piping system type and by pipe type, taking the colours as
 * two maps from ElementId to Color. AplicarEmVista picks the route: templates get named parameter
 * filters with graphic overrides, and other views get per-element overrides.
 * AplicarEmTodosOsTemplates repeats this over every template whose view type is accepted. In both
 * routes a type colour beats a system colour. LerCoresDoCfg builds the maps from hex strings saved
 * in ArtemisConfig, and ResolverPadraoArtemis suggests a default hex colour from a system name.
 * Calls that modify views need an open transaction, such as the one AplicadorColorizacaoHandler
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Aplica cores por sistema/tipo de tubulação em vistas e templates do Revit.
    ///
    /// Estratégia para templates:
    ///   1. Cria Filter (ParameterFilterElement) por sistema/tipo: regra parâmetro
    ///      igual ao elemento alvo, na categoria de tubulação.
    ///   2. Aplica o filtro no template via Template.AddFilter().
    ///   3. Aplica OverrideGraphicSettings no filtro com a cor → as vistas
    ///      associadas ao template passam a ser coloridas.
    ///
    /// Por que templates direto? Override em view real via SetElementOverrides
    /// precisa ser feito elemento por elemento. Filtro é aplicado uma vez por template.
    /// </summary>
    public static class AplicadorColorizacaoVistas
    {
        /// <summary>
        /// PREF_TEMPLATE_SIS and PREF_TEMPLATE_TIPO hold the same text, so a template's system and
        /// type colours share one prefix; _ParsearEntries tells them apart by a sis_ or tipo_ start
        /// on each entry key.
        /// </summary>
        public const string PREF_TEMPLATE_SIS = "cor_tpl_";              // prefixo prefs: cor_tpl_{tplId}_sis_{seId}
        public const string PREF_TEMPLATE_TIPO = "cor_tpl_";             // idem: cor_tpl_{tplId}_tipo_{tipoId}
        public const string PREF_PADRAO_ARTEMIS = "cor_padrao_artemis";  // fallback
        /// <summary>
        /// Template token for colours shared by every template; LerCoresDoCfg always loads these
        /// before any template-specific entries.
        /// </summary>
        public const string TOKEN_TODOS = "todos";

        /// <summary>
        /// APLICA cores em UMA vista específica. Se vista for template, usa
        /// filtros. Se for vista normal, usa SetElementOverrides element-por-element.
        /// </summary>
        public static void AplicarEmVista(Document doc, View view,
                                           Dictionary<ElementId, Color> coresPorSistema,
                                           Dictionary<ElementId, Color> coresPorTipo,
                                           Action<string> onLog = null)
        {
            if (doc == null || view == null) return;
            onLog = onLog ?? (_ => { });

            // Resolved once per call and shared by every override built below; InvalidElementId
            // means the overrides set colours without forcing a solid pattern.
            ElementId solidFillId = _ResolverSolidFillId(doc);

            if (view.IsTemplate)
            {
                _AplicarPorFiltros(doc, view, coresPorSistema, coresPorTipo, solidFillId, onLog);
            }
            else
            {
                _AplicarOverridesPorElemento(doc, view, coresPorSistema, coresPorTipo, solidFillId, onLog);
            }
        }

        /// <summary>
        /// Aplica cores em TODOS os templates do documento cujo tipo de vista
        /// aceita overrides de tubulação.
        /// </summary>
        public static int AplicarEmTodosOsTemplates(Document doc,
                                                     Dictionary<ElementId, Color> coresPorSistema,
                                                     Dictionary<ElementId, Color> coresPorTipo,
                                                     Action<string> onLog = null)
        {
            if (doc == null) return 0;
            onLog = onLog ?? (_ => { });

            // Counts templates whose AplicarEmVista call returned without throwing; failures
            // caught inside _AplicarPorFiltros are logged there, and the template still counts.
            int count = 0;
            var templates = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .ToList();

            foreach (View tpl in templates)
            {
                // Templates with view types outside the accepted list are skipped quietly: they
                // are neither counted nor logged.
                if (!_TemplateAceitaOverridesDeTubo(tpl)) continue;
                // A failing template is logged and the loop moves on, so the other templates are
                // still coloured in the same transaction.
                try
                {
                    AplicarEmVista(doc, tpl, coresPorSistema, coresPorTipo, onLog);
                    count++;
                }
                catch (Exception ex)
                {
                    onLog($"[AplicadorColor] Falha em template '{tpl.Name}': " + ex.Message);
                }
            }

            // The total includes skipped templates: with 10 templates, of which 7 have accepted
            // view types and all succeed, the log reads 7/10.
            onLog($"[AplicadorColor] Aplicado em {count}/{templates.Count} templates.");
            return count;
        }

        // ──────────────────────────────────────────────
        // LEITURA das cores (via prefs)
        // ──────────────────────────────────────────────

        /// <summary>Lê as cores persistidas em ArtemisConfig para um template
        /// e carrega nos dicionários. Chaves: sis_{seId}, tipo_{tipoId}.</summary>
        public static void LerCoresDoCfg(string templateIdToken,
                                          out Dictionary<ElementId, Color> coresPorSistema,
                                          out Dictionary<ElementId, Color> coresPorTipo)
        {
            // Both maps are created before anything is read, so callers always receive non-null
            // dictionaries, even when reading fails.
            coresPorSistema = new Dictionary<ElementId, Color>();
            coresPorTipo = new Dictionary<ElementId, Color>();

            // Any exception ends the reading quietly and leaves whatever entries were parsed so
            // far.
            try
            {
                // Shared entries load first and template entries second. Because _ParsearEntries
                // overwrites by id, a template colour replaces a shared colour for the same id.
                // For token "42" the prefixes read are cor_tpl_todos_ and cor_tpl_42_.
                var todasEntries = ArtemisConfig.GetPrefixEntries($"{PREF_TEMPLATE_TIPO}{TOKEN_TODOS}_");
                _ParsearEntries(todasEntries, coresPorSistema, coresPorTipo);

                if (!string.IsNullOrEmpty(templateIdToken) && templateIdToken != TOKEN_TODOS)
                {
                    var tplEntries = ArtemisConfig.GetPrefixEntries($"{PREF_TEMPLATE_TIPO}{templateIdToken}_");
                    _ParsearEntries(tplEntries, coresPorSistema, coresPorTipo);
                }
            }
            catch { }
        }

        /// <summary>
        /// Splits config entries into the two maps. A key "sis_123" with value "#RRGGBB" sets the
        /// system map at ElementId 123, and "tipo_45" sets the type map at 45. Entries are skipped
        /// when the value does not parse as a colour, the id does not parse as an int, or the key
        /// has another start. A repeated id keeps the last value seen.
        /// </summary>
        private static void _ParsearEntries(Dictionary<string, string> entries,
                                             Dictionary<ElementId, Color> sis,
                                             Dictionary<ElementId, Color> tipo)
        {
            foreach (var kv in entries)
            {
                string chave = kv.Key;
                Color cor = _ParseHex(kv.Value);
                if (cor == null) continue;

                // The starts are matched ignoring case, so a key such as SIS_7 is also accepted.
                if (chave.StartsWith("sis_", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(chave.Substring(4), out int seId))
                        sis[new ElementId(seId)] = cor;
                }
                else if (chave.StartsWith("tipo_", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(chave.Substring(5), out int tipoId))
                        tipo[new ElementId(tipoId)] = cor;
                }
            }
        }

        // ──────────────────────────────────────────────
        // APLICAÇÃO POR FILTRO (templates)
        // ──────────────────────────────────────────────

        private static void _AplicarPorFiltros(Document doc, View template,
                                                Dictionary<ElementId, Color> coresPorSistema,
                                                Dictionary<ElementId, Color> coresPorTipo,
                                                ElementId solidFillId, Action<string> onLog)
        {
            // Cache de filtros já existentes no doc (por nome)
            var filtrosExistentes = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .ToDictionary(f => f.Name, f => f);

            // Categorias alvo: tubulação
            var categoriasAlvo = new List<ElementId>
            {
                new ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves),
            };

            // ── Filtros por SISTEMA (Piping system type) ──
            foreach (var kv in coresPorSistema)
            {
                // Filter names come from the id value alone, so a filter already in the document
                // with this name is reused as it is, without rebuilding its rule or categories.
                // The by-name cache is updated on creation, so the type loop and the reordering
                // loop find filters made here.
                string nomeFiltro = "ARTEMIS_COR_SIS_" + Autodesk.Revit.DB.ElementIdCompat.ValorId(kv.Key);
                ParameterFilterElement filtro;
                if (!filtrosExistentes.TryGetValue(nomeFiltro, out filtro))
                {
                    try
                    {
                        var el = doc.GetElement(kv.Key);
                        // An id that is not a PipingSystemType is skipped without a log entry, and
                        // no filter is created for it.
                        if (!(el is PipingSystemType)) continue;

                        // Matches elements whose piping system type parameter equals the map key.
                        // Only OST_PipeCurves is targeted, so fittings and accessories fall
                        // outside these filters.
                        ElementParameterFilter rule = new ElementParameterFilter(
                            ParameterFilterRuleFactory.CreateEqualsRule(
                                new ElementId(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM),
                                kv.Key));

                        filtro = ParameterFilterElement.Create(doc, nomeFiltro, categoriasAlvo, rule);
                        filtrosExistentes[nomeFiltro] = filtro;
                    }
                    catch (Exception exFiltro)
                    {
                        // A failed creation skips only this colour; the rest of the map is still
                        // processed.
                        onLog($"[AplicadorColor] Falha ao criar filtro '{nomeFiltro}': {exFiltro.Message}");
                        continue;
                    }
                }

                _AplicarFiltroNoTemplate(template, filtro, kv.Value, solidFillId, onLog);
            }

            // ── Filtros por TIPO — aplicados depois dos de SISTEMA.
            foreach (var kv in coresPorTipo)
            {
                // Unlike system keys, type keys get no element-class check; the rule compares each
                // element's type parameter with the key.
                string nomeFiltro = "ARTEMIS_COR_TIPO_" + Autodesk.Revit.DB.ElementIdCompat.ValorId(kv.Key);
                ParameterFilterElement filtro;
                if (!filtrosExistentes.TryGetValue(nomeFiltro, out filtro))
                {
                    try
                    {
                        ElementParameterFilter rule = new ElementParameterFilter(
                            ParameterFilterRuleFactory.CreateEqualsRule(
                                new ElementId(Autodesk.Revit.DB.BuiltInParameter.ELEM_TYPE_PARAM),
                                kv.Key));

                        filtro = ParameterFilterElement.Create(doc, nomeFiltro, categoriasAlvo, rule);
                        filtrosExistentes[nomeFiltro] = filtro;
                    }
                    catch (Exception exFiltro)
                    {
                        onLog($"[AplicadorColor] Falha ao criar filtro '{nomeFiltro}': {exFiltro.Message}");
                        continue;
                    }
                }

                // After this loop the template holds the system filters first and the type filters
                // after them, which is the order the next loop reverses.
                _AplicarFiltroNoTemplate(template, filtro, kv.Value, solidFillId, onLog);
            }

            // ── Filtros de SISTEMA reposicionados ao fim da lista: no Revit o filtro
            // que vem antes prevalece, então os de TIPO ficam com prioridade.
            foreach (var kv in coresPorSistema)
            {
                // Only filters that reached the cache are moved, so a system colour whose filter
                // creation failed earlier is skipped here too.
                string nomeFiltroSis = "ARTEMIS_COR_SIS_" + Autodesk.Revit.DB.ElementIdCompat.ValorId(kv.Key);
                if (!filtrosExistentes.TryGetValue(nomeFiltroSis, out ParameterFilterElement filtroSis)) continue;
                try
                {
                    // The removal is needed because _AplicarFiltroNoTemplate skips AddFilter for a
                    // filter that is already applied, which would leave it in its old position;
                    // re-adding appends it. With system S and type T, the order goes from S, T to
                    // T, S.
                    if (template.IsFilterApplied(filtroSis.Id))
                        template.RemoveFilter(filtroSis.Id);
                }
                catch (Exception exRem)
                {
                    // If removal fails, the filter keeps its earlier position and the overrides
                    // set in the first loop.
                    onLog($"[AplicadorColor] Falha ao reordenar filtro '{nomeFiltroSis}': {exRem.Message}");
                    continue;
                }
                // Removing the filter also drops its overrides, so visibility and the same colour
                // are set again here.
                _AplicarFiltroNoTemplate(template, filtroSis, kv.Value, solidFillId, onLog);
            }
        }

        private static void _AplicarFiltroNoTemplate(View template,
                                                      ParameterFilterElement filtro,
                                                      Color cor, ElementId solidFillId,
                                                      Action<string> onLog)
        {
            try
            {
                if (!template.IsFilterApplied(filtro.Id))
                    template.AddFilter(filtro.Id);

                // Forces the filter's elements visible in the template, even if the filter had
                // been set to hide them.
                template.SetFilterVisibility(filtro.Id, true);

                OverrideGraphicSettings ogs = _CriarOverride(cor, solidFillId);
                // This replaces any graphics previously set for this filter on the template.
                template.SetFilterOverrides(filtro.Id, ogs);
            }
            catch (Exception ex)
            {
                // A failure in adding the filter, setting visibility or setting the override is
                // logged with the template and filter names and then swallowed, so callers
                // continue with the next colour.
                onLog($"[AplicadorColor] Falha em template '{template.Name}' filtro '{filtro.Name}': " + ex.Message);
            }
        }

        // ──────────────────────────────────────────────
        // APLICAÇÃO DIRETA (vistas não-template — por elemento)
        // ──────────────────────────────────────────────

        private static void _AplicarOverridesPorElemento(Document doc, View view,
                                                          Dictionary<ElementId, Color> coresPorSistema,
                                                          Dictionary<ElementId, Color> coresPorTipo,
                                                          ElementId solidFillId, Action<string> onLog)
        {
            // Collects every pipe instance in the whole document, not only the pipes shown in this
            // view.
            var coletor = new FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType();

            foreach (Element el in coletor)
            {
                Color cor = null;

                // Ordem de prioridade: Tipo específico > Sistema
                ElementId tipoId = el.GetTypeId();
                if (tipoId != null && coresPorTipo.TryGetValue(tipoId, out Color corTipo))
                {
                    cor = corTipo;
                }
                if (cor == null && el is Pipe pipe && pipe.MEPSystem != null)
                {
                    // The system key is the type id of the pipe's MEPSystem, which is the kind of
                    // id stored in coresPorSistema.
                    ElementId seId = pipe.MEPSystem.GetTypeId();
                    if (seId != null && coresPorSistema.TryGetValue(seId, out Color corSis))
                    {
                        cor = corSis;
                    }
                }

                if (cor == null) continue;

                try
                {
                    OverrideGraphicSettings ogs = _CriarOverride(cor, solidFillId);
                    view.SetElementOverrides(el.Id, ogs);
                }
                catch { /* skip elementos problemáticos */ }
            }
        }

        // ──────────────────────────────────────────────
        // Utilidades
        // ──────────────────────────────────────────────

        private static OverrideGraphicSettings _CriarOverride(Color cor, ElementId solidFillId)
        {
            // Builds one override set from a single colour, applied to the projection line and to
            // the surface and cut foreground patterns. Each setter has its own try, so one
            // rejected setting does not stop the others.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();

            // Linha (cor da projeção) — sempre a cor base
            try { ogs.SetProjectionLineColor(cor); } catch { }

            // Padrão de superfície
            try { ogs.SetSurfaceForegroundPatternColor(cor); } catch { }

            // Padrão de corte (rebatimento na seção)
            try { ogs.SetCutForegroundPatternColor(cor); } catch { }

            // Usa Solid Fill pattern se disponível
            if (solidFillId != null && solidFillId != ElementId.InvalidElementId)
            {
                // With a valid solid fill id, both foreground patterns become that fill and are
                // made visible, so surfaces and cuts appear filled in the colour. With
                // InvalidElementId, only the colours are set and no pattern is chosen here.
                try { ogs.SetSurfaceForegroundPatternId(solidFillId); } catch { }
                try { ogs.SetCutForegroundPatternId(solidFillId); } catch { }
                try { ogs.SetSurfaceForegroundPatternVisible(true); } catch { }
                try { ogs.SetCutForegroundPatternVisible(true); } catch { }
            }

            return ogs;
        }

        /// <summary>Resolve o ElementId do primeiro padrão "Solid fill" do doc.
        /// Retorna ElementId.InvalidElementId se não achar.</summary>
        private static ElementId _ResolverSolidFillId(Document doc)
        {
            try
            {
                var patternEls = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>();
                foreach (var fpe in patternEls)
                {
                    FillPattern fp = fpe.GetFillPattern();
                    // Any pattern reporting IsSolidFill qualifies whatever its target; whichever
                    // the collector returns first is used.
                    if (fp != null && fp.IsSolidFill)
                    {
                        return fpe.Id;
                    }
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Accepts eight view types. Schedules, drafting views, legends and every other type return
        /// false, as does any exception while reading ViewType.
        /// </summary>
        private static bool _TemplateAceitaOverridesDeTubo(View tpl)
        {
            // Filtramos pelo tipo de vista: plantas, forros, elevações, 3D,
            // plantas de engenharia/área, seções e detalhes.
            try
            {
                Autodesk.Revit.DB.ViewType vt = tpl.ViewType;
                return vt == Autodesk.Revit.DB.ViewType.FloorPlan
                    || vt == Autodesk.Revit.DB.ViewType.CeilingPlan
                    || vt == Autodesk.Revit.DB.ViewType.Elevation
                    || vt == Autodesk.Revit.DB.ViewType.ThreeD
                    || vt == Autodesk.Revit.DB.ViewType.EngineeringPlan
                    || vt == Autodesk.Revit.DB.ViewType.AreaPlan
                    || vt == Autodesk.Revit.DB.ViewType.Section
                    || vt == Autodesk.Revit.DB.ViewType.Detail;
            }
            catch { return false; }
        }

        // ──────────────────────────────────────────────
        // Tabela palavra-chave → cor padrão
        // ──────────────────────────────────────────────

        public static readonly Dictionary<string, string> PADRAO_ARTEMIS_BY_KEYWORD =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "agua fria",     "#1464BE" },
            { "fria",          "#1464BE" },
            { "agua quente",   "#C84020" },
            { "quente",        "#C84020" },
            { "recircul",      "#50A0E6" },
            { "esgoto",        "#806040" },
            { "sanitario",     "#806040" },
            { "pluvial",       "#0D1B3E" },
            { "ventil",        "#8C8C8C" },
            { "gordur",        "#A07030" },
            { "gas",           "#F0B000" },
            { "incendio",      "#E02020" },
            { "combate",       "#E02020" },
            { "dren",          "#408040" },
            { "irrig",         "#60C040" },
            { "reuso",         "#20A080" },
            { "condens",       "#6080C0" },
            { "valvula",       "#8080A0" },
        };

        /// <summary>Resolve cor ARTEMIS-padrão pelo nome (case + accent insensitive).</summary>
        public static string ResolverPadraoArtemis(string nome)
        {
            // Null or empty names go straight to the fallback colour.
            if (string.IsNullOrEmpty(nome)) return PADRAO_FALLBACK_HEX;
            // Accents are stripped and the text lowered before matching, so "Água Fria" becomes
            // "agua fria" and matches that key as a substring. The first key found while
            // enumerating the table wins, and a key can only match if it is written without
            // accents.
            string norm = _RemoverAcentos(nome).ToLowerInvariant();
            foreach (var kv in PADRAO_ARTEMIS_BY_KEYWORD)
            {
                if (norm.Contains(kv.Key.ToLowerInvariant())) return kv.Value;
            }
            return PADRAO_FALLBACK_HEX;
        }

        /// <summary>
        /// Returned when the name is empty or matches no keyword.
        /// </summary>
        public const string PADRAO_FALLBACK_HEX = "#8C8C8C";

        // ──────────────────────────────────────────────
        // Utilidades de cor
        // ──────────────────────────────────────────────

        public static Color HexToRevitColor(string hex) => _ParseHex(hex);

        private static Color _ParseHex(string hex)
        {
            // Accepts surrounding whitespace and an optional leading "#", then exactly six hex
            // digits: "#1A2B3C" gives red 26, green 43, blue 60. Three- or eight-digit values
            // return null, and so do non-hex characters, because they make Convert.ToByte throw.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string s = hex.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            if (s.Length != 6) return null;
            try
            {
                byte r = Convert.ToByte(s.Substring(0, 2), 16);
                byte g = Convert.ToByte(s.Substring(2, 2), 16);
                byte b = Convert.ToByte(s.Substring(4, 2), 16);
                return new Color(r, g, b);
            }
            catch { return null; }
        }

        private static string _RemoverAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // FormD splits an accented letter into its base letter plus combining marks. Dropping
            // the NonSpacingMark characters keeps the base, so "ç" becomes "c", and FormC then
            // recombines what remains.
            var normalized = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }
    }
}
