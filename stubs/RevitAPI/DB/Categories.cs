// Stand-in do RevitAPI (Autodesk.Revit.DB.Categories): as categorias do documento, pela categoria embutida.
namespace Autodesk.Revit.DB
{
    public class Categories
    {
        /// <summary>A categoria embutida (o id é o da categoria, como nos elementos do stand-in).</summary>
        public Category get_Item(BuiltInCategory categoria) => new Category(categoria, categoria.ToString());
        [System.Runtime.CompilerServices.IndexerName("Indice")]
        public Category this[BuiltInCategory categoria] => get_Item(categoria);
    }
}
