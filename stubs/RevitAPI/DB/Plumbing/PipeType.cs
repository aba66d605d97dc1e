// Stand-in do RevitAPI: PipeType, tipo de tubo (nome e família dizem o material).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        public PipeType(Document document) : base(document) { }
    }
}
