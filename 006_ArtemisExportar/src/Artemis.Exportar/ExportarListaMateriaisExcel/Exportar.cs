/*
 * Implements a Revit command that exports a plumbing bill of materials to a CSV file chosen in a
 * save dialog. Execute collects the non-type elements of four plumbing categories and reads each
 * one's family, type, system, diameter and length through the static helpers. It groups elements
 * that share all five text values, counts them, sums their lengths and writes one
 * semicolon-separated row per group. Any element whose reading throws is dropped silently. If
 * nothing is collected, nothing is written.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExportarListaMateriaisExcel
{
    [Transaction(TransactionMode.Manual)]
    public class Exportar : IExternalCommand
    {
        /// <summary>
        /// Categories scanned, in this order. The output is re-sorted later, so this order only
        /// affects the collection pass.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = new[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
        };

        /// <summary>
        /// Labels for the Categoria column. A category in CATS with no entry here falls back to its
        /// enum name.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> CAT_LABEL = new()
        {
            { BuiltInCategory.OST_PipeCurves,       "Tubo" },
            { BuiltInCategory.OST_PipeFitting,      "Conexão" },
            { BuiltInCategory.OST_PipeAccessory,    "Acessório" },
            { BuiltInCategory.OST_PlumbingFixtures, "Aparelho" },
        };

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument.Document;

            var dlg = new SaveFileDialog
            {
                Title            = "Exportar Lista de Materiais",
                Filter           = "CSV (Excel) (*.csv)|*.csv",
                FileName         = "Lista_Materiais_" + DateTime.Now.ToString("yyyyMMdd") + ".csv",
                DefaultExt       = ".csv",
            };
            // ShowDialog returns a nullable bool, so both false and null cancel the command before
            // the model is read.
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            // Coletar todos os elementos das categorias alvo
            var itens = new List<ItemMaterial>();
            foreach (var cat in CATS)
            {
                var col = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var el in col)
                {
                    // Any exception while reading an element skips only that element, so the
                    // exported count can be lower than the model's count.
                    try
                    {
                        // Tipo do elemento
                        var tipo  = doc.GetElement(el.GetTypeId());
                        // Fallback chain: the instance "Family" parameter, then the type's "Family
                        // Name", then the type's name, then "?". Names must match Definition.Name
                        // exactly, so only these English parameter names are recognised.
                        var fam   = _GetParam(el, "Family") ?? _GetParam(tipo, "Family Name") ?? (tipo?.Name ?? "?");
                        var tipoN = _GetParam(el, "Type")   ?? (tipo?.Name ?? "?");

                        // Sistema
                        var sistema = _GetSistema(el);

                        // Diâmetro
                        var diam = _GetDiametro(el, doc);

                        // Comprimento (em pés — converter para m na saída)
                        var comp = _GetComprimento(el);

                        itens.Add(new ItemMaterial
                        {
                            Categoria   = CAT_LABEL.ContainsKey(cat) ? CAT_LABEL[cat] : cat.ToString(),
                            Sistema     = sistema,
                            Familia     = fam,
                            Tipo        = tipoN,
                            Diametro    = diam,
                            Comprimento = comp,
                        });
                    }
                    catch { }
                }
            }

            // Returning Cancelled here means no file is created when the model has no matching
            // elements.
            if (!itens.Any())
            {
                TaskDialog.Show("ArtemisX", "Nenhum elemento hidrossanitário encontrado no modelo.");
                return Result.Cancelled;
            }

            // Agrupar por Categoria + Sistema + Família + Tipo + Diâmetro
            var grupos = itens
                .GroupBy(i => new { i.Categoria, i.Sistema, i.Familia, i.Tipo, i.Diametro })
                .Select(g => new
                {
                    g.Key.Categoria,
                    g.Key.Sistema,
                    g.Key.Familia,
                    g.Key.Tipo,
                    g.Key.Diametro,
                    Qtd         = g.Count(),
                    Comprimento = g.Sum(i => i.Comprimento),
                })
                .OrderBy(g => g.Categoria).ThenBy(g => g.Sistema).ThenBy(g => g.Familia).ThenBy(g => g.Tipo)
                .ToList();

            // Gerar CSV
            var sb = new StringBuilder();
            sb.AppendLine("Categoria;Sistema;Família;Tipo;Diâmetro;Qtd;Comprimento (m)");

            // Each group becomes one row. Qtd counts its elements, and Comprimento is their summed
            // length in feet. For example, pipes summing 32.8084 ft give 10.00 m. Fittings and
            // fixtures sum to 0, so their length cell is blank. F2 formats with the current
            // culture, so the decimal separator may be a comma.
            foreach (var g in grupos)
            {
                // Converter pés para metros (1 ft = 0.3048 m)
                string compM = g.Comprimento > 0
                    ? (g.Comprimento * 0.3048).ToString("F2")
                    : "";

                // Only the text fields go through _Esc. The count and the length are written as
                // they are.
                sb.AppendLine(string.Join(";",
                    _Esc(g.Categoria), _Esc(g.Sistema), _Esc(g.Familia),
                    _Esc(g.Tipo), _Esc(g.Diametro),
                    g.Qtd.ToString(), compM));
            }

            // The UTF-8 byte-order mark lets Excel read the accented header and values correctly.
            // An existing file at the path is overwritten.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            // The reported count is the number of groups (rows), not the number of elements.
            TaskDialog.Show("ArtemisX", $"{grupos.Count} linha(s) exportadas para:\n{dlg.FileName}");
            return Result.Succeeded;
        }

        // ── Helpers de extração de dados ─────────────────────────────────────
        private static string? _GetParam(Element? el, string nome) {
            // Scans every parameter linearly and returns the first one whose display name matches
            // and that has a value. It prefers the unit-formatted string and falls back to the raw
            // string. A parameter that throws is skipped, and a null element yields null.
            if (el == null) return null;
            foreach (Parameter p in el.Parameters) {
                try { if (p.Definition.Name == nome && p.HasValue) return p.AsValueString() ?? p.AsString(); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Tries three sources in order: the system of the first connector of a FamilyInstance,
        /// then English and Portuguese system parameters, then a Pipe's own MEPSystem. It returns
        /// "" when none of them yields a value.
        /// </summary>
        private static string _GetSistema(Element el) {
            // Tentar conector MEP
            try {
                if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) {
                    foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors) {
                        var sys = conn.MEPSystem;
                        if (sys != null) return sys.Name ?? "";
                    }
                }
            } catch { }
            // Parâmetro de sistema
            var s = _GetParam(el, "System Type") ?? _GetParam(el, "System Name")
                  ?? _GetParam(el, "Tipo de sistema") ?? _GetParam(el, "Nome do sistema");
            if (!string.IsNullOrEmpty(s)) return s;
            // Para tubos
            try {
                if (el is Autodesk.Revit.DB.Plumbing.Pipe pipe && pipe.MEPSystem != null)
                    return pipe.MEPSystem.Name ?? "";
            } catch { }
            return "";
        }

        /// <summary>
        /// Prefers the built-in pipe diameter, formatted in document units, and then tries the
        /// named diameter parameters in order. An empty result leaves the Diâmetro cell blank.
        /// </summary>
        private static string _GetDiametro(Element el, Document doc) {
            // Parâmetro de diâmetro de tubo
            var pDia = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (pDia != null && pDia.HasValue) {
                return pDia.AsValueString() ?? "";
            }
            // Outros parâmetros comuns
            var dias = new[] { "Diameter", "Diâmetro Nominal", "Nominal Diameter", "Diâm. Nominal" };
            foreach (var d in dias) {
                var v = _GetParam(el, d);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return "";
        }

        /// <summary>
        /// Only elements carrying CURVE_ELEM_LENGTH, such as pipes, return a length, in Revit's
        /// internal feet. Others return 0, which adds nothing to a group's sum.
        /// </summary>
        private static double _GetComprimento(Element el) {
            // Tubos
            var pLen = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (pLen != null && pLen.HasValue) return pLen.AsDouble();
            return 0;
        }

        /// <summary>
        /// A value containing ;, " or a newline is wrapped in quotes with its inner quotes doubled,
        /// so a"b becomes "a""b". Null or empty values give "".
        /// </summary>
        private static string _Esc(string? val) {
            if (string.IsNullOrEmpty(val)) return "";
            if (val.Contains(";") || val.Contains("\"") || val.Contains("\n"))
                return $"\"{val.Replace("\"", "\"\"")}\"";
            return val;
        }

        /// <summary>
        /// Holds one element's data. All fields except Comprimento form the grouping key, and
        /// Comprimento is in feet.
        /// </summary>
        private class ItemMaterial
        {
            public string Categoria, Sistema, Familia, Tipo, Diametro;
            public double Comprimento;
        }
    }
}
