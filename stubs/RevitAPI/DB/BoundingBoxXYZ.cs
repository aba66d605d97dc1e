// Stand-in do RevitAPI: caixa envolvente alinhada aos eixos (Min/Max).
namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
