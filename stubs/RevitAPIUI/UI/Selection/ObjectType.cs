// Stand-in do RevitAPIUI: ObjectType, o que PickObject deixa escolher.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { PointOnElement }
}
