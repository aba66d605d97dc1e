// Stand-in do RevitAPI (Autodesk.Revit.DB.PlanarFace): face plana com sua normal.
namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        public XYZ FaceNormal { get; set; }
    }
}
