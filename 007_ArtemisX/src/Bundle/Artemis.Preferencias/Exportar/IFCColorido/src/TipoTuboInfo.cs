/*
 * Describes one pipe type for coloring by type. SistemasUsando starts empty and counts pipes per
 * system name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    public class TipoTuboInfo
    {
        public ElementId TipoId { get; set; }
        public string Nome { get; set; }
        public int QtdeTubos { get; set; }
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }

        // dicionario "Sistema -> qtde"
        public Dictionary<string, int> SistemasUsando { get; set; } = new();
    }
}
