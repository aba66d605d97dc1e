// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementMulticategoryFilter): passa elementos de qualquer das categorias.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categorias;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categorias) { _categorias = new HashSet<BuiltInCategory>(categorias); }
        public override bool PassesFilter(Element e) => e.Category != null && _categorias.Contains(e.Category.BuiltInCategory);
    }
}
