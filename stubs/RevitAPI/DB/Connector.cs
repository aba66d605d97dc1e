// Stand-in do RevitAPI (Autodesk.Revit.DB.Connector): conector de um elemento MEP, com posição,
// direção (BasisZ) e as ligações físicas a conectores de outros elementos.
namespace Autodesk.Revit.DB
{
    public class Connector
    {
        internal readonly ConnectorSet _refs = new ConnectorSet();

        public Connector(Element dono, int id, XYZ origem, XYZ direcao)
        {
            Owner = dono; Id = id;
            CoordinateSystem = new Transform(origem, XYZ.BasisX, XYZ.BasisY, direcao);
        }

        public Element Owner { get; }
        public int Id { get; }
        public XYZ Origin => CoordinateSystem.Origin;
        public Transform CoordinateSystem { get; }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        /// <summary>Raio em pés.</summary>
        public double Radius { get; set; }
        public MEPSystem MEPSystem { get; set; }

        public ConnectorSet AllRefs => _refs;
        public bool IsConnected => !_refs.IsEmpty;
        public bool IsConnectedTo(Connector outro) => _refs.Contains(outro);

        public void ConnectTo(Connector outro)
        {
            if (!_refs.Contains(outro)) _refs.Insert(outro);
            if (!outro._refs.Contains(this)) outro._refs.Insert(this);
        }
    }
}
