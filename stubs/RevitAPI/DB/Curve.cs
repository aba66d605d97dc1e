// Stand-in do RevitAPI (Autodesk.Revit.DB.Curve): curva com extremos, comprimento e avaliação.
namespace Autodesk.Revit.DB
{
    public abstract class Curve
    {
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int indice);
        /// <summary>Ponto no parâmetro dado (normalizado: 0 = início, 1 = fim).</summary>
        public abstract XYZ Evaluate(double parametro, bool normalizado);
    }
}
