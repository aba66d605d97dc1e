// Stand-in do RevitAPI (Autodesk.Revit.DB.FilterRule): regra "parâmetro igual a um id".
namespace Autodesk.Revit.DB
{
    public class FilterRule
    {
        private readonly BuiltInParameter _parametro;
        private readonly ElementId _valor;
        internal FilterRule(ElementId parametroId, ElementId valor) { _parametro = (BuiltInParameter)parametroId.Value; _valor = valor; }

        internal bool Satisfeita(Element e)
        {
            if (_parametro == BuiltInParameter.ELEM_TYPE_PARAM) return e.GetTypeId() == _valor;
            var p = e.get_Parameter(_parametro);
            return p != null && p.AsElementId() == _valor;
        }
    }
}
