// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewNode): nó entregue ao IExportContext pelo CustomExporter.
namespace Autodesk.Revit.DB
{
    public class ViewNode
    {
    }
}
