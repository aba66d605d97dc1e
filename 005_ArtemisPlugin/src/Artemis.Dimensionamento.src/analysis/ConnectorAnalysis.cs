/*
 * Plain result record for one element's connector check: counts of connectors in total, connected,
 * only symbolically connected and fully free, plus endpoint and possible-error flags.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Resultado da análise de conectores de um elemento.
    /// </summary>
    public class ConnectorAnalysis
    {
        public int TotalConnectors { get; set; }
        public int Connected { get; set; }
        public int SymbolicallyConnected { get; set; }
        public int TotallyFree { get; set; }
        public bool IsEndpoint { get; set; }
        public string EndpointTypeName { get; set; }
        public bool IsPossibleError { get; set; }
    }
}
