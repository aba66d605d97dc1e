// Stand-in do RevitAPI: LocationCurve, posição de elemento linear (tubos).
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curva) { Curve = curva; }
        public Curve Curve { get; set; }
    }
}
