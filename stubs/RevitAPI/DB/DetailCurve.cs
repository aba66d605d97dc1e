// Stand-in do RevitAPI (Autodesk.Revit.DB.DetailCurve): linha de detalhe numa vista (elemento da vista dona).
namespace Autodesk.Revit.DB
{
    public class DetailCurve : CurveElement
    {
        public DetailCurve(Document document) : base(document) { }
    }
}
