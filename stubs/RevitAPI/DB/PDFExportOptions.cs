// Stand-in do RevitAPI (Autodesk.Revit.DB.PDFExportOptions e seus enums): só guarda as opções
// que Document.Export(pasta, vistas, opções) recebe; não há exportador de PDF aqui.
namespace Autodesk.Revit.DB
{
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum ZoomType { FitToPage, Zoom }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
        public int ZoomPercentage { get; set; } = 100;
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
    }
}
