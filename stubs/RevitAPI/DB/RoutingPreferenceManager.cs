// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingPreferenceManager): regras de roteamento de um tipo de tubo.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _regras =
            new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType grupo) => _regras.TryGetValue(grupo, out var l) ? l.Count : 0;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType grupo, int indice) => _regras[grupo][indice];
        public void AddRule(RoutingPreferenceRuleGroupType grupo, RoutingPreferenceRule regra)
        {
            if (!_regras.TryGetValue(grupo, out var l)) _regras[grupo] = l = new List<RoutingPreferenceRule>();
            l.Add(regra);
        }
    }
}
