// Stand-in do RevitAPI (Autodesk.Revit.DB.Reference): referência a um elemento (local ou de um vínculo).
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element elemento) { ElementId = elemento.Id; }
        internal Reference(ElementId elementoId) { ElementId = elementoId; }
        public ElementId ElementId { get; internal set; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
    }
}
