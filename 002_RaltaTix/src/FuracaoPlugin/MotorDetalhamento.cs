/*
 * Places dimensions and tags for opening elements in a Revit plan view. Processar gathers duct and
 * pipe elements in the view whose name contains "Artemis_Furo", casts horizontal rays from each
 * one in an auxiliary 3D view to find the nearest structural face facing it, and records each
 * match as a CotaVirtual. The matches are grouped by struck element and direction and ordered
 * along the face. Each is then given a dimension-line offset that steps outward until its
 * approximate label box clears structural boxes and earlier labels. CriarCotaNoRevit then tries to
 * create one Revit dimension per match, all inside a single transaction that opens after the
 * helper 3D view is obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace FuracaoPlugin
{
    /// <summary>
    /// Holds the document, the plan view and the user options for one run; Processar is the only
    /// public entry point and shows its own result or error dialog.
    /// </summary>
    public class MotorDetalhamento
    {
        private Document _doc;
        private View _activeView;
        /// <summary>
        /// Starting distance, in feet, between an opening and its dimension line; it is also the
        /// fallback offset when no clear position is found.
        /// </summary>
        private double _baseOffsetFt; 
        /// <summary>
        /// InvalidElementId means that only hits on host-model elements count; any other value is
        /// the link instance whose elements are accepted as ray hits.
        /// </summary>
        private ElementId _targetLinkId;
        
        // Parâmetros de Raio de Busca para raios horizontais (esquerda/direita) - Distancia horizontal
        private const double DIST_MAX_M = 15.0; 
        /// <summary>
        /// Together with DIST_MAX_M, this bounds the ray hit distance in metres; hits closer than
        /// this are ignored, so the opening's own surroundings are not taken as the face.
        /// </summary>
        private const double DIST_MIN_M = 0.3;

        /// <summary>
        /// Working record for one planned dimension between an opening reference and a structural
        /// face, filled in two stages: ray casting sets the geometry, then the offset search sets
        /// OffsetResolvido, PosLinhaCota and RetTexto.
        /// </summary>
        private class CotaVirtual
        {
            public Element Furo { get; set; }
            /// <summary>
            /// The opening's curve midpoint projected to the view level's elevation; it is both the
            /// ray origin and the anchor for the dimension-line offset.
            /// </summary>
            public XYZ FuroPos { get; set; }
            public XYZ FacePos { get; set; }
            /// <summary>
            /// Unit vector from the opening toward the struck face; the dimension line runs along
            /// it, and the offset search moves the other way.
            /// </summary>
            public XYZ RayDir { get; set; }
            /// <summary>
            /// RayDir turned 90 degrees in plan, for example (1,0,0) gives (0,1,0); openings in a
            /// group are sorted by their position along this axis.
            /// </summary>
            public XYZ AxisAlongFace { get; set; }
            public double Distancia { get; set; }
            public Reference FuroRef { get; set; }
            public Reference StructRef { get; set; }
            public Element StructElem { get; set; }
            public bool IsSlab { get; set; }
            
            // Agrupador
            public string GrupoKey { get; set; }
            // O offset calculado pelo motor 2D
            public double OffsetResolvido { get; set; }
            // A posição onde a linha de cota deveria ir
            public XYZ PosLinhaCota { get; set; }
            // Retângulo projetado aproximado da fita de dimensão para o controle visual duplex
            public BBox2D RetTexto { get; set; }
        }

        /// <summary>
        /// Axis-aligned plan rectangle in feet; Z is ignored, so overlap is tested in X and Y only.
        /// </summary>
        private class BBox2D
        {
            public double MinX, MinY, MaxX, MaxY;
            public BBox2D(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
            }

            /// <summary>
            /// The comparisons are strict, so boxes that only touch at an edge still count as
            /// intersecting; a positive tolerance grows the other box on every side.
            /// </summary>
            public bool Intersects(BBox2D other, double tolerance = 0.0)
            {
                return !(MaxX < other.MinX - tolerance || 
                         MinX > other.MaxX + tolerance || 
                         MaxY < other.MinY - tolerance || 
                         MinY > other.MaxY + tolerance);
            }

            /// <summary>
            /// Example: center (10,5), width 2 and height 1 give X 9..11 and Y 4.5..5.5.
            /// </summary>
            public static BBox2D FromCenter(XYZ center, double width, double height)
            {
                return new BBox2D(
                    center.X - (width / 2),
                    center.Y - (height / 2),
                    center.X + (width / 2),
                    center.Y + (height / 2)
                );
            }
            
            /// <summary>
            /// Copies the Min and Max X and Y exactly as stored in the BoundingBoxXYZ and drops Z.
            /// </summary>
            public static BBox2D FromBoundingBox(BoundingBoxXYZ bb)
            {
                return new BBox2D(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
            }
        }

        public MotorDetalhamento(Document doc, View activeView, double baseOffsetCm, ElementId targetLinkId)
        {
            _doc = doc;
            _activeView = activeView;
            // Converts centimetres to feet through metres: 50 cm gives 0.5 m, and 0.5 / 0.3048 is
            // about 1.640 ft.
            _baseOffsetFt = baseOffsetCm / 100.0 / 0.3048; // Já vem convertido para pés aqui
            _targetLinkId = targetLinkId;
        }

        public void Processar(bool processarVigas, bool processarLajes, bool cotar, bool taguear)
        {
            try
            {
                // Offsets and rays are all built in plan coordinates at the level elevation, so
                // only ViewPlan views are accepted.
                if (!(_activeView is ViewPlan))
                {
                    TaskDialog.Show("ArtemisX", "Abra uma Planta Baixa 2D para detalhar.");
                    return;
                }

                // Only elements visible in the active view are collected, because the collectors
                // are scoped to _activeView.Id.
                var furos = new FilteredElementCollector(_doc, _activeView.Id)
                    .OfClass(typeof(Duct)).WhereElementIsNotElementType().Where(x => x.Name.Contains("Artemis_Furo"))
                    .Concat(new FilteredElementCollector(_doc, _activeView.Id)
                    .OfClass(typeof(Pipe)).WhereElementIsNotElementType().Where(x => x.Name.Contains("Artemis_Furo")))
                    .ToList();

                if (furos.Count == 0)
                {
                    TaskDialog.Show("ArtemisX", "Nenhum furo encontrado nesta vista.");
                    return;
                }

                // Called before the main transaction starts, because it may open and commit its
                // own Transaction, and Revit does not allow a second transaction to start while
                // one is open.
                View3D view3D = ObterOuCriarView3DAuxiliar();
                if (view3D == null) 
                {
                    TaskDialog.Show("ArtemisX", "Erro ao criar 3D auxiliar.");
                    return;
                }

                int totalCotas = 0;
                int totalTags = 0;

                // If an exception escapes before Commit, disposing the started transaction rolls
                // back every tag and dimension from this run.
                using (Transaction t = new Transaction(_doc, "Detalhamento de Furos (2D)"))
                {
                    t.Start();
                    try
                    {
                        // Turning off the section box and temporary hide/isolate lets the
                        // intersector see the whole model; these view changes are committed with
                        // the rest, and failures are ignored.
                        if (view3D.IsSectionBoxActive) view3D.IsSectionBoxActive = false;
                        if (view3D.IsTemporaryHideIsolateActive())
                            view3D.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    }
                    catch { }

                    // Rays stop only on faces of framing, floors, columns, walls and foundations,
                    // including those inside Revit links because FindReferencesInRevitLinks is
                    // set.
                    ReferenceIntersector intersector = new ReferenceIntersector(
                        new ElementMulticategoryFilter(new List<BuiltInCategory> { 
                            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns, BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralFoundation 
                        }),
                        FindReferenceTarget.Face, view3D
                    ) { FindReferencesInRevitLinks = true };

                    // A view without an associated level projects ray origins to elevation 0.
                    double levelElev = _activeView.GenLevel != null ? _activeView.GenLevel.Elevation : 0.0;
                    double minDist = DIST_MIN_M / 0.3048;
                    double maxDist = DIST_MAX_M / 0.3048;
                    // Label sizes are scaled by the view scale so that they match printed size; a
                    // non-positive scale falls back to 50.
                    int scale = _activeView.Scale > 0 ? _activeView.Scale : 50;
                    
                    // At scale 50: 0.006*50/0.3048 is about 0.984 ft and altura is about 0.492 ft;
                    // adding deslocView (about 0.328 ft) gives about 1.312 ft and 0.820 ft.
                    double baseTextHeight = 0.006 * scale / 0.3048;
                    double altura = 0.003 * scale / 0.3048;
                    double deslocView = 0.002 * scale / 0.3048;
                    
                    baseTextHeight += deslocView;
                    altura += deslocView;

                    // The search step is 1.2 times the label height, with a floor of 0.16 ft:
                    // scale 50 gives about 0.984 ft, while scale 1 gives about 0.0197 ft, which is
                    // raised to 0.16.
                    double gapCota = altura * 1.2;
                    if (gapCota < 0.16) gapCota = 0.16;

                    List<CotaVirtual> cotasVirtuais = new List<CotaVirtual>();

                    foreach (var furo in furos)
                    {
                        // Only openings whose location is a straight line are handled; point-based
                        // or arc elements are skipped.
                        LocationCurve lc = furo.Location as LocationCurve;
                        Line lineCurve = lc != null ? lc.Curve as Line : null;
                        if (lineCurve == null) continue;

                        // A line whose direction has |Z| above 0.5 (more than 30 degrees from
                        // horizontal) is treated as a slab opening; a vertical (0,0,1) line is a
                        // slab opening.
                        bool isSlab = Math.Abs(lineCurve.Direction.Z) > 0.5;
                        if (isSlab && !processarLajes) continue;
                        if (!isSlab && !processarVigas) continue;

                        XYZ curveCenter = lineCurve.Evaluate(0.5, true);
                        XYZ centerPlano = new XYZ(curveCenter.X, curveCenter.Y, levelElev);

                        // Taguear
                        if (taguear)
                        {
                            try {
                                // The tag is placed without a leader at the projected midpoint; a
                                // failed tag is skipped silently and is not counted.
                                IndependentTag tag = IndependentTag.Create(_doc, _activeView.Id, new Reference(furo), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, centerPlano);
                                totalTags++;
                            } catch { }
                        }

                        if (cotar)
                        {
                            if (isSlab)
                            {
                                // Lajes: dispara em 4 direções PARALELAS ao plano horizontal (sem componente Z).
                                var rightHit = LancarRaio(intersector, centerPlano, XYZ.BasisX, minDist, maxDist);
                                var leftHit = LancarRaio(intersector, centerPlano, -XYZ.BasisX, minDist, maxDist);
                                var upHit = LancarRaio(intersector, centerPlano, XYZ.BasisY, minDist, maxDist);
                                var downHit = LancarRaio(intersector, centerPlano, -XYZ.BasisY, minDist, maxDist);

                                // A slab opening can get two dimensions, the nearest hit along X
                                // and the nearest along Y; a beam opening gets at most one, the
                                // nearest of all four directions.
                                var bestX = EscolherMaisProximo(rightHit, leftHit);
                                var bestY = EscolherMaisProximo(upHit, downHit);

                                // The group key records the winning direction, for example a hit
                                // toward -X gives "X-".
                                if (bestX.hit != null) ConstruirCotaVirtual(cotasVirtuais, furo, centerPlano, bestX, true, bestX.dir.X > 0 ? "X+" : "X-", baseTextHeight, altura);
                                if (bestY.hit != null) ConstruirCotaVirtual(cotasVirtuais, furo, centerPlano, bestY, true, bestY.dir.Y > 0 ? "Y+" : "Y-", baseTextHeight, altura);
                            }
                            else
                            {
                                // Vigas: dispara raio apenas horizontal (X e Y)
                                XYZ[] directions = { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY };
                                var bestViga = (dir: (XYZ)null, hit: (ReferenceWithContext)null, hitRef: (Reference)null);

                                foreach (var dir in directions)
                                {
                                    var h = LancarRaio(intersector, centerPlano, dir, minDist, maxDist);
                                    // Strict less-than keeps the earlier direction on ties, so +X
                                    // wins over -X, then +Y, then -Y at equal distance.
                                    if (h.hit != null && (bestViga.hit == null || h.hit.Proximity < bestViga.hit.Proximity))
                                        bestViga = h;
                                }
                                if (bestViga.hit != null)
                                {
                                    string gKey = Math.Abs(bestViga.dir.X) > 0.9 ? (bestViga.dir.X > 0 ? "X+" : "X-") : (bestViga.dir.Y > 0 ? "Y+" : "Y-");
                                    ConstruirCotaVirtual(cotasVirtuais, furo, centerPlano, bestViga, false, gKey, baseTextHeight, altura);
                                }
                            }
                        }
                    }

                    // Depois que temos as String de cotas criadas, executar o duplex/quádruplex 2D BBox.
                    var bbWalls = ColetarBoundingBoxesEstruturas();
                    // Opening boxes are obstacles too, so labels avoid lying over any collected
                    // opening, including the one being dimensioned.
                    var bbCotas = furos.Select(ObterBoundingBoxNaVista).Where(b => b != null).Select(b => BBox2D.FromBoundingBox(b)).ToList(); // Furos
                    // Label rectangles already accepted in this run; each later placement checks
                    // against them, so the processing order decides who yields.
                    var bbAnteriores = new List<BBox2D>();

                    // Agrupar e ordenar
                    var cotasOrdenadas = cotasVirtuais
                        .GroupBy(v => $"{ElementIdCompat.ValorId(ResolverEidEstrutura(v.StructRef))}_{v.GrupoKey}")
                        .SelectMany(g => g.OrderBy(v => v.FuroPos.DotProduct(v.AxisAlongFace))).ToList();

                    foreach (var cota in cotasOrdenadas)
                    {
                        // Each dimension searches from the base offset outward in gapCota steps
                        // until degAlt passes maxLimitFt.
                        double degAlt = _baseOffsetFt;
                        double maxLimitFt = 13.123359580052492;
                        XYZ melhorPos = null;
                        BBox2D melhorRet = null;
                        double melhorOff = _baseOffsetFt;
                        int minColisoes = int.MaxValue;

                        while (degAlt <= maxLimitFt)
                        {
                            // Gerar o offset pro Linha Cota
                            XYZ vPos = cota.FuroPos + (-cota.RayDir * degAlt);
                            
                            // Retângulo 2D ocupado da etiqueta textual simulada
                            // 6mm x 3mm convertido pra ft
                            double gapTxt = Math.Abs(cota.AxisAlongFace.X) > 0.9 ? baseTextHeight : altura; // This isn't exact bounding but works for projection mapping
                            double gapTxtH = Math.Abs(cota.AxisAlongFace.X) > 0.9 ? altura : baseTextHeight;
                            
                            var rectTexto = BBox2D.FromCenter(vPos, gapTxt, gapTxtH);

                            // Overlap with a structural box rules the position out completely;
                            // conflicts count at most 2 (earlier labels, openings) and only rank
                            // positions that are clear of structure.
                            bool inter = bbWalls.Any(b => rectTexto.Intersects(b));
                            var conflitos = 0;

                            if (bbAnteriores.Any(o => rectTexto.Intersects(o))) conflitos++;
                            if (bbCotas.Any(b => rectTexto.Intersects(b))) conflitos++;

                            if (!inter)
                            {
                                // The first position with no conflicts at all is taken at once and
                                // registered in bbAnteriores.
                                if (conflitos == 0)
                                {
                                    // Nivel 1: Ideal e Sem colisões com estruturas ou anotações
                                    cota.OffsetResolvido = degAlt;
                                    cota.PosLinhaCota = vPos;
                                    cota.RetTexto = rectTexto;
                                    bbAnteriores.Add(rectTexto);
                                    melhorPos = null; // Encerra
                                    break;
                                }
                                else if (conflitos < minColisoes)
                                {
                                    // Nivel 2: Colisão textual, mas guarda como fallback minimalista se não chegar no nivel3 OK
                                    minColisoes = conflitos;
                                    melhorPos = vPos;
                                    melhorRet = rectTexto;
                                    melhorOff = degAlt;
                                }
                            }
                            
                            // Incrementa offset de busca
                            degAlt += gapCota; 
                        }

                        // Still null here means the loop ended without a zero-conflict position.
                        if (cota.PosLinhaCota == null)
                        {
                            if (melhorPos != null)
                            {
                                // Nivel 2: Salva o Offset mínimo achado (retorno Fallback sem conflitos de estrutura)
                                cota.OffsetResolvido = melhorOff;
                                cota.PosLinhaCota = melhorPos;
                                cota.RetTexto = melhorRet;
                                bbAnteriores.Add(melhorRet);
                            }
                            else
                            {
                                // Nivel 3: Nada deu certo, manda no primeiro slot o offset base padrão (sujo, pode gerar texto- surpresa mas não falha fatal)
                                XYZ vPos = cota.FuroPos + (-cota.RayDir * _baseOffsetFt);
                                cota.OffsetResolvido = _baseOffsetFt;
                                cota.PosLinhaCota = vPos;
                            }
                        }
                    }

                    // Escrevendo finalmente as Cotas Nativas translacionadas com o Offset lido
                    foreach (var cota in cotasOrdenadas)
                    {
                        if (cota.PosLinhaCota != null)
                        {
                            // Creation failures return false and are left out of the count, while
                            // the other dimensions still go ahead.
                            if (CriarCotaNoRevit(cota)) totalCotas++;
                        }
                    }

                    t.Commit();
                }

                TaskDialog.Show("ArtemisX BIM", $"Detalhamento Concluído!\n\nCotas geradas: {totalCotas}\nTags inseridas: {totalTags}");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Erro Motor 2D", "Ocorreu um erro ao gerar o detalhamento.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Builds a 1 ft dimension line centred on PosLinhaCota along the ray, spanning the opening
        /// reference and the struck face reference, and returns whether a Dimension was created.
        /// </summary>
        private bool CriarCotaNoRevit(CotaVirtual v)
        {
            try
            {
                double leader = 0.5;
                XYZ pMin = v.PosLinhaCota - v.RayDir * leader;
                XYZ pMax = v.PosLinhaCota + v.RayDir * leader;

                // Line.CreateBound throws for curves shorter than the document's short-curve
                // tolerance, so such lines return false first.
                if (pMin.DistanceTo(pMax) < 0.017) return false;

                Line dimLine = Line.CreateBound(pMin, pMax);
                ReferenceArray refArray = new ReferenceArray();
                refArray.Append(v.FuroRef);
                refArray.Append(v.StructRef);

                // Revit measures between the two references and places the line through dimLine,
                // so only its position and direction matter, not its length.
                Dimension dim = _doc.Create.NewDimension(_activeView, dimLine, refArray);
                if (dim == null) return false;

                _doc.Regenerate();
                try
                {
                    // The dimension is moved 0.01 ft away from the face and straight back, with a
                    // regeneration after each move, so its final place is unchanged; failures here
                    // do not undo the dimension.
                    XYZ nudgeAlongRay = -v.RayDir * 0.01;
                    ElementTransformUtils.MoveElement(_doc, dim.Id, nudgeAlongRay);
                    _doc.Regenerate();
                    ElementTransformUtils.MoveElement(_doc, dim.Id, -nudgeAlongRay);
                    _doc.Regenerate();
                }
                catch { }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns plan boxes of framing and column elements used as no-go areas for labels; walls,
        /// floors and foundations are not included, unlike in the ray filter.
        /// </summary>
        private List<BBox2D> ColetarBoundingBoxesEstruturas()
        {
            var result = new List<BBox2D>();
            var cats = new List<BuiltInCategory> { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns };

            try
            {
                var hostElems = new FilteredElementCollector(_doc, _activeView.Id)
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .WhereElementIsNotElementType().ToList();
                foreach (var e in hostElems)
                {
                    // Pegar BB no contexto da View
                    var bb = e.get_BoundingBox(_activeView);
                    if (bb != null) result.Add(BBox2D.FromBoundingBox(bb));
                }
            }
            catch { }

            try
            {
                // Every loaded link contributes boxes, not only _targetLinkId; unloaded links
                // return a null document and are skipped.
                var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                foreach (var link in links)
                {
                    var lDoc = link?.GetLinkDocument();
                    if (lDoc == null) continue;
                    
                    var transLink = link.GetTotalTransform();
                    
                    var linkElems = new FilteredElementCollector(lDoc)
                        .WherePasses(new ElementMulticategoryFilter(cats))
                        .WhereElementIsNotElementType().ToList();

                    foreach (var e in linkElems)
                    {
                        // Boxes are taken in link coordinates; only the Min and Max corners are
                        // mapped into the host, then reordered by component so each BBox2D still
                        // has Min at or below Max.
                        var bb = e.get_BoundingBox(null);
                        if (bb == null) continue;

                        XYZ mapMin = transLink.OfPoint(bb.Min);
                        XYZ mapMax = transLink.OfPoint(bb.Max);
                        
                        result.Add(new BBox2D(Math.Min(mapMin.X, mapMax.X), Math.Min(mapMin.Y, mapMax.Y), Math.Max(mapMin.X, mapMax.X), Math.Max(mapMin.Y, mapMax.Y)));
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Adds a CotaVirtual for one ray hit, or nothing when there is no hit or the opening has
        /// no usable reference for that direction.
        /// </summary>
        private void ConstruirCotaVirtual(List<CotaVirtual> lista, Element furo, XYZ centerPlano, (XYZ dir, ReferenceWithContext hit, Reference hitRef) info, bool isSlab, string grupoKey, double larguraTexto, double alturaTexto)
        {
            if (info.hit == null) return;
            Reference furoRef = ObterEixoFuro(furo, info.dir);
            if (furoRef == null) return;

            Reference structRef = info.hit.GetReference();
            Element structElem = ResolverElementoEstrutura(structRef);
            XYZ rayDir = info.dir.Normalize();
            // A quarter turn in plan: rayDir (0,-1,0) gives alongFace (1,0,0).
            XYZ alongFace = new XYZ(-rayDir.Y, rayDir.X, 0).Normalize();
            // The hit point on the face is the origin plus the hit distance along the ray.
            XYZ facePos = centerPlano + (rayDir * info.hit.Proximity);

            lista.Add(new CotaVirtual
            {
                Furo = furo,
                FuroPos = centerPlano, // Passamos o base de origem
                FacePos = facePos,
                RayDir = rayDir,
                AxisAlongFace = alongFace,
                Distancia = info.hit.Proximity,
                FuroRef = furoRef,
                StructRef = structRef,
                StructElem = structElem,
                IsSlab = isSlab,
                GrupoKey = grupoKey
            });
        }

        // =====================================================================
        // Funções de Auxílio da API do Revit
        // =====================================================================

        private (XYZ dir, ReferenceWithContext hit, Reference hitRef) LancarRaio(
            ReferenceIntersector intersector,
            XYZ origin, XYZ ray, 
            double minDist, double maxDist)
        {
            try
            {
                // Returns every face hit along the ray; the filters below keep the nearest hit
                // that passes all of them, and hitRef is always returned null.
                IList<ReferenceWithContext> referencesWithContext = intersector.Find(origin, ray);
                if (referencesWithContext == null) return (ray, null, null);
                
                var candidates = referencesWithContext
                    .Where(h => h != null)
                    // Revit Link filter
                    .Where(h =>
                    {
                        Reference r = h.GetReference();
                        // A link hit's ElementId is the link instance, so comparing it with
                        // _targetLinkId keeps hits from that one link only.
                        if (_targetLinkId == ElementId.InvalidElementId)
                            return r.LinkedElementId == ElementId.InvalidElementId;
                        else
                            return r.ElementId == _targetLinkId;
                    })
                    .Where(h => h.Proximity >= minDist && h.Proximity <= maxDist)
                    .Where(h => HitEhFaceEstruturalRelevante(h, ray))
                    .OrderBy(h => h.Proximity)
                    .FirstOrDefault();

                return (ray, candidates, null);
            }
            catch { return (ray, null, null); }
        }

        /// <summary>
        /// Rejects planar faces that are near horizontal (|normal Z| above 0.85) or that do not
        /// face back toward the ray; non-planar faces and lookup failures count as relevant.
        /// </summary>
        private bool HitEhFaceEstruturalRelevante(ReferenceWithContext hit, XYZ rayDir)
        {
            try {
                Reference r = hit.GetReference();
                Element elem = ResolverElementoEstrutura(r);
                if (elem == null) return false;
                GeometryObject geomObj = elem.GetGeometryObjectFromReference(r);
                if (geomObj is PlanarFace pf)
                {
                    if (Math.Abs(pf.FaceNormal.Z) > 0.85) return false;
                    // The normal must point against the ray: ray +X with normal (-1,0,0) gives -1
                    // and is accepted, normal (1,0,0) gives 1 and is rejected, and a dot of -0.02
                    // is also rejected.
                    if (pf.FaceNormal.Normalize().DotProduct(rayDir.Normalize()) > -0.05) return false;
                    return true;
                }
                return true;
            } catch { return true; }
        }

        /// <summary>
        /// Returns the tuple with the smaller hit distance, preferring a on ties; when both hits
        /// are null, b is returned unchanged.
        /// </summary>
        private (XYZ dir, ReferenceWithContext hit, Reference hitRef) EscolherMaisProximo(
            (XYZ dir, ReferenceWithContext hit, Reference hitRef) a,
            (XYZ dir, ReferenceWithContext hit, Reference hitRef) b)
        {
            if (a.hit == null) return b;
            if (b.hit == null) return a;
            return (a.hit.Proximity <= b.hit.Proximity) ? a : b;
        }

        private ElementId ResolverEidEstrutura(Reference r)
        {
            if (r == null) return ElementId.InvalidElementId;
            // Link references carry the element's id inside the link in LinkedElementId; host
            // references carry it in ElementId.
            return (r.LinkedElementId != ElementId.InvalidElementId) ? r.LinkedElementId : r.ElementId;
        }

        /// <summary>
        /// Finds the element behind a reference, looking inside the link document for link hits; it
        /// returns null if the link is unloaded or the lookup throws.
        /// </summary>
        private Element ResolverElementoEstrutura(Reference r)
        {
            try
            {
                if (r == null) return null;
                if (r.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = _doc.GetElement(r.ElementId) as RevitLinkInstance;
                    return link?.GetLinkDocument()?.GetElement(r.LinkedElementId);
                }
                return _doc.GetElement(r.ElementId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks for a reference on the opening in three passes: first any geometry line with a
        /// reference, including non-visible objects; then a cylindrical face; then a planar face
        /// whose normal is within about 26 degrees of the ray axis, either sign.
        /// </summary>
        private Reference ObterEixoFuro(Element furo, XYZ rayDir)
        {
            Options opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = _activeView };
            GeometryElement geomEl = furo.get_Geometry(opt);
            
            if (geomEl != null)
            {
                foreach (GeometryObject obj in geomEl)
                {
                    if (obj is Line l && l.Reference != null) return l.Reference;
                }
            }

            // The face passes run on visible geometry only, and solids nested in a
            // GeometryInstance are read from the first solid in its instance geometry.
            opt.IncludeNonVisibleObjects = false;
            geomEl = furo.get_Geometry(opt);
            
            if (geomEl != null)
            {
                foreach (GeometryObject obj in geomEl)
                {
                    Solid s = obj as Solid;
                    if (s == null && obj is GeometryInstance gi) s = gi.GetInstanceGeometry().FirstOrDefault(g => g is Solid) as Solid;
                    if (s != null)
                    {
                        foreach (Face f in s.Faces)
                        {
                            if (f is CylindricalFace cf && cf.Reference != null) return cf.Reference;
                        }
                    }
                }
            }

            if (geomEl != null)
            {
                foreach (GeometryObject obj in geomEl)
                {
                    Solid s = obj as Solid;
                    if (s == null && obj is GeometryInstance gi) s = gi.GetInstanceGeometry().FirstOrDefault(g => g is Solid) as Solid;
                    if (s != null)
                    {
                        foreach (Face f in s.Faces)
                        {
                            if (f is PlanarFace pf && pf.Reference != null && Math.Abs(pf.FaceNormal.DotProduct(rayDir)) > 0.90)
                                return f.Reference;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reuses a non-template 3D view named "3D Artemis" (any case), or creates an isometric one
        /// from the first 3D view type; returns null if no such type exists, and Processar then
        /// stops.
        /// </summary>
        private View3D ObterOuCriarView3DAuxiliar()
        {
            var all = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>();
            var existing = all.FirstOrDefault(v => v.Name.Equals("3D Artemis", StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            if (existing != null) return existing;

            using (Transaction t = new Transaction(_doc, "Criar 3D Auxiliar Artemis"))
            {
                t.Start();
                var viewFamilyType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewFamilyType != null)
                {
                    existing = View3D.CreateIsometric(_doc, viewFamilyType.Id);
                    // A failed rename keeps the new view under its default name, so a later run
                    // will not find it and creates another.
                    try { existing.Name = "3D Artemis"; } catch { }
                }
                t.Commit();
            }
            return existing;
        }
        
        /// <summary>
        /// Can return null for elements with no box in the view; the caller drops those.
        /// </summary>
        private BoundingBoxXYZ ObterBoundingBoxNaVista(Element f) => f.get_BoundingBox(_activeView);
        /// <summary>
        /// Builds the same struck-element and direction key that the grouping in Processar uses.
        /// </summary>
        private string ObterChaveGrupo(CotaVirtual v) => $"{ElementIdCompat.ValorId(ResolverEidEstrutura(v.StructRef))}_{v.GrupoKey}";
    }
}
