// Stand-in do RevitAPI (Autodesk.Revit.DB.LocationPoint): elemento posicionado por um ponto.
namespace Autodesk.Revit.DB
{
    public class LocationPoint : Location
    {
        public LocationPoint(XYZ ponto) { Point = ponto; }
        public XYZ Point { get; set; }
    }
}
