// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementParameterFilter): passa os elementos que satisfazem a regra.
namespace Autodesk.Revit.DB
{
    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _regra;
        public ElementParameterFilter(FilterRule regra) { _regra = regra; }
        public override bool PassesFilter(Element e) => e != null && _regra.Satisfeita(e);
    }
}
