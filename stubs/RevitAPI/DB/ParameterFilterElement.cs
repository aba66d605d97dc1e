// Stand-in do RevitAPI (Autodesk.Revit.DB.ParameterFilterElement): filtro de vista por categorias e regra.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Create accepts any name, even one already in use, while Revit throws for a name that is not
    /// unique.
    /// </summary>
    public class ParameterFilterElement : Element
    {
        private List<ElementId> _categorias = new List<ElementId>();
        private ElementFilter _filtro;

        public ParameterFilterElement(Document document) : base(document) { }

        public static ParameterFilterElement Create(Document doc, string nome, ICollection<ElementId> categorias, ElementFilter filtro) =>
            doc.Adicionar(new ParameterFilterElement(doc) { Name = nome, _categorias = new List<ElementId>(categorias), _filtro = filtro });

        public ICollection<ElementId> GetCategories() => new List<ElementId>(_categorias);
        public ElementFilter GetElementFilter() => _filtro;
    }
}
