/*
 * Data records for the sizing tree. Each NetworkNode holds one element's identity, position and
 * pipe data, its own and accumulated flow and weight, a Parent link and a Children list. Each
 * VirtualConnection links two elements through a pair of connectors, with their distance and a
 * confirmation flag. The classes only store values; filling and accumulating them is done
 * elsewhere.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Nó da rede hidraulica usado na arvore de dimensionamento (Atlas).
    /// </summary>
    public class NetworkNode
    {
        public ElementId ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public XYZ Position { get; set; }
        public bool IsEndpoint { get; set; }
        public bool IsSource { get; set; }
        public double FlowRate { get; set; }
        public double HydraulicWeight { get; set; }
        public double AccumulatedFlow { get; set; }
        public double AccumulatedWeight { get; set; }
        public double PipeDiameter { get; set; }
        public double PipeLength { get; set; }
        public string Material { get; set; }
        public string SystemClassification { get; set; }
        public double ElevationM { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string FittingType { get; set; } = "";
        public NetworkNode Parent { get; set; }
        /// <summary>
        /// Starts as an empty list, so IsLeaf and callers need no null check; adding a child here
        /// does not set that child's Parent.
        /// </summary>
        public List<NetworkNode> Children { get; set; } = new List<NetworkNode>();
        public List<VirtualConnection> VirtualConnections { get; set; } = new List<VirtualConnection>();

        /// <summary>
        /// DiameterMm, LengthM and FlowRateLs have no storage of their own. Setting DiameterMm = 50
        /// makes PipeDiameter 50 as well, and the reverse also holds.
        /// </summary>
        public double DiameterMm { get => PipeDiameter; set => PipeDiameter = value; }
        public double LengthM { get => PipeLength; set => PipeLength = value; }
        public double FlowRateLs { get => FlowRate; set => FlowRate = value; }

        public bool IsLeaf => Children.Count == 0;
        public bool IsRoot => Parent == null;
    }

    /// <summary>
    /// Conexão virtual entre dois nós com falha em Connector.IsConnected.
    /// </summary>
    public class VirtualConnection
    {
        public ElementId SourceElementId { get; set; }
        public ElementId TargetElementId { get; set; }
        public Connector SourceConnector { get; set; }
        public Connector TargetConnector { get; set; }
        public double Distance { get; set; }
        public bool IsConfirmed { get; set; }
    }
}
