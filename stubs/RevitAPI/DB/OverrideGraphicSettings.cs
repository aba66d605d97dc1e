// Stand-in do RevitAPI (Autodesk.Revit.DB.OverrideGraphicSettings): sobreposições gráficas de uma vista.
// Cores não definidas ficam nulas.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds overrides as plain values. The setters check nothing, so null colors and any line
    /// weight are kept, while Revit's setters validate their arguments.
    /// </summary>
    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public Color CutLineColor { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        /// <summary>
        /// Neither background pattern color has a setter, so both stay null, while Revit provides
        /// setters for them.
        /// </summary>
        public Color SurfaceBackgroundPatternColor { get; private set; }
        public Color CutForegroundPatternColor { get; private set; }
        public Color CutBackgroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color c) { CutLineColor = c; return this; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public OverrideGraphicSettings SetProjectionLineWeight(int peso) { ProjectionLineWeight = peso; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) { CutForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) { IsCutForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
    }
}
