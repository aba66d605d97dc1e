// Stand-in do RevitAPI (Autodesk.Revit.DB.BoundingBoxXYZ): caixa alinhada (Min, Max) com transformação.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
