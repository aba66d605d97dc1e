// Stand-in do RevitAPI (Autodesk.Revit.DB.TextNote): nota de texto numa vista (elemento da vista dona).
namespace Autodesk.Revit.DB
{
    public class TextNote : Element
    {
        public TextNote(Document document) : base(document) { }
    }
}
