/*
 * Describes one piping system offered for coloring: its type, pipe count, suggested and chosen
 * colors, subtypes and sample pipe ids.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    public class SistemaInfo
    {
        public string Nome { get; set; }
        public string Classificacao { get; set; }
        public ElementId SystemTypeId { get; set; }
        public int QtdeTubos { get; set; }
        public Color CorSugerida { get; set; }
        public Color CorEscolhida { get; set; }

        /// <summary>
        /// Both lists start empty, never null, on a new instance.
        /// </summary>
        public List<SistemaSubTipoInfo> SubTipos { get; set; } = new();
        public List<long> IdsAmostraTubos { get; set; } = new();
    }
}
