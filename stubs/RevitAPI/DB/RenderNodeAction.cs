// Stand-in do RevitAPI (Autodesk.Revit.DB.RenderNodeAction): o que o exportador faz com um nó.
namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }
}
