/*
 * Finds pipe fittings that join pipes of different inferred materials and lets them be switched to
 * another fitting type in bulk. DetectarTransicoes walks each fitting's connected connectors to
 * collect the attached pipes, labels each pipe with a material guessed from its pipe type names,
 * and records the first differing pair in alphabetical order together with a diameter. Agrupar
 * buckets these records by material pair for display. ListarAdaptadores offers candidate fitting
 * types matched by name keywords. Aplicar changes each listed fitting to the chosen type, which
 * needs an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.Transicoes
{
    public class TransicaoDetectada
    {
        public ElementId FittingId;
        public string MaterialA;        // material do tubo conectado (tipo)
        public string MaterialB;        // material do outro tubo conectado
        public string TipoFittingAtual;
        public double DiametroMm;

        /// <summary>
        /// A missing material shows as a dash in the key.
        /// </summary>
        public string Chave => $"{MaterialA ?? "—"} → {MaterialB ?? "—"}";
    }

    public class GrupoTransicao
    {
        public string MaterialA;
        public string MaterialB;
        /// <summary>
        /// The label ends with the number of fittings in the group.
        /// </summary>
        public string Rotulo => $"{MaterialA ?? "—"}  →  {MaterialB ?? "—"}    ({Itens.Count})";
        public List<TransicaoDetectada> Itens = new List<TransicaoDetectada>();
    }

    public static class TransicoesAction
    {
        /// <summary>
        /// Revit stores lengths in feet; for example, a radius of 1/24 ft gives 1/12 ft × 304.8 =
        /// 25.4 mm diameter.
        /// </summary>
        private const double FT_TO_MM = 304.8;

        /// <summary>
        /// Identifica fittings de transição: 2 ou mais tubos conectados, de materiais diferentes.
        /// </summary>
        public static List<TransicaoDetectada> DetectarTransicoes(Document doc)
        {
            var lista = new List<TransicaoDetectada>();
            var fittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .ToList();

            foreach (var fi in fittings)
            {
                var mgr = fi.MEPModel?.ConnectorManager;
                if (mgr == null) continue;

                // Para cada conector, captura o tubo aderido
                var tuboConectados = new List<Pipe>();
                // Each connected connector contributes at most the first pipe among its
                // references, so fittings linked to other fittings rather than pipes may not reach
                // two pipes.
                foreach (Connector c in mgr.Connectors)
                {
                    if (!c.IsConnected) continue;
                    foreach (Connector r in c.AllRefs)
                    {
                        if (r.Owner is Pipe pipe && pipe.Id != fi.Id)
                        {
                            tuboConectados.Add(pipe);
                            break;
                        }
                    }
                }
                // Fittings with fewer than two attached pipes cannot be transitions.
                if (tuboConectados.Count < 2) continue;

                var mats = tuboConectados.Select(p => new { P = p, Mat = InferirMaterial(p) }).ToList();
                string mA = null, mB = null;
                // Only the first differing pair in connector order is kept: for pipes labelled
                // PVC, PVC, Cobre, i=0 with j=1 match, j=2 differs, giving PVC and Cobre.
                for (int i = 0; i < mats.Count - 1; i++)
                {
                    for (int j = i + 1; j < mats.Count; j++)
                    {
                        if (!string.Equals(mats[i].Mat, mats[j].Mat, StringComparison.OrdinalIgnoreCase))
                        {
                            mA = mats[i].Mat; mB = mats[j].Mat;
                            break;
                        }
                    }
                    if (mA != null) break;
                }
                // If all pipes share one label the fitting is skipped; the placeholder label "—"
                // counts as a material of its own.
                if (mA == null || mB == null) continue;

                // Ordena alfabeticamente para agrupar A→B igual a B→A em outro fitting
                if (string.Compare(mB, mA, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    var tmp = mA; mA = mB; mB = tmp;
                }

                double dnMm = 0;
                try
                {
                    // The diameter comes from the first connected connector only, so a reducer
                    // reports one of its ends; any failure reading Radius leaves 0.
                    var anyConn = mgr.Connectors.Cast<Connector>().FirstOrDefault(c => c.IsConnected);
                    if (anyConn != null) dnMm = anyConn.Radius * 2 * FT_TO_MM;
                }
                catch { }

                lista.Add(new TransicaoDetectada
                {
                    FittingId = fi.Id,
                    MaterialA = mA,
                    MaterialB = mB,
                    TipoFittingAtual = fi.Symbol?.Family?.Name + " — " + fi.Symbol?.Name,
                    DiametroMm = dnMm
                });
            }
            return lista;
        }

        public static List<GrupoTransicao> Agrupar(List<TransicaoDetectada> lista)
        {
            // Because detection already ordered each pair, A→B and B→A share a key; the key is
            // compared case-sensitively.
            return lista
                .GroupBy(t => t.MaterialA + "||" + t.MaterialB)
                .Select(g =>
                {
                    var primeiro = g.First();
                    return new GrupoTransicao
                    {
                        MaterialA = primeiro.MaterialA,
                        MaterialB = primeiro.MaterialB,
                        Itens = g.ToList()
                    };
                })
                .OrderBy(g => g.MaterialA, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.MaterialB, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Retorna FamilySymbols que parecem adaptadores/transições.</summary>
        public static List<FamilySymbol> ListarAdaptadores(Document doc)
        {
            var todos = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .Cast<FamilySymbol>()
                .ToList();

            // Terms are matched as lowercase substrings of either the type name or the family
            // name.
            string[] termos = { "transic", "transição", "transition", "adaptador", "rosca", "rosc", "uniao", "união", "engate" };
            var filtrados = todos
                .Where(t => ContemAlgum(t.Name, termos) || ContemAlgum(t.Family?.Name, termos))
                .OrderBy(t => t.Family?.Name + t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Fallback: se o filtro não retornou nada, devolve a lista completa ordenada por família/tipo,
            // assim o usuário sempre pode escolher (e os fittings genéricos aparecem).
            if (filtrados.Count == 0)
                return todos.OrderBy(t => t.Family?.Name + t.Name).ToList();
            return filtrados;
        }

        /// <summary>
        /// Returns the number of fittings whose type actually changed; an empty list or an id that
        /// is not a FamilySymbol returns 0.
        /// </summary>
        public static int Aplicar(Document doc, List<TransicaoDetectada> itens, ElementId novoTipoSimbolo)
        {
            if (itens == null || itens.Count == 0) return 0;
            var definicao = doc.GetElement(novoTipoSimbolo) as FamilySymbol;
            if (definicao == null) return 0;
            if (!definicao.IsActive)
            {
                // An inactive symbol is activated and the document regenerated first; failure here
                // is ignored and left to the per-item changes.
                try { definicao.Activate(); doc.Regenerate(); }
                catch { }
            }

            int trocados = 0;
            foreach (var it in itens)
            {
                try
                {
                    var fi = doc.GetElement(it.FittingId) as FamilyInstance;
                    if (fi == null) continue;
                    // Fittings already of the target type are skipped and not counted.
                    if (fi.Symbol.Id == novoTipoSimbolo) continue;
                    fi.ChangeTypeId(novoTipoSimbolo);
                    trocados++;
                }
                catch { }
            }
            return trocados;
        }

        /// <summary>
        /// Builds a lowercase "family type" string from the pipe type and returns the label of the
        /// first term it contains; if none matches, the type name itself is used, and "—" when that
        /// is empty or reading fails.
        /// </summary>
        public static string InferirMaterial(Pipe p)
        {
            try
            {
                var tipo = p.PipeType?.Name ?? "";
                var familia = (p.PipeType?.FamilyName ?? "") + " " + tipo;
                var lower = familia.ToLowerInvariant();
                foreach (var (termo, label) in MATERIAIS)
                {
                    if (lower.Contains(termo)) return label;
                }
                if (!string.IsNullOrEmpty(tipo)) return tipo;   // fallback: nome do tipo do tubo
            }
            catch { }
            return "—";
        }

        private static bool ContemAlgum(string s, string[] termos)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(s)) return false;
            var lower = s.ToLowerInvariant();
            return termos.Any(t => lower.Contains(t.ToLowerInvariant()));
        }

        /// <summary>
        /// The first match wins, so longer terms come before their prefixes: "cpvc" precedes "pvc",
        /// and "pvc soldav" precedes "pvc s"; accented and unaccented spellings map to the same
        /// label.
        /// </summary>
        private static readonly (string termo, string label)[] MATERIAIS = new[]
        {
            // Ordem importa: tentar termos mais específicos primeiro
            ("cpvc",        "CPVC"),
            ("pvc reforc",  "PVC Reforçado"),
            ("pvc reforç",  "PVC Reforçado"),
            ("silentium",   "PVC Silentium"),
            ("pvc serie",   "PVC Série Normal"),
            ("pvc soldav",  "PVC Soldável"),
            ("pvc soldáv",  "PVC Soldável"),
            ("pvc s",       "PVC Série Normal"),  // famílias PVC-Série-S (Tigre etc.)
            ("pvc esgoto",  "PVC Esgoto"),
            ("pvc",         "PVC"),
            ("ppr",         "PPR"),
            ("pex",         "PEX"),
            ("aquatherm",   "Aquatherm"),
            ("cobre",       "Cobre"),
            ("ferro fund",  "Ferro Fundido"),
            ("ferro galv",  "Ferro Galvanizado"),
            ("aco carbo",   "Aço Carbono"),
            ("aço carbo",   "Aço Carbono"),
            ("aco inox",    "Aço Inox"),
            ("aço inox",    "Aço Inox"),
            ("inox",        "Inox"),
            ("latao",       "Latão"),
            ("latão",       "Latão"),
        };
    }
}
