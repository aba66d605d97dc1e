// Stand-in do RevitAPI: resultado de Curve.Project (parâmetro, ponto e distância).
namespace Autodesk.Revit.DB
{
    public class IntersectionResult
    {
        public double Parameter { get; internal set; }
        public XYZ XYZPoint { get; internal set; }
        public double Distance { get; internal set; }
    }
}
