// Stand-in do RevitAPI (Autodesk.Revit.DB.ReferenceArray): lista de referências.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _itens = new List<Reference>();
        public int Size => _itens.Count;
        public void Append(Reference referencia) { _itens.Add(referencia); }
        public IEnumerator<Reference> GetEnumerator() => _itens.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
