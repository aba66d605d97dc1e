// Stand-in do RevitAPI: Curve, curva paramétrica (aqui só segmentos retos: ver Line).
namespace Autodesk.Revit.DB
{
    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int indice);
        public abstract double Length { get; }

        /// <summary>Projeta o ponto na curva; o parâmetro é o bruto (distância desde o início).</summary>
        public abstract IntersectionResult Project(XYZ ponto);

        public double ComputeNormalizedParameter(double parametroBruto) => Length <= 0 ? 0 : parametroBruto / Length;
    }
}
