// Stand-in do RevitAPI: tipo de tubo (um ElementType com nome).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        public PipeType(Document document) : base(document) { }
    }
}
