// Stand-in do RevitAPI (Autodesk.Revit.DB.CurveLoop): laço fechado de curvas.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveLoop
    {
        private readonly List<Curve> _curvas;
        private CurveLoop(IEnumerable<Curve> curvas) { _curvas = new List<Curve>(curvas); }
        public static CurveLoop Create(IList<Curve> curvas) => new CurveLoop(curvas);
    }
}
