/*
 * Groups the document's non-vertical pipes by system name, pipe type name and diameter in
 * millimetres, and records which pipe ids carry each slope percentage. ColetarGrupos reads each
 * pipe through the private readers, which fall back to "—" or 0 when a value can't be read. It
 * returns the groups sorted by system, type and diameter. AplicarInclinacao writes one new slope
 * to a given set of ids. Revit accepts parameter writes only inside an open transaction, so the
 * caller must hold one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.CorrigirInclinacao
{
    /// <summary>
    /// Agrupa tubos não-verticais pela combinação (Sistema + Tipo + Diâmetro)
    /// e guarda os percentuais de Inclinação detectados em cada grupo.
    /// </summary>
    public class GrupoInclinacao
    {
        public string Sistema     { get; set; }
        public string Tipo        { get; set; }
        public double DiametroMm  { get; set; }

        /// <summary>
        /// Um grupo pode conter tubos com mais de uma inclinação;
        /// aqui guardamos ElementIds indexados pelo percentual arredondado (2 casas).
        /// </summary>
        public Dictionary<double, List<ElementId>> InclinacoesPercentual { get; set; }
            = new Dictionary<double, List<ElementId>>();

        /// <summary>
        /// Sums the id lists over every slope key; a null list counts as zero.
        /// </summary>
        public int TotalTubos => InclinacoesPercentual.Values.Sum(v => v?.Count ?? 0);

        /// <summary>
        /// The format "0.#" keeps at most one decimal, so a diameter of 50.0 shows as "DN 50 mm"
        /// and 21.34 shows as "DN 21.3 mm"; a null system or type shows as "—".
        /// </summary>
        public string Rotulo => string.Format("{0}  |  {1}  |  DN {2:0.#} mm",
            Sistema ?? "—", Tipo ?? "—", DiametroMm);

        public string ResumoInclinacoes()
        {
            if (InclinacoesPercentual.Count == 0) return "(sem inclinacao detectada)";
            // Keys are listed in ascending order, each with its pipe count; for example {2: three
            // ids, 1: one id} gives "1% (1) | 2% (3)".
            return string.Join(" | ",
                InclinacoesPercentual.OrderBy(kv => kv.Key)
                    .Select(kv => string.Format("{0:0.##}% ({1})", kv.Key, kv.Value.Count)));
        }
    }

    public static class CorrigirInclinacaoAction
    {
        /// <summary>
        /// A pipe counts as vertical when the absolute Z of its unit direction exceeds 0.95, which
        /// means it is tilted less than about 18 degrees from vertical.
        /// </summary>
        private const double TOL_VERTICAL = 0.95;
        /// <summary>
        /// Revit stores lengths internally in feet, and one foot is 304.8 mm.
        /// </summary>
        private const double FT_TO_MM = 304.8;

        public static List<GrupoInclinacao> ColetarGrupos(Document doc)
        {
            var grupos = new Dictionary<string, GrupoInclinacao>();

            var tubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            foreach (var p in tubos)
            {
                // Pipes without a LocationCurve, or whose geometry fails, are treated as not
                // vertical and are therefore grouped.
                if (EhVertical(p)) continue; // coluna não tem inclinação

                string sistema = LerSistema(p);
                string tipo    = p.PipeType?.Name ?? "—";
                double dn      = LerDiametroMm(p);
                double perc    = LerInclinacaoPercentual(p);

                // The key rounds the diameter to two decimals, so 50.004 and 49.996 both key as
                // "50" and share a group. The group keeps the unrounded diameter of the first pipe
                // found.
                string chave = string.Format("{0}||{1}||{2:0.##}", sistema, tipo, dn);
                if (!grupos.TryGetValue(chave, out var gp))
                {
                    gp = new GrupoInclinacao
                    {
                        Sistema   = sistema,
                        Tipo      = tipo,
                        DiametroMm = dn
                    };
                    grupos[chave] = gp;
                }

                // Slopes are bucketed at two decimals of a percent; for example, a ratio of
                // 0.02004 gives 2.004%, which buckets as 2.
                double key = Math.Round(perc, 2);
                if (!gp.InclinacoesPercentual.ContainsKey(key))
                    gp.InclinacoesPercentual[key] = new List<ElementId>();
                gp.InclinacoesPercentual[key].Add(p.Id);
            }

            return grupos.Values
                .OrderBy(g => g.Sistema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Tipo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.DiametroMm)
                .ToList();
        }

        /// <summary>
        /// The new slope is given in percent and stored as a ratio, so 1.5 becomes 0.015. The
        /// return value counts the pipes whose write did not throw; null ids return 0.
        /// </summary>
        public static int AplicarInclinacao(Document doc, IEnumerable<ElementId> ids, double novoPercentual)
        {
            if (ids == null) return 0;
            double ratio = novoPercentual / 100.0;
            int mudou = 0;
            foreach (var id in ids)
            {
                var el = doc.GetElement(id) as Pipe;
                // Vertical pipes are checked again here, so ids from any source never receive a
                // slope.
                if (el == null || EhVertical(el)) continue;

                var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                if (p == null || p.IsReadOnly) continue;

                // A failing write is swallowed so the remaining pipes are still processed; that
                // pipe is not counted.
                try { p.Set(ratio); mudou++; }
                catch { }
            }
            return mudou;
        }

        private static bool EhVertical(Pipe p)
        {
            try
            {
                var lc = p.Location as LocationCurve;
                if (lc == null) return false;
                var dir = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                return Math.Abs(dir.Z) > TOL_VERTICAL;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the name of the element referenced by the system type parameter, then the name
        /// of the pipe's MEPSystem, and otherwise returns "—", even when an exception occurs.
        /// </summary>
        private static string LerSistema(Pipe p)
        {
            try
            {
                var par = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (par != null && par.HasValue)
                {
                    var id = par.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        var sys = p.Document.GetElement(id);
                        if (sys != null) return sys.Name;
                    }
                }
                if (p.MEPSystem != null) return p.MEPSystem.Name;
            }
            catch { }
            return "—";
        }

        /// <summary>
        /// Tries three diameter sources in order and converts feet to mm; for example, 0.328084 ft
        /// gives 100 mm. Returns 0 when none of them has a value.
        /// </summary>
        private static double LerDiametroMm(Pipe p)
        {
            try
            {
                var par = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (par != null && par.HasValue) return par.AsDouble() * FT_TO_MM;

                par = p.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (par != null && par.HasValue) return par.AsDouble() * FT_TO_MM;

                par = p.LookupParameter("Diameter");
                if (par != null && par.HasValue) return par.AsDouble() * FT_TO_MM;
            }
            catch { }
            return 0;
        }

        private static double LerInclinacaoPercentual(Pipe p)
        {
            try
            {
                var par = p.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                if (par != null && par.HasValue)
                {
                    // RBS_PIPE_SLOPE: valor em razão (0.02 = 2%). Convertemos para %.
                    return par.AsDouble() * 100.0;
                }
            }
            catch { }
            // A missing slope reads as 0, so such pipes land in the 0 bucket of their group.
            return 0;
        }
    }
}
