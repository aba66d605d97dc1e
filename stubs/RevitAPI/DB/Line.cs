// Stand-in do RevitAPI: Line, segmento reto entre dois pontos (parâmetro bruto = distância desde o início).
using System;

namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        private readonly XYZ _p0, _p1;

        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

        public static Line CreateBound(XYZ inicio, XYZ fim)
        {
            if (inicio.DistanceTo(fim) < 1e-9) throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(inicio, fim);
        }

        public XYZ Origin => _p0;
        public XYZ Direction => (_p1 - _p0).Normalize();

        public override XYZ GetEndPoint(int indice) => indice == 0 ? _p0 : _p1;
        public override double Length => _p0.DistanceTo(_p1);

        public override IntersectionResult Project(XYZ ponto)
        {
            double t = Math.Max(0, Math.Min(Length, (ponto - _p0).DotProduct(Direction)));
            XYZ q = _p0 + Direction * t;
            return new IntersectionResult { Parameter = t, XYZPoint = q, Distance = q.DistanceTo(ponto) };
        }
    }
}
