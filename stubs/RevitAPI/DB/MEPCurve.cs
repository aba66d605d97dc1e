// Stand-in do RevitAPI: curva MEP (tubo, duto) ligada a um sistema.
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        public MEPCurve(Document document) : base(document) { }
        public MEPSystem MEPSystem { get; set; }
    }
}
