// Stand-in do RevitAPI (Autodesk.Revit.DB.LocationCurve): posição dada por uma curva.
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curva) { Curve = curva; }
        public Curve Curve { get; set; }
        public override bool Move(XYZ translacao)
        {
            Curve = Curve.CreateTransformed(Transform.CreateTranslation(translacao));
            return true;
        }
    }
}
