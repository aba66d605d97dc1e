// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.Pipe): tubo hidráulico.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document) : base(document) { }
    }
}
