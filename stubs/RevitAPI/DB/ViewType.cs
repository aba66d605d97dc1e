// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewType): tipos de vista que o projeto distingue.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, EngineeringPlan, AreaPlan, Section, Detail }
}
