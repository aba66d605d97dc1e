// Stand-in do RevitAPI (Autodesk.Revit.DB.Curve): curva com dois extremos.
namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public abstract XYZ GetEndPoint(int indice);
        /// <summary>Referência de um extremo: a do elemento dono (com o ponto), null na curva sem referência.</summary>
        public Reference GetEndPointReference(int indice) => Reference == null ? null : new Reference(Reference.ElementId) { GlobalPoint = GetEndPoint(indice) };
        public abstract double Length { get; }
        /// <summary>Ponto no parâmetro dado (normalizado: 0 = início, 1 = fim).</summary>
        public abstract XYZ Evaluate(double parametro, bool normalized);
        public abstract Curve CreateTransformed(Transform transformacao);
        /// <summary>Projeta o ponto na curva; o parâmetro é o bruto (distância desde o início).</summary>
        public abstract IntersectionResult Project(XYZ ponto);
        public double ComputeNormalizedParameter(double parametroBruto) => Length <= 0 ? 0 : parametroBruto / Length;
        /// <summary>Pontos ao longo da curva: aqui os dois extremos (as curvas do stand-in são retas).</summary>
        public virtual System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }
}
