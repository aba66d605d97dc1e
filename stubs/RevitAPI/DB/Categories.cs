// Stand-in do RevitAPI (Autodesk.Revit.DB.Settings e Categories): as categorias do documento, uma por
// BuiltInCategory, criadas quando pedidas (o nome é o da BuiltInCategory).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Categories
    {
        private readonly Dictionary<BuiltInCategory, Category> _itens = new Dictionary<BuiltInCategory, Category>();
        public Category get_Item(BuiltInCategory bic) =>
            _itens.TryGetValue(bic, out var c) ? c : _itens[bic] = new Category(bic, bic.ToString());
        [System.Runtime.CompilerServices.IndexerName("Indice")]
        public Category this[BuiltInCategory bic] => get_Item(bic);
    }
}
