// Stand-in do RevitAPI (Autodesk.Revit.DB.CurveArray): lista de curvas.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's CurveArray is non-generic IEnumerable; this stub is generic.
    /// </summary>
    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _curvas = new List<Curve>();
        public void Append(Curve curva) { _curvas.Add(curva); }
        public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
