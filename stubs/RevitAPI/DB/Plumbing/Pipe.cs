// Stand-in do RevitAPI: Pipe (tubo). Create põe o tubo no documento com tipo, sistema, nível,
// curva e os parâmetros de sistema, diâmetro e inclinação (razão, da geometria).
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe(Document document) : base(document) { }

        public PipeType PipeType => Document?.GetElement(GetTypeId()) as PipeType;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var p = document.Adicionar(new Pipe(document));
            p.Category = new Category(BuiltInCategory.OST_PipeCurves, "Tubulações");
            p.ChangeTypeId(pipeTypeId);
            p.LevelId = levelId;
            p.Location = new LocationCurve(Line.CreateBound(startPoint, endPoint));
            p.AdicionarParametro("System Type", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(systemTypeId);
            p.AdicionarParametro("Diameter", StorageType.Double, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(0.0);
            XYZ d = endPoint - startPoint;
            double horizontal = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            p.AdicionarParametro("Slope", StorageType.Double, BuiltInParameter.RBS_PIPE_SLOPE).Set(horizontal < 1e-9 ? 0.0 : Math.Abs(d.Z) / horizontal);
            return p;
        }
    }
}
