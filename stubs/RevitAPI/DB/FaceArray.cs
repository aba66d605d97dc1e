// Stand-in do RevitAPI (Autodesk.Revit.DB.FaceArray): lista de faces.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// No member adds faces, so Size is always zero, unlike Revit's FaceArray.
    /// </summary>
    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces = new List<Face>();
        public int Size => _faces.Count;
        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }
}
