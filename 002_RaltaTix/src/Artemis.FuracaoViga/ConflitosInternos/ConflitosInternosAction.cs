/*
 * Finds pairs of straight pipes in the document whose outer surfaces overlap by more than a
 * tolerance, treating each pipe as a cylinder around its location line. Varrer gathers each pipe's
 * geometry once, discards far-apart pairs with a widened bounding-box test, then measures the
 * closest distance between the two axis segments. A pair is reported when that distance falls
 * short of the summed radii by more than 5 mm. Lengths stay in feet until they are written to the
 * report in millimetres.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FurosArtemis.ConflitosInternos
{
    /// <summary>
    /// One reported pipe pair; all three distances are in millimetres, and Penetracao equals
    /// SomaRaiosMm minus DistanciaMm.
    /// </summary>
    public class ConflitoDetectado
    {
        public ElementId TuboA;
        public ElementId TuboB;
        public XYZ PontoConflito;
        public double DistanciaMm;
        public double SomaRaiosMm;
        public double Penetracao;
    }

    public static class ConflitosInternosAction
    {
        const double FT_TO_MM = 304.8;
        const double TOL_MM = 5.0;

        private class TuboGeo
        {
            public ElementId Id;
            public Line Line;
            public double RaioFt;
            public BoundingBoxXYZ BB;
            public string Nome;
        }

        public static List<ConflitoDetectado> Varrer(Document doc)
        {
            var tubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            var geos = new List<TuboGeo>();
            foreach (var p in tubos)
            {
                // An exception on one pipe skips only that pipe; pipes whose location is not a
                // straight line, or that have no bounding box, are also left out.
                try
                {
                    var lc = p.Location as LocationCurve;
                    if (lc == null) continue;
                    if (!(lc.Curve is Line)) continue;
                    var line = lc.Curve as Line;
                    double raioFt = LerRaioExternoFt(p);
                    var bb = p.get_BoundingBox(null);
                    if (bb == null) continue;
                    geos.Add(new TuboGeo {
                        Id = p.Id, Line = line, RaioFt = raioFt, BB = bb, Nome = p.Name
                    });
                } catch { }
            }

            var conflitos = new List<ConflitoDetectado>();

            for (int i = 0; i < geos.Count; i++)
            {
                var A = geos[i];
                for (int j = i + 1; j < geos.Count; j++)
                {
                    var B = geos[j];

                    // Each box is widened by the sum of radii before the cheap overlap test, so
                    // the exact segment distance is computed only for nearby pairs.
                    if (!BBsIntersect(A.BB, B.BB, A.RaioFt + B.RaioFt)) continue;

                    var (dist, ptA, ptB) = DistanciaMinimaSegmentos(A.Line, B.Line);
                    double limite = A.RaioFt + B.RaioFt;
                    // Example: radii of 50 mm and 30 mm give limite 80 mm; axes 70 mm apart give
                    // 10 mm penetration, which exceeds the 5 mm tolerance, while axes 76 mm apart
                    // give 4 mm and are skipped.
                    double penetrFt = limite - dist;
                    double toleranciaFt = TOL_MM / FT_TO_MM;

                    if (penetrFt <= toleranciaFt) continue;

                    XYZ midExt = (ptA + ptB) * 0.5;

                    conflitos.Add(new ConflitoDetectado {
                        TuboA = A.Id,
                        TuboB = B.Id,
                        PontoConflito = midExt,
                        DistanciaMm = dist * FT_TO_MM,
                        SomaRaiosMm = limite * FT_TO_MM,
                        Penetracao = (limite - dist) * FT_TO_MM,
                    });
                }
            }

            return conflitos
                .OrderByDescending(c => c.Penetracao)
                .ToList();
        }

        /// <summary>
        /// Reads the outer diameter, then the nominal diameter, and halves it; if neither has a
        /// value or reading throws, it falls back to 0.05 ft, about 15 mm.
        /// </summary>
        static double LerRaioExternoFt(Pipe p)
        {
            try {
                var op = p.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (op != null && op.HasValue)
                    return op.AsDouble() / 2.0;
                op = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (op != null && op.HasValue)
                    return op.AsDouble() / 2.0;
            } catch { }
            return 0.05;
        }

        /// <summary>
        /// Per-axis separation test: returns false as soon as box a, grown by folgaFt on each side,
        /// lies wholly beside box b on X, Y or Z.
        /// </summary>
        static bool BBsIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b, double folgaFt)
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
        /// Closest points between two segments written as p1 + s·d1 and q1 + t·d2, with s and t
        /// clamped to [0, 1]; returns the distance and both points.
        /// </summary>
        static (double dist, XYZ ptA, XYZ ptB) DistanciaMinimaSegmentos(Line lA, Line lB)
        {
            var p1 = lA.GetEndPoint(0);
            var p2 = lA.GetEndPoint(1);
            var q1 = lB.GetEndPoint(0);
            var q2 = lB.GetEndPoint(1);

            var d1 = p2 - p1;
            var d2 = q2 - q1;
            var r  = p1 - q1;

            double a = d1.DotProduct(d1);
            double e = d2.DotProduct(d2);
            double f = d2.DotProduct(r);

            // A squared length at or below 1e-9 marks a segment as a point; when both are points,
            // the two start points are compared.
            if (a <= 1e-9 && e <= 1e-9)
                return (p1.DistanceTo(q1), p1, q1);

            double s, t;
            if (a <= 1e-9) {
                s = 0.0;
                t = Clamp(f / e, 0.0, 1.0);
            } else {
                double c = d1.DotProduct(r);
                if (e <= 1e-9) {
                    t = 0.0;
                    s = Clamp(-c / a, 0.0, 1.0);
                } else {
                    double b  = d1.DotProduct(d2);
                    double den = a * e - b * b;
                    // den is zero for parallel segments, where every s gives the same distance, so
                    // s = 0 is taken and t is derived from it.
                    if (den != 0.0)
                        s = Clamp((b * f - c * e) / den, 0.0, 1.0);
                    else
                        s = 0.0;
                    // t is the closest parameter on B for the chosen point on A; if it leaves [0,
                    // 1] it is clamped and s is recomputed toward that endpoint.
                    t = (b * s + f) / e;
                    if (t < 0.0) {
                        t = 0.0;
                        s = Clamp(-c / a, 0.0, 1.0);
                    } else if (t > 1.0) {
                        t = 1.0;
                        s = Clamp((b - c) / a, 0.0, 1.0);
                    }
                }
            }

            var cA = p1 + d1 * s;
            var cB = q1 + d2 * t;
            return (cA.DistanceTo(cB), cA, cB);
        }

        static double Clamp(double v, double lo, double hi)
            => v < lo ? lo : v > hi ? hi : v;
    }
}
