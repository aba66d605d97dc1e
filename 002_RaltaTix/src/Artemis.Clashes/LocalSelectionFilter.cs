/*
 * Applies the same MEP-or-host category test as the link filter, but to elements picked directly
 * in the active document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FuracaoPlugin
{
    public class LocalSelectionFilter : ISelectionFilter
    {
        private TargetCategory _mode;
        public LocalSelectionFilter(TargetCategory mode) { _mode = mode; }
        public bool AllowElement(Element elem)
        {
            // Elements without a category are rejected before the id is read.
            if (elem.Category == null) return false;
            // Compares the category's numeric id with each BuiltInCategory value converted to
            // long, so both sides use the same integer type.
            long id = (int)ElementIdCompat.ValorId(elem.Category.Id);
            bool isMep = (id == (long)BuiltInCategory.OST_PipeCurves || id == (long)BuiltInCategory.OST_DuctCurves || id == (long)BuiltInCategory.OST_PipeFitting || id == (long)BuiltInCategory.OST_DuctFitting || id == (long)BuiltInCategory.OST_PlumbingFixtures);
            bool isHost = id == (long)BuiltInCategory.OST_StructuralColumns;
            if (_mode == TargetCategory.Vigas || _mode == TargetCategory.Ambos) isHost = isHost || id == (long)BuiltInCategory.OST_StructuralFraming;
            if (_mode == TargetCategory.Lajes || _mode == TargetCategory.Ambos) isHost = isHost || id == (long)BuiltInCategory.OST_Floors;
            return isMep || isHost;
        }
        /// <summary>
        /// No reference is accepted, including one into a linked model, so only whole local
        /// elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
