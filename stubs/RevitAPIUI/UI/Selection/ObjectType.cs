// Stand-in do RevitAPIUI (Autodesk.Revit.UI.Selection.ObjectType): o que a seleção interativa pega.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
}
