/*
 * Dashes the lines of pipes lying below the level of each floor plan by giving them a per-view
 * graphic override with a dashed line pattern. Aplicar looks up the pattern once, then checks
 * every pipe visible in each non-template floor plan that has a generating level, testing its
 * height and system name and tallying results in a ResumoTracejamento. Pipes failing a test can
 * instead have their overrides cleared. Overrides change the document, so an open transaction is
 * needed.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.TracejarTubos
{
    public static class TracejarTubosAction
    {
        // tolerância em pés para considerar tubo "abaixo do nível"
        private const double TOL_FT = 0.5; // ≈ 15 cm

        public static ResumoTracejamento Aplicar(Document doc, bool removerOverridesAntigos)
        {
            var resumo = new ResumoTracejamento();

            // Procura o line pattern com keyword "tracejado" ou "dashed" (case-insensitive)
            ElementId patternId = DescobrirLinePatternTracejado(doc);
            // Only a warning is recorded; pipes below the level still receive an override, just
            // one without a line pattern.
            if (patternId == ElementId.InvalidElementId)
            {
                resumo.Avisos.Add("Nenhum line pattern com 'tracejado' ou 'dashed' encontrado. Sera usado o padrao 'Dash' do sistema.");
            }

            foreach (var view in new FilteredElementCollector(doc)
                                   .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                   .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
                                   .ToList())
            {
                // Vista de planta tem nível gen — usa elevação do nível
                if (view.GenLevel == null) continue;
                resumo.VistasProcessadas++;
                // Level elevation is in Revit internal feet and is compared directly with pipe
                // endpoint Z values.
                double zNivel = view.GenLevel.Elevation; // pés

                // Coleta tubos visíveis na vista
                var pipes = new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(Pipe))
                            .Cast<Pipe>();

                foreach (var pipe in pipes.ToList())
                {
                    // Determina Z médio do tubo
                    bool aplicar = TuboAbaixoDoNivel(pipe, zNivel);
                    bool excluido = SistemaExcluido(pipe);

                    if (aplicar && !excluido)
                    {
                        AplicarOverrideTracejado(doc, view, pipe, patternId);
                        resumo.TubosTracejados++;
                    }
                    else if (removerOverridesAntigos)
                    {
                        try
                        {
                            // Empty settings clear every override the pipe had in this view, not
                            // only earlier dashes.
                            view.SetElementOverrides(pipe.Id, new OverrideGraphicSettings());
                            resumo.TubosResetados++;
                        }
                        catch { }
                    }
                }
            }

            return resumo;
        }

        // Termos que devem excluir o tubo (sistema de esgoto / pluvial / ventilação)
        private static readonly string[] EXCLUIR_SISTEMA = new[]
        {
            "esgoto", "sanitar", "pluvial", "ventil", "drenag", "gordura", "agua de chuva",
            "tubo de queda"
        };

        private static bool TuboAbaixoDoNivel(Pipe p, double zNivelFt)
        {
            try
            {
                // Pipes without a curve location, or whose geometry throws, count as not below and
                // are never dashed.
                var lc = p.Location as LocationCurve;
                if (lc == null) return false;
                var c = lc.Curve;
                var p1 = c.GetEndPoint(0);
                var p2 = c.GetEndPoint(1);
                double zMedio = (p1.Z + p2.Z) / 2.0;
                return zMedio < (zNivelFt - TOL_FT);
            }
            catch { return false; }
        }

        private static bool SistemaExcluido(Pipe p)
        {
            try
            {
                string sistemaNome = "";
                // The piping system type name is tried first; the connected MEP system's name is
                // used only when that yields nothing.
                Parameter prms = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (prms != null && prms.HasValue)
                {
                    var eid = prms.AsElementId();
                    if (eid != null && eid != ElementId.InvalidElementId)
                    {
                        Element sysType = p.Document.GetElement(eid);
                        sistemaNome = sysType?.Name ?? "";
                    }
                }
                if (string.IsNullOrEmpty(sistemaNome) && p.MEPSystem != null)
                    sistemaNome = p.MEPSystem.Name ?? "";

                string low = sistemaNome.ToLowerInvariant();
                // Matching is by containment on the lowercased name, e.g. "Esgoto Primario"
                // contains "esgoto"; an exception instead reports the pipe as not excluded.
                return EXCLUIR_SISTEMA.Any(termo => low.Contains(termo));
            }
            catch { return false; }
        }

        /// <summary>
        /// Priority order: "tracejado", then "dashed", then "dash" or "tracej"; the first pattern
        /// in collector order wins each pass, and no match or an exception gives InvalidElementId.
        /// </summary>
        private static ElementId DescobrirLinePatternTracejado(Document doc)
        {
            try
            {
                var patterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
                                  .Cast<LinePatternElement>().ToList();
                // Tenta match com "tracejado"
                var m = patterns.FirstOrDefault(lp => lp.Name?.IndexOf("tracejado", StringComparison.OrdinalIgnoreCase) >= 0);
                if (m != null) return m.Id;
                // Tenta "dashed"
                m = patterns.FirstOrDefault(lp => lp.Name?.IndexOf("dashed", StringComparison.OrdinalIgnoreCase) >= 0);
                if (m != null) return m.Id;
                // Tenta "dash"
                m = patterns.FirstOrDefault(lp => lp.Name?.IndexOf("dash", StringComparison.OrdinalIgnoreCase) >= 0
                                               || lp.Name?.IndexOf("tracej", StringComparison.OrdinalIgnoreCase) >= 0);
                if (m != null) return m.Id;
            }
            catch { }
            return ElementId.InvalidElementId;  // deixa cair o padrão do sistema
        }

        /// <summary>
        /// Sets the same pattern for projection and cut lines; failures are swallowed, and Aplicar
        /// counts the pipe as dashed either way.
        /// </summary>
        private static void AplicarOverrideTracejado(Document doc, View v, Element e, ElementId patternId)
        {
            try
            {
                var ogs = new OverrideGraphicSettings();
                if (patternId != ElementId.InvalidElementId)
                {
                    ogs.SetProjectionLinePatternId(patternId);
                    ogs.SetCutLinePatternId(patternId);
                }
                v.SetElementOverrides(e.Id, ogs);
            }
            catch { }
        }
    }
}
