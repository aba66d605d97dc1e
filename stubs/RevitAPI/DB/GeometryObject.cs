// Stand-in do RevitAPI (Autodesk.Revit.DB.GeometryObject): base das geometrias.
namespace Autodesk.Revit.DB
{
    public class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }
}
