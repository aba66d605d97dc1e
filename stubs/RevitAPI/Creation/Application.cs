// Stand-in do RevitAPI (Autodesk.Revit.Creation.Application): criação de conjuntos de categorias e de
// vínculos de parâmetro.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorias) => new InstanceBinding(categorias);
        public TypeBinding NewTypeBinding(CategorySet categorias) => new TypeBinding(categorias);
    }
}
