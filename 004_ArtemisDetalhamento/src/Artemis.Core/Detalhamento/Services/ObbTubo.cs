using System;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Caixa orientada (OBB) de um tubo ou duto no plano da vista, comum aos motores de
    /// detalhamento (cada um a converte no seu ObstaculoRect com FromOBB).
    /// </summary>
    public static class ObbTubo
    {
        /// <summary>
        /// Centro (cU, cV), meio comprimento ao longo do eixo projetado, meia largura (raio externo
        /// ou meia seção do duto) e ângulo do eixo em UV. Null quando o elemento não tem curva ou
        /// o eixo fica de ponta na vista (aí o chamador usa a caixa do elemento).
        /// </summary>
        public static (double cU, double cV, double hLen, double hWid, double ang)? EmUv(Element el, XYZ right, XYZ up)
        {
            if (!(el?.Location is LocationCurve lc) || lc.Curve == null) return null;
            XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1);
            double u0 = p0.DotProduct(right), v0 = p0.DotProduct(up);
            double u1 = p1.DotProduct(right), v1 = p1.DotProduct(up);
            double du = u1 - u0, dv = v1 - v0;
            double comp = Math.Sqrt(du * du + dv * dv);
            if (comp < 1e-6) return null;

            double diam = el.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() ?? 0;
            if (diam <= 0) diam = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0;
            if (diam <= 0) diam = Math.Max(el.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0,
                                           el.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0);
            double hWid = diam / 2;
            return ((u0 + u1) / 2, (v0 + v1) / 2, comp / 2, hWid, Math.Atan2(dv, du));
        }
    }
}
