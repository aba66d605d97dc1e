// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPSystem): sistema MEP de um tubo; seu tipo é o PipingSystemType.
namespace Autodesk.Revit.DB
{
    public class MEPSystem : Element
    {
        public MEPSystem(Document document) : base(document) { }
    }
}
