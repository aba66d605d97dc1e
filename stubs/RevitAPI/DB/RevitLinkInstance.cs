// Stand-in do RevitAPI (Autodesk.Revit.DB.RevitLinkInstance): vínculo com o documento vinculado e sua posição.
namespace Autodesk.Revit.DB
{
    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(Document document) : base(document) { }
        public Document DocumentoVinculado { get; set; }
        public Transform Transformacao { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => DocumentoVinculado;
        public Transform GetTotalTransform() => Transformacao;
    }
}
