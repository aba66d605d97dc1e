// Stand-in do RevitAPI: sistema MEP (o tipo dele é o tipo de sistema).
namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        public MEPSystem(Document document) : base(document) { }
    }
}
