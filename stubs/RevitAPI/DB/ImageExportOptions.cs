// Stand-in do RevitAPI: opções de exportação de imagem (só guardam os valores; a exportação não é refeita).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }

    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public IList<ElementId> Vistas { get; private set; } = new List<ElementId>();
        public void SetViewsAndSheets(IList<ElementId> ids) { Vistas = ids; }
    }
}
