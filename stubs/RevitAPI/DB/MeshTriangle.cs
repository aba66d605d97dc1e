// Stand-in do RevitAPI (Autodesk.Revit.DB.MeshTriangle): os três índices de vértice de um triângulo.
namespace Autodesk.Revit.DB
{
    public class MeshTriangle
    {
        private readonly uint[] _indices;
        public MeshTriangle(uint a, uint b, uint c) { _indices = new[] { a, b, c }; }
        public uint get_Index(int i) => _indices[i];
    }
}
