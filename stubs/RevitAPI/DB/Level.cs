// Stand-in do RevitAPI: Level, nível com elevação (pés).
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public Level(Document document) : base(document) { }
        public double Elevation { get; set; }
    }
}
