// Stand-in do RevitAPI (Autodesk.Revit.DB.DistributionOfNormals): como as normais de uma malha se distribuem.
namespace Autodesk.Revit.DB
{
    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }
}
