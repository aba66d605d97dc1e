// Stand-in do RevitAPI: sistema de tubulação (um MEPSystem).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        public PipingSystem(Document document) : base(document) { }
    }
}
