// Stand-in do RevitAPI (Autodesk.Revit.DB.GeometryCreationUtilities). O núcleo geométrico não é
// refeito: não cria sólidos (devolve null).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> perfis, XYZ direcao, double distancia) => null;
    }
}
