/*
 * Builds rectangular obstacles in the view's u,v plane from annotation markers, copied elements
 * and nested geometry, and answers visibility questions about family instances. Every obstacle is
 * appended to the shared _obstaculos list. TentarRenderPhantomTwin also echoes its obstacles into
 * the caller's list. The phantom twin copies an element far away inside a transaction that is
 * always rolled back, reads the copy's bounding box, and shifts it back. The name and visibility
 * predicates store their answers in dictionaries keyed by FamilySymbol id or category id.
 * BbDosSolidsVisiveisInstancia and MaiorAreaEntre return candidate u,v boxes and add nothing to
 * _obstaculos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ===================================================================================
        //  PHANTOM TWIN — extrai a BB real do objeto copiando-o para uma posição remota.
        //
        //  Estratégia:
        //   1. ElementTransformUtils.CopyElement do objeto original deslocado de (5000, 5000, 0)
        //      — espaço de coords distante do projeto, sem interferir.
        //   2. doc.Regenerate() força Revit a recalcular a cópia.
        //   3. get_BoundingBox(view) da cópia (fallback: BB sem view), trazida de volta
        //      pelo mesmo deslocamento.
        //   4. RollBack na transação → cópia sai sem deixar rastro.
        //
        //  BB alongada (razão > 3) vira 3 faixas (texto / leader / texto); senão,
        //  os 4 lados da BB viram segmentos de leader.
        // ===================================================================================

        /// <summary>
        /// Tenta mapear a BB da cópia-remota como obstáculos. Retorna true se
        /// algum rect foi adicionado em <paramref name="rects"/>.
        /// </summary>
        private bool TentarRenderPhantomTwin(Autodesk.Revit.DB.Element el, List<ObstaculoRect> rects, (double, double, double, double)? cropFiltro)
        {
            // The outer catch turns any failure into false. That includes Transaction.Start
            // throwing when another transaction is already open on _doc.
            try
            {
                // Gives up only when both conditions hold: the element cannot be mirrored and it
                // is pinned. A pinned element that can be mirrored, or any unpinned element, goes
                // on to the copy.
                if (!ElementTransformUtils.CanMirrorElement(_doc, el.Id) && el.Pinned) return false;

                // The copy is moved by this offset. The same offset is subtracted from the copy's
                // box corners further down to bring them back over the original.
                var deslocamento = new XYZ(5000.0, 5000.0, 0.0);
                BoundingBoxXYZ bbCopia = null;
                // The transaction exists only to host the temporary copy. It is rolled back on
                // every path that reaches the end of the using block, so the document is left
                // unchanged.
                using (var t = new Transaction(_doc, "Phantom Twin Render"))
                {
                    t.Start();
                    // Copy and regenerate errors are swallowed here so that RollBack below still
                    // runs. In that case bbCopia stays null and the method returns false.
                    try
                    {
                        var copias = ElementTransformUtils.CopyElement(_doc, el.Id, deslocamento);
                        if (copias != null && copias.Count > 0)
                        {
                            // CopyElement may return several ids. Only the first copy's box is
                            // read.
                            var copiaId = copias.First();
                            // Regenerating before GetElement and get_BoundingBox makes the copy's
                            // geometry current, so its box reflects the moved position.
                            _doc.Regenerate();
                            var copia = _doc.GetElement(copiaId);
                            // The box for _view is tried first. The model box (null view) is the
                            // fallback when the view box is null or the copy is missing.
                            bbCopia = copia?.get_BoundingBox(_view) ?? copia?.get_BoundingBox(null);
                        }
                    }
                    catch { }
                    // bbCopia was read before the rollback, so the box object is kept after the
                    // copy disappears.
                    t.RollBack();
                }
                if (bbCopia == null) return false;

                // Both corners are shifted back by the offset and projected to u,v. The next two
                // lines re-sort min and max because the projection can swap their order.
                var (u0, v0) = UvDePt(bbCopia.Min - deslocamento);
                var (u1, v1) = UvDePt(bbCopia.Max - deslocamento);
                double uMin = Math.Min(u0, u1), uMax = Math.Max(u0, u1);
                double vMin = Math.Min(v0, v1), vMax = Math.Max(v0, v1);
                // A box thinner than MmP(0.5) on either axis is treated as degenerate. The method
                // returns false without adding anything.
                if (uMax - uMin < MmP(0.5) || vMax - vMin < MmP(0.5)) return false;

                double width = uMax - uMin;
                double height = vMax - vMin;
                // razao is the long side over the short side. For example, width 10 and height 40
                // give 4, which is above 3, so the three-band split is used. The denominator is
                // clamped at MmP(0.5) to avoid dividing by zero.
                double razao = Math.Max(width, height) / Math.Max(MmP(0.5), Math.Min(width, height));

                bool dentroCrop = true;
                // The cropFiltro components are read as (left u, bottom v, right u, top v). The
                // overlap test uses strict inequalities, so a box that only touches the crop edge
                // is dropped. With no filter the box is kept.
                if (cropFiltro.HasValue)
                {
                    var (uCL, vTB, uCR, vTT) = cropFiltro.Value;
                    dentroCrop = uMax > uCL && uMin < uCR && vMax > vTB && vMin < vTT;
                }
                if (!dentroCrop) return false;

                long id = Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id);
                // The count is taken before any add, so the final return reports only what this
                // call contributed to rects.
                int rectsAntes = rects.Count;
                if (razao > 3.0)
                {
                    // End bands take 20% each and the middle takes 60%. For example, height 40
                    // starting at vMin 0 gives y2 = 8 and y3 = 32. That yields text bands [0,8]
                    // and [32,40], with a leader strip between them.
                    const double cutFrac = 0.20;
                    if (height > width)
                    {
                        double y2 = vMin + height * cutFrac;
                        double y3 = vMin + height * (1.0 - cutFrac);
                        double midUCenter = (uMin + uMax) * 0.5;
                        // The middle strip is only 2×MmP(0.05) wide and centred on the box's
                        // midline. This blocks a thin leader line rather than the full width of
                        // the box.
                        double halfTick = MmP(0.05);
                        var rectBaixo = ObstaculoRect.FromAABB(uMin, vMin, uMax, y2, id, TipoObstaculo.TextoAnotacao);
                        var rectCentro = ObstaculoRect.FromAABB(midUCenter - halfTick, y2, midUCenter + halfTick, y3, id, TipoObstaculo.LinhaChamada);
                        var rectCima = ObstaculoRect.FromAABB(uMin, y3, uMax, vMax, id, TipoObstaculo.TextoAnotacao);
                        // Each band goes into both the shared _obstaculos and the caller's rects.
                        foreach (var r in new[] { rectBaixo, rectCentro, rectCima })
                        {
                            _obstaculos.Add(r);
                            rects.Add(r);
                        }
                    }
                    else
                    {
                        // This is the same 20/60/20 split, taken along u. It runs for elongated
                        // boxes whose width is at least their height.
                        double x2 = uMin + width * cutFrac;
                        double x3 = uMin + width * (1.0 - cutFrac);
                        double midVCenter = (vMin + vMax) * 0.5;
                        double halfTick = MmP(0.05);
                        var rectEsq = ObstaculoRect.FromAABB(uMin, vMin, x2, vMax, id, TipoObstaculo.TextoAnotacao);
                        var rectCentro = ObstaculoRect.FromAABB(x2, midVCenter - halfTick, x3, midVCenter + halfTick, id, TipoObstaculo.LinhaChamada);
                        var rectDir = ObstaculoRect.FromAABB(x3, vMin, uMax, vMax, id, TipoObstaculo.TextoAnotacao);
                        foreach (var r in new[] { rectEsq, rectCentro, rectDir })
                        {
                            _obstaculos.Add(r);
                            rects.Add(r);
                        }
                    }
                }
                else
                {
                    // A compact box becomes its four edges as leader segments of thickness
                    // MmP(0.05). They are traced from (uMin,vMin) around to (uMin,vMax) and back,
                    // and cropFiltro is passed to every call.
                    double espessura = MmP(0.05);
                    // The _obstaculos size is recorded so that whatever the four segment calls
                    // appended can be copied into rects afterwards.
                    int obstAntes = _obstaculos.Count;
                    AddSegmentoLeaderObstaculo(uMin, vMin, uMax, vMin, espessura, id, cropFiltro);
                    AddSegmentoLeaderObstaculo(uMax, vMin, uMax, vMax, espessura, id, cropFiltro);
                    AddSegmentoLeaderObstaculo(uMax, vMax, uMin, vMax, espessura, id, cropFiltro);
                    AddSegmentoLeaderObstaculo(uMin, vMax, uMin, vMin, espessura, id, cropFiltro);
                    rects.AddRange(_obstaculos.Skip(obstAntes).ToList());
                }
                // Returns true only when this call grew rects, so a crop or segment call that adds
                // nothing yields false.
                return rects.Count > rectsAntes;
            }
            catch { return false; }
        }

        /// <summary>
        /// Subdivide a BB de um SectionMarker vetorial em 3 segmentos (20%/60%/20%)
        /// pra evitar que o leader pegue a diagonal e cruze a label: as duas pontas
        /// viram obstáculos de texto e o miolo vira uma faixa fina de leader.
        ///
        /// Eixo mais largo manda:
        ///   • BB mais alta em Y: corta em Y (faixas horizontais).
        ///   • Caso contrário: corta em X (faixas verticais).
        /// </summary>
        // ---- Subdivisão de ElevationMarker em 4 quadrantes ----
        // A BB do marcador é dividida em 4 quadrantes ao redor do seu centro;
        // cada quadrante vira um obstáculo de texto.
        private int MapearElevationMarkerSubdividido(Autodesk.Revit.DB.Element el, (double, double, double, double)? cropFiltro)
        {
            try
            {
                // Uses the box for _view first and the model box as fallback. With neither
                // available, the method returns 0 and adds nothing.
                var bb = el.get_BoundingBox(_view) ?? el.get_BoundingBox(null);
                if (bb == null) return 0;

                // BbParaUv may produce no value. In that case the marker contributes nothing.
                var uvOpt = BbParaUv(bb);
                if (!uvOpt.HasValue) return 0;
                var (uMin, vMin, uMax, vMax) = uvOpt.Value;
                double width = uMax - uMin, height = vMax - vMin;
                // A marker smaller than MmP(1.0) on either side adds no obstacles.
                if (width < MmP(1.0) || height < MmP(1.0)) return 0;

                // The box is split around its centre into four equal quadrants. For example, u
                // 0..4 and v 0..2 give centre (2,1) and quadrants [0,2]×[0,1], [2,4]×[0,1],
                // [0,2]×[1,2] and [2,4]×[1,2].
                double uMid = (uMin + uMax) * 0.5;
                double vMid = (vMin + vMax) * 0.5;

                int added = 0;
                // The local helper counts each add. The method therefore returns 4 whenever all
                // four quadrants are added without an exception.
                void AddQuad((double, double, double, double) q)
                {
                    _obstaculos.Add(ObstaculoRect.FromAABB(
                        q.Item1, q.Item2, q.Item3, q.Item4,
                        Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id),
                        TipoObstaculo.TextoAnotacao));
                    added++;
                }
                AddQuad((uMin, vMin, uMid, vMid));
                AddQuad((uMid, vMin, uMax, vMid));
                AddQuad((uMin, vMid, uMid, vMax));
                AddQuad((uMid, vMid, uMax, vMax));
                return added;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Always splits a section marker into three obstacles, whatever its aspect ratio: two end
        /// text bands and a thin leader strip between them. It returns 3 after adding them, and 0
        /// when there is no box, the box is too small, or an exception occurs.
        /// </summary>
        private int MapearSectionMarkerSubdividido(Autodesk.Revit.DB.Element el, (double, double, double, double)? cropFiltro)
        {
            try
            {
                var bb = el.get_BoundingBox(_view) ?? el.get_BoundingBox(null);
                if (bb == null) return 0;
                var uvOpt = BbParaUv(bb);
                if (!uvOpt.HasValue) return 0;
                var (uMin, vMin, uMax, vMax) = uvOpt.Value;

                double width  = uMax - uMin;
                double height = vMax - vMin;
                if (width < MmP(1.0) || height < MmP(1.0)) return 0;

                // When height equals width, the comparison is false and the cut is taken along u.
                bool verticalCut = (height > width);   // separa em NORTE/SUL
                const double cutFrac = 0.20;           // corte de 20% em 20%/60%/20% — ~ espessura visual do losango

                if (verticalCut)
                {
                    // Vertical/diagonal-norte-sul: losango com ponta superior/inferior.
                    // Corta em H (em Y).
                    double y1 = vMin;
                    double y2 = vMin + height * cutFrac;
                    double y3 = vMin + height * (1.0 - cutFrac);
                    double y4 = vMax;

                    var rectNW = ObstaculoRect.FromAABB(uMin, y1, uMax, y2, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao);
                    double midUCenter = (uMin + uMax) * 0.5;
                    double halfTick = MmP(0.05);
                    var rectCenter = ObstaculoRect.FromAABB(midUCenter - halfTick, y2, midUCenter + halfTick, y3, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.LinhaChamada);
                    var rectSE = ObstaculoRect.FromAABB(uMin, y3, uMax, y4, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao);

                    _obstaculos.Add(rectNW);
                    _obstaculos.Add(rectCenter);
                    _obstaculos.Add(rectSE);
                }
                else
                {
                    // Horizontal/diagonal-leste-oeste: losango com ponta esquerda/direita.
                    // Corta em V (em X).
                    double x1 = uMin;
                    double x2 = uMin + width * cutFrac;
                    double x3 = uMin + width * (1.0 - cutFrac);
                    double x4 = uMax;

                    var rectNW = ObstaculoRect.FromAABB(x1, vMin, x2, vMax, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao);
                    double midVCenter = (vMin + vMax) * 0.5;
                    double halfTick = MmP(0.05);
                    var rectCenter = ObstaculoRect.FromAABB(x2, midVCenter - halfTick, x3, midVCenter + halfTick, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.LinhaChamada);
                    var rectSE = ObstaculoRect.FromAABB(x3, vMin, x4, vMax, Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao);

                    _obstaculos.Add(rectNW);
                    _obstaculos.Add(rectCenter);
                    _obstaculos.Add(rectSE);
                }

                // The return value is a fixed 3, matching the three rectangles added in either
                // branch.
                return 3;
            }
            catch { return 0; }
        }

        // ---- Decompõe um GeometryObject recursivamente aplicando transform acumulado.
        private int ProcessarGeometryObject(Autodesk.Revit.DB.GeometryObject go,
                                            Autodesk.Revit.DB.Transform tr,
                                            long id,
                                            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            // done sums the contributions: one per curve and one per solid whose box passes the
            // crop test. Nested instances add their children's totals.
            int done = 0;
            try
            {
                if (go is Autodesk.Revit.DB.GeometryInstance gi)
                {
                    // The accumulated transform is composed with the instance's own transform so
                    // that nested geometry maps into the outer coordinates.
                    var trComposto = tr.Multiply(gi.Transform);
                    Autodesk.Revit.DB.GeometryElement childGeom = null;
                    // Symbol geometry is tried first. Instance geometry is used only when symbol
                    // geometry is null or throws. Both are walked with trComposto.
                    try { childGeom = gi.GetSymbolGeometry(); } catch { }
                    if (childGeom == null)
                    {
                        try { childGeom = gi.GetInstanceGeometry(); } catch { }
                    }
                    if (childGeom == null) return done;
                    foreach (var childGo in childGeom)
                        done += ProcessarGeometryObject(childGo, trComposto, id, cropFiltro);
                    return done;
                }

                // A curve is reduced to the straight segment between its two endpoints, so an arc
                // becomes its chord. The segment uses thickness MmP(0.1).
                if (go is Autodesk.Revit.DB.Curve c)
                {
                    var p0 = tr.OfPoint(c.GetEndPoint(0));
                    var p1 = tr.OfPoint(c.GetEndPoint(1));
                    var (u0, v0) = UvDePt(p0);
                    var (u1, v1) = UvDePt(p1);
                    AddSegmentoLeaderObstaculo(u0, v0, u1, v1, MmP(0.1), id, cropFiltro);
                    done += 1;
                    return done;
                }

                if (go is Autodesk.Revit.DB.Solid solid)
                {
                    // Solid merece tratamento especial: gerar BBox retangular (AABB)
                    // ao redor (1 obstáculo TextoAnotacao em vez de 4 linhas). Aplica o
                    // transform para projetar pra coords da view.
                    try
                    {
                        // GetBoundingBox returns a box in the solid's local frame with its own
                        // Transform. Its corners are therefore mapped through tr ×
                        // solidBB.Transform.
                        var solidBB = solid.GetBoundingBox();
                        if (solidBB != null)
                        {
                            var trSolid = tr.Multiply(solidBB.Transform);
                            double solUMin = solidBB.Min.X, solVMin = solidBB.Min.Y, solWMin = solidBB.Min.Z;
                            double solUMax = solidBB.Max.X, solVMax = solidBB.Max.Y, solWMax = solidBB.Max.Z;
                            double uMin = double.MaxValue, vMin = double.MaxValue;
                            double uMax = double.MinValue, vMax = double.MinValue;
                            // All eight corners are projected because, once the box is
                            // transformed, the u,v extent can come from any corner.
                            var pts = new[]
                            {
                                new Autodesk.Revit.DB.XYZ(solUMin, solVMin, solWMin),
                                new Autodesk.Revit.DB.XYZ(solUMax, solVMin, solWMin),
                                new Autodesk.Revit.DB.XYZ(solUMin, solVMax, solWMin),
                                new Autodesk.Revit.DB.XYZ(solUMax, solVMax, solWMin),
                                new Autodesk.Revit.DB.XYZ(solUMin, solVMin, solWMax),
                                new Autodesk.Revit.DB.XYZ(solUMax, solVMin, solWMax),
                                new Autodesk.Revit.DB.XYZ(solUMin, solVMax, solWMax),
                                new Autodesk.Revit.DB.XYZ(solUMax, solVMax, solWMax),
                            };
                            foreach (var sPtWorld in pts)
                            {
                                var sPtT = trSolid.OfPoint(sPtWorld);
                                var (su, sv) = UvDePt(sPtT);
                                if (su < uMin) uMin = su;
                                if (sv < vMin) vMin = sv;
                                if (su > uMax) uMax = su;
                                if (sv > vMax) vMax = sv;
                            }
                            // This is the same strict overlap test against (left, bottom, right,
                            // top) used for the phantom twin. With no filter, the solid's box is
                            // always added.
                            bool filtrar = true;
                            if (cropFiltro.HasValue)
                            {
                                var (uCL, vTB, uCR, vTT) = cropFiltro.Value;
                                filtrar = uMax > uCL && uMin < uCR && vMax > vTB && vMin < vTT;
                            }
                            if (filtrar)
                            {
                                _obstaculos.Add(ObstaculoRect.FromAABB(uMin, vMin, uMax, vMax, id, TipoObstaculo.TextoAnotacao));
                                done++;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return done;
        }

        // ---- helper: tag é de coluna (Single/Multi-Category)? ----
        private bool TagEhDeColuna(Autodesk.Revit.DB.IndependentTag tg)
        {
            try
            {
                // Only tags whose type is a FamilySymbol with a Family can match. Any other type
                // returns false.
                var type = _doc.GetElement(tg.GetTypeId()) as Autodesk.Revit.DB.FamilySymbol;
                if (type?.Family == null) return false;
                var nomeFam = type.Family.Name ?? "";
                if (string.IsNullOrEmpty(nomeFam)) return false;
                // A match is any FAMS_TAG_COLUNA entry found as a case-insensitive substring of
                // the family name. The first hit returns true.
                foreach (var marc in FAMS_TAG_COLUNA)
                    if (nomeFam.IndexOf(marc, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }

        // ---- ElEhCaixaPorNome ----
        // Detecta se a instância é da FAMÍLIA tipicamente de caixa de inspeção:
        // passa se Family.Name OU Symbol.Name contém um marcador (case-insensitive).
        // Resultado memoizado por FamilySymbol.Id.
        private bool ElEhCaixaPorNome(Autodesk.Revit.DB.Element el)
        {
            try
            {
                if (!(el is Autodesk.Revit.DB.FamilyInstance fi)) return false;
                if (fi.Symbol == null) return false;
                long symId = Autodesk.Revit.DB.ElementIdCompat.ValorId(fi.Symbol.Id);
                // The cache is keyed by symbol id, so the name check runs once per type. False
                // results are cached as well.
                if (_cacheEhCaixaPorSym.TryGetValue(symId, out bool cached)) return cached;

                var nomeFam = fi.Symbol.Family?.Name ?? "";
                var nomeSym = fi.Symbol.Name ?? "";
                bool resultado = false;
                // Either the family name or the type name containing any MARCADORES_CAIXA entry,
                // ignoring case, marks the type.
                foreach (var m in MARCADORES_CAIXA)
                {
                    if (nomeFam.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0
                     || nomeSym.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                    { resultado = true; break; }
                }
                _cacheEhCaixaPorSym[symId] = resultado;
                return resultado;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // Pattern: checkbox Yes/No desligado na instância.
        // Detecta instâncias cuja família expõe um parâmetro Yes/No editável
        // e não-built-in que está em False (0) — o designer o desligou pra
        // esconder o componente.
        // ---------------------------------------------------------------
        private bool InstanciaTemCheckboxEmOff(Autodesk.Revit.DB.Element el)
        {
            try
            {
                if (!(el is Autodesk.Revit.DB.FamilyInstance fi)) return false;
                // Scans the instance's parameters and keeps those with integer storage, editable,
                // not built-in, and of Yes/No type. It returns true at the first one whose value
                // is 0. Nothing is cached, because the answer depends on this instance's values.
                foreach (Autodesk.Revit.DB.Parameter p in el.Parameters)
                {
                    try
                    {
                        if (p.StorageType != Autodesk.Revit.DB.StorageType.Integer) continue;
                        if (p.IsReadOnly) continue;
                        var def = p.Definition;
                        if (def == null) continue;
                        // built-in params têm BuiltInParameter != INVALID; userland customs = INVALID
                        if (def is Autodesk.Revit.DB.InternalDefinition idef
                            && idef.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                            continue;
                        bool ehBool = false;
                        // GetDataType may throw for some definitions. Such a parameter is treated
                        // as not Yes/No and skipped.
                        try { ehBool = def.GetDataType() == Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo; } catch { }
                        if (!ehBool) continue;
                        if (p.AsInteger() == 0) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        // ---------------------------------------------------------------
        // Pattern: visibility target. Detecta se a instância tem pelo menos
        // UM parâmetro Yes/No não-built-in (= controle de visibilidade
        // publicado pelo designer). Resultado memoizado por FamilySymbol.Id.
        // ---------------------------------------------------------------
        private bool InstanciaTemVisibilityParameter(Autodesk.Revit.DB.Element el)
        {
            try
            {
                if (!(el is Autodesk.Revit.DB.FamilyInstance fi)) return false;
                if (fi.Symbol == null) return false;
                long symId = Autodesk.Revit.DB.ElementIdCompat.ValorId(fi.Symbol.Id);
                // Unlike the checkbox check, read-only parameters are also counted and the value
                // is ignored. Only the presence of a custom Yes/No parameter matters.
                if (_cacheTemVisParamPorSym.TryGetValue(symId, out bool cached)) return cached;
                bool achou = false;
                foreach (Autodesk.Revit.DB.Parameter p in fi.Parameters)
                {
                    try
                    {
                        if (p.StorageType != Autodesk.Revit.DB.StorageType.Integer) continue;
                        var def = p.Definition;
                        if (def == null) continue;
                        if (def is Autodesk.Revit.DB.InternalDefinition idef
                            && idef.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                            continue;
                        bool ehBool = false;
                        try { ehBool = def.GetDataType() == Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo; } catch { }
                        if (!ehBool) continue;
                        // userland custom Y/N → visibility target
                        achou = true;
                        break;
                    }
                    catch { }
                }
                // The cache is keyed by symbol, so the first instance examined decides the answer
                // for every later instance of the same symbol.
                _cacheTemVisParamPorSym[symId] = achou;
                return achou;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // Pattern generalizado: instância tem solid que NÃO renderiza na view.
        // ---------------------------------------------------------------
        private bool InstanciaTemSolidOculto(Autodesk.Revit.DB.Element el)
        {
            try
            {
                // Extracts geometry twice, once limited to what _view shows and once including
                // non-visible objects. Returns true when the second pass finds more solids.
                int counted = ContarSolidsVisiveis(el, false);
                int total = ContarSolidsVisiveis(el, true);
                return total > counted;
            }
            catch { return false; }
        }

        private int ContarSolidsVisiveis(Autodesk.Revit.DB.Element el, bool incluirNaoVisiveis)
        {
            try
            {
                // Setting View makes the extraction follow _view. The flag decides whether objects
                // hidden in the view are included.
                var opts = new Autodesk.Revit.DB.Options
                {
                    View = _view,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = incluirNaoVisiveis,
                };
                var geom = el.get_Geometry(opts);
                if (geom == null) return 0;
                int n = 0;
                void Iter(Autodesk.Revit.DB.GeometryElement g)
                {
                    foreach (var go in g)
                    {
                        try
                        {
                            // Nested instances are walked through their symbol geometry.
                            // Transforms are not needed because only counts are collected.
                            if (go is Autodesk.Revit.DB.GeometryInstance gi)
                            {
                                var symGeom = gi.GetSymbolGeometry();
                                if (symGeom != null) Iter(symGeom);
                            }
                            else if (go is Autodesk.Revit.DB.Solid s)
                            {
                                // A solid counts only when it has at least one face and a volume
                                // above 1e-9, so empty solids are excluded.
                                if (s.Faces != null && s.Faces.Size > 0 && s.Volume > 0.000000001)
                                    n++;
                            }
                        }
                        catch { }
                    }
                }
                Iter(geom);
                return n;
            } catch { return 0; }
        }

        private static double AreaDoBb((double uMin, double vMin, double uMax, double vMax) bb)
        {
            var dU = bb.uMax - bb.uMin;
            var dV = bb.vMax - bb.vMin;
            // Written as !(d > 0) so that zero, negative and NaN extents all yield area 0.
            if (!(dU > 0) || !(dV > 0)) return 0;
            return dU * dV;
        }

        /// <summary>
        /// Returns the candidate with the largest positive area. Null and non-positive candidates
        /// are skipped, and the strict &gt; keeps the earlier one on a tie. For example, (0,0,2,3)
        /// and (0,0,3,2) both have area 6, so the first is returned. Returns null if no candidate
        /// qualifies.
        /// </summary>
        private (double, double, double, double)? MaiorAreaEntre(
            params (double, double, double, double)?[] candidatos)
        {
            (double, double, double, double)? melhor = null;
            double melhorArea = 0;
            foreach (var c in candidatos)
            {
                if (!c.HasValue) continue;
                var (a, b, cc, dd) = c.Value;
                double area = (cc - a) * (dd - b);
                if (area <= 0) continue;
                if (area > melhorArea)
                {
                    melhorArea = area;
                    melhor = c;
                }
            }
            return melhor;
        }

        // ---- Pattern: alguma subcategoria da categoria oculta na view ----
        private bool VistaTemAlgumaSubcatHidden(Autodesk.Revit.DB.BuiltInCategory cat)
        {
            try
            {
                // The enum value is used as the cache key. The cache holds one answer per
                // category, computed against the _view of the first call.
                long catId = (long)cat;
                if (_cacheSubcatHiddenPorCat.TryGetValue(catId, out bool cached)) return cached;

                var pai = Autodesk.Revit.DB.Category.GetCategory(_doc, cat);
                if (pai == null)
                {
                    // A category missing from the document is cached as having no hidden
                    // subcategory.
                    _cacheSubcatHiddenPorCat[catId] = false;
                    return false;
                }
                bool achou = false;
                foreach (Autodesk.Revit.DB.Category c in pai.SubCategories)
                {
                    if (c == null) continue;
                    try
                    {
                        // Errors from GetCategoryHidden on a single subcategory are skipped. The
                        // first hidden subcategory ends the scan.
                        if (_view.GetCategoryHidden(c.Id)) { achou = true; break; }
                    }
                    catch { }
                }
                _cacheSubcatHiddenPorCat[catId] = achou;
                return achou;
            }
            catch { return false; }
        }

        // Pattern generalizado: BB de uma instância calculado a partir dos
        // solids cujo GraphicsStyle/Subcategory está VISÍVEL na view.
        // Retorna null se nenhum solid visível → caller cai pro BB do pai.
        private (double, double, double, double)? BbDosSolidsVisiveisInstancia(Autodesk.Revit.DB.Element el)
        {
            // A null or invalid style, a missing style or category, or any error counts as
            // visible. Only a subcategory that _view explicitly hides excludes geometry.
            bool SubcatEhVisivel(ElementId styleId)
            {
                if (styleId == null || styleId == ElementId.InvalidElementId) return true;
                try
                {
                    var gs = _doc.GetElement(styleId) as GraphicsStyle;
                    var sub = gs?.GraphicsStyleCategory;
                    if (sub == null) return true;
                    return !_view.GetCategoryHidden(sub.Id);
                }
                catch { return true; }
            }

            try
            {
                // Non-visible objects are included so that the visibility decision rests on
                // subcategory hiding alone.
                var opts = new Options
                {
                    View = _view,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = true,
                };
                var geom = el.get_Geometry(opts);
                if (geom == null) return null;

                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool achou = false;

                // Maps each of the eight box corners through the box's own Transform and then the
                // accumulated xform, projects it to u,v, and widens the running min and max. achou
                // records that at least one corner was taken.
                void AcumularBb(Autodesk.Revit.DB.BoundingBoxXYZ bb, Transform xform)
                {
                    if (bb == null) return;
                    var bbT = bb.Transform;
                    foreach (double xw in new[] { bb.Min.X, bb.Max.X })
                    foreach (double yw in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double zw in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        var localPt = new XYZ(xw, yw, zw);
                        if (bbT != null) localPt = bbT.OfPoint(localPt);
                        if (xform != null) localPt = xform.OfPoint(localPt);
                        var (uu, vv) = UvDePt(localPt);
                        if (uu < uMin) uMin = uu;
                        if (uu > uMax) uMax = uu;
                        if (vv < vMin) vMin = vv;
                        if (vv > vMax) vMax = vv;
                        achou = true;
                    }
                }

                void Iterar(GeometryElement geomEl, Transform xform)
                {
                    foreach (var go in geomEl)
                    {
                        try
                        {
                            // A hidden style skips the whole object, including an instance and
                            // everything beneath it.
                            if (!SubcatEhVisivel(go.GraphicsStyleId)) continue;

                            if (go is GeometryInstance gi)
                            {
                                var sym = gi.GetSymbolGeometry();
                                if (sym != null)
                                {
                                    // A null xform stands for identity at the top level. The outer
                                    // transform is multiplied by the instance transform for each
                                    // nesting level.
                                    var acumT = (xform ?? Transform.Identity).Multiply(gi.Transform);
                                    Iterar(sym, acumT);
                                }
                                continue;
                            }
                            // Only solids with faces contribute, and each solid's own box is
                            // passed together with the accumulated xform. Other geometry, such as
                            // curves, is ignored.
                            if (go is Solid so && so.Faces != null && so.Faces.Size > 0)
                                AcumularBb(so.GetBoundingBox(), xform);
                        }
                        catch { }
                    }
                }

                Iterar(geom, null);
                // Returns null when no corner was accumulated, so an empty or fully hidden
                // instance yields no box.
                if (!achou) return null;
                return (uMin, vMin, uMax, vMax);
            }
            catch { return null; }
        }

    }
}
