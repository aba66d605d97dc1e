// Stand-in do RevitAPI (Autodesk.Revit.DB.Line): segmento de reta com a matemática real.
namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        private readonly XYZ _inicio;
        private readonly XYZ _fim;

        private Line(XYZ inicio, XYZ fim) { _inicio = inicio; _fim = fim; }

        public static Line CreateBound(XYZ inicio, XYZ fim) => new Line(inicio, fim);

        public XYZ Origin => _inicio;
        public XYZ Direction => (_fim - _inicio).Normalize();
        public override XYZ GetEndPoint(int indice) => indice == 0 ? _inicio : _fim;
        public override double Length => _inicio.DistanceTo(_fim);
        public override XYZ Evaluate(double parametro, bool normalizado) =>
            _inicio + (_fim - _inicio) * (normalizado ? parametro : parametro / Length);
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_inicio), t.OfPoint(_fim));

        public override IntersectionResult Project(XYZ ponto)
        {
            double t = System.Math.Max(0, System.Math.Min(Length, (ponto - _inicio).DotProduct(Direction)));
            XYZ q = _inicio + Direction * t;
            return new IntersectionResult { Parameter = t, XYZPoint = q, Distance = q.DistanceTo(ponto) };
        }
    }
}
