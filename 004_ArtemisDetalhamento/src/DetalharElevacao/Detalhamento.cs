/*
 * Runs the elevation-view detailing pipeline as a Revit external command, in the same shape as the
 * section pipeline. It validates that the target is an elevation view, activates it, waits for
 * Revit to settle and reloads preferences. It then runs column tagging followed by up to eight
 * optional sub-commands gated by DetElev_ flags. ExecutarEtapa wraps each step, updating ref
 * counters and an error list, catching exceptions and pausing between steps. After all steps a
 * modal summary dialog shows timing and error details, and the counters choose the returned
 * Result.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharElevacao
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Revit calls this entry point with the active view, so starting it from a view that is
        /// not an elevation shows the dialog and returns Cancelled.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document _doc = data.Application.ActiveUIDocument.Document;
            return ExecutePara((_doc.ActiveView), data, ref message, elements);
        }

        /// <summary>
        /// Can also be called directly with an explicit view. Nothing is changed in the UI before
        /// both checks pass.
        /// </summary>
        public Result ExecutePara(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            var _uiDoc = data.Application.ActiveUIDocument;
            var _doc = _uiDoc.Document;

            if (vistaAlvo == null)
            {
                TaskDialog.Show("ArtemisX", "Vista alvo nao informada para o detalhamento de Elevacao.");
                return Result.Cancelled;
            }

            var elev = vistaAlvo as ViewSection;
            // Sections are also ViewSection instances, so the cast succeeds for them and the
            // ViewType test is what rejects them here.
            if (elev == null || elev.ViewType != ViewType.Elevation)
            {
                TaskDialog.Show("ArtemisX", "Execute este comando em uma vista de Elevacao (Elevation).");
                return Result.Cancelled;
            }

            // Garante que a vista está ativa para as sub-etapas que leem _uiDoc.ActiveView.
            if (_uiDoc.ActiveView?.Id != vistaAlvo.Id) _uiDoc.ActiveView = vistaAlvo;
            // These waits run after the switch so the sub-steps, which read ActiveView, start on a
            // view Revit has finished loading.
            BatchLog.AguardarEstabilizarVista(_uiDoc, vistaAlvo, 5000);
            BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA");
            // The reload must come before the DetElev_ flags are read below, so newly saved
            // preferences select the steps.
            ArtemisConfig.Recarregar();

            // Status bilateral: abrir caixa de progresso desta elevação.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Iniciar("04.4 Elevacao — " + (elev?.Name ?? "(?)")); } catch { }

            // ============================================================
            // ORDEM BASE 04.4
            // 01 Colunas → 02 Tubos → 03 Pecas → 04 Conexoes → 05 Acessorios → 06 Cotas
            // → 07 Fluxo → 08 Comprimento → 09 Organizacao
            // ============================================================

            int totalEtapas = NOMES_ETAPAS.Length;
            // Both counters are passed by ref to ExecutarEtapa; they feed the dialog text and the
            // final Result.
            int sucesso = 0;
            int erros = 0;
            var logErros = new List<string>();
            var swTotal = Stopwatch.StartNew();
            // This shared local is captured by every lambda and passed as each sub-command's ref
            // message, so a later step may overwrite what an earlier one wrote.
            string msg = "";

            // 01. Colunas — sempre
            ExecutarEtapa(() => {
                return new DetalharColunas.Detalhamento().Execute(data, ref msg, elements);
            }, "Colunas", ref sucesso, ref erros, logErros);

            // 02. Tubos
            if (ArtemisConfig.DetElev_Tubos)
                ExecutarEtapa(() => {
                    return new DetalharTubos.Detalhamento().Execute(data, ref msg, elements);
                }, "Tubos", ref sucesso, ref erros, logErros);

            // 03. Peças Hidrossanitárias
            if (ArtemisConfig.DetElev_Pecas)
                ExecutarEtapa(() => {
                    return new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements);
                }, "Pecas Hidrossanitarias", ref sucesso, ref erros, logErros);

            // 04. Conexões
            if (ArtemisConfig.DetElev_Conexoes)
                ExecutarEtapa(() => {
                    return new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements);
                }, "Conexoes", ref sucesso, ref erros, logErros);

            // 05. Acessórios
            if (ArtemisConfig.DetElev_Acessorios)
                ExecutarEtapa(() => {
                    return new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements);
                }, "Acessorios", ref sucesso, ref erros, logErros);

            // 06. Cotas
            if (ArtemisConfig.DetElev_Cotas)
                ExecutarEtapa(() => {
                    return new DetalharCotas.Detalhamento().Execute(data, ref msg, elements);
                }, "Cotas", ref sucesso, ref erros, logErros);

            // 07. Sentido de Fluxo
            if (ArtemisConfig.DetElev_Fluxo)
                ExecutarEtapa(() => {
                    return new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements);
                }, "Sentido de Fluxo", ref sucesso, ref erros, logErros);

            // 08. Comprimento de Tubo
            if (ArtemisConfig.DetElev_Comprimento)
                ExecutarEtapa(() => {
                    return new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements);
                }, "Comprimento de Tubo", ref sucesso, ref erros, logErros);

            // 09. Organização
            if (ArtemisConfig.DetElev_Organizar)
                ExecutarEtapa(() => {
                    return new Organizar.Detalhamento().Execute(data, ref msg, elements);
                }, "Organizacao", ref sucesso, ref erros, logErros);

            // The timer is stopped before the report is built, so the reported time covers only
            // the steps and not the time the dialog stays open.
            swTotal.Stop();

            string tituloRel = "Detalhamento de Elevacao concluido.\nVista: {0}\n\nEtapas executadas: {1}/{2}\nSucesso: {3}\nErros: {4}\nTempo: {5:F1}s";
            // {5:F1} prints the elapsed seconds with one decimal; for example, 12.345 s appears as
            // 12.3.
            string relatorio = string.Format(tituloRel, elev.Name, totalEtapas, totalEtapas, sucesso, erros, swTotal.Elapsed.TotalSeconds);

            // The error details are appended only when at least one step returned something other
            // than Succeeded or threw; each entry is one line of the form "name — reason".
            if (logErros.Count > 0)
                relatorio += "\n\nDetalhes dos erros:\n" + string.Join("\n", logErros);

            // TaskDialog.Show is modal, so the log summary and the return below happen only after
            // the user closes the dialog.
            TaskDialog.Show("ArtemisX — Detalhar Elevacao", relatorio);
            try { BatchLog.Log($"Resumo: {sucesso} ok, {erros} falha(s) em {sucesso + erros} etapas."); } catch {}

            // The command returns Failed only when no step succeeded. For example, 0 ok with 2
            // failures returns Failed, while 1 ok with 2 failures returns Succeeded.
            if (sucesso + erros > 0 && sucesso == 0)
                return Result.Failed;

            return Result.Succeeded;
        }

        private static readonly string[] NOMES_ETAPAS = new[]
        {
            "Colunas", "Tubos", "Pecas Hidrossanitarias", "Conexoes",
            "Acessorios", "Cotas", "Organizacao"
        };

        /// <summary>
        /// Executa uma etapa do detalhamento com proteção contra erros.
        /// Se a etapa falhar, registra o erro e continua com as próximas.
        /// </summary>
        private void ExecutarEtapa(Func<Result> acao, string nomeEtapa, ref int sucesso, ref int erros, List<string> logErros)
        {
            // The timer starts before the call, so the logged time includes everything the
            // sub-command does.
            Stopwatch swEtapa = Stopwatch.StartNew();

            try
            {
                var resultado = acao();
                swEtapa.Stop();

                // Only Succeeded counts as a success; a sub-command returning Cancelled is counted
                // among the errors.
                bool ok = resultado == Result.Succeeded;
                if (ok) sucesso++;
                else
                {
                    erros++;
                    logErros.Add($"{nomeEtapa} — retornou {resultado}");
                }

                // This logging is wrapped on its own because a logging exception would otherwise
                // fall into the outer catch and increment erros a second time for the same step.
                try { BatchLog.Log($"{(ok ? "[OK]   " : "[FAIL] ")}{nomeEtapa} — {(ok ? "OK" : $"Retornou {resultado}")} ({swEtapa.ElapsedMilliseconds}ms)"); } catch {}
            }
            catch (Exception ex)
            {
                // On this path the step has thrown, so there is no Result; the exception message
                // is used instead.
                swEtapa.Stop();
                erros++;
                logErros.Add($"{nomeEtapa} — Excecao: {ex.Message}");
                try { BatchLog.Log($"[FAIL] {nomeEtapa} — Excecao: {ex.Message} ({swEtapa.ElapsedMilliseconds}ms)"); } catch {}
            }

            // 500ms entre etapas.
            BatchLog.RespiroEntreEtapas(500);
        }
    }
}
