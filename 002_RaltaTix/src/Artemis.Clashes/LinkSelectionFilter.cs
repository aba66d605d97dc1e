/*
 * Restricts picking to elements inside linked models. An element passes only if it is a link
 * instance. A reference passes only when it reaches through a loaded link to an MEP element or to
 * a structural host that the mode allows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FuracaoPlugin
{
    public class LinkSelectionFilter : ISelectionFilter
    {
        private Document _doc;
        private TargetCategory _mode;
        public LinkSelectionFilter(Document doc, TargetCategory mode) { _doc = doc; _mode = mode; }
        /// <summary>
        /// The element check admits only the link instance itself, and the category test runs per
        /// reference in AllowReference.
        /// </summary>
        public bool AllowElement(Element elem) => elem is RevitLinkInstance;
        public bool AllowReference(Reference reference, XYZ position)
        {
            // References to host-document elements carry no linked id and fall through to false.
            if (reference.LinkedElementId != ElementId.InvalidElementId)
            {
                RevitLinkInstance link = _doc.GetElement(reference.ElementId) as RevitLinkInstance;
                if (link != null)
                {
                    Document linkDoc = link.GetLinkDocument();
                    // An unloaded link has no document, so every reference into it is rejected.
                    if (linkDoc != null)
                    {
                        Element linkedElem = linkDoc.GetElement(reference.LinkedElementId);
                        if (linkedElem != null && linkedElem.Category != null)
                        {
                            BuiltInCategory cat = (BuiltInCategory)ElementIdCompat.ValorId(linkedElem.Category.Id);
                            bool isMep = cat == BuiltInCategory.OST_PipeCurves || cat == BuiltInCategory.OST_DuctCurves || cat == BuiltInCategory.OST_PipeFitting || cat == BuiltInCategory.OST_DuctFitting || cat == BuiltInCategory.OST_PlumbingFixtures;
                            // Columns count as hosts in every mode. Framing is added for Vigas or
                            // Ambos, and floors for Lajes or Ambos, so Lajes rejects a beam but
                            // accepts a floor.
                            bool isHost = cat == BuiltInCategory.OST_StructuralColumns;
                            if (_mode == TargetCategory.Vigas || _mode == TargetCategory.Ambos) isHost = isHost || cat == BuiltInCategory.OST_StructuralFraming;
                            if (_mode == TargetCategory.Lajes || _mode == TargetCategory.Ambos) isHost = isHost || cat == BuiltInCategory.OST_Floors;
                            return isMep || isHost;
                        }
                    }
                }
            }
            // Any failed lookup along the chain, including an element with no category, rejects
            // the reference.
            return false;
        }
    }
}
