// Stand-in do RevitAPI: Reference, referência a um elemento (o que uma etiqueta aponta).
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; set; }
    }
}
