/*
 * Finds the points where pipes connect to plumbing fixtures, places the chosen fitting type at
 * each point, and can turn existing fittings whose family name matches the keywords by 180
 * degrees. Executar runs the whole process. It first resolves and activates the type, then calls
 * DetectarPontosFinais and inserts one instance per point. If the flag is set, it then collects
 * the matching fittings and passes each one to AjustarSentidoBucha. Executar changes the document
 * but opens no transaction, so Revit needs one to be open already. Failures are recorded as
 * warnings in ResumoBucha instead of being thrown. ListarTiposBucha works on its own and supplies
 * the candidate types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace ProdutividadeArtemis.BuchaLatao
{
    public static class BuchaLatraoAction
    {
        /// <summary>
        /// Revit stores lengths in feet, and this is the number of millimetres in one foot.
        /// </summary>
        private const double FT_TO_MM = 304.8;

        /// <summary>
        /// Collects every type in the pipe fitting and pipe accessory categories. It returns the
        /// ones whose type or family name contains a keyword, sorted without regard to case. If
        /// none match, it returns all of them sorted with the default comparer. An empty model
        /// gives an empty list.
        /// </summary>
        public static List<FamilySymbol> ListarTiposBucha(Document doc)
        {
            List<FamilySymbol> conexoes = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .Cast<FamilySymbol>()
                .ToList();
            List<FamilySymbol> acessorios = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeAccessory)
                .Cast<FamilySymbol>()
                .ToList();
            List<FamilySymbol> porCategoria = conexoes.Concat(acessorios).ToList();

            List<FamilySymbol> palavraChave = porCategoria
                .Where(t => ContemTermo(t.Name, "bucha", "latao", "latão")
                         || ContemTermo(t.Family?.Name, "bucha", "latao", "latão"))
                .OrderBy(t => (t.Family?.Name ?? "") + t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (palavraChave.Count == 0)
            {
                return porCategoria
                    .OrderBy(t => (t.Family?.Name ?? "") + t.Name)
                    .ToList();
            }
            return palavraChave;
        }

        /// <summary>
        /// Visits each connected connector of each pipe and scans its references for an owner in
        /// the plumbing fixtures category. The break keeps one point per connector, so a pipe with
        /// fixtures at both ends gives two points.
        /// </summary>
        public static List<PontoFinal> DetectarPontosFinais(Document doc)
        {
            List<PontoFinal> pontos = new List<PontoFinal>();
            List<Pipe> tubos = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .ToList();

            foreach (Pipe tubo in tubos)
            {
                ConnectorManager cm = tubo.ConnectorManager;
                if (cm == null) { continue; }

                foreach (Connector conn in cm.Connectors)
                {
                    if (!conn.IsConnected) { continue; }
                    foreach (Connector conj in conn.AllRefs)
                    {
                        // References owned by the pipe itself, or by an element with no category,
                        // are skipped.
                        if (conj.Owner == null || conj.Owner.Id == tubo.Id) { continue; }
                        if (conj.Owner.Category == null) { continue; }
                        // Compares the category id as a number with the value of the built-in
                        // category enum.
                        if (ElementIdCompat.ValorId(conj.Owner.Category.Id) != (int)BuiltInCategory.OST_PlumbingFixtures)
                        {
                            continue;
                        }
                        // Example: a connector radius of 0.0656 ft gives 0.1312 ft × 304.8 ≈ 40 mm
                        // of diameter.
                        pontos.Add(new PontoFinal
                        {
                            Ponto = conn.Origin,
                            TuboId = tubo.Id,
                            PecaId = conj.Owner.Id,
                            DiametroMm = conn.Radius * 2.0 * FT_TO_MM
                        });
                        break; // achou um vizinho suficiente; parar
                    }
                }
            }
            return pontos;
        }

        public static ResumoBucha Executar(Document doc, BuchaConfig cfg)
        {
            ResumoBucha resumo = new ResumoBucha();
            if (cfg == null)
            {
                resumo.Avisos.Add("Configuracao vazia.");
                return resumo;
            }

            FamilySymbol tipoBucha = null;
            // If the id is null or invalid, tipoBucha stays null. Points are still detected and
            // counted, insertion is skipped, and reorientation can still run.
            if (cfg.TipoBuchaId != null && cfg.TipoBuchaId != ElementId.InvalidElementId)
            {
                tipoBucha = doc.GetElement(cfg.TipoBuchaId) as FamilySymbol;
                if (tipoBucha != null && !tipoBucha.IsActive)
                {
                    // A type has to be active before instances of it can be placed. A failed
                    // activation is ignored here and then shows up later as per-point insertion
                    // warnings.
                    try { tipoBucha.Activate(); doc.Regenerate(); } catch { }
                }
            }

            List<PontoFinal> pontos = DetectarPontosFinais(doc);
            resumo.PontosDetectados = pontos.Count;

            if (tipoBucha != null)
            {
                foreach (PontoFinal p in pontos)
                {
                    try
                    {
                        FamilyInstance fi = doc.Create.NewFamilyInstance(
                            p.Ponto,
                            tipoBucha,
                            Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        if (fi != null)
                        {
                            resumo.BuchasInseridas++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The warning is keyed by the pipe id, so a failure at one point does not
                        // stop the remaining points.
                        resumo.Avisos.Add("Falha em ponto " + ElementIdCompat.ValorId(p.TuboId).ToString() + ": " + ex.Message);
                    }
                }
            }

            if (cfg.AjustarSentidoExistentes)
            {
                // The collector runs after insertion, so fittings added in this same call are
                // checked too. It searches only the pipe fitting category and matches only the
                // family name.
                List<FamilyInstance> buchas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeFitting)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => ContemTermo(fi.Symbol?.Family?.Name, "bucha", "latao", "latão"))
                    .ToList();
                foreach (FamilyInstance bucha in buchas)
                {
                    if (AjustarSentidoBucha(doc, bucha))
                    {
                        resumo.BuchasReorientadas++;
                    }
                }
            }

            return resumo;
        }

        /// <summary>
        /// Needs exactly two connectors. The one with the smaller radius is taken as the pipe side,
        /// and the fitting is turned only when that side's neighbour is a fixture. Returns true
        /// only when a rotation happened; any exception gives false.
        /// </summary>
        private static bool AjustarSentidoBucha(Document doc, FamilyInstance bucha)
        {
            try
            {
                ConnectorManager cm = bucha.MEPModel?.ConnectorManager;
                if (cm == null) { return false; }
                List<Connector> conectores = cm.Connectors.Cast<Connector>().ToList();
                if (conectores.Count != 2) { return false; }

                // Lado de menor diametro = lado do tubo. Se o lado do tubo nao esta
                // ligado a uma peca, nao inverter (mantem padrao).
                Connector ladoTubo = conectores.OrderBy(c => c.Radius).First();
                bool ladoTuboJaPeca = ConectorVizinhoEhPeca(ladoTubo);
                if (!ladoTuboJaPeca) { return false; }

                LocationPoint lp = bucha.Location as LocationPoint;
                if (lp == null) { return false; }
                Line axis = Line.CreateBound(lp.Point, lp.Point + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(doc, bucha.Id, axis, Math.PI);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike DetectarPontosFinais, this does not skip references owned by the fitting itself.
        /// </summary>
        private static bool ConectorVizinhoEhPeca(Connector c)
        {
            if (!c.IsConnected) { return false; }
            foreach (Connector conj in c.AllRefs)
            {
                if (conj.Owner == null) { continue; }
                Category cat = conj.Owner.Category;
                if (cat != null && ElementIdCompat.ValorId(cat.Id) == (int)BuiltInCategory.OST_PlumbingFixtures)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A case-insensitive substring test done by lowercasing both sides with the invariant
        /// culture. Null or empty text gives false. Example: "Bucha Latão 1/2" matches "latão".
        /// </summary>
        private static bool ContemTermo(string s, params string[] termos)
        {
            if (string.IsNullOrEmpty(s)) { return false; }
            string n = s.ToLowerInvariant();
            return termos.Any(t => n.Contains(t.ToLowerInvariant()));
        }
    }
}
