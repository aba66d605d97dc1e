// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingCriterionBase): critério de uma regra de roteamento (o projeto só o copia).
namespace Autodesk.Revit.DB
{
    public class RoutingCriterionBase
    {
    }
}
