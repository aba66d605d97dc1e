// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingPreferenceRule): regra que aponta uma peça (segmento, conexão).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class RoutingPreferenceRule
    {
        private readonly List<RoutingCriterionBase> _criterios = new List<RoutingCriterionBase>();

        public RoutingPreferenceRule(ElementId pecaId, string descricao) { MEPPartId = pecaId; Description = descricao; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
        public int NumberOfCriteria => _criterios.Count;
        public RoutingCriterionBase GetCriterion(int indice) => _criterios[indice];
        public void AddCriterion(RoutingCriterionBase criterio) { _criterios.Add(criterio); }
    }
}
