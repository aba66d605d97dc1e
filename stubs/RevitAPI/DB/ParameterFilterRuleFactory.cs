// Stand-in do RevitAPI (Autodesk.Revit.DB.ParameterFilterRuleFactory): cria regras de filtro.
namespace Autodesk.Revit.DB
{
    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parametroId, ElementId valor) => new FilterRule(parametroId, valor);
    }
}
