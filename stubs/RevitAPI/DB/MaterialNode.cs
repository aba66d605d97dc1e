// Stand-in do RevitAPI (Autodesk.Revit.DB.MaterialNode): material corrente entregue ao IExportContext.
namespace Autodesk.Revit.DB
{
    public class MaterialNode
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public Color Color { get; set; }
        public double Transparency { get; set; }
    }
}
