// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.Pipe): tubo; Create o põe no documento com diâmetro.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document) : base(document) { }

        public PipeType PipeType => Document?.GetElement(GetTypeId()) as PipeType;

        public static Pipe Create(Document doc, ElementId sistemaId, ElementId tipoId, ElementId nivelId, XYZ inicio, XYZ fim)
        {
            var p = Criar(new Pipe(doc), new Category(BuiltInCategory.OST_PipeCurves, "Tubulações"), sistemaId,
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, tipoId, nivelId, inicio, fim);
            p.AdicionarParametro("Diâmetro", StorageType.Double, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            // Inclinação (razão) da geometria; dois conectores que acompanham os extremos da curva e o diâmetro.
            XYZ d = fim - inicio;
            double horizontal = System.Math.Sqrt(d.X * d.X + d.Y * d.Y);
            p.AdicionarParametro("Inclinação", StorageType.Double, BuiltInParameter.RBS_PIPE_SLOPE).Set(horizontal < 1e-9 ? 0.0 : System.Math.Abs(d.Z) / horizontal);
            p.AdicionarConectoresDosExtremos(d);
            return p;
        }

        /// <summary>Os dois conectores do tubo: acompanham os extremos da curva e o raio do diâmetro.</summary>
        internal void AdicionarConectoresDosExtremos(XYZ sentido)
        {
            for (int i = 0; i < 2; i++)
            {
                int extremo = i;
                ConnectorManager.Adicionar(() => (Location as LocationCurve)?.Curve?.GetEndPoint(extremo),
                    extremo == 0 ? -sentido.Normalize() : sentido.Normalize(),
                    () => (get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0) / 2.0);
            }
        }
    }
}
