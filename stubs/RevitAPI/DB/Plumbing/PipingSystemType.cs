// Stand-in do RevitAPI: PipingSystemType, tipo de sistema de tubulação (Água Fria, Esgoto...).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : ElementType
    {
        public PipingSystemType(Document document) : base(document) { }
    }
}
