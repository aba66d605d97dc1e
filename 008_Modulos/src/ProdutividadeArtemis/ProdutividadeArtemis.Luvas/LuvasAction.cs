/*
 * Splits every pipe longer than a set maximum into pieces, joins each cut with a union fitting
 * changed to the chosen type, and can turn existing couplings by 180 degrees. Executar converts
 * the limit from millimetres to feet and resolves and activates the type. It then collects the
 * long pipes and calls DividirTuboComLuva on each, adding up the fittings inserted. If the flag is
 * set, it passes the couplings found by ColetarLuvasExistentes to AjustarSentidoLuva. Any error on
 * one pipe becomes a warning, and the next pipe is still processed. ListarTiposLuva, which works
 * on its own, supplies the types to choose from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace ProdutividadeArtemis.Luvas
{
    /// <summary>
    /// ComprimentoMaxMm is given in millimetres and is converted to feet before any comparison.
    /// </summary>
    public class LuvaConfig
    {
        public ElementId TipoLuvaId;
        public double ComprimentoMaxMm;
        public bool AjustarSentido;
    }

    /// <summary>
    /// Counters filled in by Executar. Avisos starts empty and collects one message for each pipe
    /// that fails.
    /// </summary>
    public class ResumoLuvas
    {
        public int TubosLongos;
        public int LuvasInseridas;
        public int LuvasReorientadas;
        public List<string> Avisos = new List<string>();
    }

    public static class LuvasAction
    {
        private const double FT_TO_MM = 304.8;
        private const double MM_TO_FT = 1.0 / 304.8;

        /// <summary>
        /// Searches only the pipe fitting category. When nothing matches, the fallback list is
        /// sorted by type name alone.
        /// </summary>
        public static List<FamilySymbol> ListarTiposLuva(Document doc)
        {
            // Tenta encontrar por nome ou familia contendo "luva"/"coupling"/"uniao"/"manga".
            List<FamilySymbol> tudo = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .Cast<FamilySymbol>()
                .ToList();

            List<FamilySymbol> filtrados = tudo
                .Where(t => ContemTermo(t.Name, "luva", "coupling", "união", "uniao", "manga")
                         || ContemTermo(t.Family?.Name, "luva", "coupling", "união", "uniao", "manga"))
                .OrderBy(t => (t.Family?.Name ?? "") + t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (filtrados.Count == 0)
            {
                return tudo.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            return filtrados;
        }

        /// <summary>
        /// Example: 6000 mm × (1/304.8) ≈ 19.685 ft. A pipe must be strictly longer than the limit
        /// to be included, and pipes whose length can't be read count as 0.
        /// </summary>
        public static List<Pipe> ColetarTubosLongos(Document doc, double comprimentoMaxMm)
        {
            double limiteFt = comprimentoMaxMm * MM_TO_FT;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Where(p => ComprimentoTubo(p) > limiteFt)
                .ToList();
        }

        /// <summary>
        /// Matches only the family name. This keyword list leaves out "união"/"uniao", so types
        /// picked only through those words are not reoriented.
        /// </summary>
        public static List<FamilyInstance> ColetarLuvasExistentes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => ContemTermo(fi.Symbol?.Family?.Name, "luva", "coupling", "manga"))
                .ToList();
        }

        public static ResumoLuvas Executar(Document doc, LuvaConfig cfg)
        {
            ResumoLuvas resumo = new ResumoLuvas();
            if (cfg == null)
            {
                resumo.Avisos.Add("Configuracao vazia.");
                return resumo;
            }

            double limiteFt = cfg.ComprimentoMaxMm * MM_TO_FT;
            FamilySymbol tipoLuva = null;
            // With no type chosen, the pipes are still cut, but no fitting is placed at the cuts.
            if (cfg.TipoLuvaId != null && cfg.TipoLuvaId != ElementId.InvalidElementId)
            {
                tipoLuva = doc.GetElement(cfg.TipoLuvaId) as FamilySymbol;
                if (tipoLuva != null && !tipoLuva.IsActive)
                {
                    try { tipoLuva.Activate(); doc.Regenerate(); } catch
                    { }
                }
            }

            List<Pipe> tubosLongos = ColetarTubosLongos(doc, cfg.ComprimentoMaxMm);
            resumo.TubosLongos = tubosLongos.Count;

            foreach (Pipe tubo in tubosLongos)
            {
                try
                {
                    int inseridas = DividirTuboComLuva(doc, tubo, limiteFt, tipoLuva);
                    resumo.LuvasInseridas += inseridas;
                }
                catch (Exception ex)
                {
                    resumo.Avisos.Add("Erro tubo " + ElementIdCompat.ValorId(tubo.Id).ToString() + ": " + ex.Message);
                }
            }

            if (cfg.AjustarSentido)
            {
                List<FamilyInstance> existentes = ColetarLuvasExistentes(doc);
                foreach (FamilyInstance l in existentes)
                {
                    if (AjustarSentidoLuva(doc, l))
                    {
                        resumo.LuvasReorientadas++;
                    }
                }
            }
            return resumo;
        }

        /// <summary>
        /// Example: a 15 m pipe with a 6 m limit gives 15/6 = 2.5, which rounds up to 3, so there
        /// are 2 cuts. The 1e-9 keeps exact multiples from gaining an extra cut: 12/6 gives 1 cut.
        /// Each pass cuts the current piece and then continues with the id that BreakCurve returns.
        /// </summary>
        private static int DividirTuboComLuva(Document doc, Pipe tubo, double limiteFt, FamilySymbol simbolo)
        {
            LocationCurve lc = tubo.Location as LocationCurve;
            if (lc == null) { return 0; }
            double comprimento = lc.Curve.Length;
            if (comprimento <= limiteFt) { return 0; }

            int numDivisoes = (int)Math.Ceiling(comprimento / limiteFt - 1e-9) - 1;
            if (numDivisoes <= 0) { return 0; }

            int inseridas = 0;
            ElementId atual = tubo.Id;
            for (int i = 1; i <= numDivisoes; i++)
            {
                Pipe p = doc.GetElement(atual) as Pipe;
                if (p == null) { break; }
                LocationCurve pLc = p.Location as LocationCurve;
                if (pLc == null) { break; }

                XYZ inicio = pLc.Curve.GetEndPoint(0);
                XYZ fim = pLc.Curve.GetEndPoint(1);
                double comprimentoAtual = pLc.Curve.Length;

                // Leaves at least 10 mm of pipe beyond the cut. If the piece is 10 mm or shorter,
                // the distance is zero or less and the loop stops.
                double distParaCortar = Math.Min(limiteFt, comprimentoAtual - (10.0 / FT_TO_MM));
                if (distParaCortar <= 0 || distParaCortar >= comprimentoAtual) { break; }

                XYZ direcao = (fim - inicio).Normalize();
                // The cut point is measured along the straight line from endpoint 0.
                XYZ pontoDivisao = inicio + direcao * distParaCortar;

                try
                {
                    ElementId idAposCorte = PlumbingUtils.BreakCurve(doc, atual, pontoDivisao);
                    if (idAposCorte == ElementId.InvalidElementId) { break; }

                    if (simbolo != null)
                    {
                        try
                        {
                            Pipe novo = doc.GetElement(idAposCorte) as Pipe;
                            // On each side of the break, the connector closest to the cut point is
                            // used. The union is then switched to the configured type if Revit
                            // created a different one.
                            Connector cA = ConectorProximo(p, pontoDivisao);
                            Connector cB = ConectorProximo(novo, pontoDivisao);
                            if (cA != null && cB != null)
                            {
                                FamilyInstance luva = doc.Create.NewUnionFitting(cA, cB);
                                if (luva != null && luva.GetTypeId() != simbolo.Id) { luva.ChangeTypeId(simbolo.Id); }
                                inseridas++;
                            }
                        }
                        catch
                        { }
                    }

                    atual = idAposCorte;
                }
                catch
                {
                    // If a cut fails, no more cuts are made on this pipe, and the earlier cuts
                    // stay in place.
                    break;
                }
            }
            return inseridas;
        }

        /// <summary>
        /// Orders the two connectors by Id. The coupling is turned only if the first connector lies
        /// more than 0.001 ft (about 0.3 mm) further along +X than the second. Example: X values of
        /// 10.5 and 10.0 give a rotation. A pipe running along Y has equal X values and is left as
        /// it is.
        /// </summary>
        private static bool AjustarSentidoLuva(Document doc, FamilyInstance luva)
        {
            try
            {
                ConnectorManager cm = luva.MEPModel?.ConnectorManager;
                if (cm == null) { return false; }
                List<Connector> conectores = cm.Connectors.Cast<Connector>().ToList();
                if (conectores.Count != 2) { return false; }

                Connector c1 = conectores.OrderBy(c => c.Id).First();
                Connector c2 = conectores.OrderBy(c => c.Id).Last();
                if (c1.Origin.X <= c2.Origin.X + 0.001)
                {
                    return false;
                }

                LocationPoint lp = luva.Location as LocationPoint;
                if (lp == null) { return false; }
                Line axis = Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, luva.Id, axis, Math.PI);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the connector whose origin is nearest the point, or null when there is no pipe.
        /// On a tie, the first connector found is kept.
        /// </summary>
        private static Connector ConectorProximo(Pipe p, XYZ ponto)
        {
            if (p == null || p.ConnectorManager == null) { return null; }
            Connector melhor = null;
            double menor = double.MaxValue;
            foreach (Connector c in p.ConnectorManager.Connectors)
            {
                double d = c.Origin.DistanceTo(ponto);
                if (d < menor) { menor = d; melhor = c; }
            }
            return melhor;
        }

        /// <summary>
        /// Returns 0 when the pipe has no location curve or reading it throws, so such pipes are
        /// never counted as long.
        /// </summary>
        private static double ComprimentoTubo(Pipe p)
        {
            try
            {
                LocationCurve lc = p.Location as LocationCurve;
                if (lc == null) { return 0; }
                return lc.Curve.Length;
            }
            catch
            {
                return 0;
            }
        }

        private static bool ContemTermo(string s, params string[] termos)
        {
            if (string.IsNullOrEmpty(s)) { return false; }
            string n = s.ToLowerInvariant();
            return termos.Any(t => n.Contains(t.ToLowerInvariant()));
        }
    }
}
