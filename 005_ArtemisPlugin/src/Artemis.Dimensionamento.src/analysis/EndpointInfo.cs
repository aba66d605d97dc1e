/*
 * Data record for one element found as an unconnected end of the network. It holds the element's
 * id, name, category and position, its endpoint type, and the connector left free. It also holds a
 * suggested fixture type, flow and weight, and the ConnectorAnalysis it was built from.
 */
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Informações detalhadas de um ponto final não ligado em rede.
    /// </summary>
    public class EndpointInfo
    {
        public ElementId ElementId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public XYZ Position { get; set; }
        public EndpointType Type { get; set; }
        public Connector DisconnectedConnector { get; set; }
        public string SuggestedFixtureType { get; set; }
        public double SuggestedFlowRate { get; set; }
        public double SuggestedWeight { get; set; }
        public ConnectorAnalysis Analysis { get; set; }
    }
}
