// Stand-in do RevitAPI (Autodesk.Revit.DB.Mechanical.DuctType): tipo de duto com seu perfil.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        public DuctType(Document document) : base(document) { }
        public ConnectorProfileType Shape { get; set; }
    }
}
