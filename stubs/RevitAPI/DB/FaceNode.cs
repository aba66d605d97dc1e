// Stand-in do RevitAPI (Autodesk.Revit.DB.FaceNode): nó entregue ao IExportContext pelo CustomExporter.
namespace Autodesk.Revit.DB
{
    public class FaceNode
    {
    }
}
