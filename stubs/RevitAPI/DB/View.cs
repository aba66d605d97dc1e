// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
    }
}
