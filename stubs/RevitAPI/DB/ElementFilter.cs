// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementFilter): filtro de elementos para o coletor.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element elemento);
        public bool PassesFilter(Document doc, ElementId id) => PassesFilter(doc.GetElement(id));
    }
}
