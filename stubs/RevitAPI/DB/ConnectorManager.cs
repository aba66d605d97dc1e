// Stand-in do RevitAPI (Autodesk.Revit.DB.ConnectorManager): os conectores de um elemento.
namespace Autodesk.Revit.DB
{
    public class ConnectorManager
    {
        public ConnectorManager(Element dono) { Owner = dono; }
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();

        /// <summary>Acrescenta um conector ao elemento (o que a família ou o tubo define no Revit).</summary>
        public Connector Adicionar(XYZ origem, XYZ direcao, double raioPes = 0)
        {
            var c = new Connector(Owner, Connectors.Size, origem, direcao) { Radius = raioPes };
            Connectors.Insert(c);
            return c;
        }

        internal Connector Adicionar(System.Func<XYZ> origem, XYZ direcao, System.Func<double> raio)
        {
            var c = new Connector(Owner, Connectors.Size, origem, direcao, raio);
            Connectors.Insert(c);
            return c;
        }
    }
}
