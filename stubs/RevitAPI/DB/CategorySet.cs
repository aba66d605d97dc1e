// Stand-in do RevitAPI (Autodesk.Revit.DB.CategorySet): conjunto de categorias (pelo id).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's CategorySet enumerates only non-generically; this stub also gives
    /// IEnumerable&lt;Category&gt;.
    /// </summary>
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _itens = new List<Category>();
        public int Size => _itens.Count;
        public bool Contains(Category c) => c != null && _itens.Any(x => x.Id == c.Id);
        public bool Insert(Category c)
        {
            if (c == null || Contains(c)) return false;
            _itens.Add(c);
            return true;
        }
        public IEnumerator<Category> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
