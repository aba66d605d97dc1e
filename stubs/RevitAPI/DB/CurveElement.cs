// Stand-in do RevitAPI (Autodesk.Revit.DB.CurveElement): elemento de curva (linhas de modelo e de detalhe).
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        public CurveElement(Document document) : base(document) { }
    }
}
