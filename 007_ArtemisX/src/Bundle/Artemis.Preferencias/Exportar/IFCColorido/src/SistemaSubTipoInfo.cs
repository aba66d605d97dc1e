/*
 * Describes one type within a system, with its pipe count and suggested and chosen colors.
 */
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    public class SistemaSubTipoInfo
    {
        public ElementId TipoId { get; set; }
        public string Nome { get; set; }
        public int QtdeTubos { get; set; }
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }
    }
}
