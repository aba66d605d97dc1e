// Stand-in do RevitAPI (Autodesk.Revit.DB.Visual.AssetPropertyString): propriedade de texto.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetPropertyString : AssetProperty
    {
        public string Value { get; set; }
    }
}
