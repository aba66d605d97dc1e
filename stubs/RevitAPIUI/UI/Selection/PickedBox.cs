// Stand-in do RevitAPIUI (Autodesk.Revit.UI.Selection.PickedBox): os dois cantos de uma caixa escolhida na tela.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public class PickedBox
    {
        public PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    public enum PickBoxStyle { Crossing, Enclosing, Directional }
}
