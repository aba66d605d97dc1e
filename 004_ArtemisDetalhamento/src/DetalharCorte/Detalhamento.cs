/*
 * Runs the section-view detailing pipeline as a Revit external command. It checks that the target
 * view is a section, makes it active, waits for Revit to settle and reloads preferences. It then
 * runs up to nine detailing sub-commands in a fixed order: column tagging always runs, and each
 * later step runs only if its DetCorte_ preference flag is on. Every step goes through
 * ExecutarEtapa, which times it, updates shared ref counters, swallows exceptions and pauses
 * before the next step, so one failing step does not stop the rest. The counters alone decide the
 * overall Result.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharCorte
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Revit calls this entry point, and it targets whatever view is active, so running it from
        /// any view that is not a section ends in Cancelled through the checks in ExecutePara.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document _doc = data.Application.ActiveUIDocument.Document;
            return ExecutePara((_doc.ActiveView), data, ref message, elements);
        }

        /// <summary>
        /// Can also be called directly with an explicit view; a null or non-section view shows a
        /// dialog and returns Cancelled before any view switch or step runs.
        /// </summary>
        public Result ExecutePara(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            var _uiDoc = data.Application.ActiveUIDocument;
            var _doc = _uiDoc.Document;

            if (vistaAlvo == null)
            {
                TaskDialog.Show("ArtemisX", "Vista alvo nao informada para o detalhamento de Corte.");
                return Result.Cancelled;
            }

            var corte = vistaAlvo as ViewSection;
            // ViewSection is also used for elevation views (see the elevation pipeline), so the
            // cast alone is not enough and the ViewType test narrows the check to true sections.
            if (corte == null || corte.ViewType != ViewType.Section)
            {
                TaskDialog.Show("ArtemisX", "Execute este comando em uma vista de Corte (Section).");
                return Result.Cancelled;
            }

            // Garante que a vista está ativa para as sub-etapas que leem _uiDoc.ActiveView.
            if (_uiDoc.ActiveView?.Id != vistaAlvo.Id) _uiDoc.ActiveView = vistaAlvo;
            // These waits run after the view switch so that no sub-step starts while Revit is
            // still rebuilding the newly activated view.
            BatchLog.AguardarEstabilizarVista(_uiDoc, vistaAlvo, 5000);
            BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA");
            // The reload must come before the DetCorte_ flags are read below, so preference
            // changes saved since the last run decide which steps execute.
            ArtemisConfig.Recarregar();

            // Status bilateral: abrir caixa de progresso desta corte.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Iniciar("04.2 Corte — " + (corte?.Name ?? "(?)")); } catch { }

            // ============================================================
            // ORDEM BASE 04.2
            // 01 Colunas → 02 Tubos → 03 Pecas → 04 Conexoes → 05 Acessorios → 06 Cotas
            // → 07 Fluxo → 08 Comprimento → 09 Organizacao
            // ============================================================

            int totalEtapas = NOMES_ETAPAS.Length;
            // sucesso and erros are passed by ref into every ExecutarEtapa call and are the only
            // inputs to the final Result.
            int sucesso = 0;
            int erros = 0;
            var logErros = new List<string>();
            var swTotal = Stopwatch.StartNew();
            // Every step's lambda captures this one local and passes it as the sub-command's ref
            // message, so a later step can overwrite text an earlier one wrote.
            string msg = "";

            // 01. Colunas — sempre.
            var cmdColunasCorte = new DetalharColunas.Detalhamento();
            // The Colunas instance is kept in a variable instead of being created inside the
            // lambda, so its TagsInseridas and TagsFalhadas counters can still be read after the
            // step.
            ExecutarEtapa(() => { return cmdColunasCorte.Execute(data, ref msg, elements); }, "Colunas", ref sucesso, ref erros, logErros);
            // This line runs even when the Colunas step failed, and it reports whatever counts the
            // instance holds. The 8L makes the product a long, so it is computed in 64-bit
            // arithmetic. The try/catch keeps a logging or metrics exception from aborting the
            // pipeline.
            try { BatchLog.Log($"  ET.01 Colunas (Corte) — inseridas={cmdColunasCorte.TagsInseridas} falhas={cmdColunasCorte.TagsFalhadas}"); BatchMetrics.AdicionarTags("Colunas", cmdColunasCorte.TagsInseridas); BatchMetrics.IncrementarCombinacoes(cmdColunasCorte.TagsInseridas * 8L); } catch { }

            // 02. Tubos
            if (ArtemisConfig.DetCorte_Tubos)
                ExecutarEtapa(() => { return new DetalharTubos.Detalhamento().Execute(data, ref msg, elements); }, "Tubos", ref sucesso, ref erros, logErros);

            // 03. Peças Hidrossanitárias
            if (ArtemisConfig.DetCorte_Pecas)
                ExecutarEtapa(() => { return new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements); }, "Pecas Hidrossanitarias", ref sucesso, ref erros, logErros);

            // 04. Conexões
            if (ArtemisConfig.DetCorte_Conexoes)
                ExecutarEtapa(() => { return new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements); }, "Conexoes", ref sucesso, ref erros, logErros);

            // 05. Acessórios
            if (ArtemisConfig.DetCorte_Acessorios)
                ExecutarEtapa(() => { return new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements); }, "Acessorios", ref sucesso, ref erros, logErros);

            // 06. Cotas
            if (ArtemisConfig.DetCorte_Cotas)
                ExecutarEtapa(() => { return new DetalharCotas.Detalhamento().Execute(data, ref msg, elements); }, "Cotas", ref sucesso, ref erros, logErros);

            // 07. Sentido de Fluxo
            if (ArtemisConfig.DetCorte_Fluxo)
                ExecutarEtapa(() => { return new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements); }, "Sentido de Fluxo", ref sucesso, ref erros, logErros);

            // 08. Comprimento de Tubo
            if (ArtemisConfig.DetCorte_Comprimento)
                ExecutarEtapa(() => { return new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements); }, "Comprimento de Tubo", ref sucesso, ref erros, logErros);

            // 09. Organização
            if (ArtemisConfig.DetCorte_Organizar)
                ExecutarEtapa(() => { return new Organizar.Detalhamento().Execute(data, ref msg, elements); }, "Organizacao", ref sucesso, ref erros, logErros);

            swTotal.Stop();
            try { BatchLog.Log($"Resumo: {sucesso} ok, {erros} falha(s) em {sucesso + erros} etapas."); } catch {}

            // The command returns Failed only when nothing succeeded. For example, 0 ok with 3
            // failures returns Failed, while 1 ok with 8 failures still returns Succeeded. Because
            // Colunas always runs, at least one step is always counted.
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
        /// Runs one step. Only Result.Succeeded counts as a success; Cancelled, Failed or a thrown
        /// exception count as a failure and add a line to logErros and to the batch log. The pause
        /// at the end runs on every path, including after an exception.
        /// </summary>
        private void ExecutarEtapa(Func<Result> acao, string nomeEtapa, ref int sucesso, ref int erros, List<string> logErros)
        {
            Stopwatch swEtapa = Stopwatch.StartNew();
            try
            {
                var resultado = acao();
                swEtapa.Stop();

                bool ok = resultado == Result.Succeeded;
                if (ok) sucesso++;
                else
                {
                    erros++;
                    logErros.Add($"{nomeEtapa} — retornou {resultado}");
                }

                // Logging has its own try/catch because a logging exception here would otherwise
                // reach the outer handler, which would count the step a second time as a failure
                // after its counter was already updated.
                try { BatchLog.Log($"{(ok ? "[OK]   " : "[FAIL] ")}{nomeEtapa} — {(ok ? "OK" : $"Retornou {resultado}")} ({swEtapa.ElapsedMilliseconds}ms)"); } catch {}
            }
            catch (Exception ex)
            {
                swEtapa.Stop();
                erros++;
                // The step's elapsed time is logged on the exception path too, because the timer
                // is stopped before the failure is recorded.
                logErros.Add($"{nomeEtapa} — Excecao: {ex.Message}");
                try { BatchLog.Log($"[FAIL] {nomeEtapa} — Excecao: {ex.Message} ({swEtapa.ElapsedMilliseconds}ms)"); } catch {}
            }

            // 500ms entre etapas — consistente com ExecutarEtapa do DetalharElev.
            BatchLog.RespiroEntreEtapas(500);
        }
    }
}
