// Stand-in do RevitAPI: modos temporários de vista (ocultar/isolar).
namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode { TemporaryHideIsolate }
}
