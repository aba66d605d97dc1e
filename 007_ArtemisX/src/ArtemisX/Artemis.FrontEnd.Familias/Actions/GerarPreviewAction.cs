using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para gerar preview da familia.
/// </summary>
public static class GerarPreviewAction
{
    /// <summary>
    /// Gera preview da familia renderizando a primeira vista disponivel
    /// e processando a imagem PNG (remove fundo claro e recorta
    /// whitespace em volta).
    ///
    /// Se <paramref name="symbolIdEspecifico"/> for informado, gera a preview
    /// do tipo especifico desse simbolo.
    /// </summary>
    public static BitmapImage Execute(
        Document doc,
        FamiliaInfo famInfo,
        ref Document familyDocAberto,
        ref View viewPreviewAberta,
        ElementId symbolIdEspecifico = null)
    {
        // An explicit symbol id takes precedence over the family's first symbol. With both null,
        // nothing is rendered.
        var symbolId = symbolIdEspecifico ?? famInfo?.PrimeiroSimboloId;
        if (symbolId == null)
            return null;

        BitmapImage bitmapImage = null;
        try
        {
            var symbol = doc.GetElement(symbolId) as FamilySymbol;
            if (symbol == null)
                return null;

            // Se nao tem familia aberta, abre agora
            if (familyDocAberto == null)
            {
                // Abre a familia para gerar o preview
                familyDocAberto = doc.EditFamily(symbol.Family);

                // The family document and its view are kept in the refs so later calls skip
                // EditFamily and reuse them when switching types.
                if (familyDocAberto == null)
                    return null;

                // Pega a primeira vista disponivel (que seja printavel)
                viewPreviewAberta = new FilteredElementCollector(familyDocAberto)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(v =>
                        !v.IsTemplate &&
                        v.CanBePrinted);

                // With no printable view, the document is closed and the ref cleared so the next
                // call reopens it instead of reusing it without a view.
                if (viewPreviewAberta == null)
                {
                    // Nao tem vista printavel, fecha
                    familyDocAberto.Close(false);
                    familyDocAberto = null;
                    return null;
                }
            }

            // Troca o tipo da familia pro tipo sendo previsualizado (feedback visual
            // imediato quando o usuario clica em outro tipo no dropdown).
            using (var tx = new Transaction(familyDocAberto, "PreviewTipo"))
            {
                tx.Start();

                // Types are matched by exact name. If none matches, the current type stays as it
                // is and the preview shows that type.
                var typeName = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                var fm = familyDocAberto.FamilyManager;

                foreach (FamilyType ft in fm.Types)
                {
                    if (ft.Name == typeName)
                    {
                        fm.CurrentType = ft;
                        break;
                    }
                }

                // Regenerate before exporting so the image reflects the newly selected type.
                familyDocAberto.Regenerate();
                tx.Commit();
            }

            // Gera imagem em caminho temporario
            string tempPath = Path.Combine(Path.GetTempPath(), $"prev_{Guid.NewGuid():N}");

            // Gera imagem em resolucao 4K (3840px) pra ter mais pixels pro recorte apertar o enquadramento
            var imgOptions = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = tempPath,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_300,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 3840
            };
            // Only the preview view is exported.
            imgOptions.SetViewsAndSheets(new System.Collections.Generic.List<ElementId> { viewPreviewAberta.Id });

            familyDocAberto.ExportImage(imgOptions);

            // Procura e carrega o arquivo gerado
            string tempDir = Path.GetTempPath();
            string tempFileName = Path.GetFileName(tempPath);
            // The wildcard covers any text the export adds after the base name; only the first
            // match is loaded.
            string[] files = Directory.GetFiles(tempDir, tempFileName + "*.png");

            if (files.Length > 0)
            {
                // Carrega o bitmap
                var original = new BitmapImage();
                original.BeginInit();
                original.UriSource = new Uri(files[0]);
                // OnLoad reads the whole file into memory at EndInit, which allows the temp files
                // to be deleted right after. Freeze makes the bitmap usable across threads.
                original.CacheOption = BitmapCacheOption.OnLoad;
                original.EndInit();
                original.Freeze();

                // Deleta os arquivos temporarios
                foreach (var file in files)
                {
                    try { File.Delete(file); } catch { }
                }

                // Remove fundo (tolerancia 30) e recorta o whitespace em
                // volta com margem de 10px
                bitmapImage = ImageHelper.RemoverFundo(original, 30);
                bitmapImage = ImageHelper.CropWhitespace(bitmapImage, 10);
            }
        }
        catch (Exception ex)
        {
            // Errors are shown in a dialog and null is returned; familyDocAberto stays open.
            TaskDialog.Show("Preview", "Erro: " + ex.Message);
        }

        return bitmapImage;
    }
}
