using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharEqHidr
{
    // Categorias de equipamento hidráulico declaradas pelo valor numérico:
    // OST_PlumbingEquipment = -2008234, OST_PlumbingEquipmentTags = -2008235.
    internal static class CompatCat
    {
        /// <summary>
        /// Cast from the numeric value so the code compiles even where the enum lacks these named
        /// members.
        /// </summary>
        public const BuiltInCategory OST_PlumbingEquipment = (BuiltInCategory)(-2008234L);
        public const BuiltInCategory OST_PlumbingEquipmentTags = (BuiltInCategory)(-2008235L);
    }
}
