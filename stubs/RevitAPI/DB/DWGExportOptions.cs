// Stand-in do RevitAPI (Autodesk.Revit.DB.DWGExportOptions e seus enums): só guarda as opções
// que Document.Export(pasta, nome, vistas, opções) recebe; não há exportador de DWG aqui.
namespace Autodesk.Revit.DB
{
    public enum ACADVersion { Default, R2010, R2013, R2018 }
    public enum ExportUnit { Default, Millimeter, Centimeter, Meter }
    public enum ExportColorMode { IndexColors, TrueColor, TrueColorPerView }
    public enum SolidGeometry { Polymesh, ACIS }

    public class DWGExportOptions
    {
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
        public ExportUnit TargetUnit { get; set; } = ExportUnit.Default;
        public ExportColorMode Colors { get; set; } = ExportColorMode.IndexColors;
        public SolidGeometry ExportOfSolids { get; set; } = SolidGeometry.Polymesh;
        public bool MergedViews { get; set; }
        public bool HideScopeBox { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferenceViewTags { get; set; }
    }
}
