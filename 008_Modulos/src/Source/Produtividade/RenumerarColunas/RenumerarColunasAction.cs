/*
 * Finds vertical pipes that have at least one independent tag, orders them in plan or by level,
 * and writes sequential numbers into a chosen instance parameter. ColetarColunas builds a lookup
 * of vertical pipes and maps each tag's tagged local elements back to it. For each tagged pipe it
 * captures the plan midpoint, lowest Z, system and diameter. ListarParametrosCandidatos offers
 * writable text or integer parameter names as targets. Ordenar fixes the sequence that Aplicar
 * then numbers, and those writes need a transaction opened by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.RenumerarColunas
{
    /// <summary>
    /// Lógica de leitura/ordenação/escrita da renumeração de colunas.
    /// </summary>
    public static class RenumerarColunasAction
    {
        /// <summary>
        /// This is the same verticality rule as used for slopes: the absolute Z of the unit
        /// direction must exceed 0.95.
        /// </summary>
        private const double TOL_VERTICAL = 0.95;
        private const double FT_TO_MM = 304.8;

        /// <summary>
        /// Coleta todos os tubos verticais que possuem pelo menos uma etiqueta.
        /// </summary>
        public static List<ColunaDetectada> ColetarColunas(Document doc)
        {
            // Element ids are unique, so ToDictionary cannot hit a duplicate key here.
            var tubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Where(EhVertical)
                .ToDictionary(p => p.Id, p => p);

            var tagsPorTubo = new Dictionary<ElementId, List<ElementId>>();
            // A tag that references several vertical pipes is added to each of them, and a pipe
            // with several tags keeps all of their ids.
            foreach (var tag in new FilteredElementCollector(doc)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>())
            {
                IList<ElementId> ids = null;
                // Tags whose tagged ids can't be read are skipped rather than stopping the scan.
                try { ids = tag.GetTaggedLocalElementIds()?.ToList(); }
                catch { ids = null; }
                if (ids == null) continue;
                foreach (var id in ids)
                {
                    if (!tubos.ContainsKey(id)) continue;
                    List<ElementId> lst;
                    if (!tagsPorTubo.TryGetValue(id, out lst))
                    {
                        lst = new List<ElementId>();
                        tagsPorTubo[id] = lst;
                    }
                    lst.Add(tag.Id);
                }
            }

            var colunas = new List<ColunaDetectada>();
            // Only pipes with at least one tag become columns. Dictionary enumeration order is not
            // specified, so the result should go through Ordenar before numbering.
            foreach (var kv in tagsPorTubo)
            {
                var p = tubos[kv.Key];
                colunas.Add(new ColunaDetectada
                {
                    TuboId       = p.Id,
                    NomeTubo     = p.Name,
                    Posicao      = PontoMedioHorizontal(p),
                    Elevacao     = MenorZ(p),
                    Sistema      = LerSistema(p),
                    DiametroMm   = LerDiametroMm(p),
                    TagsAssociadas = kv.Value
                });
            }
            return colunas;
        }

        /// <summary>
        /// Lista parâmetros de instância editáveis (texto ou inteiro) dos primeiros
        /// 20 tubos verticais (candidatos ao campo de destino da numeração).
        /// </summary>
        public static List<string> ListarParametrosCandidatos(Document doc)
        {
            // Only the first 20 vertical pipes in collector order are sampled, so a parameter
            // present only on other pipes is not offered.
            var amostra = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Where(EhVertical)
                .Take(20)
                .ToList();

            // The case-insensitive set merges names that are shared by the sampled pipes.
            var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in amostra)
            {
                foreach (Parameter param in p.Parameters)
                {
                    if (param?.Definition == null) continue;
                    if (param.IsReadOnly) continue;
                    if (param.StorageType == StorageType.String ||
                        param.StorageType == StorageType.Integer)
                    {
                        nomes.Add(param.Definition.Name);
                    }
                }
            }
            return nomes.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The sort compares exact coordinates in feet, so columns that look aligned are still
        /// ordered by tiny X differences before Y. A null Posicao sorts as 0. Any other enum value
        /// returns the same list instance unsorted.
        /// </summary>
        public static List<ColunaDetectada> Ordenar(
            List<ColunaDetectada> lista, OrdemRenumeracao ordem)
        {
            switch (ordem)
            {
                case OrdemRenumeracao.XY:
                    return lista.OrderBy(c => c.Posicao?.X ?? 0)
                                .ThenBy(c => c.Posicao?.Y ?? 0).ToList();
                case OrdemRenumeracao.YX:
                    return lista.OrderBy(c => c.Posicao?.Y ?? 0)
                                .ThenBy(c => c.Posicao?.X ?? 0).ToList();
                // The lowest endpoint Z comes first, then the plan X and Y coordinates.
                case OrdemRenumeracao.PorNivel:
                    return lista.OrderBy(c => c.Elevacao)
                                .ThenBy(c => c.Posicao?.X ?? 0)
                                .ThenBy(c => c.Posicao?.Y ?? 0).ToList();
                default:
                    return lista;
            }
        }

        /// <summary>
        /// Aplica o número nas colunas. Retorna a quantidade efetivamente gravada.
        /// </summary>
        public static int Aplicar(Document doc,
            List<ColunaDetectada> ordenadas, string nomeParametro,
            string prefixo, int inicio)
        {
            // The counter advances only after a successful write, so skipped pipes leave no gaps.
            // For example, with prefix "C", a start of 1 and a middle pipe lacking the parameter,
            // the first and third pipes get C1 and C2.
            int atual = inicio;
            int gravadas = 0;
            foreach (var col in ordenadas)
            {
                var tubo = doc.GetElement(col.TuboId);
                if (tubo == null) continue;
                var pNum = tubo.LookupParameter(nomeParametro);
                if (pNum == null || pNum.IsReadOnly) continue;

                try
                {
                    string valor = prefixo + atual.ToString();
                    // Text parameters receive the prefix plus the number, while integer parameters
                    // receive only the number.
                    if (pNum.StorageType == StorageType.String)
                        pNum.Set(valor);
                    else if (pNum.StorageType == StorageType.Integer)
                        pNum.Set(atual);
                    gravadas++;
                    atual++;
                }
                catch { /* parâmetro não gravável: ignora */ }
            }
            return gravadas;
        }

        /// <summary>
        /// A pipe with no LocationCurve, or whose geometry throws, returns false and is therefore
        /// never treated as a column.
        /// </summary>
        public static bool EhVertical(Pipe p)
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
        /// Returns the XY midpoint with Z set to 0 for ordering in plan. On failure it returns
        /// XYZ.Zero, so such columns sort as if they stood at the origin.
        /// </summary>
        private static XYZ PontoMedioHorizontal(Pipe p)
        {
            try
            {
                var lc = p.Location as LocationCurve;
                if (lc == null) return XYZ.Zero;
                var p0 = lc.Curve.GetEndPoint(0);
                var p1 = lc.Curve.GetEndPoint(1);
                return new XYZ((p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0, 0);
            }
            catch { return XYZ.Zero; }
        }

        /// <summary>
        /// Returns the lower endpoint elevation in feet, or 0 when the geometry can't be read;
        /// PorNivel sorts on this value.
        /// </summary>
        private static double MenorZ(Pipe p)
        {
            try
            {
                var lc = p.Location as LocationCurve;
                if (lc == null) return 0;
                return Math.Min(lc.Curve.GetEndPoint(0).Z, lc.Curve.GetEndPoint(1).Z);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Falls back from the system type element's name to the MEPSystem name, and then to "—".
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
        /// Reads only the pipe diameter parameter and converts it from feet; for example, 0.25 ft
        /// gives 76.2 mm. Returns 0 otherwise.
        /// </summary>
        private static double LerDiametroMm(Pipe p)
        {
            try
            {
                var par = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (par != null && par.HasValue)
                {
                    return par.AsDouble() * FT_TO_MM;
                }
            }
            catch { }
            return 0;
        }
    }
}
