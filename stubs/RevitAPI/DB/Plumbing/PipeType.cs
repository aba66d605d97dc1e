// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.PipeType): tipo de tubo.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        public PipeType(Document document) : base(document) { }
        public RoutingPreferenceManager RoutingPreferenceManager { get; set; } = new RoutingPreferenceManager();
    }
}
