// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewDuplicateOption): como View.Duplicate copia a vista.
namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
}
