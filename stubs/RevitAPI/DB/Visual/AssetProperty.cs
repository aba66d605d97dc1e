// Stand-in do RevitAPI (Autodesk.Revit.DB.Visual.AssetProperty): propriedade com nome e asset conectado.
namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public string Name { get; set; } = "";
        public Asset Conectado { get; set; }
        public Asset GetSingleConnectedAsset() => Conectado;
    }
}
