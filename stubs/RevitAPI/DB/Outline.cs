// Stand-in do RevitAPI (Autodesk.Revit.DB.Outline): caixa alinhada por dois cantos.
namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimo, XYZ maximo) { MinimumPoint = minimo; MaximumPoint = maximo; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }
}
