// Stand-in do RevitAPI (Autodesk.Revit.DB.GeometryInstance): geometria de uma família inserida.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        public GeometryElement GetInstanceGeometry() => new GeometryElement();
        public GeometryElement GetSymbolGeometry() => new GeometryElement();
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
