// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.PipingSystemType): tipo de sistema de tubulação.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : ElementType
    {
        public PipingSystemType(Document document) : base(document) { }
        public MEPSystemClassification SystemClassification { get; set; }
    }
}
