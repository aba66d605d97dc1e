// Stand-in do RevitAPI: ViewType, o tipo de uma vista.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, DrawingSheet, ProjectBrowser, SystemBrowser, Internal }
}
