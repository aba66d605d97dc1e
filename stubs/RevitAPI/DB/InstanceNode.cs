// Stand-in do RevitAPI (Autodesk.Revit.DB.InstanceNode): instância entregue ao IExportContext, com sua transformação.
namespace Autodesk.Revit.DB
{
    public class InstanceNode
    {
        public Transform Transformacao { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transformacao;
    }
}
