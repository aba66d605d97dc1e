// Stand-in do RevitAPI: estilo gráfico de uma categoria (projeção ou corte).
namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document) : base(document) { }
        public Category GraphicsStyleCategory { get; set; }
    }
}
