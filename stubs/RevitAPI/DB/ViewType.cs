// Stand-in do RevitAPI: o tipo de cada vista (View.ViewType).
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet,
        Report, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail,
        ProjectBrowser, SystemBrowser, Internal,
    }
}
