using System;
using System.Collections.Generic;
using System.Diagnostics;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.RelatorioDetalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharVistas
{
    /// <summary>
    /// Detalhamento em lote (Detalhar Vistas / Criar Vistas e Detalhar): manda cada vista escolhida ao
    /// detalhador do seu tipo — planta, corte, elevação, 3D —, conta vistas, falhas e tempo em BatchMetrics
    /// (as tags são contadas pelos motores) e, no fim, mostra o RelatorioDetalhamentoWindow.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // Abaixo disso (MB livres) o lote força uma coleta de lixo entre vistas.
        private const int MEMORIA_CRITICA_MB = 1024;

        public List<ElementId> VistasParaDetalhar { get; set; }

        /// <summary>Relatório já criado pela janela; sem ele, o lote cria o seu no fim.</summary>
        public RelatorioDetalhamentoWindow TelaPreAberta { get; set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result resultado = ExecutarLote(commandData, ref message, elements);
            _MostrarRelatorio();
            return resultado;
        }

        /// <summary>O lote sem o relatório: cada vista ao seu detalhador, com as métricas do lote.</summary>
        public Result ExecutarLote(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            var vistas = VistasParaDetalhar ?? new List<ElementId>();

            BatchMetrics.Reiniciar();
            FiltroPlantaBaixaLocal.ResetarCache();
            BatchLog.Iniciar("04 Detalhar Vistas — " + vistas.Count + " vista(s)");
            var relogio = Stopwatch.StartNew();

            foreach (ElementId id in vistas)
            {
                View vista = doc.GetElement(id) as View;
                Result r;
                try
                {
                    r = vista == null || vista.IsTemplate ? Result.Failed : _DetalharVista(vista, commandData, ref message, elements);
                }
                catch (Exception ex)
                {
                    BatchLog.LogErro("vista " + (vista?.Name ?? id.ValorId().ToString()), ex);
                    r = Result.Failed;
                }
                BatchMetrics.VistasProcessadas++;
                if (r != Result.Succeeded) BatchMetrics.VistasComFalha++;
                BatchLog.Log("Vista '" + (vista?.Name ?? "(inexistente)") + "': " + r);

                if (BatchLog.VerificarMemoriaCritica(MEMORIA_CRITICA_MB))
                {
                    BatchLog.LogMemoria("antes da coleta");
                    BatchLog.ForcarGcPesado();
                }
            }

            relogio.Stop();
            BatchMetrics.TempoTotal = relogio.Elapsed;
            BatchLog.Log("Lote: " + BatchMetrics.VistasProcessadas + " vista(s), " + BatchMetrics.VistasComFalha + " com falha, "
                + BatchMetrics.TotalTags() + " tag(s) em " + relogio.Elapsed.TotalSeconds.ToString("F1") + "s.");

            if (BatchMetrics.VistasProcessadas > 0 && BatchMetrics.VistasComFalha == BatchMetrics.VistasProcessadas)
                return Result.Failed;
            return Result.Succeeded;
        }

        // Cada tipo de vista tem o seu detalhador; os demais tipos não são detalhados.
        private static Result _DetalharVista(View vista, ExternalCommandData data, ref string message, ElementSet elements)
        {
            switch (vista.ViewType)
            {
                case ViewType.FloorPlan:
                    return new DetalharPlantaBaixa.Detalhamento().ExecutePara(vista, data, ref message, elements);
                case ViewType.Section:
                    return new DetalharCorte.Detalhamento().ExecutePara(vista, data, ref message, elements);
                case ViewType.Elevation:
                    return new DetalharElevacao.Detalhamento().ExecutePara(vista, data, ref message, elements);
                case ViewType.ThreeD:
                    return new DetalharVista3D.Detalhamento().ExecutePara(vista, data, ref message, elements);
                default:
                    BatchLog.Log("  tipo de vista nao detalhado: " + vista.ViewType);
                    return Result.Cancelled;
            }
        }

        private void _MostrarRelatorio()
        {
            try
            {
                var tela = TelaPreAberta ?? new RelatorioDetalhamentoWindow();
                tela.PreencherDeBatchMetrics();
                tela.ShowDialog();
            }
            catch (Exception ex) { BatchLog.LogErro("Relatorio de detalhamento", ex); }
        }
    }
}
