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
            _sistema = new Transform(origem, XYZ.BasisX, XYZ.BasisY, direcao);
        }

        /// <summary>Conector de extremo de tubo: origem e raio acompanham a curva e o diâmetro do dono.</summary>
        internal Connector(Element dono, int id, System.Func<XYZ> origem, XYZ direcao, System.Func<double> raio)
            : this(dono, id, origem(), direcao)
        {
            _origemViva = origem; _raioVivo = raio;
        }

        private readonly Transform _sistema;
        private readonly System.Func<XYZ> _origemViva;
        private System.Func<double> _raioVivo;
        private double _raio;

        public Element Owner { get; }
        public int Id { get; }
        public XYZ Origin => CoordinateSystem.Origin;
        public Transform CoordinateSystem =>
            _origemViva == null ? _sistema : new Transform(_origemViva(), _sistema.BasisX, _sistema.BasisY, _sistema.BasisZ);
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        /// <summary>Raio em pés.</summary>
        public double Radius { get => _raioVivo?.Invoke() ?? _raio; set { _raio = value; _raioVivo = null; } }
        public MEPSystem MEPSystem { get; set; }

        public ConnectorSet AllRefs => _refs;
        public bool IsConnected => !_refs.IsEmpty;
        public bool IsConnectedTo(Connector outro) => _refs.Contains(outro);

        public void ConnectTo(Connector outro)
        {
            if (!_refs.Contains(outro)) _refs.Insert(outro);
            if (!outro._refs.Contains(this)) outro._refs.Insert(this);
        }

        public void DisconnectFrom(Connector outro)
        {
            _refs.Erase(outro);
            outro?._refs.Erase(this);
        }
    }
}
