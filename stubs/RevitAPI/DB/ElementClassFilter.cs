// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementClassFilter): passa os elementos de uma classe.
namespace Autodesk.Revit.DB
{
    public class ElementClassFilter : ElementFilter
    {
        private readonly System.Type _tipo;
        public ElementClassFilter(System.Type tipo) { _tipo = tipo; }
        public override bool PassesFilter(Element elemento) => elemento != null && _tipo.IsInstanceOfType(elemento);
    }
}
