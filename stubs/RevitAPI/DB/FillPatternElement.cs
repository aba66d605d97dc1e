// Stand-in do RevitAPI (Autodesk.Revit.DB.FillPatternElement): padrão de preenchimento do documento.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        public FillPatternElement(Document document) : base(document) { }
        public FillPattern Padrao { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => Padrao;
    }
}
