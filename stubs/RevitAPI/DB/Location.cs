// Stand-in do RevitAPI (Autodesk.Revit.DB.Location): base da posição de um elemento.
namespace Autodesk.Revit.DB
{
    public class Location
    {
    }
}
