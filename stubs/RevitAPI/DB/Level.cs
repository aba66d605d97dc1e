// Stand-in do RevitAPI: nível (elevação em pés), criado no Document por Level.Create.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public Level(Document document) : base(document) { }
        public double Elevation { get; set; }

        public static Level Create(Document document, double elevation)
        {
            var nivel = document.Adicionar(new Level(document) { Elevation = elevation, Category = new Category(BuiltInCategory.OST_Levels, "Níveis") });
            nivel.Name = "Nível " + nivel.Id.Value;
            return nivel;
        }
    }
}
