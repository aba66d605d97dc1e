// Stand-in do RevitAPI: MEPSystem, o sistema MEP a que um tubo pertence.
namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        public MEPSystem(Document document) : base(document) { }
    }
}
