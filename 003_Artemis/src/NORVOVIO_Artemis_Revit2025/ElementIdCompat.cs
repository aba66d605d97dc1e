namespace Autodesk.Revit.DB
{
    /// <summary>Métodos de extensão para ElementId compatíveis com Revit 2024+ (Value é long).</summary>
    public static class ElementIdCompat
    {
        /// <summary>Retorna o valor do ID como long.</summary>
        public static long ValorId(this ElementId id) => id.Value;
        /// <summary>Cria ElementId a partir de long. Alias conveniente de new ElementId(valor).</summary>
        public static ElementId DeId(long valor)     => new ElementId(valor);

        /// <summary>Retorna o BuiltInCategory da categoria como BuiltInCategory nullable-safe.</summary>
        public static BuiltInCategory BicOf(this Category categoria)
        {
            // A null category returns -1, the INVALID value of BuiltInCategory, instead of
            // throwing. Callers should compare against it.
            if (categoria == null) return (BuiltInCategory)(-1);
            return categoria.BuiltInCategory;
        }
    }
}
