// Stand-in do RevitAPI: TagMode, como uma etiqueta é criada.
namespace Autodesk.Revit.DB
{
    public enum TagMode { TM_ADDBY_CATEGORY }
}
