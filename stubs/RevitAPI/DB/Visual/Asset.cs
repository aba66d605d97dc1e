// Stand-in do RevitAPI (Autodesk.Revit.DB.Visual.Asset): asset de aparência (um conjunto de propriedades).
namespace Autodesk.Revit.DB.Visual
{
    public class Asset : AssetProperties
    {
    }
}
