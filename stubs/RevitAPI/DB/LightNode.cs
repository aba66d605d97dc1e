// Stand-in do RevitAPI (Autodesk.Revit.DB.LightNode): nó entregue ao IExportContext pelo CustomExporter.
namespace Autodesk.Revit.DB
{
    public class LightNode
    {
    }
}
