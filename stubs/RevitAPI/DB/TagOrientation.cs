// Stand-in do RevitAPI: TagOrientation, orientação de uma etiqueta.
namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal }
}
