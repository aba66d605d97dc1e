// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool CanBePrinted { get; set; } = true;
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        public Level GenLevel { get; set; }
        public int Scale { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }

        private System.Collections.Generic.List<ElementId> _isolados;
        public bool IsTemporaryHideIsolateActive() => _isolados != null;
        public void IsolateElementsTemporary(System.Collections.Generic.ICollection<ElementId> ids) { _isolados = new System.Collections.Generic.List<ElementId>(ids); }
        public void DisableTemporaryViewMode(TemporaryViewMode modo) { _isolados = null; }

        private readonly System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings>();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) { _sobreposicoes[elementId] = overrideGraphicSettings; }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _sobreposicoes.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
    }
}
