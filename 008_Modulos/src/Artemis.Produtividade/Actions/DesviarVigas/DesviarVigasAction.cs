/*
 * Builds a downward offset in a straight horizontal pipe around a clicked point. Aplicar validates
 * the pipe and the click, breaks the pipe twice and lowers the middle piece. It then adds two
 * vertical pipes that copy the original's system, type, level and diameter, and joins the four
 * corners with elbows. Results are reported through ResultadoDesvio instead of exceptions, and no
 * transaction is started here, so the caller must have one open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProdutividadeArtemis.DesviarVigas
{
    public class ResultadoDesvio
    {
        public bool Sucesso;
        public string Mensagem;
        /// <summary>
        /// Filled in the order: elbows, then the middle piece, the far piece and the two vertical
        /// pipes.
        /// </summary>
        public List<ElementId> NovosElementos = new List<ElementId>();
    }

    public static class DesviarVigasAction
    {
        /// <summary>
        /// Revit lengths are in feet, so 300 mm becomes about 0.984 ft.
        /// </summary>
        private const double MM_TO_FT = 1.0 / 304.8;
        private const double TOL      = 0.0001;

        public static ResultadoDesvio Aplicar(
            Document doc,
            ElementId tuboId,
            XYZ pontoCentroDesvio,
            double rebaixamentoMm)
        {
            ResultadoDesvio res = new ResultadoDesvio { Sucesso = false };

            Pipe pipe = doc.GetElement(tuboId) as Pipe;
            if (pipe == null)
            {
                res.Mensagem = "Elemento selecionado nao e um tubo.";
                return res;
            }

            LocationCurve lc = pipe.Location as LocationCurve;
            if (lc == null)
            {
                res.Mensagem = "Tubo sem LocationCurve.";
                return res;
            }

            XYZ p0 = lc.Curve.GetEndPoint(0);
            XYZ p1 = lc.Curve.GetEndPoint(1);

            // The two ends may differ in height by at most 0.05 ft, about 15 mm.
            if (Math.Abs(p0.Z - p1.Z) > 0.05)
            {
                res.Mensagem = "Tubo nao e horizontal — aplique em um tubo horizontal.";
                return res;
            }

            XYZ dir = (p1 - p0).Normalize();
            // The direction is flattened to the XY plane, so the cut points keep p0's height.
            XYZ dirHoriz = new XYZ(dir.X, dir.Y, 0).Normalize();

            double comprTotal = lc.Curve.Length;
            double rebaixFt = rebaixamentoMm * MM_TO_FT;

            if (rebaixFt <= 0)
            {
                res.Mensagem = "Rebaixamento deve ser maior que zero.";
                return res;
            }

            // ponto A (inicio do desvio) e B (fim) — distancia dela ate o ponto clicado = rebaixFt
            // projetamos pontoCentroDesvio sobre o tubo pra calcular as posicoes
            double paramClicado;
            try
            {
                IntersectionResult ir = lc.Curve.Project(pontoCentroDesvio);
                if (ir == null)
                {
                    res.Mensagem = "Nao foi possivel projetar o ponto sobre o tubo.";
                    return res;
                }
                // Turns the projection's raw curve parameter into a distance along the pipe from
                // its start point.
                paramClicado = lc.Curve.Length * lc.Curve.ComputeNormalizedParameter(ir.Parameter);
            }
            catch
            {
                res.Mensagem = "Erro projetando o ponto sobre o tubo.";
                return res;
            }

            // verifica se ha espaco para os dois cortes (pelo menos rebaixFt de cada lado)
            if (paramClicado < rebaixFt + 0.05 || paramClicado > comprTotal - rebaixFt - 0.05)
            {
                res.Mensagem = "Ponto de desvio muito proximo das extremidades do tubo. Posicione no meio.";
                return res;
            }

            // pontos de corte (no eixo horizontal — centro do tubo)
            XYZ corte1 = p0 + dirHoriz * (paramClicado - rebaixFt);
            // The cuts sit rebaixFt on either side of the click, so the lowered run spans 2 ×
            // rebaixFt and drops by rebaixFt. On a 10 ft pipe with a 300 mm drop (0.984 ft),
            // clicks between about 1.03 ft and 8.97 ft from the start pass the check above, and a
            // click at 5 ft cuts at about 4.02 ft and 5.98 ft.
            XYZ corte2 = p0 + dirHoriz * (paramClicado + rebaixFt);

            // nivel reduzido (rebaixFt abaixo)
            XYZ corte1Rebx = corte1 - new XYZ(0, 0, rebaixFt);
            XYZ corte2Rebx = corte2 - new XYZ(0, 0, rebaixFt);

            try
            {
                // 1) cortar o tubo nos dois pontos horizontais
                ElementId id1 = PlumbingUtils.BreakCurve(doc, pipe.Id, corte1);
                // An InvalidElementId coming back is treated as failure. An early return here
                // keeps any earlier edits in the caller's transaction.
                if (id1 == ElementId.InvalidElementId)
                {
                    res.Mensagem = "Falha ao cortar o tubo no primeiro ponto.";
                    return res;
                }

                // The second break is made on id1, so the code relies on id1 holding the part that
                // contains corte2.
                ElementId id2 = PlumbingUtils.BreakCurve(doc, id1, corte2);
                if (id2 == ElementId.InvalidElementId)
                {
                    res.Mensagem = "Falha ao cortar o tubo no segundo ponto.";
                    return res;
                }

                // 2) o segmento do meio (entre corte1 e corte2) e o tubo de desvio
                Pipe pMeio = doc.GetElement(id1) as Pipe;
                if (pMeio != null)
                {
                    LocationCurve lcMeio = pMeio.Location as LocationCurve;
                    if (lcMeio != null)
                    {
                        // Replacing the curve moves both ends of the middle piece down by
                        // rebaixFt.
                        lcMeio.Curve = Line.CreateBound(corte1Rebx, corte2Rebx);
                    }
                }

                // 3) tubos verticais de cada corte ate o ponto rebaixado (tipo, sistema, nivel e diametro do tubo)
                Pipe pEsq = doc.GetElement(pipe.Id) as Pipe;
                Pipe pDir = doc.GetElement(id2) as Pipe;
                // Read from the original pipe. A missing parameter throws here, and the outer
                // catch reports it.
                ElementId sisId = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId();
                double diam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
                Pipe pVert1 = Pipe.Create(doc, sisId, pipe.GetTypeId(), pipe.LevelId, corte1, corte1Rebx);
                Pipe pVert2 = Pipe.Create(doc, sisId, pipe.GetTypeId(), pipe.LevelId, corte2, corte2Rebx);
                pVert1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diam);
                pVert2.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diam);

                // 4) conectar elbows nos quatro cantos do desvio
                foreach (var (pA, pB, canto) in new[] { (pEsq, pVert1, corte1), (pVert1, pMeio, corte1Rebx), (pMeio, pVert2, corte2Rebx), (pVert2, pDir, corte2) })
                {
                    // Each tuple names two pipes that meet at one corner, and the connector of
                    // each pipe nearest that corner is joined. A corner with a missing pipe or
                    // connector simply gets no elbow.
                    Connector cA = PegarConectorEm(pA, canto);
                    Connector cB = PegarConectorEm(pB, canto);
                    if (cA != null && cB != null)
                    {
                        FamilyInstance f = doc.Create.NewElbowFitting(cA, cB);
                        if (f != null) res.NovosElementos.Add(f.Id);
                    }
                }

                res.NovosElementos.Add(id1);
                res.NovosElementos.Add(id2);
                res.NovosElementos.Add(pVert1.Id);
                res.NovosElementos.Add(pVert2.Id);
                res.Sucesso = true;
                res.Mensagem = "Desvio criado.";
            }
            catch (Exception ex)
            {
                // Sucesso stays false, but edits made before the exception remain in the open
                // transaction unless the caller rolls it back.
                res.Mensagem = "Erro ao criar desvio: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Returns the pipe's connector whose origin lies closest to the point. Returns null when
        /// the pipe has no connector manager, has no connectors, or the lookup throws.
        /// </summary>
        private static Connector PegarConectorEm(Pipe p, XYZ ponto)
        {
            try
            {
                ConnectorManager cm = p.ConnectorManager;
                if (cm == null) return null;
                return cm.Connectors.Cast<Connector>()
                    .OrderBy(c => c.Origin.DistanceTo(ponto))
                    .FirstOrDefault();
            }
            catch { return null; }
        }
    }
}
