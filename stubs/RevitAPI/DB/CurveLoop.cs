// Stand-in do RevitAPI (Autodesk.Revit.DB.CurveLoop): laço fechado de curvas.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curvas;
        public CurveLoop() { _curvas = new List<Curve>(); }
        private CurveLoop(IEnumerable<Curve> curvas) { _curvas = new List<Curve>(curvas); }
        public static CurveLoop Create(IList<Curve> curvas) => new CurveLoop(curvas);
        /// <summary>
        /// No contiguity check here; Revit's CurveLoop rejects a disconnected curve.
        /// </summary>
        public void Append(Curve curva) { _curvas.Add(curva); }
        public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
