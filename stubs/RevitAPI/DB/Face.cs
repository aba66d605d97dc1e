// Stand-in do RevitAPI (Autodesk.Revit.DB.Face). Sem núcleo geométrico: projeções e
// interseções não acham nada.
namespace Autodesk.Revit.DB
{
    public class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public IntersectionResult Project(XYZ ponto) => null;
        public SetComparisonResult Intersect(Curve curva, out IntersectionResultArray resultados)
        {
            resultados = null;
            return SetComparisonResult.Disjoint;
        }
        public bool IsInside(UV ponto) => false;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public Mesh Triangulate(double nivelDeDetalhe) => null;
    }
}
