// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; } = ViewType.Undefined;
        public int Scale { get; set; } = 100;

        private readonly System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings>();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) { _sobreposicoes[elementId] = overrideGraphicSettings; }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _sobreposicoes.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
    }
}
