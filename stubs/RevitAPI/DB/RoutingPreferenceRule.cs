// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingPreferenceRule): regra que aponta uma peça (segmento, conexão).
namespace Autodesk.Revit.DB
{
    public class RoutingPreferenceRule
    {
        public RoutingPreferenceRule(ElementId pecaId, string descricao) { MEPPartId = pecaId; Description = descricao; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
    }
}
