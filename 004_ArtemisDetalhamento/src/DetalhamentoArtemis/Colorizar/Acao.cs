/*
 * Colours pipe runs by piping system in chosen views. Callers list candidate views and the piping
 * system types (all starting grey), set the colours, then call Aplicar inside an open transaction.
 * Aplicar first ensures one parameter filter per system, named with a fixed prefix, and then sets
 * line and fill overrides for that filter in each view. Failures for one system or view are
 * collected as warnings instead of stopping the run. LimparOverridesArtemis removes every prefixed
 * filter from the given views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DetalhamentoArtemis.Colorizar
{
    public class TemplateItem
    {
        public ElementId Id;
        public string Nome;
        public bool EhTemplate;
        /// <summary>
        /// The prefix symbol tells templates and plain views apart in a list.
        /// </summary>
        public string Rotulo => (EhTemplate ? "📐 " : "🪟 ") + Nome;
    }

    public class SistemaCor
    {
        public ElementId SistemaId;
        public string Nome;
        public byte R, G, B;
        public Autodesk.Revit.DB.Color ToRvtColor()
        { return new Autodesk.Revit.DB.Color(R, G, B); }
        /// <summary>
        /// Example: R=255, G=0, B=128 gives "#FF0080".
        /// </summary>
        public string HexFormatado() => $"#{R:X2}{G:X2}{B:X2}";
    }

    public class ResumoColorizacao
    {
        /// <summary>
        /// Counts views where at least one override succeeded, not view–system pairs.
        /// </summary>
        public int TemplatesAfetados;
        /// <summary>
        /// Incremented once per successful view–system pair, so 2 views × 3 systems can reach 6.
        /// </summary>
        public int SistemasAplicados;
        public int FiltrosCriados;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>
    /// Ação de colorizar redes de encanamento por sistema, aplicada nos
    /// templates de vista escolhidos. Para cada sistema cria (ou reutiliza)
    /// um filtro de parâmetro "Sistema Predefinido = X" e sobrescreve as
    /// cores de projeção do filtro na vista.
    /// </summary>
    public static class ColorizarTubosAction
    {
        /// <summary>
        /// Creation lookup and cleanup both match on this prefix, so changing it leaves earlier
        /// filters unseen by both.
        /// </summary>
        private const string PREFIXO_FILTRO = "Artemis_Sistema_";

        /// <summary>Templates de vista do documento (e, opcionalmente, vistas).</summary>
        public static List<TemplateItem> ListarTemplates(Document doc, bool incluirVistasNaoTemplate = false)
        {
            var lista = new List<TemplateItem>();
            var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            foreach (var v in vistas)
            {
                // Browser, internal and schedule views are skipped before the template check.
                if (v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.ProjectBrowser
                    || v.ViewType == ViewType.Internal || v.ViewType == ViewType.Schedule)
                    continue;
                if (!v.IsTemplate && !incluirVistasNaoTemplate) continue;
                // Views whose pipe category is hidden are dropped. If the check throws, the view
                // is kept.
                if (!CategoriaPipeVisivel(v)) continue;
                lista.Add(new TemplateItem { Id = v.Id, Nome = v.Name, EhTemplate = v.IsTemplate });
            }
            // Templates come first, then names in case-insensitive order.
            return lista.OrderByDescending(t => t.EhTemplate).ThenBy(t => t.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static bool CategoriaPipeVisivel(View v)
        {
            try
            {
                var cat = v.Document.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves);
                if (cat == null) return false;
                return !v.GetCategoryHidden(cat.Id);
            }
            catch { return true; }
        }

        /// <summary>Sistemas de encanamento do documento.</summary>
        public static List<SistemaCor> ListarSistemas(Document doc)
        {
            // Each system starts at grey 200,200,200 until the caller assigns a colour.
            var lista = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .Select(s => new SistemaCor
                {
                    SistemaId = s.Id,
                    Nome = s.Name,
                    R = 200, G = 200, B = 200
                })
                .OrderBy(s => s.Nome, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return lista;
        }

        /// <summary>
        /// Cria/atualiza os filtros de parâmetro (um por sistema) e sobrescreve
        /// o filtro em cada template escolhido com a cor também escolhida.
        /// A transação deve estar aberta pelo chamador.
        /// </summary>
        public static ResumoColorizacao Aplicar(
            Document doc,
            IEnumerable<ElementId> templateIds,
            IEnumerable<SistemaCor> sistemas)
        {
            var res = new ResumoColorizacao();
            // Null inputs return an empty summary without touching the document.
            if (templateIds == null || sistemas == null) return res;
            // Both inputs are materialised because they are enumerated once per view and once per
            // system.
            var listaSistemas = sistemas.ToList();
            var listaTemplates = templateIds.ToList();

            // Padrão de preenchimento sólido — necessário para o override
            // colorir a GEOMETRIA do tubo (não apenas a linha de modelo).
            ElementId patSolido = ElementId.InvalidElementId;
            // If no solid fill pattern exists or the lookup throws, only the line colours are
            // overridden.
            try
            {
                var padroes = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                              .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
                if (padroes != null) patSolido = padroes.Id;
            }
            catch {}

            // 1) Garante um ParameterFilterElement por sistema
            var mapFiltro = new Dictionary<ElementId, ElementId>();
            foreach (var s in listaSistemas)
            {
                try
                {
                    bool criado;
                    var filtroId = GetOrCreateFilter(doc, s.Nome, s.SistemaId, out criado);
                    if (criado) res.FiltrosCriados++;
                    // A system whose filter failed is absent from this map and is skipped in every
                    // view below.
                    mapFiltro[s.SistemaId] = filtroId;
                }
                catch (Exception ex)
                {
                    res.Avisos.Add("Falha no filtro do sistema " + s.Nome + ": " + ex.Message);
                }
            }

            // 2) Adiciona/atualiza o filtro em cada template
            foreach (var tid in listaTemplates)
            {
                // Ids that do not resolve to a view are skipped without a warning.
                var vista = doc.GetElement(tid) as View;
                if (vista == null) continue;
                bool sobrescreveu = false;
                foreach (var s in listaSistemas)
                {
                    ElementId filtroId;
                    if (!mapFiltro.TryGetValue(s.SistemaId, out filtroId)) continue;

                    try
                    {
                        // The filter is added only once per view. The overrides below replace the
                        // earlier ones on every run, so rerunning with new colours recolours the
                        // view.
                        if (!vista.GetFilters().Contains(filtroId))
                            vista.AddFilter(filtroId);

                        var o = new OverrideGraphicSettings();
                        o.SetProjectionLineColor(s.ToRvtColor());
                        o.SetCutLineColor(s.ToRvtColor());
                        // Força preenchimento sólido na cor escolhida
                        if (patSolido != ElementId.InvalidElementId)
                        {
                            o.SetSurfaceForegroundPatternId(patSolido);
                            o.SetSurfaceForegroundPatternColor(s.ToRvtColor());
                            o.SetCutForegroundPatternId(patSolido);
                            o.SetCutForegroundPatternColor(s.ToRvtColor());
                        }
                        vista.SetFilterOverrides(filtroId, o);
                        sobrescreveu = true;
                        res.SistemasAplicados++;
                    }
                    catch (Exception ex)
                    {
                        res.Avisos.Add($"{vista.Name} · {s.Nome}: {ex.Message}");
                    }
                }
                if (sobrescreveu) res.TemplatesAfetados++;
            }
            return res;
        }

        /// <summary>
        /// Looks up the filter by exact name, such as "Artemis_Sistema_Esgoto". An existing filter
        /// is returned as it is, without checking its categories or rule. A new one covers pipe
        /// curves only, with an equals rule on the piping system type parameter against sistemaId.
        /// </summary>
        private static ElementId GetOrCreateFilter(Document doc, string nomeSistema,
                                                   ElementId sistemaId, out bool criado)
        {
            criado = false;
            string nomeFiltro = PREFIXO_FILTRO + nomeSistema;
            var existente = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                            .Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name == nomeFiltro);
            if (existente != null) return existente.Id;

            var cats = new List<ElementId>();
            cats.Add(new ElementId(BuiltInCategory.OST_PipeCurves));

            var rule = ParameterFilterRuleFactory.CreateEqualsRule(
                new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM), sistemaId);
            var filtro = new ElementParameterFilter(rule);

            var elem = ParameterFilterElement.Create(doc, nomeFiltro, cats, filtro);
            criado = true;
            return elem.Id;
        }

        /// <summary>Remove do template todos os filtros criados pelo Artemis.</summary>
        public static int LimparOverridesArtemis(Document doc, IEnumerable<ElementId> templateIds)
        {
            // Counts one removal per filter per view. The filter elements themselves stay in the
            // document.
            int removidos = 0;
            var filtrosPrefix = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .Where(f => f.Name != null && f.Name.StartsWith(PREFIXO_FILTRO))
                .Select(f => f.Id)
                .ToList();

            foreach (var tid in templateIds)
            {
                var v = doc.GetElement(tid) as View;
                if (v == null) continue;
                foreach (var fid in filtrosPrefix)
                {
                    try
                    {
                        if (v.GetFilters().Contains(fid))
                        {
                            v.RemoveFilter(fid);
                            removidos++;
                        }
                    }
                    catch { }
                }
            }
            return removidos;
        }
    }
}
