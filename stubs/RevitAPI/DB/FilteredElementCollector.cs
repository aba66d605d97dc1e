// Stand-in do RevitAPI: filtra o conjunto de elementos do Document (classe, categoria,
// tipo ou não, vista dona).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Narrows a snapshot of the document's elements with chained Where calls. Unlike Revit,
    /// enumerating or extracting with no filter applied does not throw.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _conjunto;

        public FilteredElementCollector(Document document)
        {
            _conjunto = document.Elementos.ToList();
        }

        /// <summary>
        /// Keeps elements owned by this view or by no view, and drops views. It does not test what
        /// Revit would show in the view, so hidden elements, the crop and category visibility are
        /// not considered.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _conjunto = document.Elementos.Where(e => e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId)
                                          .Where(e => !(e is View)).ToList();
        }

        public FilteredElementCollector OfClass(Type tipo)
        {
            // Como no Revit: as subclasses de CurveElement só existem na API e não servem de filtro de classe.
            if (tipo != typeof(CurveElement) && typeof(CurveElement).IsAssignableFrom(tipo))
                throw new ArgumentException("Input type(" + tipo.FullName + ") is of an element type that exists in the API, but not in Revit's native object model. Try using Autodesk.Revit.DB.CurveElement instead.");
            _conjunto = _conjunto.Where(tipo.IsInstanceOfType); return this;
        }
        public FilteredElementCollector OfCategory(BuiltInCategory bic) { _conjunto = _conjunto.Where(e => e.Category != null && e.Category.BuiltInCategory == bic); return this; }
        public FilteredElementCollector OfCategoryId(ElementId id) { _conjunto = _conjunto.Where(e => e.Category != null && e.Category.Id == id); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _conjunto = _conjunto.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _conjunto = _conjunto.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filtro) { _conjunto = _conjunto.Where(filtro.PassesFilter); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { _conjunto = _conjunto.Where(e => !ids.Contains(e.Id)); return this; }

        public IList<Element> ToElements() => _conjunto.ToList();
        public ICollection<ElementId> ToElementIds() => _conjunto.Select(e => e.Id).ToList();
        public Element FirstElement() => _conjunto.FirstOrDefault();
        public ElementId FirstElementId() => _conjunto.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _conjunto.Count();

        public IEnumerator<Element> GetEnumerator() => _conjunto.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
