// Stand-in do RevitAPI: tipo de sistema de tubulação (um ElementType com nome).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : ElementType
    {
        public PipingSystemType(Document document) : base(document) { }
    }
}
