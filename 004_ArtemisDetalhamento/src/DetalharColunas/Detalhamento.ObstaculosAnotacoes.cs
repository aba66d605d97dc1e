/*
 * Scans the annotations visible in the current view and turns each one into obstacle shapes in the
 * view's UV plane, added to the shared _obstaculos list. The shapes are tag heads, texts,
 * dimensions, symbols and markers, stored as axis-aligned boxes, rotated boxes or thin leader
 * segments. Most Mapear methods run a FilteredElementCollector scoped to _view. They convert
 * points with UvDePt and bounding boxes with BbParaUv. They drop shapes that fall entirely outside
 * the optional crop rectangle, given as (uMin, vMin, uMax, vMax). Errors are caught per element
 * and per pass, so one failing element is skipped and the scan goes on. DebugLogIniciar starts a
 * log file in the temp folder, DebugLog appends to it, and both resolve the path lazily through
 * ObterPathLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ============================================================
        // MAPEAMENTO DE OBSTÁCULOS
        // ============================================================

        private void MapearObstaculos_TagsPecasHidro((double, double, double, double)? cropFiltro)
        {
            // Perpendicular size passed with every leader segment this method adds through
            // AddSegmentoLeaderObstaculo.
            double leaderPerpMm = MmP(0.05);
            // The outer try guards the collector query itself; if it throws, no hydraulic-tag
            // obstacles are added at all.
            try
            {
                IEnumerable<IndependentTag> tags = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>();
                foreach (IndependentTag t in tags)
                {
                    // Per-tag try: a tag whose API calls throw is skipped and the loop moves on to
                    // the next tag.
                    try
                    {
                        // Filtrar por categoria: só aceitar tags de peças hidráulicas
                        Category cat = t.Category;
                        // A tag with no category gets -1, which matches none of the accepted ids,
                        // so it is skipped.
                        long catId = cat?.Id?.ValorId() ?? -1L;
                        // Only these four category ids are accepted.
                        // MapearObstaculos_AnotacoesTextos excludes the same four, so a tag is
                        // never mapped by both methods.
                        bool catValida = (catId == -2005010L)
                                      || (catId == -2008056L)
                                      || (catId == -2008060L)
                                      || (catId == -2005009L);
                        if (!catValida) continue;
                        // Ignorar tags ocultas na vista
                        try { if (t.IsHidden(_view)) continue; } catch { }
                        // The same per-view tag filter rule is applied to the other tags in
                        // MapearObstaculos_AnotacoesTextos.
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(t, _view)) continue;
                        XYZ head = t.TagHeadPosition;
                        // The head rectangle is centred on this UV point and extends halfW and
                        // halfH to each side.
                        var (u, vy) = UvDePt(head);

                        // Bbox dimensional da familia da tag
                        var (halfW, halfH) = ObterDimsFamiliaTagPecaHidro(t);

                        // Cabeca da tag com dimensao da familia
                        bool headVisivel = true;
                        // Overlap test against crop (uMin, vMin, uMax, vMax): the head counts if
                        // any part overlaps. Example: u=10, halfW=2, crop uMax=9 gives 8 < 9, so
                        // it is kept. With no crop every head is kept.
                        if (cropFiltro != null) {
                            var c = cropFiltro.Value;
                            headVisivel = (u + halfW > c.Item1 && u - halfW < c.Item3 &&
                                           vy + halfH > c.Item2 && vy - halfH < c.Item4);
                        }
                        if (headVisivel) {
                            // The head box is added before the leader check, so tags without a
                            // leader still block their head area.
                            _obstaculos.Add(ObstaculoRect.FromAABB(
                                u - halfW, vy - halfH, u + halfW, vy + halfH,
                                t.Id.ValorId(), TipoObstaculo.HeadTag));
                        }
                        // Tags without a leader contribute only the head rectangle.
                        if (!t.HasLeader) continue;

                        // Determinar Attached vs Free
                        bool leaderLivre = false;
                        // If reading the end condition throws, the leader is treated as attached.
                        try { leaderLivre = (t.LeaderEndCondition == LeaderEndCondition.Free); }
                        catch { }
                        // Coletar referencias marcadas
                        try {
                            var refs = new List<Reference>();
                            // If the references cannot be read, the list stays empty and the tag
                            // gets no leader segments.
                            try { refs.AddRange(t.GetTaggedReferences()); } catch { }

                            foreach (Reference r in refs) {
                                // A null elbow, either because there is none or because the call
                                // threw, selects the single-segment branch below.
                                XYZ elbow = null;
                                try { elbow = t.GetLeaderElbow(r); } catch { }
                                XYZ tail = null;
                                // An explicit leader end is only asked for free leaders; attached
                                // leaders fall through to the reference point.
                                if (leaderLivre) {
                                    try { tail = t.GetLeaderEnd(r); } catch { }
                                }
                                if (tail == null) {
                                    // Second source for the tail: the global point stored on the
                                    // reference.
                                    try { tail = r.GlobalPoint; } catch { }
                                }
                                // Fallback: centro do elemento referenciado
                                if (tail == null) {
                                    // Last resort for the tail: a point from ObterCentroParaLeader
                                    // for the referenced element.
                                    try {
                                        Element host = _doc.GetElement(r);
                                        tail = ObterCentroParaLeader(host);
                                    } catch { }
                                }
                                // If all three sources fail, this reference adds nothing.
                                if (tail == null) continue;
                                var (tU, tV) = UvDePt(tail);

                                // With an elbow the leader becomes two segments, head edge to
                                // elbow and elbow to tail.
                                if (elbow != null) {
                                    var (eU, eV) = UvDePt(elbow);
                                    // Segmento 1: interseccao da leader com a cabeca ate o elbow
                                    var inter = IntersectarLinhaComRetangulo(
                                        eU, eV, tU, tV, u, vy, halfW, halfH);
                                    double lx, ly;
                                    // The intersection is computed from the elbow and tail
                                    // coordinates against the head rectangle. When it returns
                                    // null, the anchor comes from CalcularAnchorLeaderNaAresta
                                    // using the elbow.
                                    if (inter != null) { lx = inter.Value.Item1; ly = inter.Value.Item2; }
                                    else {
                                        // Sem interseccao com a cabeca: ancora calculada
                                        // na aresta a partir do elbow.
                                        var anchorIpa = CalcularAnchorLeaderNaAresta(
                                            u, vy, halfW, halfH, eU, eV);
                                        lx = anchorIpa.Item1; ly = anchorIpa.Item2;
                                    }
                                    // The first segment starts at the anchor point on the head
                                    // rather than at the head centre.
                                    AddSegmentoLeaderObstaculo(lx, ly, eU, eV, leaderPerpMm,
                                        t.Id.ValorId(), cropFiltro);
                                    // Segmento 2: elbow -> tail
                                    AddSegmentoLeaderObstaculo(eU, eV, tU, tV, leaderPerpMm,
                                        t.Id.ValorId(), cropFiltro);
                                } else {
                                    // Sem elbow: ancora na aresta da cabeca a partir do tail.
                                    var anchorTail = CalcularAnchorLeaderNaAresta(
                                        u, vy, halfW, halfH, tU, tV);
                                    // Without an elbow a single segment runs from the head-edge
                                    // anchor to the tail.
                                    double lxT = anchorTail.Item1, lyT = anchorTail.Item2;
                                    AddSegmentoLeaderObstaculo(lxT, lyT, tU, tV, leaderPerpMm,
                                        t.Id.ValorId(), cropFiltro);
                                }
                            }
                        } catch { }
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Obtem o bbox dimensional da tag a partir de get_BoundingBox(view),
        /// tomado simetricamente em relação à cabeça.
        /// Fallback: retorna dims standard 8×3 mm se o bbox retornar null ou degenerado.
        /// </summary>
        private (double halfW, double halfH) ObterDimsFamiliaTagPecaHidro(IndependentTag tg)
        {
            // Default: standard size em mm
            double dfltHalfW = MmP(8.0);   // ~16mm width
            // Both defaults are returned whenever the bounding box is missing, unusable or the
            // code throws.
            double dfltHalfH = MmP(3.0);   // ~6mm height

            try
            {
                BoundingBoxXYZ bb = tg.get_BoundingBox(_view);
                // Without a view bounding box, the defaults are used.
                if (bb == null) return (dfltHalfW, dfltHalfH);

                var uv = BbParaUv(bb);
                // BbParaUv can also yield null; the defaults apply then too.
                if (uv == null) return (dfltHalfW, dfltHalfH);

                // Cabeca da tag em coords UV
                XYZ head = tg.TagHeadPosition;
                // The head position is the centre the half sizes are measured from.
                var (u, vy) = UvDePt(head);

                // Bbox simetrica em relacao a cabeca
                var (uMin, vMin, uMax, vMax) = uv.Value;
                // Taking the smaller distance to each side gives a box symmetric about the head
                // that stays inside the bounding box. Example: u=5, uMin=1, uMax=12 gives halfW =
                // min(4, 7) = 4, so the box spans 1 to 9.
                double halfW = Math.Min(Math.Abs(u - uMin), Math.Abs(uMax - u));
                double halfH = Math.Min(Math.Abs(vy - vMin), Math.Abs(vMax - vy));

                // Se retorna degenerado (<0.5mm), usa default
                if (halfW < MmP(0.5)) halfW = dfltHalfW;
                // Each axis falls back on its own, so a thin bounding box can give a measured
                // width with the default height.
                if (halfH < MmP(0.5)) halfH = dfltHalfH;

                return (halfW, halfH);
            }
            catch { }
            // Reached only when something in the try threw.
            return (dfltHalfW, dfltHalfH);
        }

        /// <summary>
        /// Runs three independent passes, each in its own try, so a failure in one does not stop
        /// the others. The passes cover annotation elements of one category, text notes and the
        /// remaining tags.
        /// </summary>
        private void MapearObstaculos_AnotacoesTextos((double, double, double, double)? cropFiltro)
        {
            try
            {
                // Elements of this category are mapped from their own geometry lines where
                // possible.
                IEnumerable<Element> anns = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000150L))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element a in anns)
                {
                    try
                    {
                        // Extrai as linhas da geometria da anotacao
                        int stats = MapearGeometriaInternaPorPartes(a, cropFiltro);
                        // Fallback: sem geometria → usa o bbox
                        if (stats == 0) {
                            // A zero result from MapearGeometriaInternaPorPartes falls back to the
                            // view bounding box as one axis-aligned box.
                            var uv = BbParaUv(a.get_BoundingBox(_view));
                            if (uv != null) AdicionarAabbSeVisivel(a, uv.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                IEnumerable<TextNote> notes = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(TextNote))
                    .Cast<TextNote>();
                foreach (TextNote n in notes)
                {
                    try
                    {
                        // Text notes are mapped only by their view bounding box, without rotation.
                        var uv = BbParaUv(n.get_BoundingBox(_view));
                        if (uv != null) AdicionarAabbSeVisivel(n, uv.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                    }
                    catch { }
                }
            }
            catch { }

            // Demais tags (as de peças hidráulicas são tratadas à parte).
            // Tags de coluna são excluídas.
            try
            {
                foreach (IndependentTag n in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    try
                    {
                        long catId = n.Category?.Id?.ValorId() ?? -1L;
                        // Skips the four ids handled in MapearObstaculos_TagsPecasHidro plus two
                        // further category ids.
                        if (catId == -2008047L || catId == -2008003L || catId == -2005010L
                            || catId == -2008056L || catId == -2008060L || catId == -2005009L) continue;
                        // Tags TagEhDeColuna identifies as column tags are not obstacles here.
                        if (TagEhDeColuna(n)) continue;
                        // Ignorar tags ocultas na vista
                        try { if (n.IsHidden(_view)) continue; } catch { }
                        // Aplica regra de filtro por tipo de tag
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(n, _view)) continue;
                        // MapearTagComoObstaculo returns a nullable rectangle; null means this tag
                        // adds nothing.
                        var oOBB = MapearTagComoObstaculo(n, cropFiltro);
                        if (oOBB != null) _obstaculos.Add(oOBB.Value);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// For each visible dimension it can add several shapes. These are the dimension line, one
        /// segment per reference, a fallback box when there is no line, rotated text boxes and text
        /// leaders.
        /// </summary>
        private void MapearObstaculos_Cotas((double, double, double, double)? cropFiltro)
        {
            // Same perpendicular size as the tag leaders, used for every dimension segment.
            double leaderPerpMm = MmP(0.05);
            try
            {
                IEnumerable<Dimension> dims = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(Dimension))
                    .Cast<Dimension>();
                foreach (Dimension d in dims)
                {
                    try
                    {
                        // Hidden dimensions are skipped; if the check throws, the dimension is
                        // processed.
                        try { if (d.IsHidden(_view)) continue; } catch { }

                        // Ler a curva da cota antes de qualquer add.
                        Curve curve = null;
                        // The curve is read first because both the rotation of the text boxes and
                        // the linear flag come from it.
                        try { curve = d.Curve; } catch { }
                        double dimAng = 0;
                        bool linear = false;
                        if (curve != null) {
                            try {
                                XYZ dsA = curve.GetEndPoint(0);
                                XYZ dsB = curve.GetEndPoint(1);
                                var (dsAu, dsAv) = UvDePt(dsA);
                                var (dsBu, dsBv) = UvDePt(dsB);
                                double ddx = dsBu - dsAu;
                                double ddy = dsBv - dsAv;
                                // A squared UV length of 1e-9 or less is treated as no line,
                                // leaving dimAng at 0 and linear false.
                                if (ddx * ddx + ddy * ddy > 1e-9) {
                                    // The angle is folded into [-π/2, π/2] so opposite directions
                                    // match. Example: atan2 gives π for a line drawn right to
                                    // left, and one loop pass turns it into 0.
                                    dimAng = Math.Atan2(ddy, ddx);
                                    while (dimAng > Math.PI / 2) dimAng -= Math.PI;
                                    while (dimAng < -Math.PI / 2) dimAng += Math.PI;
                                    // linear gates the reference segments below and suppresses the
                                    // single bounding-box fallback.
                                    linear = true;
                                    // Mapeia a LINHA da dimensao como obstaculo.
                                    AddSegmentoLeaderObstaculo(dsAu, dsAv, dsBu, dsBv, leaderPerpMm,
                                        d.Id.ValorId(), cropFiltro);
                                }
                            } catch { }
                        }

                        // Emite um segmento por Reference da dim: do ponto da referência
                        // até sua projeção na curva da cota.
                        if (linear && curve != null) {
                            try {
                                // Each reference yields a segment from its global point to the
                                // closest point on the dimension curve.
                                var refsA = d.References;
                                if (refsA != null) {
                                    foreach (Reference r in refsA) {
                                        try {
                                            XYZ refP = null;
                                            try { refP = r.GlobalPoint; } catch { }
                                            if (refP == null) continue;
                                            // A reference whose point cannot be projected onto the
                                            // curve is skipped.
                                            var projR = curve.Project(refP);
                                            if (projR == null) continue;
                                            XYZ projP = projR.XYZPoint;
                                            if (projP == null) continue;
                                            var (rU, rV) = UvDePt(refP);
                                            var (pU, pV) = UvDePt(projP);
                                            AddSegmentoLeaderObstaculo(rU, rV, pU, pV, leaderPerpMm,
                                                d.Id.ValorId(), cropFiltro);
                                        } catch { }
                                    }
                                }
                            } catch { }
                        }

                        // Box único da cota pra dims sem linha mapeada.
                        if (!linear) {
                            // Only dimensions without a usable line get their whole view bounding
                            // box as one box.
                            try {
                                var boxBbV4 = BbParaUv(d.get_BoundingBox(_view));
                                if (boxBbV4 != null) {
                                    var (bbU0, bbV0, bbU1, bbV1) = boxBbV4.Value;
                                    bool bbVisivel = true;
                                    if (cropFiltro != null) {
                                        var c = cropFiltro.Value;
                                        // Same overlap rule as the tag heads: the box counts if
                                        // any part lies inside the crop.
                                        bbVisivel = (bbU1 > c.Item1 && bbU0 < c.Item3 &&
                                                     bbV1 > c.Item2 && bbV0 < c.Item4);
                                    }
                                    if (bbVisivel) {
                                        _obstaculos.Add(ObstaculoRect.FromAABB(
                                            bbU0, bbV0, bbU1, bbV1, d.Id.ValorId(), TipoObstaculo.TextoAnotacao));
                                    }
                                }
                            } catch { }
                        }

                        double textSize;
                        // The text size comes from the dimension type and is cached per type id.
                        textSize = ObterTextSizeCotaPorTipo(d.DimensionType);

                        bool isSegmented = false;
                        // A positive segment count means each segment carries its own text and
                        // leader; if reading it throws, the dimension is treated as simple.
                        try { isSegmented = d.NumberOfSegments > 0; }
                        catch { }

                        if (isSegmented) {
                            // Por segment: texto + leader (TextPosition → LeaderEndPosition).
                            foreach (DimensionSegment seg in d.Segments) {
                                try {
                                    XYZ segText = null;
                                    try { segText = seg.TextPosition; } catch { }
                                    // A segment without a text position adds neither a text box
                                    // nor a leader.
                                    if (segText == null) continue;
                                    string valStr = "";
                                    try { valStr = seg.ValueString ?? ""; } catch { }
                                    // The text box is rotated by dimAng, which stays 0 for
                                    // dimensions without a usable line.
                                    AdicionarObstaculoTextoCota(segText, valStr, textSize,
                                        d.Id.ValorId(), cropFiltro, dimAng);
                                    XYZ segLeaderEnd = null;
                                    try { segLeaderEnd = seg.LeaderEndPosition; } catch { }
                                    // The leader runs from the segment text position to its leader
                                    // end.
                                    if (segLeaderEnd != null) {
                                        var (segTu, segTv) = UvDePt(segText);
                                        var (segLu, segLv) = UvDePt(segLeaderEnd);
                                        AddSegmentoLeaderObstaculo(segTu, segTv, segLu, segLv, leaderPerpMm,
                                            d.Id.ValorId(), cropFiltro);
                                    }
                                } catch { }
                            }
                        } else {
                            // Cota simples (sem segments) — texto OBB + leader.
                            XYZ txtPos = null;
                            try { txtPos = d.TextPosition; } catch { }
                            // Skips only the text and leader; the line, reference segments or box
                            // already added for this dimension remain.
                            if (txtPos == null) continue;
                            string dStr = "";
                            try { dStr = d.ValueString ?? ""; } catch { }
                            AdicionarObstaculoTextoCota(txtPos, dStr, textSize,
                                d.Id.ValorId(), cropFiltro, dimAng);
                            bool cHasLeader = false;
                            try { cHasLeader = d.HasLeader; } catch { }
                            // A leader segment is added only when HasLeader is true and its end
                            // position can be read.
                            if (cHasLeader) {
                                XYZ cLeaderEnd = null;
                                try { cLeaderEnd = d.LeaderEndPosition; } catch { }
                                if (cLeaderEnd != null) {
                                    var (cTu, cTv) = UvDePt(txtPos);
                                    var (cLu, cLv) = UvDePt(cLeaderEnd);
                                    AddSegmentoLeaderObstaculo(cTu, cTv, cLu, cLv, leaderPerpMm,
                                        d.Id.ValorId(), cropFiltro);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Le o tamanho do texto de uma cota de um tipo (DimensionType).
        /// Cache para evitar releituras por chamada. Fallback: 2.5 mm.
        /// </summary>
        private double ObterTextSizeCotaPorTipo(DimensionType dt)
        {
            // Default used for a null type, an unusable parameter or any exception.
            double defaultMm = MmP(2.5);
            // A null type returns the default without touching the cache.
            if (dt == null) return defaultMm;
            try
            {
                long dtId = dt.Id.ValorId();
                double cached;
                // The cache field _cacheTextSizeCotaPorTipo persists across calls, so each
                // dimension type is read at most once while the field lives.
                if (_cacheTextSizeCotaPorTipo.TryGetValue(dtId, out cached)) return cached;

                double lido = defaultMm;
                try
                {
                    Parameter p = dt.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    // Only a parameter stored as a double and greater than zero replaces the
                    // default.
                    if (p != null && p.StorageType == StorageType.Double)
                    {
                        // The value is used as AsDouble returns it, in Revit internal units.
                        double ft = p.AsDouble();
                        if (ft > 0.0) lido = ft;
                    }
                }
                catch { }

                // The result is cached even when it is the default, so a type without a valid
                // parameter is not read again.
                _cacheTextSizeCotaPorTipo[dtId] = lido;
                return lido;
            }
            catch { return defaultMm; }
        }

        /// <summary>
        /// Adiciona OBB de um texto de cota (rotacionado pelo ângulo da dim).
        /// </summary>
        private void AdicionarObstaculoTextoCota(XYZ ptText, string valor,
            double textSize, long id, (double, double, double, double)? cropFiltro,
            double rotAng = 0)
        {
            // Estimativa: meia altura = 0.6*tSize, meia largura ≈ len * tSize * 0.3
            // + padding 0.2*tSize (texto vazio conta como 4 caracteres).
            var (tU, tV) = UvDePt(ptText);
            // The half width grows with character count. Example: "125" gives 3 × 0.3 × s + 0.2 ×
            // s = 1.1 × s. An empty string counts as 4 characters and gives 1.4 × s.
            double halfW = (string.IsNullOrEmpty(valor) ? 4 : valor.Length) * textSize * 0.6 * 0.5 + textSize * 0.2;
            // The half height does not depend on the text: 0.6 × textSize.
            double halfH = textSize * 0.6;
            // The box is centred on the text position and rotated by rotAng around it.
            var obs = ObstaculoRect.FromOBB(tU, tV, halfW, halfH, rotAng, id, TipoObstaculo.TextoAnotacao);
            // ObbDentroDoCrop decides whether the rotated box is kept.
            if (ObbDentroDoCrop(obs, cropFiltro)) _obstaculos.Add(obs);
        }

        /// <summary>
        /// Maps every element of a fixed set of annotation categories, preferring its real geometry
        /// lines and falling back to boxes.
        /// </summary>
        private void MapearObstaculos_SimbolosAnotacao((double, double, double, double)? cropFiltro)
        {
            // Several of these ids are also collected by other Mapear methods in this file.
            List<BuiltInCategory> lstCats = new List<BuiltInCategory>
            {
                (BuiltInCategory)(-2000200L),
                (BuiltInCategory)(-2000537L),
                (BuiltInCategory)(-2000535L),
                (BuiltInCategory)(-2005023L),
                (BuiltInCategory)(-2000133L),
                (BuiltInCategory)(-2000510L),
                (BuiltInCategory)(-2000278L),
                (BuiltInCategory)(-2000150L)
            };
            // OST_ReferenceViewer pode não existir em todas as versões da API.
            foreach (string nomeCat in new[] { "OST_ReferenceViewer" })
            {
                try
                {
                    BuiltInCategory cat;
                    // Parsing by name skips the category when the enum has no such member, and
                    // Contains avoids adding it twice.
                    if (Enum.TryParse(nomeCat, out cat) && !lstCats.Contains(cat))
                        lstCats.Add(cat);
                }
                catch { continue; }
            }
            foreach (BuiltInCategory cat2 in lstCats)
            {
                try
                {
                    // Each category runs its own query inside its own try, so one failing category
                    // does not stop the rest.
                    IEnumerable<Element> els = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat2)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    foreach (Element el in els)
                    {
                        try
                        {
                            // Processa a geometria diretamente, extraindo as linhas reais.
                            int stats = MapearGeometriaInternaPorPartes(el, cropFiltro);
                            // A zero result starts the fallback chain: view bounding box, model
                            // bounding box, then CalcularBbDeGeometria.
                            if (stats == 0) {
                                // Fallback: geometria vazia → tenta bbox
                                var uv = BbParaUv(el.get_BoundingBox(_view));
                                if (uv == null)
                                    uv = BbParaUv(el.get_BoundingBox(null));
                                if (uv == null) uv = CalcularBbDeGeometria(el);
                                // Whichever bounding box was found last is added as one
                                // axis-aligned box, subject to the crop.
                                if (uv != null) AdicionarAabbSeVisivel(el, uv.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Section markers — tenta RenderAndMeasure; se falhar, subdivide o
        /// marcador em segmentos. Adiciona diretamente — NÃO chama AdicionarAabbSeVisivel.
        /// </summary>
        private void MapearObstaculos_Cortes((double, double, double, double)? cropFiltro)
        {
            // Each marker of this category is tried with TentarRenderAndMeasure first; a positive
            // result means it has been handled.
            try
            {
                IEnumerable<Element> marcadoresCorte = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000200L))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element marcador in marcadoresCorte)
                {
                    try
                    {
                        // Zero or less falls through to MapearSectionMarkerSubdividido, which adds
                        // the subdivided marker shapes.
                        if (TentarRenderAndMeasure(marcador, cropFiltro) > 0) continue;

                        // Fallback: section marker subdividido
                        MapearSectionMarkerSubdividido(marcador, cropFiltro);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Elevation markers — tenta RenderAndMeasure; se falhar, subdivide o
        /// marcador. Adiciona diretamente.
        /// </summary>
        private void MapearObstaculos_Elevacoes((double, double, double, double)? cropFiltro)
        {
            // Same pattern as MapearObstaculos_Cortes, but for a different category and with
            // MapearElevationMarkerSubdividido as the fallback.
            try
            {
                IEnumerable<Element> marcadoresElevacao = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000535L))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element marcador in marcadoresElevacao)
                {
                    try
                    {
                        // A positive result from TentarRenderAndMeasure means the marker is done;
                        // otherwise it is subdivided.
                        if (TentarRenderAndMeasure(marcador, cropFiltro) > 0) continue;

                        // Fallback: elevation marker subdividido
                        MapearElevationMarkerSubdividido(marcador, cropFiltro);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Identificadores de planta baixa — ReferenceViewer + anotações de prancha/folha.
        /// </summary>
        private void MapearObstaculos_IdentificadoresPlanta((double, double, double, double)? cropFiltro)
        {
            // Every element found here is mapped by its bounding box only, through
            // MapearIdPlantaAabb.
            List<BuiltInCategory> lstCatsId = new List<BuiltInCategory>
            {
                (BuiltInCategory)(-2000537L)
            };
            foreach (string nomeCat in new[] { "OST_ReferenceViewer" })
            {
                try
                {
                    BuiltInCategory cat;
                    // OST_ReferenceViewer is added only when the enum has that name.
                    if (Enum.TryParse(nomeCat, out cat)) lstCatsId.Add(cat);
                }
                catch { continue; }
            }
            foreach (BuiltInCategory cat3 in lstCatsId)
            {
                try
                {
                    IEnumerable<Element> identificadores = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat3)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    foreach (Element identificador in identificadores)
                    {
                        try { MapearIdPlantaAabb(identificador, cropFiltro); }
                        catch { }
                    }
                }
                catch { }
            }

            // Anotações cuja família indica prancha/folha.
            try
            {
                // Matching is a case-insensitive substring test on the family name, so a family
                // named "Marca folha" matches FOLHA.
                string[] cTipos = new[] { "PRANCHA", "FOLHA", "SHEET" };
                IEnumerable<Element> elsDc = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000150L))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element elDc in elsDc)
                {
                    try
                    {
                        // Elements that are not family instances get an empty name, match nothing
                        // and are skipped.
                        string symName = (elDc as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        bool ePrancha = false;
                        foreach (string tp in cTipos)
                        {
                            if (symName.IndexOf(tp, StringComparison.OrdinalIgnoreCase) >= 0)
                            { ePrancha = true; break; }
                        }
                        if (!ePrancha) continue;
                        MapearIdPlantaAabb(elDc, cropFiltro);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private void MapearIdPlantaAabb(Element el, (double, double, double, double)? cropFiltro)
        {
            // The view bounding box is tried first, then the model one; if neither converts,
            // nothing is added.
            BoundingBoxXYZ bb = el.get_BoundingBox(_view) ?? el.get_BoundingBox(null);
            var uv = BbParaUv(bb);
            if (uv == null) return;
            AdicionarAabbSeVisivel(el, uv.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
        }

        // ============================================================
        // LOG DE DEPURAÇÃO
        // ============================================================
        private string ObterPathLog()
        {
            // The path is built once. An empty string marks a failed lookup, so null means not yet
            // computed and "" means logging is off.
            if (_debugLogPath == null)
            {
                try { _debugLogPath = Path.Combine(Path.GetTempPath(), "artemis_obstaculos.log"); }
                catch { _debugLogPath = ""; }
            }
            return _debugLogPath;
        }

        private void DebugLogIniciar()
        {
            try
            {
                string p = ObterPathLog();
                if (string.IsNullOrEmpty(p)) return;
                // WriteAllText replaces any earlier log, so each call starts a fresh file with the
                // view name, id and scale as a header.
                File.WriteAllText(p,
                    $"=== ArtemisX ObstaculoLog — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n" +
                    $"Path: {p}\n" +
                    $"View: {_view?.Name} (Id={_view?.Id?.ValorId()})\n" +
                    $"Escala: 1:{_escala}\n\n");
            }
            catch { }
        }

        private void DebugLog(string msg)
        {
            try
            {
                string p = ObterPathLog();
                if (string.IsNullOrEmpty(p)) return;
                // Each message is appended as one line; write errors are ignored so logging never
                // interrupts the mapping.
                File.AppendAllText(p, msg + "\n");
            }
            catch { }
        }
    }
}
