// Stand-in do RevitAPI: MEPModel de uma FamilyInstance (seus conectores).
namespace Autodesk.Revit.DB
{
    public class MEPModel
    {
        internal MEPModel(Element dono) { ConnectorManager = new ConnectorManager(dono); }
        public ConnectorManager ConnectorManager { get; }
    }
}
