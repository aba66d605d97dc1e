// Stand-in do RevitAPI: estilo visual de uma vista (só os que o projeto usa).
namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined, ShadingWithEdges, RealisticWithEdges }
}
