// Stand-in do RevitAPI (Autodesk.Revit.DB.AppearanceAssetElement): aparência de um material.
namespace Autodesk.Revit.DB
{
    public class AppearanceAssetElement : Element
    {
        public AppearanceAssetElement(Document document) : base(document) { }
        public Visual.Asset Asset { get; set; }
        public Visual.Asset GetRenderingAsset() => Asset;
    }
}
