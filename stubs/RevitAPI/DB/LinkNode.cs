// Stand-in do RevitAPI (Autodesk.Revit.DB.LinkNode): vínculo entregue ao IExportContext (tipo e transformação).
namespace Autodesk.Revit.DB
{
    public class LinkNode
    {
        public ElementId SymbolId { get; set; } = ElementId.InvalidElementId;
        public Transform Transformacao { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transformacao;
    }
}
