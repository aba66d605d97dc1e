// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.Pipe): tubo; Create o põe no documento com diâmetro.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document) : base(document) { }

        public static Pipe Create(Document doc, ElementId sistemaId, ElementId tipoId, ElementId nivelId, XYZ inicio, XYZ fim)
        {
            var p = Criar(new Pipe(doc), new Category(BuiltInCategory.OST_PipeCurves, "Tubulações"), sistemaId,
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, tipoId, nivelId, inicio, fim);
            p.AdicionarParametro("Diâmetro", StorageType.Double, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            return p;
        }
    }
}
