/*
 * Writes one DWG per sheet through Document.Export, naming each file with ExportUtils.NomeArquivo
 * from the user's pattern. Opcoes turns the shared ExportSettings into DWGExportOptions. Failures
 * are collected per sheet and reported together after the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    /// <summary>Exporta cada prancha num DWG (vistas fundidas no arquivo da prancha) pelo exportador do Revit.</summary>
    public static class DwgExporter
    {
        public static void Export(Document doc, List<ViewSheet> sheets, string pasta, string pattern, ExportSettings settings)
        {
            // Creates the output folder when it is missing and does nothing when it exists.
            Directory.CreateDirectory(pasta);
            var opcoes = Opcoes(settings);
            var falhas = new List<string>();

            foreach (var sheet in sheets)
            {
                try
                {
                    // Passing a single sheet id per call gives one file per sheet. A false return
                    // or an exception adds the sheet number to the failure list, and the loop goes
                    // on with the next sheet.
                    if (!doc.Export(pasta, ExportUtils.NomeArquivo(doc, pattern, sheet), new List<ElementId> { sheet.Id }, opcoes))
                        falhas.Add(sheet.SheetNumber);
                }
                catch (Exception ex) { falhas.Add(sheet.SheetNumber + " (" + ex.Message + ")"); }
            }

            // One exception names every failed sheet, with the message appended for those that
            // threw.
            if (falhas.Count > 0)
                throw new InvalidOperationException("o Revit não exportou: " + string.Join(", ", falhas));
        }

        public static DWGExportOptions Opcoes(ExportSettings s) => new DWGExportOptions
        {
            FileVersion             = s.DwgVersion,
            TargetUnit              = s.DwgUnit,
            Colors                  = s.DwgColorMode,
            ExportOfSolids          = s.DwgSolids,
            MergedViews             = true,
            HideScopeBox            = s.HideScopeBoxes,
            HideReferencePlane      = s.HideRefPlanes,
            HideUnreferenceViewTags = s.HideUnrefTags
        };
    }
}
