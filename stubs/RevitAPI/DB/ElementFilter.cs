// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementFilter): base dos filtros de FilteredElementCollector.WherePasses.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element elemento);
    }
}
