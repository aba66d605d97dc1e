using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharCotas
{
    /// <summary>
    /// Cotas dos tubos na vista ativa: cada tubo que aparece com comprimento no papel recebe uma cota entre
    /// os dois extremos do seu eixo, ao lado dele. Pela direção na tela (tolerância tol_ang): horizontal e
    /// vertical dão cota alinhada ao eixo da vista; diagonal dá cota alinhada ao tubo. Em vista 3D toda cota
    /// segue o tubo. Tubos vistos de ponta (colunas na planta) e tubos já cotados ficam de fora.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private Document _doc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;

        // Comprimento mínimo do tubo no papel (mm) para receber cota.
        private const double MIN_COTA_MM = 15.0;

        // Distância da linha de cota ao eixo do tubo (mm do papel).
        private const double AFASTAMENTO_MM = 6.0;

        public int CotasInseridas { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            _doc = uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View activeView = uidoc.ActiveView;
            if (activeView == null || activeView.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Cotas", "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Cancelled;
            }
            _view = activeView;
            _escala = activeView.Scale > 0 ? activeView.Scale : 1;
            _right = activeView.RightDirection;
            _up = activeView.UpDirection;

            ModoDimensionamento modo = ModoDaVista(activeView);
            if (modo == ModoDimensionamento.NaoSuportado)
            {
                BatchLog.Log("  Cotas: tipo de vista sem cotas (" + activeView.ViewType + ").");
                return Result.Succeeded;
            }

            // --- Fase 1: tubos ainda não cotados nesta vista ---
            var jaCotados = new HashSet<long>(new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(Dimension)).Cast<Dimension>()
                .SelectMany(d => d.References.Cast<Reference>()).Select(r => r.ElementId.ValorId()));

            var planos = new List<(Element Tubo, Line Linha, ReferenceArray Refs)>();
            foreach (var tubo in new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType().ToElements())
            {
                if (jaCotados.Contains(tubo.Id.ValorId())) continue;
                if (!((tubo.Location as LocationCurve)?.Curve is Line eixo)) continue;
                XYZ p0 = eixo.GetEndPoint(0), p1 = eixo.GetEndPoint(1);

                // --- Fase 2: direção na tela e linha da cota ---
                double du = (p1 - p0).DotProduct(_right), dv = (p1 - p0).DotProduct(_up);
                DirecaoTubo direcao = Classificar(du, dv);
                if (direcao == DirecaoTubo.Ignorado) continue;

                XYZ eixoCota;
                if (modo != ModoDimensionamento.Vista3D && direcao == DirecaoTubo.Horizontal) eixoCota = _right * Math.Sign(du);
                else if (modo != ModoDimensionamento.Vista3D && direcao == DirecaoTubo.Vertical) eixoCota = _up * Math.Sign(dv);
                else eixoCota = (p1 - p0).Normalize();

                // Normal na tela, do lado de cima / da direita do tubo.
                double nu = -dv, nv = du;
                if (nv < 0 || (Math.Abs(nv) < 1e-9 && nu < 0)) { nu = -nu; nv = -nv; }
                double n = Math.Sqrt(nu * nu + nv * nv);
                XYZ inicio = p0 + (_right * (nu / n) + _up * (nv / n)) * MmP(AFASTAMENTO_MM);
                XYZ fim = inicio + eixoCota * (p1 - p0).DotProduct(eixoCota);

                var refs = ReferenciasDosExtremos(tubo);
                if (refs == null) continue;
                planos.Add((tubo, Line.CreateBound(inicio, fim), refs));
            }
            if (planos.Count == 0) return Result.Succeeded;

            // --- Fase 3: uma transação para todas as cotas ---
            using (var tx = new Transaction(_doc, "ArtemisX - Cotas"))
            {
                tx.Start();
                foreach (var (tubo, linha, refs) in planos)
                {
                    try
                    {
                        if (_doc.Create.NewDimension(_view, linha, refs) != null) CotasInseridas++;
                    }
                    catch (Exception ex) { BatchLog.Log("  Cotas: falha no tubo " + tubo.Id.ValorId() + " — " + ex.Message); }
                }
                tx.Commit();
            }
            BatchMetrics.AdicionarTags("Cotas", CotasInseridas);
            BatchLog.Log("  Cotas (" + modo + "): " + CotasInseridas + " cota(s) em " + planos.Count + " tubo(s).");
            return Result.Succeeded;
        }

        private static ModoDimensionamento ModoDaVista(View vista)
        {
            switch (vista.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                    return ModoDimensionamento.Planta;
                case ViewType.Section:
                case ViewType.Elevation:
                    return ModoDimensionamento.CorteElevacao;
                case ViewType.ThreeD:
                    return ModoDimensionamento.Vista3D;
                default:
                    return ModoDimensionamento.NaoSuportado;
            }
        }

        // Direção do tubo na tela (du, dv em pés do modelo) pela tolerância angular das preferências.
        private DirecaoTubo Classificar(double du, double dv)
        {
            double compMm = Math.Sqrt(du * du + dv * dv) * 304.8 / _escala;
            if (compMm < MIN_COTA_MM) return DirecaoTubo.Ignorado;
            double angulo = Math.Atan2(Math.Abs(dv), Math.Abs(du)) * 180.0 / Math.PI;
            double tol = ArtemisConfig.TolAngular;
            if (angulo <= tol) return DirecaoTubo.Horizontal;
            if (angulo >= 90.0 - tol) return DirecaoTubo.Vertical;
            return DirecaoTubo.Diagonal;
        }

        // Referências dos dois extremos do eixo do tubo (a linha de centro da geometria, pedida com referências).
        private ReferenceArray ReferenciasDosExtremos(Element tubo)
        {
            var opcoes = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = _view };
            var geometria = tubo.get_Geometry(opcoes);
            if (geometria == null) return null;
            foreach (var obj in geometria)
            {
                if (!(obj is Line eixo)) continue;
                Reference r0 = eixo.GetEndPointReference(0), r1 = eixo.GetEndPointReference(1);
                if (r0 == null || r1 == null) continue;
                var refs = new ReferenceArray();
                refs.Append(r0);
                refs.Append(r1);
                return refs;
            }
            return null;
        }

        private double MmP(double mmPapel) => mmPapel / 304.8 * _escala;
    }
}
