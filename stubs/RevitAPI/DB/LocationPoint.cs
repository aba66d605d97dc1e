// Stand-in do RevitAPI: LocationPoint, posição de elemento por ponto (famílias).
namespace Autodesk.Revit.DB
{
    public class LocationPoint : Location
    {
        public LocationPoint(XYZ ponto) { Point = ponto; }
        public XYZ Point { get; set; }
    }
}
