// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewCropRegionShapeManager): forma do recorte de uma vista
// (o retângulo da caixa de recorte) e as folgas de anotação.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ViewCropRegionShapeManager
    {
        private readonly View _vista;
        internal ViewCropRegionShapeManager(View vista) { _vista = vista; }

        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }
        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }

        /// <summary>O contorno do recorte: o retângulo da CropBox no plano de baixo (vazio sem CropBox).</summary>
        public IList<CurveLoop> GetCropShape()
        {
            var cb = _vista.CropBox;
            if (cb == null) return new List<CurveLoop>();
            var t = cb.Transform ?? Transform.Identity;
            var p = new[]
            {
                t.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, cb.Min.Z)), t.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, cb.Min.Z)),
                t.OfPoint(new XYZ(cb.Max.X, cb.Max.Y, cb.Min.Z)), t.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, cb.Min.Z)),
            };
            var laco = new CurveLoop();
            for (int i = 0; i < 4; i++) laco.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return new List<CurveLoop> { laco };
        }
    }
}
