// Stand-in do RevitAPI: LinePatternElement, padrão de linha do documento (pelo nome).
namespace Autodesk.Revit.DB
{
    public class LinePatternElement : Element
    {
        public LinePatternElement(Document document) : base(document) { }
    }
}
