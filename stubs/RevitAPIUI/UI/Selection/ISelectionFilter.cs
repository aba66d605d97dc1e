// Stand-in do RevitAPIUI (Autodesk.Revit.UI.Selection.ISelectionFilter): filtro de seleção interativa.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }
}
