// Stand-in do RevitAPI (Autodesk.Revit.DB.Solid). O núcleo geométrico não é refeito:
// um sólido aqui não tem faces nem volume e não corta curvas.
namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        public double Volume => 0.0;
        public FaceArray Faces { get; } = new FaceArray();
        public SolidCurveIntersection IntersectWithCurve(Curve curva, SolidCurveIntersectionOptions opcoes) => new SolidCurveIntersection();
        public BoundingBoxXYZ GetBoundingBox() => null;
    }
}
