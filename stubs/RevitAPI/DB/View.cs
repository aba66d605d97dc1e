// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool CanBePrinted { get; set; } = true;
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
    }
}
