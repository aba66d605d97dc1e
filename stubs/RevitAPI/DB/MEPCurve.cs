// Stand-in do RevitAPI: MEPCurve, elemento MEP linear com dois conectores nos extremos da curva.
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        public MEPCurve(Document document) : base(document)
        {
            ConnectorManager = new ConnectorManager(this);
            for (int i = 0; i < 2; i++)
            {
                int extremo = i;
                ConnectorManager.Adicionar(() => (Location as LocationCurve)?.Curve?.GetEndPoint(extremo),
                                           () => (get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0) / 2.0);
            }
        }

        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
    }
}
