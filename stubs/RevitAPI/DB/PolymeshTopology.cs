// Stand-in do RevitAPI (Autodesk.Revit.DB.PolymeshTopology): malha entregue ao IExportContext.OnPolymesh.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PolymeshTopology
    {
        public List<XYZ> Pontos { get; } = new List<XYZ>();
        public List<XYZ> Normais { get; } = new List<XYZ>();
        public List<UV> Uvs { get; } = new List<UV>();
        public List<PolymeshFacet> Facetas { get; } = new List<PolymeshFacet>();

        public int NumberOfPoints => Pontos.Count;
        public int NumberOfFacets => Facetas.Count;
        public DistributionOfNormals DistributionOfNormals { get; set; } = DistributionOfNormals.AtEachPoint;
        public IList<XYZ> GetPoints() => Pontos;
        public IList<XYZ> GetNormals() => Normais;
        public IList<UV> GetUVs() => Uvs;
        public IList<PolymeshFacet> GetFacets() => Facetas;
    }
}
