/*
 * Adds flow-direction pipe tags to the active view in Revit. Execute loads the configured tag
 * family and types and collects the straight, mostly horizontal pipes visible in the view that are
 * long enough on paper. It then drops pipes already tagged by one of those types and activates the
 * types in one transaction. In a second transaction it places one tag at each remaining pipe's
 * midpoint and deletes the tag if its on-screen box covers a pipe connector. The helpers read
 * shared fields that Execute fills first, so they only work when called after it.
 */
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharSentidoDeFluxo
{
    /// <summary>
    /// Manual transaction mode is why AtivarSymbols and InserirTagsCentradas open and commit their
    /// own Transaction objects.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // Filtro Z: ignora tubos inclinados (mais disso = inclinado)
        private const double Z_VERTICAL_LIMITE = 0.7;

        // Tela mínima em mm do papel: tubos menores que isso não recebem tags
        private const double MIN_LEN_TELA_MM = 10.0;

        /// <summary>
        /// Execute fills these fields before calling any helper. UvDePt and MmP read them, so
        /// calling those helpers outside Execute would use null directions or a zero scale.
        /// </summary>
        private Document _doc;
        private UIDocument _uidoc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private List<FamilySymbol> _symsFluxo;

        // -------------------------------------------------------
        //  Entrada
        // -------------------------------------------------------
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc   = _uidoc.Document;

            // Recarrega preferências do disco pra refletir alterações
            // feitas no editor desde a última execução desse comando.
            try { ArtemisConfig.Recarregar(); } catch { }

            View view = _uidoc.ActiveView;
            if (view == null || view.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Sentido de Fluxo",
                    "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Failed;
            }

            _view    = view;
            _escala  = view.Scale;
            _right   = view.RightDirection;
            _up      = view.UpDirection;

            // Resolve os symbols de fluxo configurados (uma vez so).
            _symsFluxo = ResolverSymbolsFluxo();
            // A missing configuration or a family with no types ends the command as Succeeded
            // without any message, the same as when there is nothing to tag.
            if (_symsFluxo == null || _symsFluxo.Count == 0)
                return Result.Succeeded;

            var tubos = ColetarTubosHorizontais();
            if (tubos.Count == 0)
                return Result.Succeeded;

            // Filtra elementos ja tagueados por qualquer dos Symbols do nosso item.
            var tubosNaoTagueados = FiltrarJaTagueados(tubos);
            if (tubosNaoTagueados.Count == 0)
                return Result.Succeeded;

            AtivarSymbols();
            InserirTagsCentradas(tubosNaoTagueados);

            return Result.Succeeded;
        }

        private List<FamilySymbol> ResolverSymbolsFluxo()
        {
            var nomeFamilia = ArtemisConfig.TagFluxoFamilia;
            var tiposEscolhidos = ArtemisConfig.TagFluxoTipos;
            // Returning null here makes Execute stop quietly.
            if (string.IsNullOrWhiteSpace(nomeFamilia) || tiposEscolhidos == null || tiposEscolhidos.Count == 0)
                return null;

            var symbolsDaFamilia = new List<FamilySymbol>();
            var candidatos = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeTags)
                .Cast<FamilySymbol>();
            foreach (var s in candidatos)
            {
                try
                {
                    // Family names are compared case-insensitively, so "Fluxo" and "FLUXO" select
                    // the same family.
                    if (string.Equals(s.Family?.Name, nomeFamilia, StringComparison.OrdinalIgnoreCase))
                        symbolsDaFamilia.Add(s);
                }
                catch { }
            }

            if (symbolsDaFamilia.Count == 0)
                return null;

            var resultado = new List<FamilySymbol>();
            // Matches keep the order of the configured type names. That order matters because
            // EscolherSymbolPorDirecao picks by index. Names with no match are skipped, and a name
            // listed twice adds the same type twice.
            foreach (var nomeTipo in tiposEscolhidos)
            {
                if (string.IsNullOrWhiteSpace(nomeTipo)) continue;
                FamilySymbol encontrado = null;
                foreach (var s in symbolsDaFamilia)
                {
                    try
                    {
                        string sname = null;
                        // The type name is read from SYMBOL_NAME_PARAM first and falls back to
                        // Name when that is empty or throws.
                        try { sname = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
                        if (string.IsNullOrEmpty(sname))
                            try { sname = s.Name; } catch { }
                        if (string.Equals(sname, nomeTipo, StringComparison.OrdinalIgnoreCase))
                        {
                            encontrado = s;
                            break;
                        }
                    }
                    catch { }
                }
                if (encontrado != null) resultado.Add(encontrado);
            }

            // If no configured type name matches, the first type the collector returned for the
            // family is used as the only symbol.
            if (resultado.Count == 0)
                resultado.Add(symbolsDaFamilia[0]);

            return resultado;
        }

        private void AtivarSymbols()
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return;
            // Activation gets its own committed transaction, so the types are active before the
            // tagging transaction starts.
            using (Transaction tx = new Transaction(_doc, "ArtemisX - ativar tags fluxo"))
            {
                tx.Start();
                foreach (var sym in _symsFluxo)
                {
                    try { if (sym != null && !sym.IsActive) sym.Activate(); } catch { }
                }
                tx.Commit();
            }
        }

        // Direcao: se X+Y >= 0 usa o primeiro symbol; caso contrario usa o segundo.
        private FamilySymbol EscolherSymbolPorDirecao(XYZ direction)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return null;
            if (_symsFluxo.Count == 1) return _symsFluxo[0];

            double soma = direction.X + direction.Y;
            // For example, a pipe drawn toward (-1,0,0) gives a sum of -1 and index 1, while
            // (0.7,-0.7,0) gives 0 and index 0. The direction comes from endpoint order, so the
            // same pipe drawn the other way can get the other symbol. Symbols after the second are
            // never chosen.
            int idx = soma >= 0 ? 0 : Math.Min(1, _symsFluxo.Count - 1);
            return _symsFluxo[idx];
        }

        private List<Element> ColetarTubosHorizontais()
        {
            var resultado = new List<Element>();

            // Passing the view id limits the search to pipes visible in this view.
            var coletor = new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType();

            foreach (var elem in coletor.ToElements())
            {
                try
                {
                    if (!(elem.Location is LocationCurve lc) || lc.Curve == null) continue;
                    // Only straight lines pass, so arcs and other curve types are never tagged.
                    if (!(lc.Curve is Line curva)) continue;

                    XYZ dirNorm;
                    // Normalizing a zero-length segment may throw, and such pipes are skipped.
                    try { dirNorm = (curva.GetEndPoint(1) - curva.GetEndPoint(0)).Normalize(); }
                    catch { continue; }

                    // Horizontal em 3D pelo Z.
                    if (Math.Abs(dirNorm.Z) > Z_VERTICAL_LIMITE) continue;

                    // Descarta tubos menores que MIN_LEN_TELA_MM no papel.
                    XYZ pBase = curva.GetEndPoint(0);
                    XYZ pFim  = curva.GetEndPoint(1);
                    UvDePt(pBase, out double u1, out double v1);
                    UvDePt(pFim,  out double u2, out double v2);
                    // This is the pipe length projected onto the view plane. In a section, a pipe
                    // running along the view direction projects to almost zero and is dropped.
                    double comp = Math.Sqrt((u2 - u1) * (u2 - u1) + (v2 - v1) * (v2 - v1));
                    // At scale 50, 10 mm of paper is 500 mm of model, so pipes shorter than that
                    // on screen are skipped.
                    if (comp < MmP(MIN_LEN_TELA_MM)) continue;

                    resultado.Add(elem);
                }
                catch { }
            }

            return resultado;
        }

        // Se ja existe tag de algum Symbol do nosso item
        // apontando pra esse tubo, pula.
        private List<Element> FiltrarJaTagueados(List<Element> tubos)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return tubos;

            var symIds = new HashSet<long>();
            foreach (var s in _symsFluxo)
                if (s != null) symIds.Add(ElementIdCompat.ValorId(s.Id));
            if (symIds.Count == 0) return tubos;

            var jaTag = new HashSet<long>();
            var tags = new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>();

            foreach (var tag in tags)
            {
                try
                {
                    // Matching is by type id, not family, so a tag of an unconfigured type from
                    // the same family does not count as existing.
                    if (!symIds.Contains(ElementIdCompat.ValorId(tag.GetTypeId()))) continue;
                    // Only local tagged ids are read, and ids are compared as the long values from
                    // ElementIdCompat.ValorId.
                    foreach (var taggedId in tag.GetTaggedLocalElementIds())
                        jaTag.Add(ElementIdCompat.ValorId(taggedId));
                }
                catch { }
            }

            return tubos.Where(t => !jaTag.Contains(ElementIdCompat.ValorId(t.Id))).ToList();
        }

        // -------------------------------------------------------
        //  Transacao: cria tag, detecta tubo estreito e deleta
        // -------------------------------------------------------
        private void InserirTagsCentradas(List<Element> tubos)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return;
            // All tags go into one transaction. Each pipe's work is wrapped in its own try, so a
            // failing pipe is skipped while the rest are still tagged and committed.
            using (Transaction tx = new Transaction(_doc, "ArtemisX - Sentido de Fluxo"))
            {
                tx.Start();

                foreach (Element elem in tubos)
                {
                    try
                    {
                        if (!(elem.Location is LocationCurve lc) || lc.Curve == null) continue;

                        Line curva = lc.Curve as Line;
                        XYZ dirNorm;
                        try
                        {
                            if (curva != null)
                                dirNorm = (curva.GetEndPoint(1) - curva.GetEndPoint(0)).Normalize();
                            else
                                dirNorm = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                        }
                        catch { dirNorm = XYZ.BasisX; }

                        FamilySymbol symEscolhido = EscolherSymbolPorDirecao(dirNorm);
                        if (symEscolhido == null) continue;

                        // With normalized parameter 0.5, this is the geometric midpoint of the
                        // pipe curve.
                        XYZ pontoMeio = lc.Curve.Evaluate(0.5, true);

                        var refTubo = new Reference(elem);

                        IndependentTag tag = null;
                        try
                        {
                            tag = IndependentTag.Create(
                                _doc,
                                symEscolhido.Id,
                                _view.Id,
                                refTubo,
                                false,
                                TagOrientation.AnyModelDirection,
                                pontoMeio);
                        }
                        catch
                        {
                            // Tenta de novo com orientacao Horizontal (fallback)
                            try
                            {
                                tag = IndependentTag.Create(
                                    _doc,
                                    symEscolhido.Id,
                                    _view.Id,
                                    refTubo,
                                    false,
                                    TagOrientation.Horizontal,
                                    pontoMeio);
                            }
                            catch { continue; }
                        }

                        if (tag == null) continue;

                        try {
                            // Registration runs before the connector test below, so it also sees
                            // tags that are deleted afterwards.
                            Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Fluxo", tag);
                        } catch { }

                        try { tag.HasLeader = false; } catch { }
                        // The head is set back to the midpoint after the leader is turned off.
                        try { tag.TagHeadPosition = pontoMeio; } catch { }

                        // Regeneration updates the document before the tag's bounding box is read,
                        // so the connector test uses the placed tag. It runs once per pipe.
                        _doc.Regenerate();

                        // Tubo estreito: deleta se a tag englobar algum conector do tubo.
                        bool topaConector = BBEnglobaAlgumConector(tag, elem as MEPCurve);
                        if (topaConector)
                        {
                            // A tag wider than the pipe's visible length covers an end connector
                            // on screen, and that tag is removed.
                            try { _doc.Delete(tag.Id); } catch { }
                        }
                    }
                    catch { }
                }

                tx.Commit();
            }
        }

        // Verifica se o BB (em coord de tela) da tag contem pelo menos um
        // conector do MEP.
        private bool BBEnglobaAlgumConector(IndependentTag tag, MEPCurve pipe)
        {
            // Every missing piece of data returns false, which keeps the tag.
            if (tag == null || pipe == null) return false;

            BoundingBoxXYZ bb = null;
            try { bb = tag.get_BoundingBox(_view); } catch { }
            if (bb == null) return false;

            var tela = BbParaUv(bb);
            if (!tela.HasValue) return false;

            double minU = tela.Value.minU, minV = tela.Value.minV;
            double maxU = tela.Value.maxU, maxV = tela.Value.maxV;

            ConnectorSet conectores = null;
            try { conectores = pipe.ConnectorManager?.Connectors; } catch { }
            if (conectores == null) return false;

            foreach (Connector c in conectores)
            {
                try
                {
                    XYZ p = c.Origin;
                    if (p == null) continue;

                    UvDePt(p, out double cu, out double cv);

                    // The bounds are inclusive, so a connector exactly on the box edge counts as
                    // covered.
                    if (cu >= minU && cu <= maxU &&
                        cv >= minV && cv <= maxV)
                        return true;
                }
                catch { }
            }
            return false;
        }

        // Projeta um ponto 3D em (U, V) de tela usando RIGHT/UP da view.
        private void UvDePt(XYZ pt, out double u, out double v)
        {
            // Each coordinate is a dot product with the view axes. In a plan with right (1,0,0)
            // and up (0,1,0), the point (3,4,5) maps to u=3 and v=4, and depth is dropped.
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X    + pt.Y * _up.Y    + pt.Z * _up.Z;
        }

        // Projeta os 8 cantos do bounding box e devolve o min/max em (U, V).
        private (double minU, double minV, double maxU, double maxV)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            double minU = double.MaxValue, minV = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue;

            // Each bit of i chooses min or max on one axis. For example, i=5 (binary 101) gives
            // Max.X, Min.Y and Max.Z, so all eight corners are visited once.
            for (int i = 0; i < 8; i++)
            {
                double x = (i & 1) == 0 ? bb.Min.X : bb.Max.X;
                double y = (i & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double z = (i & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                UvDePt(new XYZ(x, y, z), out double u, out double v);
                // The starting values are MaxValue and MinValue, so the first corner sets all four
                // bounds.
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }

            return (minU, minV, maxU, maxV);
        }

        private double MmP(double mmPapel)
        {
            // Paper millimetres are multiplied by the view scale to get model millimetres, then
            // converted to internal length units. At scale 100, 10 mm becomes 1000 mm, about 3.28
            // feet.
            return UnitUtils.ConvertToInternalUnits(mmPapel * _escala, UnitTypeId.Millimeters);
        }
    }
}
