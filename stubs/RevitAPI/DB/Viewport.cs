// Stand-in do RevitAPI: Viewport, uma vista posta numa prancha.
namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        public Viewport(Document document) : base(document) { }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
    }
}
