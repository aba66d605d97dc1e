// Stand-in do RevitAPI (Autodesk.Revit.DB.CylindricalFace): face cilíndrica.
namespace Autodesk.Revit.DB
{
    public class CylindricalFace : Face
    {
    }
}
