/*
 * Plain data holders for an export screen: a selectable sheet entry with a computed label, a set
 * of PDF and DWG export options with their starting values, and a value/label pair for file-name
 * pattern tokens. None of these classes holds behaviour beyond initial values and the one computed
 * label.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    /// <summary>Item da lista de pranchas na UI.</summary>
    public class SheetItem
    {
        public ViewSheet Sheet { get; set; }
        /// <summary>
        /// Reads Sheet directly, so Sheet must be assigned before the label is read or the getter
        /// throws a NullReferenceException.
        /// </summary>
        public string Display => $"{Sheet.SheetNumber} — {Sheet.Name}";
        /// <summary>
        /// Starts true, so every sheet added to the list begins selected.
        /// </summary>
        public bool IsSelected { get; set; } = true;
    }

    /// <summary>Parâmetros de exportação.</summary>
    public class ExportSettings
    {
        // ─── PDF ──────────────────────────────────────────────────────
        public bool PdfAlwaysRaster { get; set; } = true;
        public RasterQualityType PdfRasterQuality { get; set; } = RasterQualityType.Presentation;
        public ColorDepthType PdfColorDepth { get; set; } = ColorDepthType.Color;
        /// <summary>
        /// Unlike its neighbours it has no initializer, so it starts at the enum's default value.
        /// </summary>
        public ZoomType PdfZoom { get; set; }

        // ─── DWG ──────────────────────────────────────────────────────
        public ACADVersion DwgVersion { get; set; } = ACADVersion.R2018;
        public ExportUnit DwgUnit { get; set; } = ExportUnit.Millimeter;
        public ExportColorMode DwgColorMode { get; set; } = ExportColorMode.TrueColorPerView;
        public SolidGeometry DwgSolids { get; set; } = SolidGeometry.ACIS;
        public bool HideUnrefTags { get; set; }
        public bool ReplaceHalftone { get; set; }
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideRefPlanes { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool MaskCoincidentLines { get; set; }
    }

    /// <summary>Token disponível para o padrão de nome do arquivo.</summary>
    public class PatternToken
    {
        public string Value { get; set; }
        public string Display { get; set; }
    }
}
