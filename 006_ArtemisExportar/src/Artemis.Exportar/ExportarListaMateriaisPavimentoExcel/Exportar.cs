/*
 * Asks for a target CSV path, then collects non-type elements from the same MEP categories as the
 * HTML list and tags each with the name of its level. It groups equal level, category, system,
 * family, type and diameter combinations, writing one semicolon-separated row per group with a
 * count and a length in metres. Execute builds a map from level id to name first because
 * _GetPavimento resolves each element's level through it. The other helpers read system, family,
 * diameter and length with parameter fallbacks, and _Esc quotes CSV fields. Cancelling the dialog
 * ends the command before the model is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace ExportarListaMateriaisPavimentoExcel
{
    [Transaction(TransactionMode.Manual)]
    public class Exportar : IExternalCommand
    {
        /// <summary>
        /// Categories scanned, in this order, one collector query each.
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
        /// Label written in the Categoria column. It is also part of the grouping key, and an
        /// unmapped category falls back to "Outro".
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
        /// Per-element record. Pavimento holds a level name or "(Sem nível)", and Comprimento is in
        /// feet.
        /// </summary>
        private class _Item { public string Pavimento, Categoria, Sistema, Familia, Tipo, Diametro; public double Comprimento; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument.Document;
            // ShowDialog returns bool?, so both false and null count as cancel.
            var sfd = new SaveFileDialog { Title = "Exportar Lista de Materiais por Pavimento", Filter = "CSV (Excel) (*.csv)|*.csv", DefaultExt = ".csv", FileName = "Lista_Materiais_Pavimento_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" };
            if (sfd.ShowDialog() != true) return Result.Cancelled;

            var niveis = new Dictionary<long, string>();
            // Keys go through ElementIdCompat.ValorId, the same conversion _GetPavimento applies
            // to the ids it looks up, so both sides compare equal.
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements()) niveis[ElementIdCompat.ValorId(lv.Id)] = lv.Name;

            var coll = new List<_Item>();
            foreach (var cat in CATS)
                foreach (var el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    // An element whose reading throws is left out silently.
                    try
                    {
                        var typeElem = doc.GetElement(el.GetTypeId());
                        var pav = _GetPavimento(el, niveis);
                        coll.Add(new _Item
                        {
                            Pavimento  = pav,
                            Categoria  = CAT_LABEL.ContainsKey(cat) ? CAT_LABEL[cat] : "Outro",
                            Sistema    = _GetSistema(el),
                            Familia    = _P(el, "Family") ?? _P(typeElem, "Family Name") ?? typeElem?.Name ?? "?",
                            Tipo       = typeElem?.Name ?? "?",
                            Diametro   = _GetDiametro(el),
                            Comprimento = _GetComprimento(el)
                        });
                    }
                    catch { }
                }
            // Reached only after a path was chosen. No file is written in this case.
            if (!coll.Any()) { TaskDialog.Show("ArtemisX", "Nenhum elemento MEP encontrado."); return Result.Cancelled; }

            // Pavimento leads the key, so one type placed on two levels yields two rows. Sorting
            // compares level names as strings, not elevations, so "Nível 10" sorts before "Nível
            // 2".
            var rows = coll
                .GroupBy(i => new { i.Pavimento, i.Categoria, i.Sistema, i.Familia, i.Tipo, i.Diametro })
                .Select(g => new
                {
                    g.Key.Pavimento,
                    g.Key.Categoria,
                    g.Key.Sistema,
                    g.Key.Familia,
                    g.Key.Tipo,
                    g.Key.Diametro,
                    Qtd  = g.Count(),
                    Comp = g.Sum(i => i.Comprimento)
                })
                .OrderBy(g => g.Pavimento).ThenBy(g => g.Categoria).ThenBy(g => g.Sistema).ThenBy(g => g.Familia)
                .ToList();

            var sb = new StringBuilder();
            // Semicolon is the field separator throughout. The header row names the eight columns
            // in the order the rows are written.
            sb.AppendLine("Pavimento;Categoria;Sistema;Família;Tipo;Diâmetro;Qtd;Comprimento (m)");
            foreach (var r in rows)
            {
                // Feet to metres, blank when zero. F2 uses the current culture's decimal mark, and
                // a comma mark does not split the field because the separator is ';'.
                var compM = r.Comp > 0 ? (r.Comp * 0.3048).ToString("F2") : "";
                sb.AppendLine(_Esc(r.Pavimento) + ";" + _Esc(r.Categoria) + ";" + _Esc(r.Sistema) + ";" + _Esc(r.Familia) + ";" + _Esc(r.Tipo) + ";" + _Esc(r.Diametro) + ";" + r.Qtd + ";" + compM);
            }

            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs read
            // the accented text as UTF-8.
            File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
            TaskDialog.Show("ArtemisX", rows.Count + " linha(s) exportadas para:\n" + sfd.FileName);
            return Result.Succeeded;
        }

        /// <summary>
        /// The ?? chain picks the first of the three level parameters that exists on the element,
        /// even if it has no value. In that case LevelId is tried next. An id missing from niveis
        /// ends in "(Sem nível)".
        /// </summary>
        private static string _GetPavimento(Element el, Dictionary<long, string> niveis)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_CONSTRAINT_REF_LEVEL_PARAM)
                 ?? el.get_Parameter(BuiltInParameter.RBS_APP_LEVEL_PARAM)
                 ?? el.get_Parameter(BuiltInParameter.FABRICATION_SERVICE_HANGER_LEVEL);
            if (p != null && p.HasValue) { var lid = p.AsElementId(); if (lid != ElementId.InvalidElementId && niveis.TryGetValue(ElementIdCompat.ValorId(lid), out var ln)) return ln; }
            if (el.LevelId != ElementId.InvalidElementId && niveis.TryGetValue(ElementIdCompat.ValorId(el.LevelId), out var l2)) return l2;
            return "(Sem nível)";
        }

        /// <summary>
        /// Same lookup by display name as the family fallback needs. It returns the formatted
        /// value, or the raw string, of the first matching parameter that has a value, and null
        /// otherwise.
        /// </summary>
        private static string _P(Element el, string nome)
        {
            if (el == null) return null;
            foreach (Parameter pr in el.Parameters) { try { if (pr.Definition.Name == nome && pr.HasValue) return pr.AsValueString() ?? pr.AsString(); } catch { } }
            return null;
        }

        /// <summary>
        /// Connector system first, then the English system parameters, then a Pipe's MEPSystem,
        /// else "".
        /// </summary>
        private static string _GetSistema(Element el)
        {
            try { if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) if (c.MEPSystem != null) return c.MEPSystem.Name ?? ""; } catch { }
            var s = _P(el, "System Type") ?? _P(el, "System Name"); if (!string.IsNullOrEmpty(s)) return s;
            try { if (el is Pipe pp && pp.MEPSystem != null) return pp.MEPSystem.Name ?? ""; } catch { }
            return "";
        }

        /// <summary>
        /// Built-in diameter first, then a parameter named "Diameter", else "".
        /// </summary>
        private static string _GetDiametro(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsValueString() ?? "";
            return _P(el, "Diameter") ?? "";
        }

        /// <summary>
        /// Length in feet, or 0 when the element has no usable length parameter.
        /// </summary>
        private static double _GetComprimento(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (p == null || !p.HasValue) return 0; return p.AsDouble();
        }

        /// <summary>
        /// A value containing ';', '"' or a newline is wrapped in quotes with inner quotes doubled.
        /// For example, Tubo "A" becomes "Tubo ""A""". Other values pass through unchanged.
        /// </summary>
        private static string _Esc(string val) => string.IsNullOrEmpty(val) ? "" : (val.Contains(";") || val.Contains("\"") || val.Contains("\n")) ? "\"" + val.Replace("\"", "\"\"") + "\"" : val;
    }
}
