// Stand-in do RevitAPI (Autodesk.Revit.DB.SolidCurveIntersectionOptions).
namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersectionOptions
    {
    }
}
