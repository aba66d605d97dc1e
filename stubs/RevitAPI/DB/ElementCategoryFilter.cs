// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementCategoryFilter): passa os elementos de uma categoria.
namespace Autodesk.Revit.DB
{
    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _categoria;
        public ElementCategoryFilter(BuiltInCategory categoria) { _categoria = categoria; }
        public override bool PassesFilter(Element elemento) => elemento?.Category != null && elemento.Category.BuiltInCategory == _categoria;
    }
}
