// Stand-in do RevitAPI: nível (elevação em pés), criado no Document por Level.Create.
namespace Autodesk.Revit.DB
{
    public enum DatumExtentType { Model, ViewSpecific }
    public enum DatumEnds { End0, End1 }

    public class Level : Element
    {
        public Level(Document document) : base(document) { }
        public double Elevation { get; set; }

        /// <summary>Sem gráficos de nível nas vistas aqui: nenhuma curva, nenhuma bolha.</summary>
        public System.Collections.Generic.IList<Curve> GetCurvesInView(DatumExtentType tipo, View vista) => new System.Collections.Generic.List<Curve>();
        public bool IsBubbleVisibleInView(DatumEnds ponta, View vista) => false;

        public static Level Create(Document document, double elevation)
        {
            var nivel = document.Adicionar(new Level(document) { Elevation = elevation, Category = new Category(BuiltInCategory.OST_Levels, "Níveis") });
            nivel.Name = "Nível " + nivel.Id.Value;
            return nivel;
        }
    }
}
