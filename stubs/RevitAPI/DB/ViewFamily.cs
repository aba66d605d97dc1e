// Stand-in do RevitAPI: famílias de vista que o projeto usa.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional }
}
