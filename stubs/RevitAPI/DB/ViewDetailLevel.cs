// Stand-in do RevitAPI: nível de detalhe de uma vista.
namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
}
