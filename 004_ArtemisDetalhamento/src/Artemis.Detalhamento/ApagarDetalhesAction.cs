/*
 * Deletes manual annotations from the given Revit views in one transaction and returns how many
 * deletions succeeded. For each view, five collectors scoped to that view gather tags, dimensions,
 * text notes, detail curves and annotation-category family instances into one list. A collector
 * that throws adds nothing, and the other categories still run. Each collected id is deleted on
 * its own, so an element that refuses deletion does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Apaga detalhes manuais (tags, dimensões, textos, linhas de detalhe, famílias de anotação)
    /// nas vistas indicadas, ignorando vistas inválidas e modelos de vista.
    /// </summary>
    public static class ApagarDetalhesAction
    {
        public static int Execute(Document doc, IList<ElementId> vistasIds)
        {
            // Returns 0 without opening a transaction when there is no document or no view id.
            if (doc == null || vistasIds == null || vistasIds.Count == 0) return 0;
            int n = 0;

            using (var t = new Transaction(doc, "ArtemisX - Apagar detalhes"))
            {
                t.Start();
                try
                {
                    foreach (ElementId vId in vistasIds)
                    {
                        View view = doc.GetElement(vId) as View;
                        // Skips ids that resolve to no view, views that are no longer valid, and
                        // view templates.
                        if (view == null || !view.IsValidObject || view.IsTemplate) continue;

                        var coletados = new List<ElementId>();

                        // IndependentTags
                        try
                        {
                            var tags = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(IndependentTag))
                                .ToElementIds();
                            coletados.AddRange(tags);
                        }
                        catch { }

                        // Dimensions
                        try
                        {
                            var dims = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(Dimension))
                                .ToElementIds();
                            coletados.AddRange(dims);
                        }
                        catch { }

                        // TextNotes
                        try
                        {
                            var texts = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(TextNote))
                                .ToElementIds();
                            coletados.AddRange(texts);
                        }
                        catch { }

                        // DetailCurves
                        try
                        {
                            // The CurveElement class also matches model curves, so the Where keeps
                            // only DetailCurve instances.
                            var curves = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(CurveElement))
                                .Where(c => c is DetailCurve)
                                .Select(c => c.Id)
                                .ToList();
                            coletados.AddRange(curves);
                        }
                        catch { }

                        // FamilyInstances de categoria de anotação
                        try
                        {
                            var fams = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(FamilyInstance))
                                .Cast<FamilyInstance>()
                                .Where(fi =>
                                {
                                    try
                                    {
                                        // A null Category makes the comparison false, so instances
                                        // without a category are never deleted.
                                        return fi != null && fi.Category?.CategoryType == CategoryType.Annotation;
                                    }
                                    catch { return false; }
                                })
                                .Select(fi => fi.Id)
                                .ToList();
                            coletados.AddRange(fams);
                        }
                        catch { }

                        // Distinct stops an id collected twice from being deleted twice.
                        foreach (ElementId id in coletados.Distinct().ToList())
                        {
                            try
                            {
                                doc.Delete(id);
                                // Counts only Delete calls that did not throw, so 10 collected ids
                                // with 2 refused give 8.
                                n++;
                            }
                            catch { /* elemento não pôde ser apagado — ignora */ }
                        }
                    }

                    // Commits once after all views, so nothing is saved view by view.
                    t.Commit();
                }
                catch (Exception)
                {
                    // Rolls back only if the transaction is still open, then rethrows the original
                    // exception to the caller.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }
            }

            return n;
        }
    }
}
