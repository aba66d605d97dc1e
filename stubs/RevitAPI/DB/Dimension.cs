// Stand-in do RevitAPI (Autodesk.Revit.DB.Dimension): cota numa vista.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public Dimension(Document document) : base(document) { }
    }
}
