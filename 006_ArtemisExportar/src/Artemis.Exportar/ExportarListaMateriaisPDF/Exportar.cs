/*
 * Collects the non-type elements of a fixed set of MEP categories in the active Revit document and
 * reduces each one to a category label, system, family, type, diameter and length. It then groups
 * identical rows and writes them as an HTML table to a timestamped file in the temp folder, which
 * the shell opens. Execute drives the whole flow. The _Get helpers each read one attribute,
 * falling back from built-in parameters to parameters matched by name and to MEP connectors. _Esc
 * escapes text before it is placed in the HTML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace ExportarListaMateriaisPDF
{
    [Transaction(TransactionMode.Manual)]
    public class Exportar : IExternalCommand
    {
        /// <summary>
        /// Categories scanned, in this order. Each one gets its own collector query, so this list
        /// is the only thing that decides which elements reach the report.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = new[]
        {
            BuiltInCategory.OST_PipeCurves,          BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,       BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationHangers,  BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,         BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_FireProtection,      BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,             BuiltInCategory.OST_CableTrayHorizontalBend,
            BuiltInCategory.OST_CableTrayVerticalBend, BuiltInCategory.OST_CableTrayTee,
            BuiltInCategory.OST_CableTrayCross,      BuiltInCategory.OST_CableTrayReducer,
            BuiltInCategory.OST_ConduitFitting,      BuiltInCategory.OST_ConduitsForUSettings,
        };

        /// <summary>
        /// The label, not the category, goes into the grouping key. Two categories mapped to the
        /// same text would share rows. A category absent here is reported as "Outro".
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> CAT_LABEL = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_PipeCurves,"Tubulação" }, { BuiltInCategory.OST_PipeFitting,"Conexões Tubulação" },
            { BuiltInCategory.OST_PipeAccessory,"Acessórios Tubulação" },
            { BuiltInCategory.OST_FabricationPipework,"Prefabricados Tubulação" },
            { BuiltInCategory.OST_FabricationHangers,"Suportes" },
            { BuiltInCategory.OST_DuctCurves,"Dutos" }, { BuiltInCategory.OST_DuctFitting,"Conexões Dutos" },
            { BuiltInCategory.OST_DuctAccessory,"Acessórios Dutos" },
            { BuiltInCategory.OST_FabricationDuctwork,"Prefabricados Dutos" },
            { BuiltInCategory.OST_DuctTerminal,"Terminais de Ar" },
            { BuiltInCategory.OST_MechanicalEquipment,"Equipamentos Mecânicos" },
            { BuiltInCategory.OST_MechanicalEquipmentSet,"Conjunto de Equip. Mecânicos" },
            { BuiltInCategory.OST_FireProtection,"Proteção Contra Incêndio" },
            { BuiltInCategory.OST_CableTray,"Eletoreduto" }, { BuiltInCategory.OST_Conduit,"Eletroduto" },
            { BuiltInCategory.OST_CableTrayHorizontalBend,"Bend Horizontal" },
            { BuiltInCategory.OST_CableTrayVerticalBend,"Bend Vertical" },
            { BuiltInCategory.OST_CableTrayTee,"Tee" }, { BuiltInCategory.OST_CableTrayCross,"Cross" },
            { BuiltInCategory.OST_CableTrayReducer,"Redutor" },
            { BuiltInCategory.OST_ConduitFitting,"Conexões Eletroduto" },
            { BuiltInCategory.OST_ConduitsForUSettings,"Possíveis Eletrodutos" },
        };

        /// <summary>
        /// One record per collected element. Comprimento stays in Revit internal length units
        /// (feet) until the rows are summed.
        /// </summary>
        private class _Item { public string Categoria, Sistema, Familia, Tipo, Diametro; public double Comprimento; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Requires an open document. ActiveUIDocument is dereferenced without a check.
            var doc   = data.Application.ActiveUIDocument.Document;
            var title = doc.Title ?? "Modelo";
            var coll  = new List<_Item>();

            foreach (var cat in CATS)
                foreach (var el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    // Any exception while reading one element drops only that element and the scan
                    // goes on. The footer's element count therefore counts records actually added.
                    try
                    {
                        var typeElem   = doc.GetElement(el.GetTypeId());
                        // Fallback chain: the instance "Family" parameter, then the type's "Family
                        // Name", then the type name, then "?". The parameters are matched by
                        // display name.
                        var familyName = _GetParam(el, "Family") ?? _GetParam(typeElem, "Family Name") ?? typeElem?.Name ?? "?";
                        coll.Add(new _Item
                        {
                            Categoria   = CAT_LABEL.ContainsKey(cat) ? CAT_LABEL[cat] : "Outro",
                            Sistema     = _GetSistema(el),
                            Familia     = familyName,
                            Tipo        = typeElem?.Name ?? "?",
                            Diametro    = _GetDiametro(el),
                            Comprimento = _GetComprimento(el)
                        });
                    }
                    catch { }
                }

            // Nothing collected ends the command as Cancelled, and no file is written.
            if (!coll.Any()) { TaskDialog.Show("ArtemisX", "Nenhum elemento MEP encontrado."); return Result.Cancelled; }

            // Elements equal in all five text fields collapse into one row. Qtd counts them, and
            // CompM sums their feet times 0.3048. Example: pipes of 10, 5 and 2.5 ft give Qtd 3
            // and CompM 17.5 × 0.3048 = 5.334 m.
            var rows = coll
                .GroupBy(i => new { i.Categoria, i.Sistema, i.Familia, i.Tipo, i.Diametro })
                .Select(g => new
                {
                    g.Key.Categoria,
                    g.Key.Sistema,
                    g.Key.Familia,
                    g.Key.Tipo,
                    g.Key.Diametro,
                    Qtd     = g.Count(),
                    CompM   = g.Sum(i => i.Comprimento) * 0.3048
                })
                .OrderBy(g => g.Categoria)
                .ThenBy(g => g.Sistema)
                .ThenBy(g => g.Familia)
                .ThenBy(g => g.Tipo)
                .ToList();

            // The page is assembled in memory: an inline style block (with a print media rule), a
            // title, a heading and a table.
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine("<title>Lista de Materiais — " + _Esc(title) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1E3A6A}");
            sb.AppendLine("h1{font-size:22px;border-bottom:3px solid #1E50A0;padding-bottom:8px}");
            sb.AppendLine("h2{font-size:14px;color:#6B7888;margin-top:4px}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin-top:16px}");
            sb.AppendLine("th{background:#1E50A0;color:white;padding:8px 12px;text-align:left;font-size:11px}");
            sb.AppendLine("td{padding:6px 12px;border-bottom:1px solid #E0E4EC;font-size:11px}");
            sb.AppendLine("tr:nth-child(even){background:#F5F7FA}");
            sb.AppendLine("tr:hover{background:#E0ECFF}");
            sb.AppendLine(".num{text-align:right}");
            sb.AppendLine(".footer{margin-top:24px;font-size:10px;color:#9BA8C0}");
            sb.AppendLine("@media print{body{margin:12px}h1{font-size:18px}}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h1>Lista de Materiais</h1>");
            // The heading carries the local date and time of generation next to the escaped
            // document title.
            sb.AppendLine("<h2>" + _Esc(title) + " — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "</h2>");
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine("<th>Categoria</th><th>Sistema</th><th>Família</th>");
            sb.AppendLine("<th>Tipo</th><th>Diâmetro</th><th>Qtd</th><th>Comp. (m)</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (var r in rows)
            {
                sb.Append("<tr>");
                sb.Append("<td>" + _Esc(r.Categoria) + "</td>");
                sb.Append("<td>" + _Esc(r.Sistema) + "</td>");
                sb.Append("<td>" + _Esc(r.Familia) + "</td>");
                sb.Append("<td>" + _Esc(r.Tipo) + "</td>");
                sb.Append("<td>" + _Esc(r.Diametro) + "</td>");
                sb.Append("<td class='num'>" + r.Qtd + "</td>");
                // A summed length of zero, for example for fittings without a length parameter,
                // leaves the cell blank. Otherwise F2 rounds to two decimals, so 5.334 is written
                // as "5.33".
                sb.Append("<td class='num'>" + (r.CompM > 0 ? r.CompM.ToString("F2") : "") + "</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");
            // rows.Count is the number of grouped lines and coll.Count the number of elements that
            // were read successfully.
            sb.AppendLine("<p class='footer'>Gerado por ArtemisX — " + rows.Count + " linhas, " + coll.Count + " elementos. Imprima esta página para salvar como PDF (Ctrl+P).</p>");
            sb.AppendLine("</body></html>");

            // The name carries a timestamp to the second, so successive runs write separate files
            // in the user's temp folder.
            var path = Path.Combine(Path.GetTempPath(), "ArtemisX_ListaMateriais_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            // UseShellExecute hands the .html path to the default associated program. A PDF comes
            // only from printing the page there.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            return Result.Succeeded;
        }

        /// <summary>
        /// Scans the parameters linearly and matches on the display name. The first parameter with
        /// that name that has a value wins, and its formatted value is preferred over the raw
        /// string. Parameters that throw are skipped. A null element or no match returns null.
        /// </summary>
        private static string _GetParam(Element el, string nome)
        {
            if (el == null) return null;
            foreach (Parameter pr in el.Parameters)
            {
                try { if (pr.Definition.Name == nome && pr.HasValue) return pr.AsValueString() ?? pr.AsString(); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Order of preference: the first connector of a family instance that belongs to a system,
        /// then the English or Portuguese system parameters, then a Pipe's own MEPSystem. If none
        /// applies the result is "", and those elements group together under an empty system.
        /// </summary>
        private static string _GetSistema(Element el)
        {
            try { if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) if (c.MEPSystem != null) return c.MEPSystem.Name ?? ""; } catch { }
            var p = _GetParam(el, "System Type") ?? _GetParam(el, "System Name") ?? _GetParam(el, "Tipo de sistema") ?? _GetParam(el, "Nome do sistema");
            if (!string.IsNullOrEmpty(p)) return p;
            try { if (el is Pipe pp && pp.MEPSystem != null) return pp.MEPSystem.Name ?? ""; } catch { }
            return "";
        }

        private static string _GetDiametro(Element el)
        {
            // The built-in diameter parameter comes first, formatted with its display units. Named
            // parameters are the fallback, and "" means no diameter was found.
            var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsValueString() ?? "";
            return _GetParam(el, "Diameter") ?? _GetParam(el, "Diâmetro Nominal") ?? "";
        }

        private static double _GetComprimento(Element el)
        {
            // Returns feet. A missing or empty length parameter yields 0, which is later shown as
            // a blank cell.
            var p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (p == null || !p.HasValue) return 0;
            return p.AsDouble();
        }

        /// <summary>
        /// Only &amp;, &lt; and &gt; are replaced, which covers text inside title and td elements.
        /// &amp; is replaced first so the &amp;lt; and &amp;gt; added afterwards are not escaped
        /// again.
        /// </summary>
        private static string _Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
