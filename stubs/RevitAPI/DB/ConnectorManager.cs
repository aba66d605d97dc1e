// Stand-in do RevitAPI: ConnectorManager, os conectores de um elemento MEP.
using System;

namespace Autodesk.Revit.DB
{
    public class ConnectorManager
    {
        private readonly Element _dono;

        internal ConnectorManager(Element dono) { _dono = dono; }

        public ConnectorSet Connectors { get; } = new ConnectorSet();

        internal Connector Adicionar(Func<XYZ> origem, Func<double> raio)
        {
            var c = new Connector(_dono, Connectors.Size, origem, raio);
            Connectors.Insert(c);
            return c;
        }

        /// <summary>Acrescenta um conector fixo (o que a família define); assim o modelo de teste monta peças e aparelhos.</summary>
        public Connector AdicionarConector(XYZ origem, double raio) => Adicionar(() => origem, () => raio);
    }
}
