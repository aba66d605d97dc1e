// Stand-in do RevitAPI (Autodesk.Revit.DB.SolidCurveIntersection): trechos de uma curva dentro de um sólido.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersection
    {
        private readonly List<Curve> _trechos = new List<Curve>();
        public int SegmentCount => _trechos.Count;
        public Curve GetCurveSegment(int indice) => _trechos[indice];
    }
}
