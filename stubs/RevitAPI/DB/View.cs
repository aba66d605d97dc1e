// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }

        /// <summary>Elementos isolados temporariamente (null = nenhum isolamento ativo).</summary>
        public System.Collections.Generic.ICollection<ElementId> ElementosIsolados { get; private set; }
        public bool IsTemporaryHideIsolateActive() => ElementosIsolados != null;
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { ElementosIsolados = null; }
        public void IsolateElementsTemporary(System.Collections.Generic.ICollection<ElementId> elementIds) { ElementosIsolados = new System.Collections.Generic.List<ElementId>(elementIds); }
    }
}
