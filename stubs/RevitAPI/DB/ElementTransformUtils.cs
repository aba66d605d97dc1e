// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementTransformUtils): mover elementos pela sua posição.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translacao) { doc.GetElement(id)?.Location?.Move(translacao); }

        /// <summary>Gira a posição do elemento (ponto ou extremos da curva) em torno do eixo.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var el = document.GetElement(elementToRotate);
            if (el == null) throw new System.ArgumentException("Element not found.");
            XYZ Girar(XYZ p)
            {
                XYZ k = axis.Direction, v = p - axis.Origin;
                double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
                return axis.Origin + v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            }
            if (el.Location is LocationPoint lp) lp.Point = Girar(lp.Point);
            else if (el.Location is LocationCurve lc) lc.Curve = Line.CreateBound(Girar(lc.Curve.GetEndPoint(0)), Girar(lc.Curve.GetEndPoint(1)));
        }

        /// <summary>Cópia entre documentos: cada elemento vira uma cópia no destino, com id novo.</summary>
        public static ICollection<ElementId> CopyElements(Document origem, ICollection<ElementId> ids, Document destino,
                                                          Transform transformacao, CopyPasteOptions opcoes)
        {
            var novos = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = origem.GetElement(id);
                if (e != null) novos.Add(destino.Adicionar(e.Clonar()).Id);
            }
            return novos;
        }
    }
}
