// Stand-in do RevitAPI (Autodesk.Revit.DB.RPCNode): nó entregue ao IExportContext pelo CustomExporter.
namespace Autodesk.Revit.DB
{
    public class RPCNode
    {
    }
}
