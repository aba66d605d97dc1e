/*
 * Record for one detailing step: its name, the returned Result, a message and the elapsed
 * milliseconds, with Sucesso true only when Resultado is Succeeded.
 */
using Autodesk.Revit.UI;

namespace DetalharPlantaBaixa
{
    internal class ResultadoEtapa
    {
        public string Nome { get; set; }
        public Result Resultado { get; set; }
        public string Mensagem { get; set; }
        public long TempoMs { get; set; }
        public bool Sucesso => Resultado == Result.Succeeded;
    }
}
