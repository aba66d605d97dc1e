// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewFamilyType): tipo de vista de uma família de vistas.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Drafting, Legend, Schedule, StructuralPlan }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document) : base(document) { }
        public ViewFamily ViewFamily { get; set; }
    }
}
