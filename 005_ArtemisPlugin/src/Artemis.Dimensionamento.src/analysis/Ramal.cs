using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Caminho de um ponto de consumo até a origem do sistema (sem ramificações).
    /// </summary>
    public class Ramal
    {
        /// <summary>
        /// Plain data holder. Nothing is computed here, so StepCount must be set by whoever builds
        /// the path.
        /// </summary>
        public int Id { get; set; }
        public ElementId StartElementId { get; set; }
        public string StartElementName { get; set; }
        public ElementId EndElementId { get; set; }
        public string EndElementName { get; set; }
        public string EndType { get; set; }
        public int StepCount { get; set; }
    }
}
