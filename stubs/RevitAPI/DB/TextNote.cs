// Stand-in do RevitAPI (Autodesk.Revit.DB.TextNote): texto solto numa vista.
namespace Autodesk.Revit.DB
{
    public class TextNote : Element
    {
        public TextNote(Document document) : base(document) { }
    }
}
