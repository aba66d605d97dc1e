// Stand-in do RevitAPI: tubo (Autodesk.Revit.DB.Plumbing.Pipe), um trecho reto entre dois pontos.
// Pipe.Create põe o tubo no Document com categoria, tipo, nível e comprimento; a caixa vem dos pontos.
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : Element
    {
        public Pipe(Document document) : base(document) { }
        public XYZ Inicio { get; private set; }
        public XYZ Fim { get; private set; }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var tubo = document.Adicionar(new Pipe(document) { Category = new Category(BuiltInCategory.OST_PipeCurves, "Tubulações"), LevelId = levelId, Inicio = startPoint, Fim = endPoint });
            tubo.ChangeTypeId(pipeTypeId);
            tubo.AdicionarParametro("Comprimento", StorageType.Double, BuiltInParameter.CURVE_ELEM_LENGTH).Set(startPoint.DistanceTo(endPoint));
            tubo.AdicionarParametro("Diâmetro", StorageType.Double, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            return tubo;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => new BoundingBoxXYZ
        {
            Min = new XYZ(Math.Min(Inicio.X, Fim.X), Math.Min(Inicio.Y, Fim.Y), Math.Min(Inicio.Z, Fim.Z)),
            Max = new XYZ(Math.Max(Inicio.X, Fim.X), Math.Max(Inicio.Y, Fim.Y), Math.Max(Inicio.Z, Fim.Z)),
        };
    }
}
