// Stand-in do RevitAPI (Autodesk.Revit.DB.CurveArrArray): lista de laços (CurveArray).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's CurveArrArray enumerates non-generically; this stub is
    /// IEnumerable&lt;CurveArray&gt;.
    /// </summary>
    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _lacos = new List<CurveArray>();
        public void Append(CurveArray laco) { _lacos.Add(laco); }
        public IEnumerator<CurveArray> GetEnumerator() => _lacos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
