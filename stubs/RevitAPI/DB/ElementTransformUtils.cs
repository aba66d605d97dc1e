// Stand-in do RevitAPI: ElementTransformUtils.RotateElement, gira a posição do elemento em torno de um eixo.
using System;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var el = document.GetElement(elementToRotate);
            if (el == null) throw new ArgumentException("Element not found.");
            XYZ Girar(XYZ p)
            {
                XYZ k = axis.Direction, v = p - axis.Origin;
                double c = Math.Cos(angle), s = Math.Sin(angle);
                return axis.Origin + v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            }
            if (el.Location is LocationPoint lp) lp.Point = Girar(lp.Point);
            else if (el.Location is LocationCurve lc) lc.Curve = Line.CreateBound(Girar(lc.Curve.GetEndPoint(0)), Girar(lc.Curve.GetEndPoint(1)));
        }
    }
}
