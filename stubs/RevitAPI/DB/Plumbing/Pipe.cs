// Stand-in do RevitAPI: tubo (uma MEPCurve).
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document) : base(document) { }
    }
}
