// Stand-in do RevitAPI (Autodesk.Revit.DB.DetailCurve): linha de detalhe desenhada numa vista.
namespace Autodesk.Revit.DB
{
    public class DetailCurve : Element
    {
        public DetailCurve(Document document) : base(document) { }
    }
}
