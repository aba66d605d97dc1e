// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingPreferenceManager): regras de roteamento de um tipo de tubo.
using System.Collections.Generic;
using System.Linq;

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
        public void AddRule(RoutingPreferenceRuleGroupType grupo, RoutingPreferenceRule regra, int indice)
        {
            if (!_regras.TryGetValue(grupo, out var l)) _regras[grupo] = l = new List<RoutingPreferenceRule>();
            l.Insert(indice, regra);
        }
        public void RemoveRule(RoutingPreferenceRuleGroupType grupo, int indice) { _regras[grupo].RemoveAt(indice); }

        /// <summary>Cópia das regras (as mesmas peças), como a que o tipo duplicado recebe.</summary>
        internal RoutingPreferenceManager Copiar()
        {
            var copia = new RoutingPreferenceManager();
            foreach (var kv in _regras) copia._regras[kv.Key] = kv.Value.ToList();
            return copia;
        }
    }
}
