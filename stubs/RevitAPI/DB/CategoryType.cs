// Stand-in do RevitAPI (Autodesk.Revit.DB.CategoryType): modelo ou anotação.
namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation }
}
