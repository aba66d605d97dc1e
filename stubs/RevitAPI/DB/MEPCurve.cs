// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPCurve): tubo/duto com conectores e sistema.
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        public MEPCurve(Document document) : base(document) { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
    }
}
