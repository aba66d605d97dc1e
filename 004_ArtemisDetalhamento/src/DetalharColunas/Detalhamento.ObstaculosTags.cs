using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ═══════════════════════════════════════════════════════
        // OBSTÁCULOS: PEÇAS DE CONEXÃO
        // Categorias: PIPE_FITTING, PIPE_ACCESSORY
        // Para cada peça: BoundingBox no plano-de-view.
        // ═══════════════════════════════════════════════════════
        private void MapearObstaculos_PecasConexoes((double minU, double minV, double maxU, double maxV)? cropFiltro)
        {
            var cats = new[] {
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory
            };

            foreach (var cat in cats)
            {
                try
                {
                    var els = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    foreach (var el in els)
                    {
                        // A failure on one element skips only that element. A failure in the
                        // collector skips the whole category.
                        try
                        {
                            var bb = el.get_BoundingBox(_view);
                            var uv = BbParaUv(bb);
                            if (!uv.HasValue) continue;
                            AdicionarAabbSeVisivel(el, uv.Value, cropFiltro, TipoObstaculo.ElementoFisico);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        // ═══════════════════════════════════════════════════════
        // OBSTÁCULOS: PEÇAS DE HIDRÁULICA
        // Categorias: PLUMBING_FIXTURE, MECHANICAL_EQUIPMENT
        // Elementos ocultos (individualmente ou pela categoria) são ignorados.
        // ═══════════════════════════════════════════════════════
        private void MapearObstaculos_PecasHidro((double minU, double minV, double maxU, double maxV)? cropFiltro)
        {
            var cats = new[] {
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment
            };

            foreach (var cat in cats)
            {
                try
                {
                    var els = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    foreach (var el in els)
                    {
                        try
                        {
                            // Pula elementos ocultos na vista.
                            try { if (el.IsHidden(_view)) continue; } catch { }
                            // Pula elementos cuja categoria está oculta na vista ativa.
                            try { if (el.Category != null
                                     && _view.GetCategoryHidden(el.Category.Id)) continue; }
                            catch { }

                            // Caixas: BB-em-UV primeiro. Demais: BB visível primeiro.
                            (double minU, double minV, double maxU, double maxV)? uv;
                            // Boxes try the view BoundingBox first and the visible box second.
                            // Everything else tries them in the opposite order. If both give
                            // nothing, the element is skipped.
                            if (ElEhCaixaPorNome(el))
                            {
                                uv = BbParaUv(el.get_BoundingBox(_view));
                                if (uv == null) uv = BbVisivelEmUv(el);
                            }
                            else
                            {
                                uv = BbVisivelEmUv(el);
                                if (uv == null) uv = BbParaUv(el.get_BoundingBox(_view));
                            }
                            if (!uv.HasValue) continue;
                            AdicionarAabbSeVisivel(el, uv.Value, cropFiltro, TipoObstaculo.ElementoFisico);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        // ═══════════════════════════════════════════════════════
        // OBSTÁCULOS: TAGS DE COLUNAS (retângulo na head position)
        // ═══════════════════════════════════════════════════════
        private void MapearObstaculos_TagsColunas((double minU, double minV, double maxU, double maxV)? cropFiltro)
        {
            // Meia-largura dos segmentos de leader registrados como obstáculo.
            var haloG = MmP(0.05);
            try
            {
                var allTags = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>();
                foreach (var tg in allTags)
                {
                    try
                    {
                        if (!TagEhDeColuna(tg)) continue;
                        // Tag oculta — pula. Mesma lógica dos demais obstáculos.
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        // Tag filtrada pela planta baixa local não entra como obstáculo.
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;

                        var pos = tg.TagHeadPosition;
                        var (uH, vH) = UvDePt(pos);

                        var (hLen, hWid) = ObterDimsFamiliaTagColuna(tg);

                        // Obstáculo de head (retângulo AABB).
                        bool includeHead = true;
                        if (cropFiltro.HasValue)
                        {
                            var c = cropFiltro.Value;
                            // Strict overlap test between the head rectangle and the crop. A
                            // rectangle that only touches the crop edge is left out. With no crop,
                            // every head is added.
                            includeHead = (uH + hLen > c.minU && uH - hLen < c.maxU
                                        && vH + hWid > c.minV && vH - hWid < c.maxV);
                        }
                        if (includeHead)
                            _obstaculos.Add(ObstaculoRect.FromAABB(uH - hLen, vH - hWid,
                                                                    uH + hLen, vH + hWid,
                                                                    tg.Id.ValorId(),
                                                                    TipoObstaculo.HeadTag));

                        // Obstáculo de leader(s): segmentos anchor (na aresta da tag)
                        // → cotovelo → destino. Só entram os que intersectam o crop.
                        if (!tg.HasLeader) continue;
                        bool ehLeaderLivre = false;
                        try { ehLeaderLivre = tg.LeaderEndCondition == LeaderEndCondition.Free; }
                        catch { }
                        try
                        {
                            var refs = new List<Reference>();
                            try { refs.AddRange(tg.GetTaggedReferences()); }
                            catch { }
                            foreach (var refEl in refs)
                            {
                                XYZ elbowPt = null, endPt = null;
                                try { elbowPt = tg.GetLeaderElbow(refEl); } catch { }
                                // Only free leaders use GetLeaderEnd. Attached leaders, and free
                                // ones whose end cannot be read, aim at the centre of the tagged
                                // element.
                                if (ehLeaderLivre)
                                {
                                    try { endPt = tg.GetLeaderEnd(refEl); } catch { }
                                }

                                // Sem ponto final do leader: usa o centro do elemento taggeado.
                                if (endPt is null)
                                {
                                    try
                                    {
                                        var elHost = _doc.GetElement(refEl);
                                        endPt = ObterCentroParaLeader(elHost);
                                    }
                                    catch { }
                                }

                                double uE, vE;
                                // With no end point the reference adds no leader segment, but the
                                // head stays registered.
                                if (endPt != null)
                                {
                                    (uE, vE) = UvDePt(endPt);

                                    if (elbowPt != null)
                                    {
                                        // LEADER COM COTOVELO: anchor → elbow → end.
                                        var (uP, vP) = UvDePt(elbowPt);

                                        // Anchor: interseção da reta cotovelo→destino com o
                                        // retângulo da tag.
                                        var interseccao = IntersectarLinhaComRetangulo(
                                            uP, vP, uE, vE, uH, vH, hLen, hWid);
                                        double uA, vA;
                                        // The anchor is where the line elbow→end, extended if
                                        // needed, crosses the tag rectangle. When it misses, the
                                        // anchor falls back to the edge facing the elbow.
                                        if (interseccao.HasValue)
                                        {
                                            (uA, vA) = interseccao.Value;
                                        }
                                        else
                                        {
                                            // Fallback: anchor na aresta na direção do cotovelo.
                                            (uA, vA) = CalcularAnchorLeaderNaAresta(
                                                uH, vH, hLen, hWid, uP, vP);
                                        }

                                        AddSegmentoLeaderObstaculo(uA, vA, uP, vP, haloG, tg.Id.ValorId(), cropFiltro);
                                        AddSegmentoLeaderObstaculo(uP, vP, uE, vE, haloG, tg.Id.ValorId(), cropFiltro);
                                    }
                                    else
                                    {
                                        // Sem cotovelo: linha direta head → end.
                                        // Anchor na aresta da tag em direção ao end.
                                        var (uA, vA) = CalcularAnchorLeaderNaAresta(
                                            uH, vH, hLen, hWid, uE, vE);
                                        AddSegmentoLeaderObstaculo(uA, vA, uE, vE, haloG, tg.Id.ValorId(), cropFiltro);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Mede as meias-dimensões da tag de coluna em UV a partir do BoundingBox
        /// e da head position. Usa _meiaU/_meiaV quando a medição não é possível.
        /// </summary>
        private (double hLen, double hWid) ObterDimsFamiliaTagColuna(IndependentTag tg)
        {
            var hLen = _meiaU;
            var hWid = _meiaV;
            try
            {
                var bb = tg.get_BoundingBox(_view);
                if (bb == null) return (hLen, hWid);
                var uv = BbParaUv(bb);
                if (!uv.HasValue) return (hLen, hWid);
                var pos = tg.TagHeadPosition;
                var (uH, vH) = UvDePt(pos);
                var (minU, minV, maxU, maxV) = uv.Value;
                var halfPosU = uH - minU;
                var halfNegU = maxU - uH;
                var halfPosV = vH - minV;
                var halfNegV = maxV - vH;
                // Uses the nearer side in each axis. Example: head at u = 10 with the box spanning
                // u 4..20 gives half = 6, not 8.
                var half = Math.Min(Math.Abs(halfPosU), Math.Abs(halfNegU));
                var hw2 = Math.Min(Math.Abs(halfPosV), Math.Abs(halfNegV));
                // Each axis separately falls back to _meiaU/_meiaV when under 0.5 mm. Every
                // failure also returns those defaults.
                if (half < MmP(0.5)) half = hLen;
                if (hw2 < MmP(0.5)) hw2 = hWid;
                return (half, hw2);
            }
            catch { }
            return (hLen, hWid);
        }

        /// <summary>
        /// Interseção de uma linha (u1,v1)-(u2,v2) (parametrizada) com retângulo
        /// AABB (centro cU, cV; meia-dim hU, hV). Retorna o cruzamento com a borda
        /// mais próximo do ponto inicial. Se a linha não intersecta o retângulo,
        /// retorna null e o chamador usa fallback.
        /// Algoritmo Liang-Barsky simplificado.
        /// </summary>
        private static (double u, double v)? IntersectarLinhaComRetangulo(
            double u1, double v1, double u2, double v2,
            double cU, double cV, double hU, double hV)
        {
            // Parâmetros: direção d = (u2-u1, v2-v1)
            double du = u2 - u1, dv = v2 - v1;
            // tMin/tMax are the U bounds of the rectangle and vMin/vMax its V bounds. tEnter/tExit
            // are the line parameters.
            double tMin = cU - hU, tMax = cU + hU;
            double vMin = cV - hV, vMax = cV + hV;
            double tEnter = double.NegativeInfinity, tExit = double.PositiveInfinity;

            // A line parallel to U adds no limit on t, but it misses outright when its U lies
            // outside the slab. The same rule applies to V below.
            if (Math.Abs(du) > 1e-12)
            {
                double t1 = (tMin - u1) / du;
                double t2 = (tMax - u1) / du;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) tEnter = t1;
                if (t2 < tExit)  tExit = t2;
            }
            else if (u1 < tMin || u1 > tMax) return null;
            if (Math.Abs(dv) > 1e-12)
            {
                double t1 = (vMin - v1) / dv;
                double t2 = (vMax - v1) / dv;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) tEnter = t1;
                if (t2 < tExit)  tExit = t2;
            }
            else if (v1 < vMin || v1 > vMax) return null;

            // The two slabs do not overlap along the line, so the line misses the rectangle.
            if (tEnter > tExit) return null; // sem intersecção
            // Usa o cruzamento de menor |t| (mais próximo do ponto inicial).
            double tPara = Math.Abs(tEnter) <= Math.Abs(tExit) ? tEnter : tExit;
            return (u1 + tPara * du, v1 + tPara * dv);
        }

        /// <summary>
        /// Calcula coordenadas do ANCHOR do leader na borda do AABB do obstáculo
        /// na direção do alvo. Garante que leader NUNCA nasce dentro da tag —
        /// sempre na aresta.
        /// </summary>
        private static (double u, double v) CalcularAnchorLeaderNaAresta(
            double uH, double vH, double meiaU, double meiaV,
            double uAlvo, double vAlvo)
        {
            double dU = uAlvo - uH, dV = vAlvo - vH;
            double uB, vB;
            // Ties go to the horizontal edges. A target equal to the head (dU = dV = 0) gets the
            // +U edge. Example: head (0,0) with meiaU 5 and meiaV 2, target (3,−10): this gives
            // (0,−2).
            if (Math.Abs(dU) >= Math.Abs(dV))
            {
                // Direção preferencial horizontal: aresta esquerda/direita da tag.
                double sgnU = dU >= 0 ? +1.0 : -1.0;
                uB = uH + sgnU * meiaU;
                vB = vH; // sem deslocamento vertical, mantém-se na linha da tag
            }
            else
            {
                // Direção preferencial vertical: aresta superior/inferior da tag.
                double sgnV = dV >= 0 ? +1.0 : -1.0;
                uB = uH;
                vB = vH + sgnV * meiaV;
            }
            return (uB, vB);
        }

        /// <summary>
        /// Variante OBB da interseção: testa linha vs retângulo ROTACIONADO em angRad
        /// (ângulo CCW do eixo "length"). Internamente rotaciona os dois pontos
        /// por -angRad em torno do centro pra cair num retângulo canônico e roda
        /// Liang-Barsky clássico.
        /// </summary>
        private static (double u, double v)? IntersectarLinhaComObb(
            double u1, double v1, double u2, double v2,
            double cU, double cV, double hLen, double hWid, double angRad)
        {
            // Rotating by −angRad moves both points into the frame where the rectangle is
            // axis-aligned at the origin. The hit is then rotated back by +angRad and shifted by
            // the centre.
            double cosA = Math.Cos(-angRad), sinA = Math.Sin(-angRad);
            double p1du = u1 - cU, p1dv = v1 - cV;
            double p2du = u2 - cU, p2dv = v2 - cV;
            // Rotaciona p1, p2 por -angRad → retângulo canônico AABB [-hLen,hLen]×[-hWid,hWid].
            double p1ru = p1du * cosA - p1dv * sinA;
            double p1rv = p1du * sinA + p1dv * cosA;
            double p2ru = p2du * cosA - p2dv * sinA;
            double p2rv = p2du * sinA + p2dv * cosA;
            var hit = IntersectarLinhaComRetangulo(p1ru, p1rv, p2ru, p2rv, 0, 0, hLen, hWid);
            if (!hit.HasValue) return null;
            // Volta pro espaço original.
            double bCos = Math.Cos(angRad), bSin = Math.Sin(angRad);
            double hru = hit.Value.u, hrv = hit.Value.v;
            double oru = hru * bCos - hrv * bSin + cU;
            double orv = hru * bSin + hrv * bCos + cV;
            return (oru, orv);
        }

        /// <summary>
        /// Variante OBB do anchor de leader na aresta: para cada lado canônico do
        /// retângulo rotacionado, projeta a direção (uAlvo - cU, vAlvo - cV) e
        /// devolve o ponto na aresta correspondente em coordenada de mundo.
        /// </summary>
        private static (double u, double v) CalcularAnchorLeaderNaArestaObb(
            double cU, double cV, double hLen, double hWid, double angRad,
            double uAlvo, double vAlvo)
        {
            double cosA = Math.Cos(-angRad), sinA = Math.Sin(-angRad);
            double dU = uAlvo - cU, dV = vAlvo - cV;
            double dru = dU * cosA - dV * sinA;
            double drv = dU * sinA + dV * cosA;
            double ru, rv;
            // The same edge choice as CalcularAnchorLeaderNaAresta, made in the rectangle's own
            // frame. Ties go to the length axis.
            if (Math.Abs(dru) >= Math.Abs(drv))
            {
                ru = (dru >= 0 ? 1.0 : -1.0) * hLen;
                rv = 0;
            }
            else
            {
                ru = 0;
                rv = (drv >= 0 ? 1.0 : -1.0) * hWid;
            }
            double cos2 = Math.Cos(angRad), sin2 = Math.Sin(angRad);
            double u = ru * cos2 - rv * sin2 + cU;
            double v = ru * sin2 + rv * cos2 + cV;
            return (u, v);
        }

        /// <summary>
        /// Devolve o canto do BoundingBox da tag mais distante da head position.
        /// </summary>
        private XYZ DerivarPontoFinalDoLeader(IndependentTag tg)
        {
            try
            {
                var tagBB = tg.get_BoundingBox(_view);
                if (tagBB == null) return null;
                var head = tg.TagHeadPosition;
                XYZ melhor = null;
                double melhorDist = 0;
                foreach (var xE in new[] { tagBB.Min.X, tagBB.Max.X })
                    foreach (var yE in new[] { tagBB.Min.Y, tagBB.Max.Y })
                        foreach (var zE in new[] { tagBB.Min.Z, tagBB.Max.Z })
                        {
                            var p = new XYZ(xE, yE, zE);
                            var d = p.DistanceTo(head);
                            // Strict ">" keeps the first of several equally distant corners. This
                            // returns null when every corner coincides with the head.
                            if (d > melhorDist) { melhorDist = d; melhor = p; }
                        }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Centro de um elemento para destino do leader: ponto médio da curva,
        /// posição do ponto, ou centro do BoundingBox na vista.
        /// </summary>
        private XYZ ObterCentroParaLeader(Element el)
        {
            if (el == null) return null;
            try
            {
                // Curva → ponto médio entre as extremidades
                var lc = el.Location as LocationCurve;
                // For curves this is the midpoint of the chord between the end points, which for
                // an arc is not on the curve. Then LocationPoint is used, then the centre of the
                // view box. Null if none apply.
                if (lc?.Curve != null)
                {
                    var pA = lc.Curve.GetEndPoint(0);
                    var pB = lc.Curve.GetEndPoint(1);
                    return new XYZ((pA.X + pB.X) * 0.5, (pA.Y + pB.Y) * 0.5, (pA.Z + pB.Z) * 0.5);
                }
                var lp = el.Location as LocationPoint;
                if (lp != null) return lp.Point;
                var bb = el.get_BoundingBox(_view);
                if (bb != null)
                    return new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, (bb.Min.Z + bb.Max.Z) * 0.5);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Registra um segmento de leader como obstáculo OBB orientado no plano-de-view,
        /// com meia-largura hWid.
        /// </summary>
        private void AddSegmentoLeaderObstaculo(double uA, double vA, double uB, double vB,
            double hWid, long id, (double minU, double minV, double maxU, double maxV)? cropFiltro)
        {
            double dUtmp = uB - uA, dVtmp = vB - vA;
            double lenTmp = Math.Sqrt(dUtmp * dUtmp + dVtmp * dVtmp);
            // Segments shorter than 1e-9 are dropped. This avoids dividing by zero and adding an
            // obstacle with no direction.
            if (lenTmp < 1e-9) return;
            double dUn = dUtmp / lenTmp;
            double dVn = dVtmp / lenTmp;
            // The box runs the full segment length along its axis and ±hWid across it. Example:
            // A(0,0), B(6,8) gives length 10, hLenObs 5, centre (3,4) and an angle of about
            // 53.13°.
            double hLenObs = lenTmp * 0.5; // metade do comprimento da linha
            double cUob = (uA + uB) * 0.5;
            double cVob = (vA + vB) * 0.5;
            double angOb = Math.Atan2(dVn, dUn);
            var ob = ObstaculoRect.FromOBB(cUob, cVob, hLenObs, hWid, angOb,
                                            id, TipoObstaculo.LinhaChamada);
            if (!ObbDentroDoCrop(ob, cropFiltro)) return;
            _obstaculos.Add(ob);
        }

        // ═══════════════════════════════════════════════════════
        // OBSTÁCULOS: TAGS DE TUBO E DUTO
        // ═══════════════════════════════════════════════════════
        /// <summary>
        /// Mapeia head e leaders das tags de tubo/duto. Pré-computa o cache de
        /// dimensões por (tipo, texto) antes de percorrer as tags.
        /// </summary>
        private void MapearObstaculos_TagsTubos((double minU, double minV, double maxU, double maxV)? cropFiltro)
        {
            // Half-width of each leader obstacle on either side of its line.
            var halo = MmP(0.05);
            PrecomputarCacheDimsTagsTubo();
            try
            {
                var allTags = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>();
                foreach (var tg in allTags)
                {
                    try
                    {
                        // A tag with no category gets id 0 and is skipped like any other category.
                        long catId = tg.Category?.Id?.ValorId() ?? 0L;
                        if (catId != (long)BuiltInCategory.OST_PipeTags
                            && catId != (long)BuiltInCategory.OST_DuctTags) continue;
                        // Colunas são tratadas em MapearObstaculos_TagsColunas — pula aqui.
                        if (TagEhDeColuna(tg)) continue;
                        // Tag oculta — pula.
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        // Tag filtrada pela planta baixa local não entra como obstáculo.
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;

                        var pos = tg.TagHeadPosition;
                        var (uH, vH) = UvDePt(pos);
                        var rot = DetectarRotacaoTagTubo(tg);
                        var (half, hw) = ObterDimsTagTuboInstancia(tg, rot);

                        // Head: AABB quando a tag está horizontal, OBB rotacionado nos demais casos.
                        ObstaculoRect ob;
                        // A rotation under 1e-6 is treated as horizontal, so the head is stored as
                        // an AABB. Both shapes go through the same crop test.
                        if (Math.Abs(rot) < 1e-6)
                            ob = ObstaculoRect.FromAABB(uH - half, vH - hw, uH + half, vH + hw,
                                                        tg.Id.ValorId(), TipoObstaculo.HeadTag);
                        else
                            ob = ObstaculoRect.FromOBB(uH, vH, half, hw, rot,
                                                       tg.Id.ValorId(), TipoObstaculo.HeadTag);
                        if (ObbDentroDoCrop(ob, cropFiltro))
                            _obstaculos.Add(ob);

                        // Leaders: segmento da head até a projeção do host na normal da tag.
                        if (!tg.HasLeader) continue;
                        try
                        {
                            var refs = new List<Reference>();
                            try { refs.AddRange(tg.GetTaggedReferences()); }
                            catch { }
                            // This is the unit normal to the tag's length axis at angle rot.
                            double nU = -Math.Sin(rot), nV = Math.Cos(rot);
                            foreach (var refEl in refs)
                            {
                                XYZ hostPt = null;
                                try { hostPt = refEl.GlobalPoint; }
                                catch { }
                                if (hostPt == null)
                                {
                                    // Sem GlobalPoint: usa o centro do elemento referenciado.
                                    try
                                    {
                                        var el2 = _doc.GetElement(refEl);
                                        hostPt = ObterCentroParaLeader(el2);
                                    }
                                    catch { }
                                }
                                if (hostPt == null) continue;

                                var (uT, vT) = UvDePt(hostPt);
                                // Signed distance from the head to the host, measured along the
                                // tag normal. The leader becomes the perpendicular from the head
                                // centre to the host's line. Example: rot = 0 gives n = (0,1).
                                // With head (2,5) and host (7,−3), dist = −8 and the foot point is
                                // (2,−3).
                                double dist = (uT - uH) * nU + (vT - vH) * nV;
                                double uD = uH + nU * dist;
                                double vD = vH + nV * dist;
                                AddSegmentoLeaderObstaculo(uH, vH, uD, vD, halo, tg.Id.ValorId(), cropFiltro);
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ═══════════════════════════════════════════════════════
        // TAGS TUBO: dimensões base por tipo + rotação + cache
        // ═══════════════════════════════════════════════════════
        /// <summary>
        /// Meias-dimensões da tag a partir do BoundingBox da família do tipo,
        /// escaladas pela escala da vista. Cache por FamilySymbol.Id.
        /// </summary>
        private (double u, double v) ObterDimsBaseTagTuboPorTipo(IndependentTag tg)
        {
            (double u, double v) padrao = (MmP(PASSO_ANEL_MM), MmP(4.0));
            try
            {
                var sym = _doc.GetElement(tg.GetTypeId()) as FamilySymbol;
                if (sym?.Family == null) return padrao;
                long symId = sym.Id.ValorId();
                // Fallback dimensions are cached as well, so a family without a readable box is
                // not measured again for the same symbol.
                if (_cacheDimsTagTuboPorSym.TryGetValue(symId, out var cached))
                    return cached;

                var bbFam = GetBbFamilia(sym.Family);
                if (!bbFam.HasValue)
                {
                    _cacheDimsTagTuboPorSym[symId] = padrao;
                    return padrao;
                }
                // Item3 − Item1 and Item4 − Item2 are taken as the family box width and height.
                // They are scaled by _escala, converted with M2Ft, then halved.
                double largura = bbFam.Value.Item3 - bbFam.Value.Item1;
                double altura = bbFam.Value.Item4 - bbFam.Value.Item2;
                double hU = M2Ft(largura * _escala) * 0.5;
                double hV = M2Ft(altura * _escala) * 0.5;
                // Each axis separately falls back to the type default when under 0.5 mm.
                if (hU < MmP(0.5)) hU = MmP(PASSO_ANEL_MM);
                if (hV < MmP(0.5)) hV = MmP(4.0);
                (double u, double v) dims = (hU, hV);
                _cacheDimsTagTuboPorSym[symId] = dims;
                return dims;
            }
            catch { return padrao; }
        }

        private double DetectarRotacaoTagTubo(IndependentTag tg)
        {
            double pri = 0.0;
            try { pri = tg.RotationAngle; } catch { }
            // A RotationAngle at or below 1e-9 in magnitude counts as "no angle", and
            // TagOrientation decides instead. Non-zero angles are folded into [−π/2, π/2] by steps
            // of π. This is valid because the head rectangle looks the same after a half turn.
            // Example: 3π/4 becomes −π/4.
            if (Math.Abs(pri) > 1e-9)
            {
                while (pri > Math.PI / 2) pri -= Math.PI;
                while (pri < -Math.PI / 2) pri += Math.PI;
                return pri;
            }
            try
            {
                var orient = tg.TagOrientation;
                if (orient == TagOrientation.Horizontal) return 0.0;
                if (orient == TagOrientation.Vertical) return Math.PI / 2.0;
                // Neither Horizontal nor Vertical, so the angle comes from the tagged element and
                // is folded the same way. Any exception gives 0.
                double inf = InferirAnguloDoElementoTaggeado(tg);
                while (inf > Math.PI / 2) inf -= Math.PI;
                while (inf < -Math.PI / 2) inf += Math.PI;
                return inf;
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Pré-computa o cache (TipoSymbol.Id, TagText) → meias-dimensões do HEAD
        /// das tags de tubo/duto da vista. Medições em rotação exata (0° ou 90°)
        /// marcam a chave como confiável e não são remedidas.
        /// </summary>
        private void PrecomputarCacheDimsTagsTubo()
        {
            // Both caches are rebuilt on every call, so nothing from a previous view or run
            // survives. The per-symbol cache is left as is.
            _cacheDimsTagTuboPorTexto.Clear();
            _cacheDimsTagTuboPorTextoExato.Clear();
            try
            {
                var allTags = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>();
                foreach (var tg in allTags)
                {
                    try
                    {
                        long catId = tg.Category?.Id?.ValorId() ?? 0L;
                        if (catId != (long)BuiltInCategory.OST_PipeTags
                            && catId != (long)BuiltInCategory.OST_DuctTags) continue;
                        if (TagEhDeColuna(tg)) continue;
                        try { if (tg.IsHidden(_view)) continue; } catch { }

                        long tipoId = tg.GetTypeId().ValorId();
                        string texto = "";
                        try { texto = tg.TagText ?? ""; } catch { }
                        var chave = (tipoId, texto);
                        // A key already measured at an exact 0° or 90° is final. Other keys are
                        // overwritten by each later tag that measures, so the last non-exact
                        // measurement wins until an exact one arrives.
                        if (_cacheDimsTagTuboPorTextoExato.Contains(chave)) continue;

                        double rot = DetectarRotacaoTagTubo(tg);
                        double absRot = Math.Abs(rot);
                        double tol = Math.PI / 180.0;
                        bool rot0 = absRot < tol;
                        // Within 1° of 0° or ±90°. Rotations from DetectarRotacaoTagTubo are
                        // already folded into [−π/2, π/2], so only these three values are checked.
                        bool rot90 = Math.Abs(absRot - Math.PI / 2.0) < tol;
                        bool exato = rot0 || rot90;

                        var medida = MedirHeadHibrido(tg, rot);
                        if (!medida.HasValue) continue;
                        _cacheDimsTagTuboPorTexto[chave] = (medida.Value.u, medida.Value.v);
                        if (exato)
                            _cacheDimsTagTuboPorTextoExato.Add(chave);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private (double u, double v) ObterDimsTagTuboInstancia(IndependentTag tg, double rotAng)
        {
            // Lookup direto por (TipoSymbol, TagText) no cache.
            try
            {
                long typeKey = tg.GetTypeId().ValorId();
                string text = "";
                try { text = tg.TagText ?? ""; } catch { }
                var tKey = (typeKey, text);
                // A cache hit is returned as stored, even if it came from a non-exact rotation. It
                // is not combined with the type dimensions.
                if (_cacheDimsTagTuboPorTexto.TryGetValue(tKey, out var exactDims))
                    return exactDims;
            }
            catch { }
            // Fallback: dimensões base do tipo, ampliadas pela medição do head quando houver.
            var (baseU, baseV) = ObterDimsBaseTagTuboPorTipo(tg);
            try
            {
                var medida = MedirHeadHibrido(tg, rotAng);
                // On a cache miss, each axis is the larger of the type size and the live
                // measurement. A tag is never taken as smaller than its family box.
                if (medida.HasValue)
                    return (Math.Max(baseU, medida.Value.u), Math.Max(baseV, medida.Value.v));
            }
            catch { }
            return (baseU, baseV);
        }

        #region Head-hybrid measurement
        /// <summary>
        /// Mede as meias-dimensões do HEAD da tag a partir do BoundingBox em UV,
        /// desfazendo a rotação rotAng. Produz MAX no eixo longo e MIN no eixo curto.
        /// Retorna null quando a medição não é possível (rotação próxima de 45°,
        /// BB ausente ou dimensões muito pequenas).
        /// </summary>
        private (double u, double v)? MedirHeadHibrido(IndependentTag tg, double rotAng)
        {
            try
            {
                var bb = tg.get_BoundingBox(_view);
                if (bb == null) return null;
                var uv = BbParaUv(bb);
                if (uv == null) return null;
                // BB retangular em UV — anchor para medir half-projections.
                var pHead = tg.TagHeadPosition;
                var (uHead, vHead) = UvDePt(pHead);
                var (mnU, mnV, mxU, mxV) = uv.Value;
                double bbWidth  = (mxU - mnU) * 0.5;
                double bbHeight = (mxV - mnV) * 0.5;
                // Distâncias da head até a borda mais próxima do BB em cada eixo.
                double halfPosU = Math.Min(Math.Abs(uHead - mnU), Math.Abs(mxU - uHead));
                double halfPosV = Math.Min(Math.Abs(vHead - mnV), Math.Abs(mxV - vHead));
                // Boxes under 0.5 mm on either axis give no usable measurement. Callers then fall
                // back to cached or type dimensions.
                if (bbWidth < MmP(0.5) || bbHeight < MmP(0.5)) return null;

                double c = Math.Abs(Math.Cos(rotAng)), s = Math.Abs(Math.Sin(rotAng));
                double denom = c * c - s * s;
                // When c ≈ s the two equations become the same one, so w and h cannot be
                // separated. The 0.001 limit on c² − s² rejects angles within roughly ±0.03° of
                // 45°.
                if (Math.Abs(denom) < 0.001) return null;   // rot≈45° — sem informação

                // Dois conjuntos: meias-dimensões do BB e half-projections da head.
                double hW     = (bbWidth  * c - bbHeight * s) / denom;
                double hW_alt = (halfPosU * c - halfPosV * s) / denom;
                double hH     = (bbHeight * c - bbWidth  * s) / denom;
                double hH_alt = (halfPosV * c - halfPosU * s) / denom;
                // The long axis takes the larger of the two estimates. The short axis takes the
                // smaller one when both are above 0.5 mm, otherwise whichever one is above it. If
                // neither qualifies, lightV is 0 and the measurement is rejected below.
                double heavyU = Math.Max(hW, hW_alt);
                double lightV = hH_alt > MmP(0.5) && hH > MmP(0.5)
                    ? Math.Min(hH, hH_alt)
                    : (hH > MmP(0.5) ? hH : (hH_alt > MmP(0.5) ? hH_alt : 0));
                if (lightV < MmP(0.5)) return null;
                if (heavyU < MmP(0.5)) return null;
                return (heavyU, lightV);
            }
            catch { return null; }
        }
        #endregion
    }
}
