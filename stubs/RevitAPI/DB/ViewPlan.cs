// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewPlan): planta.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ViewPlan(Document document) : base(document) { }
    }
}
