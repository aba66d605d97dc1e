/*
 * Places pipe tags in a Revit view, working in the view's 2D UV plane. Element geometry and
 * bounding boxes are projected with UvDePt, and tag centres are kept inside the view limits
 * `_viewUv` using the half-tag sizes `_meiaU`/`_meiaV`. Collision checks test each candidate tag
 * rectangle, widened by `_margem`, against the shared `_obstaculos` list and against tags already
 * placed. PosicionarIndividual writes a position onto each TuboEntry. OrganizarGrupos clusters
 * nearby pipes and scores alternative layouts, keeping those individual positions as a fallback.
 * InserirTags then creates the IndependentTag elements from the `uTag`/`vTag` values stored on
 * each entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ElementId = Autodesk.Revit.DB.ElementId;
using Line = Autodesk.Revit.DB.Line;
using Transform = Autodesk.Revit.DB.Transform;
using Txn = Autodesk.Revit.DB.Transaction;
using System;
using System.IO.Compression;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using Artemis.BackEnd;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ── Helpers espaciais ─────────────────────────────────────────────────

        /// <summary>
        /// Calcula a bounding box visível de um elemento na view atual em coordenadas UV.
        /// Percorre sólidos, curvas e malhas, desdobrando GeometryInstances, e converte
        /// tudo para UV. IncludeNonVisibleObjects=false restringe a geometria ao que é
        /// visível na view.
        /// Retorna null se o elemento não produzir geometria válida na view.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? BbVisivelEmUv(Element el)
        {
            // Any exception while extracting or walking the geometry makes the method return null
            // instead of propagating.
            try
            {
                // Setting View makes Revit return the geometry as that view represents it, so the
                // bounds reflect what is drawn there rather than the full model element.
                var opts = new Options
                {
                    View = _view,
                    ComputeReferences = false,
                    // false = restringe à geometria visível na view atual
                    IncludeNonVisibleObjects = false
                };

                // An element with no geometry in this view yields null straight away.
                var geomEl = el.get_Geometry(opts);
                if (geomEl == null) return null;

                // The bounds start at the opposite extremes so the first projected point sets both
                // min and max. If nothing is accumulated, uMin stays at MaxValue, which is tested
                // at the end.
                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                // Projects all eight corners of a box into UV instead of just Min and Max. A box
                // that is rotated relative to the view can have its extreme UV values at any
                // corner.
                void Acumular(BoundingBoxXYZ bb, Transform xform)
                {
                    if (bb == null) return;
                    var bbTransform = bb.Transform;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                            {
                                XYZ pt = new XYZ(x, y, z);
                                // The box's own Transform is applied first, taking the corner into
                                // geometry coordinates, and the accumulated instance transform
                                // second. Swapping the order would place rotated or offset boxes
                                // wrongly.
                                if (bbTransform != null) pt = bbTransform.OfPoint(pt);
                                if (xform != null) pt = xform.OfPoint(pt);
                                double u, v;
                                (u, v) = UvDePt(pt);
                                if (u < uMin) uMin = u;
                                if (u > uMax) uMax = u;
                                if (v < vMin) vMin = v;
                                if (v > vMax) vMax = v;
                            }
                }

                // Recursive walk of the geometry tree. A null xform means the coordinates are
                // already in model space, which is the case at the top level.
                void Iterar(GeometryElement geomEl, Transform xform)
                {
                    foreach (GeometryObject obj in geomEl)
                    {
                        // Each object has its own try, so one failing object is skipped and
                        // contributes no points, while the remaining objects are still measured.
                        try
                        {
                            if (obj is GeometryInstance inst)
                            {
                                GeometryElement symGeo = inst.GetSymbolGeometry();
                                if (symGeo != null)
                                {
                                    // Composes the outer transform with the instance's transform
                                    // so nested instances end up in model coordinates. At the top
                                    // level Identity stands in for null, so the first nested level
                                    // uses inst.Transform alone.
                                    Transform combTransform = (xform ?? Transform.Identity)
                                        .Multiply(inst.Transform);
                                    Iterar(symGeo, combTransform);
                                }
                            }
                            else if (obj is Solid solid && solid.Faces?.Size > 0)
                            {
                                // Only solids with at least one face are measured, through their
                                // bounding box, so empty solids do not widen the bounds.
                                Acumular(solid.GetBoundingBox(), xform);
                            }
                            else if (obj is Curve curve)
                            {
                                // For a curve only its two endpoints are projected, so points
                                // along a curved segment between them do not widen the bounds.
                                var c0 = curve.GetEndPoint(0);
                                var c1 = curve.GetEndPoint(1);
                                foreach (var pt in new[] { c0, c1 })
                                {
                                    var ptWorld = xform != null ? xform.OfPoint(pt) : pt;
                                    var (u, v) = UvDePt(ptWorld);
                                    if (u < uMin) uMin = u;
                                    if (u > uMax) uMax = u;
                                    if (v < vMin) vMin = v;
                                    if (v > vMax) vMax = v;
                                }
                            }
                            else if (obj is Mesh mesh)
                            {
                                // Every mesh vertex is transformed and projected individually.
                                int nVtx = mesh.Vertices.Count;
                                for (int vi = 0; vi < nVtx; vi++)
                                {
                                    var vtx = mesh.Vertices[vi];
                                    var vtxWorld = xform != null ? xform.OfPoint(vtx) : vtx;
                                    var (u, v) = UvDePt(vtxWorld);
                                    if (u < uMin) uMin = u;
                                    if (u > uMax) uMax = u;
                                    if (v < vMin) vMin = v;
                                    if (v > vMax) vMax = v;
                                }
                            }
                        }
                        catch { }
                    }
                }

                Iterar(geomEl, null);

                // No point was accumulated, for example when every object failed or was filtered
                // out, so the caller gets null rather than an inverted box.
                if (uMin == double.MaxValue) return null;
                return (uMin, vMin, uMax, vMax);
            }
            catch { return null; }
        }

        /// <summary>Converte uma Bounding Box 3D para tupla (uMin, vMin, uMax, vMax) em UV.</summary>
        private (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            // Null input gives null. Min and Max are projected exactly as stored, without applying
            // bb.Transform as Acumular does.
            if (bb == null) return null;
            var cantos = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };
            // Same min/max sweep over the eight corners. Here a result is always returned once bb
            // is non-null.
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (var pt in cantos)
            {
                var (u, v) = UvDePt(pt);
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }
            return (uMin, vMin, uMax, vMax);
        }

        /// <summary>
        /// Bounding box UV de uma BoundingBoxXYZ, opcionalmente transformada por um Transform.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            // The result is not nullable: bbx must not be null, because its Min and Max are read
            // unguarded. Each corner goes through xform when one is given, then through UvDePt.
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
                foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        XYZ pt = xform != null ? xform.OfPoint(new XYZ(x, y, z)) : new XYZ(x, y, z);
                        var (u, v) = UvDePt(pt);
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
            return (uMin, vMin, uMax, vMax);
        }

        /// <summary>
        /// Limita (u, v) para dentro da view, usando meia-tag como margem.
        /// </summary>
        private (double u, double v) ClampUv(double u, double v)
        {
            // Em plantas não há clamp.
            if (_ehPlanta) return (u, v);

            // Without known view limits the position is returned unchanged.
            if (_viewUv == null) return (u, v);
            var (uMin, vMin, uMax, vMax) = _viewUv.Value;
            // Keeps the centre at least half a tag from each edge so the whole tag stays inside.
            // Example: view U from 0 to 10, `_meiaU` = 1, u = 9.5 gives Min(9.5, 9) = 9, then
            // Max(1, 9) = 9. If the view is narrower than one tag, the outer Max wins and the
            // centre lands at uMin + `_meiaU`.
            u = Math.Max(uMin + _meiaU, Math.Min(u, uMax - _meiaU));
            v = Math.Max(vMin + _meiaV, Math.Min(v, vMax - _meiaV));
            return (u, v);
        }

        /// <summary>
        /// Retorna true se a tag centrada em (uC, vC) ultrapassa algum limite da view.
        /// </summary>
        private bool ForaDaVista(double uC, double vC)
        {
            // Returns true if any edge of the tag passes a view edge. Unlike ContarConflitos it
            // adds no `_margem`, and with unknown limits nothing counts as outside.
            if (_viewUv == null) return false;
            var (uMin, vMin, uMax, vMax) = _viewUv.Value;
            return uC - _meiaU < uMin || uC + _meiaU > uMax
                || vC - _meiaV < vMin || vC + _meiaV > vMax;
        }

        /// <summary>
        /// Testa se a bounding box do tag (uC, vC, meia-U, meia-V) colide com um obstáculo rotacionado.
        /// Para obstáculos sem rotação (sinA == 0) usa AABB direto (caminho rápido).
        /// Para obstáculos rotacionados aplica SAT (Separating Axis Theorem) nos eixos
        /// da tag e nos eixos locais do obstáculo.
        /// </summary>
        private static bool ColideTagComObstaculo(
            double tCU, double tCV, double tHU, double tHV,
            ObstaculoRect ob)
        {
            // With no rotation this is a plain rectangle overlap test. The inequalities are
            // strict, so rectangles that only touch along an edge do not collide.
            if (ob.sinA == 0)
            {
                // Caminho rápido: sem rotação
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU
                    && tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;
            }

            // The offset between the two centres is projected onto four candidate separating axes:
            // the view's U and V, then the obstacle's local U and V. Any axis where the offset
            // exceeds the summed half-extents proves there is no overlap.
            double dU = tCU - ob.cU;
            double dV = tCV - ob.cV;

            // Half-width of the rotated obstacle measured along the view's U axis. Example: hU =
            // 2, hV = 1 rotated 90° (cos 0, sin 1) gives rU1 = 1 and rV1 = 2, so the extents swap.
            double rU1 = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dU) > tHU + rU1) return false;

            double rV1 = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dV) > tHV + rV1) return false;

            // The centre offset expressed in the obstacle's local frame. rU2 is the tag's
            // half-extent projected onto that local U axis.
            double projU = dU * ob.cosA + dV * ob.sinA;
            double rU2 = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(projU) > rU2 + ob.hU) return false;

            double projV = -dU * ob.sinA + dV * ob.cosA;
            double rV2 = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(projV) > rV2 + ob.hV) return false;

            // No separating axis was found among the four, which for two rectangles means they
            // overlap.
            return true;
        }

        /// <summary>
        /// Conta quantos obstáculos colidem com a tag no centro (uCentro, vCentro).
        /// </summary>
        private int ContarConflitos(double uCentro, double vCentro, HashSet<long> ignorarIds = null)
        {
            // The tag is widened by `_margem` on every side, so obstacles that come closer than
            // the margin also count as conflicts.
            double tHU = _meiaU + _margem;
            double tHV = _meiaV + _margem;
            int conflitos = 0;

            foreach (var ob in _obstaculos)
            {
                // Ids in ignorarIds are skipped, typically the pipe being tagged, so a pipe does
                // not block its own tag.
                if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;
                if (ColideTagComObstaculo(uCentro, vCentro, tHU, tHV, ob))
                    conflitos++;
            }

            return conflitos;
        }

        /// <summary>Enumera obstáculos de um tipo específico.</summary>
        private IEnumerable<ObstaculoRect> ObstaculosDoTipo(TipoObstaculo tipo)
        {
            // Lazy enumeration: `_obstaculos` is read only when the caller iterates.
            foreach (var ob in _obstaculos)
                if (ob.tipo == tipo) yield return ob;
        }

        /// <summary>
        /// Conta quantos obstáculos de um tipo específico colidem com a tag em (uCentro, vCentro).
        /// </summary>
        private int ContarConflitosDoTipo(double uCentro, double vCentro, TipoObstaculo tipo, HashSet<long> ignorarIds = null)
        {
            // Same widened tag and collision test as ContarConflitos, restricted to obstacles
            // whose tipo matches.
            double tHU = _meiaU + _margem;
            double tHV = _meiaV + _margem;
            int conflitos = 0;

            foreach (var ob in _obstaculos)
            {
                if (ob.tipo != tipo) continue;
                if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;
                if (ColideTagComObstaculo(uCentro, vCentro, tHU, tHV, ob))
                    conflitos++;
            }

            return conflitos;
        }

        /// <summary>
        /// Versão de ContarConflitos que também considera tags já posicionadas como obstáculos.
        /// </summary>
        private int ContarConflitosComTags(double uCentro, double vCentro,
            List<(double u, double v, TuboEntry entry)> tagsPosicionadas,
            HashSet<long> ignorarIds = null)
        {
            // Starts from the obstacle conflicts and adds one for every already placed tag that
            // overlaps the candidate.
            int conflitos = ContarConflitos(uCentro, vCentro, ignorarIds);

            // Tags já posicionadas: testar colisão
            double orig1U = uCentro - _meiaU - _margem;
            // The candidate box includes `_margem`, while placed tags use their bare half-size.
            // Example: `_meiaU` = 1 and `_margem` = 0.2 means a placed tag whose centre is within
            // 2.2 in U, and which also overlaps in V, counts. ignorarIds does not apply to placed
            // tags.
            double orig1V = vCentro - _meiaV - _margem;
            double orig2U = uCentro + _meiaU + _margem;
            double orig2V = vCentro + _meiaV + _margem;

            foreach (var (uTag, vTag, _) in tagsPosicionadas)
            {
                double t1U = uTag - _meiaU;
                double t1V = vTag - _meiaV;
                double t2U = uTag + _meiaU;
                double t2V = vTag + _meiaV;

                if (orig1U < t2U && orig2U > t1U && orig1V < t2V && orig2V > t1V)
                    conflitos++;
            }

            return conflitos;
        }

        // ── Estratégia INDIVIDUAL — cada tag busca posição livre ────────────────

        private void PosicionarIndividual(
            List<TuboEntry> paraTagear,
            List<(double u, double v, TuboEntry entry)> tagsPosicionadas)
        {
            // Entries are handled in list order. Each one is added to tagsPosicionadas, so earlier
            // entries claim positions that later ones must avoid.
            foreach (var entry in paraTagear)
            {
                double pipeCU = entry.uPipe;
                double pipePipeV = entry.vPipe;
                double raioFt = entry.raioFt;

                // The entry's own pipe id is excluded from the obstacle check.
                var ignorarIds = new HashSet<long> { entry.el.Id.ValorId() };

                // Tag ESQ: borda direita da tag = pipe − raio − offset
                // Tag DIR: borda esquerda da tag = pipe + raio + offset
                double tagEsqCU = pipeCU - raioFt - _offset - _meiaU;
                // Example: pipe at u = 10, raio = 0.1, offset = 0.3, `_meiaU` = 1 gives a left
                // centre of 8.6 (right edge at 9.6) and a right centre of 11.4 (left edge at
                // 10.4).
                double tagDirCU = pipeCU + raioFt + _offset + _meiaU;

                // Testa os dois lados a cada nível, deslocando apenas em V.
                double bestU = tagEsqCU, bestV = pipePipeV;
                // Starting at int.MaxValue guarantees the first candidate is recorded even if it
                // has conflicts.
                int bestConflitos = int.MaxValue;
                double vOrigem = pipePipeV;

                // Up to MAX_TENTATIVAS levels, each `_passo` lower than the last. Left is tried
                // before right at each level, and the loop stops at the first conflict-free
                // candidate.
                for (int tent = 0; tent < MAX_TENTATIVAS; tent++)
                {
                    int conf = ContarConflitosComTags(tagEsqCU, vOrigem, tagsPosicionadas, ignorarIds);
                    if (conf == 0)
                    {
                        bestU = tagEsqCU; bestV = vOrigem; bestConflitos = 0;
                        break;
                    }
                    // The strict comparison keeps the earliest candidate among equal counts, which
                    // means the highest level and, within a level, the left side.
                    if (conf < bestConflitos)
                    {
                        bestConflitos = conf; bestU = tagEsqCU; bestV = vOrigem;
                    }

                    conf = ContarConflitosComTags(tagDirCU, vOrigem, tagsPosicionadas, ignorarIds);
                    if (conf == 0)
                    {
                        bestU = tagDirCU; bestV = vOrigem; bestConflitos = 0;
                        break;
                    }
                    if (conf < bestConflitos)
                    {
                        bestConflitos = conf; bestU = tagDirCU; bestV = vOrigem;
                    }

                    // Desce um passo em V para a próxima tentativa
                    vOrigem -= _passo;
                }

                (bestU, bestV) = ClampUv(bestU, bestV);

                // Guard: se o clamp aproximou demais a tag do pipe, tenta o lado oposto.
                if (Math.Abs(bestU - pipeCU) < raioFt + _meiaU)
                {
                    // The clamp may have pulled the tag back over the pipe. In that case the
                    // opposite side, also clamped, is used only if it clears the pipe. Otherwise
                    // the clamped position is kept, and the stored conflict count is not
                    // recomputed.
                    if (bestU <= pipeCU)
                    {
                        var (u2, v2) = ClampUv(tagDirCU, bestV);
                        if (Math.Abs(u2 - pipeCU) >= raioFt + _meiaU) { bestU = u2; bestV = v2; }
                    }
                    else
                    {
                        var (u2, v2) = ClampUv(tagEsqCU, bestV);
                        if (Math.Abs(u2 - pipeCU) >= raioFt + _meiaU) { bestU = u2; bestV = v2; }
                    }
                }

                // The stored position is the clamped one. lado records which unclamped side it
                // ended up nearer to.
                entry.uTag = bestU;
                entry.vTag = bestV;
                // The recorded position is then appended to tagsPosicionadas as an obstacle for
                // the entries that follow.
                entry.conflitos = bestConflitos;
                entry.lado = Math.Abs(bestU - tagEsqCU) < Math.Abs(bestU - tagDirCU) ? "ESQ" : "DIR";
                entry.leaderVertical = false;

                // Registra esta tag como obstáculo para as próximas
                tagsPosicionadas.Add((bestU, bestV, entry));
            }
        }

        // ── Inserção de tags INDEPENDENT no Revit ────────────────────────────────

        private void InserirTags(List<TuboEntry> paraTagear)
        {
            // Collects the distinct symbols first so they can be activated in their own committed
            // transaction before any tag is created. Revit requires a FamilySymbol to be active
            // before it is placed.
            var symbolIds = new HashSet<ElementId>();
            foreach (var entry in paraTagear)
            {
                var sym = GetSymParaTubo(entry);
                if (sym != null) symbolIds.Add(sym.Id);
            }

            using (var txSym = new Txn(_doc, "Ativar simbolos"))
            {
                txSym.Start();
                foreach (var id in symbolIds)
                    if (_doc.GetElement(id) is FamilySymbol sym && !sym.IsActive)
                        sym.Activate();
                txSym.Commit();
            }

            // Failures are counted per entry: a null symbol, or an exception while creating that
            // one tag.
            int inseridas = 0, falhadas = 0;
            using (var tx = new Txn(_doc, "Tags Colunas 3D v9"))
            {
                tx.Start();
                // An exception outside the per-entry handling, such as during Commit, rolls back
                // every tag in this transaction and rethrows. In that case TagsInseridas and
                // TagsFalhadas are left unchanged.
                try
                {
                    foreach (var entry in paraTagear)
                    {
                        var sym = GetSymParaTubo(entry);
                        if (sym == null) { falhadas++; continue; }

                        try
                        {
                            // The tag is hosted on the pipe element itself.
                            var refTubo = new Reference(entry.el);

                            // The stored UV head position is turned back into a model point by
                            // PtDeUv, with ptCabeca (the pipe centre at height zTag) as the 3D
                            // reference.
                            var ptCabeca = new XYZ(entry.cx, entry.cy, entry.zTag);
                            var ptCabecaWorld = PtDeUv(entry.uTag, entry.vTag, ptCabeca);

                            var tag = IndependentTag.Create(
                                _doc, sym.Id, _view.Id, refTubo,
                                false, TagOrientation.Horizontal, ptCabecaWorld);

                            tag.HasLeader = true;
                            // The leader is enabled with an Attached end, so it runs from the head
                            // to the tagged pipe.
                            tag.LeaderEndCondition = LeaderEndCondition.Attached;
                            tag.TagHeadPosition = ptCabecaWorld;

                            try
                            {
                                // The elbow makes an L-shaped leader. By default it sits at
                                // (uPipe, vTag), giving a vertical run from the pipe and then a
                                // horizontal run to the head. With leaderVertical it sits at
                                // (uTag, vPipe), giving a horizontal run first and then a vertical
                                // one. A failed elbow is ignored, and the tag is still counted as
                                // inserted.
                                var elbowUv = entry.leaderVertical
                                    ? PtDeUv(entry.uTag, entry.vPipe, ptCabeca)
                                    : PtDeUv(entry.uPipe, entry.vTag, ptCabeca);
                                tag.SetLeaderElbow(refTubo, elbowUv);
                            }
                            catch { }

                            inseridas++;
                        }
                        catch { falhadas++; }
                    }
                    tx.Commit();
                }
                catch { tx.RollBack(); throw; }
            }

            // Counts are published only after the transaction has committed.
            TagsInseridas = inseridas;
            TagsFalhadas = falhadas;
        }

        // ── Agrupamento + Multi-layout ──────────────────

        /// <summary>
        /// Agrupa tubos proximos, gera multiplas disposicoes candidatas por grupo
        /// e calcula a pontuacao de cada uma.
        /// </summary>
        private List<GrupoLayout> OrganizarGrupos(
            List<TuboEntry> paraTagear,
            List<(double u, double v, TuboEntry entry)> tagsPosicionadas)
        {
            // A pipe joins a group when it lies within this tolerance in both cx and cy.
            var grupos = new List<GrupoLayout>();
            double toleranciaGrupo = M2Ft(500.0); // 50cm
            var gruposTemp = new List<List<TuboEntry>>();

            try
            {
                // Logging is wrapped in try so a logging failure cannot stop the layout.
                BatchLog.Log($"  [GRP] Agrupamento iniciado — tolerancia={500.0}mm ({toleranciaGrupo:F3} ft) | {paraTagear.Count} tubos:");
                for (int i = 0; i < paraTagear.Count; i++)
                {
                    var t = paraTagear[i];
                    BatchLog.Log($"  [GRP]   Tubo {i} id={t.el.Id.ValorId()} cx={t.cx:F3} cy={t.cy:F3}");
                }
            }
            catch { }

            // Agrupar por proximidade em X e Y
            foreach (var entry in paraTagear)
            {
                // Single pass: each pipe joins the first existing group that has any member within
                // tolerance, so groups chain. Example with 500 mm: pipes at x = 0, 400 and 800
                // form one group even though the outer two are 800 apart. Groups are never merged
                // afterwards.
                bool adicionado = false;
                foreach (var grupo in gruposTemp)
                {
                    foreach (var e2 in grupo)
                    {
                        if (Math.Abs(entry.cx - e2.cx) < toleranciaGrupo && Math.Abs(entry.cy - e2.cy) < toleranciaGrupo)
                        {
                            grupo.Add(entry);
                            adicionado = true;
                            break;
                        }
                    }
                    if (adicionado) break;
                }
                if (!adicionado)
                    gruposTemp.Add(new List<TuboEntry> { entry });
            }

            DesenharGruposDebug(gruposTemp);
            try
            {
                BatchLog.Log($"  [GRP] Formados {gruposTemp.Count} grupos brutos:");
                for (int i = 0; i < gruposTemp.Count; i++)
                {
                    var ids = string.Join(",", gruposTemp[i].Select(t => t.el.Id.ValorId()));
                    BatchLog.Log($"  [GRP]   Grupo {i} size={gruposTemp[i].Count} ids=[{ids}]{(gruposTemp[i].Count <= 1 ? " (será descartado por size<=1)" : "")}");
                }
            }
            catch { }

            foreach (var grupoTemp in gruposTemp)
            {
                // Ordenar por V decrescente (mais alto primeiro)
                grupoTemp.Sort((a, b) => b.vPipe.CompareTo(a.vPipe));
                // The group has already been sorted in place, highest V first, before this point.
                // The option generators receive that order, and idsGrupo lets scoring ignore the
                // group's own pipes.
                var idsGrupo = new HashSet<long>(grupoTemp.Select(e => e.el.Id.ValorId()));

                // Limites UV do grupo: vTopo é o pipe mais alto; uEsq/uDir são centros de tag
                // (pipe externo + offset + meiaU).
                double vTopo = grupoTemp.Max(e => e.vPipe);
                // Centres for a tag just outside the outermost pipe edge on each side, using the
                // same offset rule as PosicionarIndividual.
                double uEsqBase = grupoTemp.Min(e => e.uPipe - e.raioFt) - _offset - _meiaU;
                double uDirBase = grupoTemp.Max(e => e.uPipe + e.raioFt) + _offset + _meiaU;

                // Gerar opcoes de layout
                var opcoes = new List<OpcaoLayout>();

                // Sections and plans get different generator sets. Each family is included only
                // when its `_et06` flag is on, and prioridade ranks the families.
                if (!_ehPlanta)
                {
                    if (_et06Split)
                        opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0, posicoes = OpcaoSplitPos(grupoTemp) });

                    if (_et06Cascata)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ", prioridade = 1, posicoes = OpcaoCascata(grupoTemp, "esq") });
                        opcoes.Add(new OpcaoLayout { nome = "Cascata DIR", prioridade = 1, posicoes = OpcaoCascata(grupoTemp, "dir") });
                    }

                    if (_et06Coluna)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ", prioridade = 2, posicoes = OpcaoColuna(grupoTemp, "esq") });
                        opcoes.Add(new OpcaoLayout { nome = "Coluna DIR", prioridade = 2, posicoes = OpcaoColuna(grupoTemp, "dir") });
                    }

                    if (_et06Linha)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3, posicoes = OpcaoLinha(grupoTemp) });
                    }

                    if (_et06Escalonado)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4, posicoes = OpcaoEscalonado(grupoTemp, "esq") });
                        opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4, posicoes = OpcaoEscalonado(grupoTemp, "dir") });
                    }
                }
                else
                {
                    // Planta: variantes PB dos layouts.
                    double rangeU = grupoTemp.Max(e => e.uPipe) - grupoTemp.Min(e => e.uPipe);
                    double rangeV = grupoTemp.Max(e => e.vPipe) - grupoTemp.Min(e => e.vPipe);
                    double maxRange = Math.Max(rangeU, rangeV);
                    // The extents count as square when they differ by less than 5% of the larger
                    // one. Example: 1.00 and 0.97 differ by 0.03, which is below 0.05, so the
                    // group is square. A zero range (all pipes coincident) is never square, and
                    // both leader flags below become false.
                    bool isSquare = maxRange > 0 && Math.Abs(rangeU - rangeV) < maxRange * 0.05;
                    bool vLonger = !isSquare && rangeV > rangeU;  // V é o dominante
                    // Cascata PB ESQ gets a vertical leader only when V clearly dominates, while
                    // Cascata PB DIR also gets one when the extents are square.
                    bool vLeaderUndirectional = isSquare || rangeV > rangeU;

                    if (_et06Split)
                        opcoes.Add(new OpcaoLayout { nome = "Split PB", prioridade = 0, posicoes = OpcaoSplitPlanta(grupoTemp) });

                    if (_et06Cascata)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Cascata PB ESQ", prioridade = 1, posicoes = OpcaoCascataPlanta(grupoTemp, "esq"), leaderVertical = vLonger });
                        opcoes.Add(new OpcaoLayout { nome = "Cascata PB DIR", prioridade = 1, posicoes = OpcaoCascataPlanta(grupoTemp, "dir"), leaderVertical = vLeaderUndirectional });
                    }

                    if (_et06Coluna)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Coluna PB ESQ", prioridade = 2, posicoes = OpcaoColunaPlanta(grupoTemp, "esq") });
                        opcoes.Add(new OpcaoLayout { nome = "Coluna PB DIR", prioridade = 2, posicoes = OpcaoColunaPlanta(grupoTemp, "dir") });
                    }

                    if (_et06Linha)
                    {
                        // The plan version of Linha always uses vertical leaders.
                        opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3, posicoes = OpcaoLinha(grupoTemp), leaderVertical = true });
                    }

                    if (_et06Escalonado)
                    {
                        opcoes.Add(new OpcaoLayout { nome = "Escalonado PB ESQ", prioridade = 4, posicoes = OpcaoEscalonadoPlanta(grupoTemp, "esq") });
                        opcoes.Add(new OpcaoLayout { nome = "Escalonado PB DIR", prioridade = 4, posicoes = OpcaoEscalonadoPlanta(grupoTemp, "dir") });
                    }
                }

                // Individual — sempre disponível como fallback
                opcoes.Add(new OpcaoLayout
                {
                    nome = "Individual",
                    prioridade = 99,
                    posicoes = grupoTemp.Select(e => (e.uTag, e.vTag)).ToList()
                });

                // Pontuação final: as regras de ScorePosicoes com as tags já postas e o próprio grupo.
                int CalcularFinalScore(List<(double u, double v)> posicoes, HashSet<long> ids) => ScorePosicoes(posicoes, ids, tagsPosicionadas, grupoTemp);

                // Limita cada posição à view e calcula a pontuação da opção.
                foreach (var opcao in opcoes)
                {
                    // Every option is clamped to the view before scoring. This includes
                    // Individual, which copies the uTag/vTag written by PosicionarIndividual, so
                    // that method must already have run on these entries.
                    opcao.posicoes = opcao.posicoes.Select(p => ClampUv(p.u, p.v)).ToList();
                    // Each option is scored by ScorePosicoes against the tags already placed and
                    // the group's own pipes, with the group's ids passed for exclusion.
                    opcao.score = CalcularFinalScore(opcao.posicoes, idsGrupo);
                }

                // All scored options are kept. Choosing between them is left to the caller of the
                // returned list.
                grupos.Add(new GrupoLayout { grupo = grupoTemp, opcoes = opcoes, idsGrupo = idsGrupo });
            }

            return grupos;
        }
    }
}
