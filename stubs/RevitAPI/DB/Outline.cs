// Stand-in do RevitAPI (Autodesk.Revit.DB.Outline): caixa alinhada aos eixos (mínimo e máximo).
namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimo, XYZ maximo) { MinimumPoint = minimo; MaximumPoint = maximo; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }
}
