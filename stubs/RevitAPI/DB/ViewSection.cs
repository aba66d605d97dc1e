// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewSection): vista de corte ou elevação.
namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        public ViewSection(Document document) : base(document) { ViewType = ViewType.Section; }
    }
}
