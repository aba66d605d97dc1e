/*
 * Finds pairs of straight pipes whose outer surfaces overlap by more than 5 mm. Varrer first turns
 * each usable pipe into a cached TuboGeo, then tests each pair once. A padded bounding-box check
 * rejects distant pairs, and only the remaining pairs get the exact distance between their axis
 * segments. Values stay in Revit's internal feet until the results are converted to millimetres
 * and sorted, deepest penetration first.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FurosArtemis.ConflitosInternos
{
    /// <summary>
    /// Detecta conflitos entre tubos (cada tubo contra todos os outros).
    /// </summary>
    public static class ConflitosInternosAction
    {
        /// <summary>1 pé = 304.8 mm</summary>
        private const double FT_TO_MM = 304.8;
        /// <summary>Tolerância mínima: ignora "conflitos" de menos de 5mm</summary>
        private const double TOL_MM = 5.0;

        /// <summary>
        /// Per-pipe snapshot read by the pair loop. Line and RaioFt are in feet, and BB is the
        /// model-space box from get_BoundingBox(null).
        /// </summary>
        private class TuboGeo
        {
            public ElementId Id;
            public Line Line;
            public double RaioFt;
            public BoundingBoxXYZ BB;
            public string Nome;
        }

        /// <summary>
        /// Varre o modelo procurando conflitos entre tubos.
        /// </summary>
        public static List<ConflitoDetectado> Varrer(Document doc)
        {
            // Coleta todos os tubos (qualquer)
            var todosPipes = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            var geometrias = new List<TuboGeo>();

            foreach (var p in todosPipes)
            {
                // Per-pipe guard: a pipe whose geometry or parameters throw is left out instead of
                // aborting the scan.
                try
                {
                    var loc = p.Location as LocationCurve;
                    if (loc == null) continue;
                    // Curved pipes are never tested, because the distance math below only handles
                    // straight segments.
                    if (!(loc.Curve is Line)) continue; // ignora curvas que não são retas

                    var line = loc.Curve as Line;
                    double raioFt = LerRaioExternoFt(p);
                    var bb = p.get_BoundingBox(null);
                    if (bb == null) continue;

                    geometrias.Add(new TuboGeo
                    {
                        Id = p.Id,
                        Line = line,
                        RaioFt = raioFt,
                        BB = bb,
                        Nome = p.Name
                    });
                }
                catch { /* ignora */ }
            }

            var conflitos = new List<ConflitoDetectado>();
            int n = geometrias.Count;

            for (int i = 0; i < n; i++)
            {
                var tubouA = geometrias[i];
                // Starting j at i + 1 tests each unordered pair exactly once and never a pipe
                // against itself, so TuboA is always the earlier pipe in collector order.
                for (int j = i + 1; j < n; j++)
                {
                    var tubouB = geometrias[j];
                    // Quick rejection: boxes that are still apart after padding by the sum of the
                    // radii cannot contain a conflict.
                    if (!BBsIntersect(tubouA.BB, tubouB.BB, tubouA.RaioFt + tubouB.RaioFt)) continue;

                    var (dist, ptA, ptB) = DistanciaMinimaSegmentos(tubouA.Line, tubouB.Line);
                    double somaRaios = tubouA.RaioFt + tubouB.RaioFt;
                    double tolFt = TOL_MM / FT_TO_MM;

                    // A pair is a conflict only when its axes are closer than the radius sum minus
                    // the 5 mm tolerance. Example: radii of 50 mm and 50 mm with axes 90 mm apart
                    // gives 90 < 95, a conflict with Penetracao 10 mm; axes 97 mm apart are
                    // ignored.
                    if (dist < somaRaios - tolFt)
                    {
                        // The reported location is halfway between the two closest points on the
                        // axes.
                        var ptConflito = (ptA + ptB) * 0.5;
                        conflitos.Add(new ConflitoDetectado
                        {
                            TuboA = tubouA.Id,
                            TuboB = tubouB.Id,
                            PontoConflito = ptConflito,
                            DistanciaMm = dist * FT_TO_MM,
                            SomaRaiosMm = somaRaios * FT_TO_MM,
                            Penetracao = (somaRaios - dist) * FT_TO_MM
                        });
                    }
                }
            }

            // Returns an empty list when fewer than two pipes qualify.
            return conflitos.OrderByDescending(c => c.Penetracao).ToList();
        }

        /// <summary>
        /// Gets the radius in feet from the outer diameter, falling back to the nominal diameter.
        /// If neither has a value, or reading throws, it uses 0.05 ft (15.24 mm).
        /// </summary>
        private static double LerRaioExternoFt(Pipe p)
        {
            try
            {
                var pDiametro = p.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (pDiametro != null && pDiametro.HasValue)
                    return pDiametro.AsDouble() / 2.0;

                var pDiamNominal = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (pDiamNominal != null && pDiamNominal.HasValue)
                    return pDiamNominal.AsDouble() / 2.0;
            }
            catch { }
            return 0.05; // fallback (pés)
        }

        /// <summary>
        /// Returns true unless the boxes are separated by more than folgaFt along X, Y or Z; a null
        /// box counts as no overlap.
        /// </summary>
        private static bool BBsIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b, double folgaFt)
        {
            if (a == null || b == null) return false;
            if (a.Max.X + folgaFt < b.Min.X) return false;
            if (a.Min.X - folgaFt > b.Max.X) return false;
            if (a.Max.Y + folgaFt < b.Min.Y) return false;
            if (a.Min.Y - folgaFt > b.Max.Y) return false;
            if (a.Max.Z + folgaFt < b.Min.Z) return false;
            if (a.Min.Z - folgaFt > b.Max.Z) return false;
            return true;
        }

        /// <summary>
        /// Distância mínima entre 2 segmentos de reta (em pés).
        /// </summary>
        private static (double, XYZ, XYZ) DistanciaMinimaSegmentos(Line lA, Line lB)
        {
            // Returns the distance in feet and the closest point on each segment. s and t are the
            // parameters along A and B, each kept within [0, 1].
            var a = lA.GetEndPoint(0);
            var b = lA.GetEndPoint(1);
            var c = lB.GetEndPoint(0);
            var d = lB.GetEndPoint(1);

            var u = b - a;
            var v = d - c;
            var w = a - c;

            double aEU = u.DotProduct(u);
            double aEV = v.DotProduct(v);
            double aVW = v.DotProduct(w);

            double s, t;

            // A segment whose squared length is at most 1e-9 is treated as a point; when both are
            // points, the endpoint distance is the answer.
            if (aEU <= 1e-9 && aEV <= 1e-9)
            {
                return (a.DistanceTo(c), a, c);
            }

            // A is a point, so t projects a onto B, clamped to the segment.
            if (aEU <= 1e-9)
            {
                s = 0.0;
                t = Clamp(aVW / aEV, 0, 1);
            }
            else
            {
                double aUW = u.DotProduct(w);

                if (aEV <= 1e-9)
                {
                    t = 0.0;
                    s = Clamp(-aUW / aEU, 0, 1);
                }
                else
                {
                    double aUV = u.DotProduct(v);
                    // den is zero for parallel segments; s is then fixed at 0, and t follows from
                    // point a.
                    double den = aEU * aEV - aUV * aUV;

                    if (den != 0)
                        s = Clamp((aUV * aVW - aUW * aEV) / den, 0, 1);
                    else
                        s = 0.0;

                    // t is the point on B closest to A(s). If t falls outside [0, 1], it is
                    // clamped and s is recomputed as the point on A closest to c or d. Example: A
                    // (0,0,0)-(1,0,0) and B (0.5,1,-1)-(0.5,1,1) give s = 0.5, t = 0.5 and a
                    // distance of 1.
                    t = (aUV * s + aVW) / aEV;

                    if (t < 0)
                    {
                        t = 0;
                        s = Clamp(-aUW / aEU, 0, 1);
                    }
                    else if (t > 1)
                    {
                        t = 1;
                        s = Clamp((aUV - aUW) / aEU, 0, 1);
                    }
                }
            }

            var ptA = a + u * s;
            var ptB = c + v * t;
            return (ptA.DistanceTo(ptB), ptA, ptB);
        }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
