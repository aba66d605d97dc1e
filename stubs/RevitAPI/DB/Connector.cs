// Stand-in do RevitAPI: Connector, ponto de ligação de um elemento MEP. A origem e o raio
// acompanham o dono (extremo da curva do tubo, diâmetro do tubo) quando não foram fixados.
using System;

namespace Autodesk.Revit.DB
{
    public class Connector
    {
        private readonly Func<XYZ> _origem;
        private readonly Func<double> _raio;

        internal Connector(Element dono, int id, Func<XYZ> origem, Func<double> raio)
        {
            Owner = dono; Id = id; _origem = origem; _raio = raio;
        }

        public int Id { get; }
        public Element Owner { get; }
        public XYZ Origin => _origem();
        public double Radius => _raio();
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => !AllRefs.IsEmpty;

        public void ConnectTo(Connector outro)
        {
            if (outro == null || outro == this || AllRefs.Contains(outro)) return;
            AllRefs.Insert(outro);
            outro.AllRefs.Insert(this);
        }

        public void DisconnectFrom(Connector outro)
        {
            AllRefs.Erase(outro);
            outro?.AllRefs.Erase(this);
        }
    }
}
