/*
 * Exports sheets to PDF through Document.Export, either one file per sheet named by
 * ExportUtils.NomeArquivo or a single file named after the project. One PDFExportOptions object
 * from Opcoes is reused across calls with only FileName changed. _Exportar turns each call's
 * outcome into a failure suffix, and Export gathers these and throws them together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    /// <summary>Exporta pranchas em PDF pelo exportador do Revit: um arquivo por prancha ou um só combinado.</summary>
    public static class PdfExporter
    {
        public static void Export(Document doc, List<ViewSheet> sheets, string pasta, string pattern, bool pdfSeparados, ExportSettings settings)
        {
            Directory.CreateDirectory(pasta);
            var opcoes = Opcoes(settings);
            var falhas = new List<string>();

            if (pdfSeparados)
            {
                foreach (var sheet in sheets)
                {
                    // Combine is always true in Opcoes, so each call here passes one sheet id to
                    // get a one-sheet file under that sheet's name.
                    opcoes.FileName = ExportUtils.NomeArquivo(doc, pattern, sheet);
                    string erro = _Exportar(doc, pasta, new List<ElementId> { sheet.Id }, opcoes);
                    // The suffix is empty when Revit returned false and " (message)" on an
                    // exception, so entries read as the bare sheet number or the number followed
                    // by the message.
                    if (erro != null) falhas.Add(sheet.SheetNumber + erro);
                }
            }
            else
            {
                // Um PDF só, com o nome do projeto (como o Revit faz ao combinar).
                string projeto = ExportUtils.NomeProjeto(doc);
                // When NomeProjeto yields nothing the file is named "Pranchas"; Limpar replaces
                // characters that file names do not allow.
                opcoes.FileName = ExportUtils.Limpar(projeto.Length > 0 ? projeto : "Pranchas");
                string erro = _Exportar(doc, pasta, sheets.Select(s => s.Id).ToList(), opcoes);
                if (erro != null) falhas.Add(opcoes.FileName + erro);
            }

            if (falhas.Count > 0)
                throw new InvalidOperationException("o Revit não exportou: " + string.Join(", ", falhas));
        }

        public static PDFExportOptions Opcoes(ExportSettings s) => new PDFExportOptions
        {
            Combine                      = true,
            AlwaysUseRaster              = s.PdfAlwaysRaster,
            RasterQuality                = s.PdfRasterQuality,
            ColorDepth                   = s.PdfColorDepth,
            ZoomType                     = s.PdfZoom,
            ZoomPercentage               = 100,
            HideScopeBoxes               = s.HideScopeBoxes,
            HideReferencePlane           = s.HideRefPlanes,
            HideCropBoundaries           = s.HideCropBoundaries,
            HideUnreferencedViewTags     = s.HideUnrefTags,
            ReplaceHalftoneWithThinLines = s.ReplaceHalftone,
            MaskCoincidentLines          = s.MaskCoincidentLines
        };

        // null quando exportou; senão o motivo, para a lista de falhas.
        private static string _Exportar(Document doc, string pasta, IList<ElementId> ids, PDFExportOptions opcoes)
        {
            // Null marks success; an empty string still counts as a failure because the callers
            // test only for null.
            try { return doc.Export(pasta, ids, opcoes) ? null : ""; }
            catch (Exception ex) { return " (" + ex.Message + ")"; }
        }
    }
}
