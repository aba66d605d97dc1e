// Stand-in do RevitAPI (Autodesk.Revit.DB.IntersectionResultArray): lista de resultados de interseção.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> _itens = new List<IntersectionResult>();
        public IEnumerator GetEnumerator() => _itens.GetEnumerator();
    }
}
