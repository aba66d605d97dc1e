// Stand-in do RevitAPI (Autodesk.Revit.DB.RoutingPreferenceRuleGroupType): grupos de regras de roteamento.
namespace Autodesk.Revit.DB
{
    public enum RoutingPreferenceRuleGroupType { Segments, Elbows, Junctions, Crosses, Transitions, Unions, MechanicalJoints, TransitionsRectangularToRound, TransitionsRectangularToOval, TransitionsOvalToRound, Caps }
}
