// Stand-in do RevitAPI (Autodesk.Revit.DB.Level): nível com sua elevação.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public Level(Document document) : base(document) { }
        public double Elevation { get; set; }
    }
}
