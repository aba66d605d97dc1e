// Stand-in do RevitAPI (Autodesk.Revit.DB.IFCExportOptions): opções da exportação IFC.
// Guarda o que recebe; Opcoes (só do stand-in) mostra as chaves passadas por AddOption.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class IFCExportOptions
    {
        public IFCVersion FileVersion { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;

        public Dictionary<string, string> Opcoes { get; } = new Dictionary<string, string>();
        public void AddOption(string nome, string valor) { Opcoes[nome] = valor; }
    }
}
