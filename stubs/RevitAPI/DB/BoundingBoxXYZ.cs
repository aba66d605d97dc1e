// Stand-in do RevitAPI: caixa delimitadora (Min/Max), como a CropBox das vistas.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
