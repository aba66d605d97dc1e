// Stand-in do RevitAPI (Autodesk.Revit.DB.Sketch): esboço de um elemento (contornos de curvas).
namespace Autodesk.Revit.DB
{
    public class Sketch : Element
    {
        public Sketch(Document document) : base(document) { }
        public CurveArrArray Profile { get; } = new CurveArrArray();
    }
}
