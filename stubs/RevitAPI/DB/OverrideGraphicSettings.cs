// Stand-in do RevitAPI: OverrideGraphicSettings, sobreposições gráficas de um elemento numa vista.
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
    }
}
