// Stand-in do RevitAPI: Location, a posição de um elemento (ver LocationCurve e LocationPoint).
namespace Autodesk.Revit.DB
{
    public class Location
    {
    }
}
