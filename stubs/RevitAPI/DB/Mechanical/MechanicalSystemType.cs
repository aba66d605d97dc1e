// Stand-in do RevitAPI (Autodesk.Revit.DB.Mechanical.MechanicalSystemType): tipo de sistema de dutos.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystemType : ElementType
    {
        public MechanicalSystemType(Document document) : base(document) { }
    }
}
