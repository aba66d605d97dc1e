using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Filtro de Planta Baixa — versão LOCAL.
    /// Remove, direto na vista via API, as anotações cujos elementos ficam
    /// dentro dos callouts da planta baixa, conforme as flags DetPBL_*.
    /// </summary>
    public static class FiltroPlantaBaixaLocal
    {
        /// <summary>
        /// Revit internal units are feet, so 0.001 ft is about 0.3 mm. It lets a box that only
        /// touches a callout edge still count as inside.
        /// </summary>
        private const double TOL = 0.001; // ~0.3mm

        /// <summary>
        /// Limpa cache de retângulos (chamar ao iniciar novo lote de vistas).
        /// </summary>
        public static void ResetarCache()
        {
            // Entries are never refreshed on their own. Only TagSeraFiltrada reads this cache, and
            // Aplicar always recollects, so the two can disagree if callouts change before a
            // reset.
            _cacheRetangulos.Clear();
        }

        /// <summary>
        /// Decide se UMA tag seria removida pelo filtro SEM removê-la.
        /// Reproduz a mesma lógica de Aplicar (callout ativo + containment +
        /// regra de categoria), usando o cache de retângulos da vista.
        /// </summary>
        public static bool TagSeraFiltrada(IndependentTag tag, View view)
        {
            if (tag == null || view == null) return false;
            var doc = tag.Document;

            // Rectangles are cached per view, so deciding many tags in one view collects its
            // callouts only once.
            var rets = _ObterRetangulosComCache(doc, view);
            if (rets.Count == 0) return false;

            var alvoId = _ObterAlvoDaTag(tag);
            // A value of -1 is the invalid element id, so tags with no resolvable host are never
            // filtered.
            if (alvoId == null || ElementIdCompat.ValorId(alvoId) == -1) return false;
            var target = doc.GetElement(alvoId);
            if (target == null) return false;

            if (!_ElementoDentroDeCallout(target, view, rets)) return false;

            // With every DetPBL_* flag off, any tag inside a callout is filtered, the same rule
            // Aplicar uses.
            return !ArtemisConfig.DetPBL_QualquerLigada || _DeveRemoverTag(tag, target);
        }

        private static List<double[]> _ObterRetangulosComCache(Document doc, View view)
        {
            // The key is the view id value alone, not the document, so entries persist across
            // documents until ResetarCache runs.
            long cacheKey = ElementIdCompat.ValorId(view.Id);
            List<double[]> rets;
            if (_cacheRetangulos.TryGetValue(cacheKey, out rets)) return rets;
            rets = ColetarRetangulosCalloutsXY(doc, view);
            _cacheRetangulos[cacheKey] = rets;
            return rets;
        }

        private static readonly Dictionary<long, List<double[]>> _cacheRetangulos
            = new Dictionary<long, List<double[]>>();

        /// <summary>
        /// Aplica o filtro tag-seletivo na vista.
        /// Respeita as flags DetPBL_*:
        ///  - Se DetPBL_QualquerLigada=false: remove todas as tags e componentes
        ///    de detalhe dentro dos callouts.
        ///  - Se DetPBL_Cotas=false: remove também as dimensões dentro dos callouts.
        /// Retorna quantidade de elementos deletados.
        /// </summary>
        public static int Aplicar(Document doc, ViewPlan vista)
        {
            if (doc == null || vista == null) return 0;

            // 1. Encontra callouts da planta baixa (todos retângulos da vista).
            //    XY independe do Z da view — suporta planos arbitrários.
            var rets = ColetarRetangulosCalloutsXY(doc, vista);

            // Logging is wrapped so that a log failure never aborts the filter.
            try { BatchLog.Log("FiltroPBL: vista='" + vista.Name + "' callouts encontrados=" + rets.Count); } catch { }
            // With no callouts nothing can be contained, so no transaction is opened.
            if (rets.Count == 0) return 0;

            // 2. Alguma flag DetPBL_* ligada? Se nenhuma, tudo dentro dos
            //    callouts é removido; senão a decisão é por tag.
            bool qualquerLigada = ArtemisConfig.DetPBL_QualquerLigada;
            try { BatchLog.Log("FiltroPBL: DetPBL_QualquerLigada=" + qualquerLigada); } catch { }

            // 3. Coleta IDs candidatos a remoção
            var toDelete = new List<ElementId>();

            // 3a. Tags (fittings, accessories, pipes, eqhidr)
            var tags = new FilteredElementCollector(doc, vista.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .ToList();

            foreach (var tag in tags)
            {
                var alvoId = _ObterAlvoDaTag(tag);
                // Tags whose host cannot be resolved are kept, never deleted.
                if (alvoId == null || ElementIdCompat.ValorId(alvoId) == -1) continue;
                var target = doc.GetElement(alvoId);
                if (target == null) continue;
                if (!_ElementoDentroDeCallout(target, vista, rets)) continue;

                // Decisão tag-seletiva:
                bool remover = !qualquerLigada || _DeveRemoverTag(tag, target);
                // For example, with DetPBL_Tubos on and every other flag off, a tag on a
                // horizontal pipe inside a callout stays, while a fitting tag there is removed.
                if (remover) toDelete.Add(tag.Id);
            }

            // 3b. Dimensões (cotas avulsas) — só se DetPBL_Cotas estiver DESLIGADA
            if (!ArtemisConfig.DetPBL_Cotas)
            {
                // Dimensions depend only on DetPBL_Cotas, not on qualquerLigada, so they can be
                // removed even when tag flags are on.
                var dims = new FilteredElementCollector(doc, vista.Id)
                    .OfClass(typeof(Dimension))
                    .Cast<Dimension>()
                    .ToList();

                foreach (var dim in dims)
                {
                    if (!_ElementoDentroDeCallout(dim, vista, rets)) continue;
                    toDelete.Add(dim.Id);
                }
            }

            // 3c. Componentes de detalhe — só quando nenhuma flag DetPBL_* está ligada.
            if (!qualquerLigada)
            {
                var anots = new FilteredElementCollector(doc, vista.Id)
                    .OfCategory(BuiltInCategory.OST_DetailComponents)
                    .WhereElementIsNotElementType()
                    .ToList();
                foreach (var a in anots)
                {
                    if (!_ElementoDentroDeCallout(a, vista, rets)) continue;
                    toDelete.Add(a.Id);
                }
            }

            try { BatchLog.Log("FiltroPBL: candidatos a remover=" + toDelete.Count); } catch { }
            // This avoids committing an empty transaction.
            if (toDelete.Count == 0) return 0;

            // 4. Deletar
            using (var t = new Transaction(doc, "Filtro Planta Baixa (Local)"))
            {
                // doc.Delete throws unless a transaction is open on the document.
                t.Start();
                try
                {
                    // The returned ids include dependent elements deleted along with the requested
                    // ones, so the count can exceed toDelete.Count.
                    var deleted = doc.Delete(toDelete);
                    t.Commit();
                    try { BatchLog.Log("FiltroPBL: removidos=" + (deleted != null ? deleted.Count : 0)); } catch { }
                    return deleted != null ? deleted.Count : 0;
                }
                catch (Exception ex)
                {
                    // Rolling back undoes any partial deletion, and the caller sees 0 removed.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    try { BatchLog.Log("FiltroPBL: falhou ao deletar — " + ex.Message); } catch { }
                    return 0;
                }
            }
        }

        // ------------------------------------------------------------
        // Coleta retângulos de callouts associados à vista (PLANTA BAIXA)
        // em coordenadas XY de modelo. Retorna LISTA de double[4]
        // {minX, minY, maxX, maxY}.
        //
        // Estratégias:
        //  1. Todas as views do documento (não dependentes) cuja vista pai
        //     é a vistaPai: capta o CropBox (com Transform) da callout view.
        //  2. View.GetReferenceCallouts() — via reflection.
        //  3. Fallback: bounding boxes de linhas na vista primária.
        // ------------------------------------------------------------
        private static List<double[]> ColetarRetangulosCalloutsXY(
            Document doc,
            View vistaPai)
        {
            var rets = new List<double[]>();
            var paiId = vistaPai.Id;
            // These counters feed only the log line below.
            int est1 = 0, est2 = 0, est3 = 0;

            // Estratégia 1 — percorre TODAS as views do documento.
            // Para cada view != vistaPai e não dependente, confere a vista pai;
            // se for a vistaPai e o CropBox existir, captura o retângulo.
            try
            {
                var todasViews = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .ToList();

                foreach (var candidata in todasViews)
                {
                    if (candidata == null) continue;
                    if (candidata.IsTemplate) continue;
                    // Evita a própria vista
                    if (ElementIdCompat.ValorId(candidata.Id) == ElementIdCompat.ValorId(paiId)) continue;

                    ElementId primaryId = null;
                    try { primaryId = candidata.GetPrimaryViewId(); }
                    catch { continue; }

                    // Vistas dependentes (PrimaryViewId válido) não são callouts
                    if (primaryId != null && ElementIdCompat.ValorId(primaryId) != -1) continue;
                    var pPai = candidata.get_Parameter(BuiltInParameter.SECTION_PARENT_VIEW_NAME);
                    // The parent is matched by its view name string, not by id.
                    if (pPai == null || pPai.AsString() != vistaPai.Name) continue;

                    var cb = candidata.CropBox;
                    if (cb == null) continue;

                    // CropBox coordinates are local to its Transform. Corners are mapped to model
                    // space with Z zeroed because only XY is used.
                    var t = cb.Transform ?? Transform.Identity;
                    var min = cb.Min;
                    var max = cb.Max;
                    // A rotated crop box is reduced to the axis-aligned rectangle that encloses
                    // all four transformed corners.
                    var corners = new[] {
                        t.OfPoint(new XYZ(min.X, min.Y, 0)),
                        t.OfPoint(new XYZ(max.X, min.Y, 0)),
                        t.OfPoint(new XYZ(max.X, max.Y, 0)),
                        t.OfPoint(new XYZ(min.X, max.Y, 0))
                    };
                    rets.Add(new double[] {
                        corners.Min(p => p.X), corners.Min(p => p.Y),
                        corners.Max(p => p.X), corners.Max(p => p.Y)
                    });
                    est1++;
                }
            }
            catch { }

            // Estratégia 2 — View.GetReferenceCallouts()
            try
            {
                // The method is looked up by reflection, so on an API without it mi is null and
                // this strategy adds nothing.
                var mi = typeof(Autodesk.Revit.DB.View).GetMethod("GetReferenceCallouts");
                if (mi != null)
                {
                    var refs = mi.Invoke(vistaPai, null) as System.Collections.Generic.ICollection<ElementId>;
                    if (refs != null)
                    {
                        foreach (var cid in refs)
                        {
                            var calloutEl = doc.GetElement(cid);
                            if (calloutEl == null) continue;
                            var bb = calloutEl.get_BoundingBox(vistaPai);
                            if (bb == null) continue;
                            // Min and max are normalized so that the stored rectangle is always
                            // {minX, minY, maxX, maxY}.
                            rets.Add(new double[] {
                                Math.Min(bb.Min.X, bb.Max.X), Math.Min(bb.Min.Y, bb.Max.Y),
                                Math.Max(bb.Min.X, bb.Max.X), Math.Max(bb.Min.Y, bb.Max.Y)
                            });
                            est2++;
                        }
                    }
                }
            }
            catch { }

            // Estratégia 3 — linhas na vista primária (fallback)
            if (rets.Count == 0)
            try
            {
                // This runs only when strategies 1 and 2 found nothing. Every line in the view
                // then becomes a rectangle, so any element inside any line's box counts as inside
                // a callout.
                var lines = new FilteredElementCollector(doc, paiId)
                    .OfCategory(BuiltInCategory.OST_Lines)
                    .WhereElementIsNotElementType()
                    .ToList();
                foreach (var ln in lines)
                {
                    if (ln == null) continue;
                    var bb = ln.get_BoundingBox(vistaPai);
                    if (bb == null) continue;
                    rets.Add(new double[] {
                        Math.Min(bb.Min.X, bb.Max.X), Math.Min(bb.Min.Y, bb.Max.Y),
                        Math.Max(bb.Min.X, bb.Max.X), Math.Max(bb.Min.Y, bb.Max.Y)
                    });
                    est3++;
                }
            }
            catch { }

            try
            {
                BatchLog.Log($"FiltroPBL: estrategias detectaram E1={est1} E2={est2} E3={est3}");
            }
            catch { }

            // Deduplicação: remove retângulos quase idênticos
            return _DeduplicarRetangulos(rets);
        }

        /// <summary>
        /// Remove retângulos duplicados (tolerância 0.01 pés).
        /// Mesma bbox via CropBox e Lines podem gerar entradas quase idênticas.
        /// </summary>
        private static List<double[]> _DeduplicarRetangulos(List<double[]> rets)
        {
            // Strategies 1 and 2 can report the same callout. The first occurrence is kept, and
            // the pairwise scan is quadratic in the count.
            var unicos = new List<double[]>();
            foreach (var r in rets)
            {
                bool dup = false;
                foreach (var u in unicos)
                {
                    // All four coordinates must be within 0.01 ft. For example, {0,0,10,5} and
                    // {0.005,0,10,5} collapse into one.
                    if (Math.Abs(r[0] - u[0]) < 0.01 &&
                        Math.Abs(r[1] - u[1]) < 0.01 &&
                        Math.Abs(r[2] - u[2]) < 0.01 &&
                        Math.Abs(r[3] - u[3]) < 0.01)
                    {
                        dup = true;
                        break;
                    }
                }
                if (!dup) unicos.Add(r);
            }
            return unicos;
        }

        // ------------------------------------------------------------
        // Verifica CONTAINMENT: bbox COMPLETA do elemento fica INTEIRAMENTE
        // dentro de algum retângulo de callout (strict — nenhum vértice
        // pode cruzar a borda). Trabalha em planta baixa (XY only).
        // ------------------------------------------------------------
        private static bool _ElementoDentroDeCallout(Element el, View view, List<double[]> rets)
        {
            // When the element has no box in this view, its model box is used instead.
            var bb = el.get_BoundingBox(view) ?? el.get_BoundingBox(null);
            if (bb == null) return false;
            return _BBoxContidaEm(bb, rets);
        }

        // ------------------------------------------------------------
        // Projeta os 8 vértices da bbox (com Transform) em XY e testa se
        // cabem em algum retângulo, com tolerância TOL.
        // ------------------------------------------------------------
        private static bool _BBoxContidaEm(BoundingBoxXYZ bb, List<double[]> rets)
        {
            if (bb == null || rets == null || rets.Count == 0) return false;

            // All 8 corners are transformed because a rotated box's XY extent depends on every
            // vertex.
            var t = bb.Transform ?? Transform.Identity;
            var min = bb.Min;
            var max = bb.Max;
            var corners = new[] {
                t.OfPoint(new XYZ(min.X, min.Y, min.Z)),
                t.OfPoint(new XYZ(max.X, min.Y, min.Z)),
                t.OfPoint(new XYZ(max.X, max.Y, min.Z)),
                t.OfPoint(new XYZ(min.X, max.Y, min.Z)),
                t.OfPoint(new XYZ(min.X, min.Y, max.Z)),
                t.OfPoint(new XYZ(max.X, min.Y, max.Z)),
                t.OfPoint(new XYZ(max.X, max.Y, max.Z)),
                t.OfPoint(new XYZ(min.X, max.Y, max.Z))
            };
            double minX = corners.Min(p => p.X), maxX = corners.Max(p => p.X);
            double minY = corners.Min(p => p.Y), maxY = corners.Max(p => p.Y);

            foreach (var r in rets)
            {
                // The element must fit inside one single rectangle. Against {0,0,10,10}, maxX
                // 10.0005 passes and maxX 10.002 fails.
                if (minX >= r[0] - TOL && maxX <= r[2] + TOL &&
                    minY >= r[1] - TOL && maxY <= r[3] + TOL) return true;
            }
            return false;
        }

        // ------------------------------------------------------------
        // Obtém o elemento alvo de uma IndependentTag via reflection
        // ------------------------------------------------------------
        private static ElementId _ObterAlvoDaTag(IndependentTag tag)
        {
            // Novo: GetTaggedLocalElementIds(); antigo: TaggedLocalElementId
            try
            {
                // Only the first tagged id is used, so a tag with several hosts is judged by the
                // first one alone.
                var mi = typeof(IndependentTag).GetMethod("GetTaggedLocalElementIds");
                if (mi != null)
                {
                    var res = mi.Invoke(tag, null);
                    var col = res as System.Collections.Generic.ICollection<ElementId>;
                    if (col != null && col.Count > 0) return col.First();
                    var en = res as System.Collections.IEnumerable;
                    if (en != null)
                    {
                        foreach (var o in en)
                        {
                            var id = o as ElementId;
                            if (id != null) return id;
                        }
                    }
                }
            }
            catch { }
            try
            {
                // This fallback is used when the collection method is absent or yields nothing.
                var pi = typeof(IndependentTag).GetProperty("TaggedLocalElementId");
                if (pi != null) return pi.GetValue(tag) as ElementId;
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------

        // Decide se uma IndependentTag deve ser removida pelo PBL com base
        // no nome da família da tag, na categoria do elemento alvo e nas flags DetPBL_*.
        // Retorna true = remover (C>Pecas OFF, C>Tubos OFF, etc).
        private static bool _DeveRemoverTag(IndependentTag tag, Element target)
        {
            // Family names are tested in order and the first match wins. For example, a name
            // containing both "coluna" and "comprimento" follows DetPBL_Colunas. An empty name
            // skips to the category rules.
            string famNome = _ObterNomeFamiliaDaTag(tag).ToLowerInvariant();

            // --- Pela família da TAG ---
            if (famNome.Contains("coluna"))
                return !ArtemisConfig.DetPBL_Colunas;
            if (famNome.Contains("comprimento"))
                return !ArtemisConfig.DetPBL_Comprimento;
            if (famNome.Contains("fluxo") || famNome.Contains("sentido"))
                return !ArtemisConfig.DetPBL_Fluxo;
            // Both spellings are checked because the text is lowercased but accents are not
            // stripped.
            if (famNome.Contains("elevacao") || famNome.Contains("elevação"))
                return !ArtemisConfig.DetPBL_AnotElevacao;
            if (famNome.Contains("viewer"))
                return !ArtemisConfig.DetPBL_AnotViewer;
            // Both words must appear in the name.
            if (famNome.Contains("tipo") && famNome.Contains("vista"))
                return !ArtemisConfig.DetPBL_AnotTipoVista;
            if (famNome.Contains("anot") && famNome.Contains("corte"))
                return !ArtemisConfig.DetPBL_AnotCorte;

            // --- Dispatch por categoria do elemento alvo ---
            if (target.Category != null && ElementIdCompat.ValorId(target.Category.Id) == (long)BuiltInCategory.OST_PipeCurves)
            {
                // A vertical pipe follows the Colunas flag, not the Tubos flag.
                if (_ETuboVertical(target))
                    return !ArtemisConfig.DetPBL_Colunas;
                return !ArtemisConfig.DetPBL_Tubos;
            }

            // A target without a category keeps its tag.
            if (target.Category == null) return false;
            var bic = (BuiltInCategory)ElementIdCompat.ValorId(target.Category.Id);

            switch (bic)
            {
                case BuiltInCategory.OST_PipeFitting:
                    return !ArtemisConfig.DetPBL_Conexoes;

                case BuiltInCategory.OST_PipeAccessory:
                    return !ArtemisConfig.DetPBL_Acessorios;

                case BuiltInCategory.OST_PlumbingFixtures:
                case BuiltInCategory.OST_MechanicalEquipment:
                case BuiltInCategory.OST_ElectricalEquipment:
                    return !ArtemisConfig.DetPBL_Pecas;

                // Tags on categories not listed here are kept.
                default:
                    return false;
            }
        }

        /// <summary>True se a direção do tubo tem componente |Z| acima de 0.7.</summary>
        private static bool _ETuboVertical(Element pipe)
        {
            try
            {
                var line = (pipe.Location as LocationCurve)?.Curve as Line;
                if (line == null) return false;
                // Direction is a unit vector, so |Z| > 0.7 means more than about 44° from
                // horizontal. Curves that are not a Line count as not vertical.
                return Math.Abs(line.Direction.Z) > 0.7;
            }
            catch { return false; }
        }

        /// <summary>Lê o nome da família da tag pelo seu tipo.</summary>
        private static string _ObterNomeFamiliaDaTag(IndependentTag tag)
        {
            try
            {
                var sym = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
                // A type that is not a FamilySymbol yields "", so no family rule matches.
                if (sym != null) return sym.FamilyName ?? "";
            }
            catch { }
            return "";
        }
    }
}
