// Stand-in do RevitAPI (Autodesk.Revit.DB.LocationCurve): elemento posicionado por uma curva.
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curva) { Curve = curva; }
        public Curve Curve { get; set; }
    }
}
