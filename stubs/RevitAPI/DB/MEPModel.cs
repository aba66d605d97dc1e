// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPModel): a parte MEP de uma FamilyInstance (seus conectores).
namespace Autodesk.Revit.DB
{
    public class MEPModel
    {
        public MEPModel(Element dono) { ConnectorManager = new ConnectorManager(dono); }
        public ConnectorManager ConnectorManager { get; }
    }
}
