// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPSystem): sistema MEP (elemento com tipo e parâmetros).
namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        public MEPSystem(Document document) : base(document) { }
    }
}
