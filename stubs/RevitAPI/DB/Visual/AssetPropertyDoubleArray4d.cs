// Stand-in do RevitAPI (Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d): cor RGBA em doubles.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        public List<double> Valores { get; set; } = new List<double>();
        public IList<double> GetValueAsDoubles() => Valores;
    }
}
