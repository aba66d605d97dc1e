// Stand-in do RevitAPI (Autodesk.Revit.DB.DimensionSegment): um trecho de uma cota em cadeia.
namespace Autodesk.Revit.DB
{
    public class DimensionSegment
    {
        public XYZ TextPosition { get; set; }
        public string ValueString { get; set; } = "";
        public XYZ LeaderEndPosition { get; set; }
    }
}
