// Stand-in do RevitAPI: ViewSheet, prancha (número e nome).
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public ViewSheet(Document document) : base(document) { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
    }
}
