// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewSheet): uma prancha, com número e o aviso de marcador de posição.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public ViewSheet(Document document) : base(document) { }
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }
    }
}
