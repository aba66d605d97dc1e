// Stand-in do RevitAPI (Autodesk.Revit.DB.IntersectionResult): resultado de projeção/interseção.
namespace Autodesk.Revit.DB
{
    public class IntersectionResult
    {
        public double Distance { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public XYZ XYZPoint { get; set; }
    }
}
