// Stand-in do RevitAPI (Autodesk.Revit.DB.Binding e derivados): vínculo de um parâmetro às categorias,
// por instância ou por tipo.
namespace Autodesk.Revit.DB
{
    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categorias) { Categories = categorias ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorias) : base(categorias) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorias) : base(categorias) { }
    }
}
