// Stand-in do RevitAPI (Autodesk.Revit.DB.ConnectorSet): conjunto enumerável de conectores.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _itens = new List<Connector>();
        public int Size => _itens.Count;
        public bool IsEmpty => _itens.Count == 0;
        public bool Contains(Connector c) => _itens.Contains(c);
        /// <summary>
        /// Adds duplicates and returns true; Revit returns false for a connector already in the
        /// set.
        /// </summary>
        public bool Insert(Connector c) { _itens.Add(c); return true; }
        public void Erase(Connector c) { _itens.Remove(c); }
        public IEnumerator GetEnumerator() => new List<Connector>(_itens).GetEnumerator();
    }
}
