// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementTransformUtils): mover elementos pela sua posição.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translacao) { doc.GetElement(id)?.Location?.Move(translacao); }
    }
}
