// Stand-in do RevitAPI (Autodesk.Revit.DB.Mesh): malha triangulada (vértices e triângulos).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        public List<MeshTriangle> Triangulos { get; } = new List<MeshTriangle>();
        public int NumTriangles => Triangulos.Count;
        public MeshTriangle get_Triangle(int indice) => Triangulos[indice];
    }
}
