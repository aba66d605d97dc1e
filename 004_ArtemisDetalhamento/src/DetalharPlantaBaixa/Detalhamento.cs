using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace DetalharPlantaBaixa
{
    /// <summary>
    /// This command opens no transaction itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Always targets the view that is active when the button is pressed.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            View vistaAlvo = doc.ActiveView;

            return ExecutePara(vistaAlvo, data, ref message, elements);
        }

        /// <summary>
        /// Executa o fluxo de Planta Baixa para uma vista específica. Usado tanto pelo botão
        /// direto (Planta Baixa) quanto pelo orquestrador (Missão 1.5) que percorre várias
        /// vistas de planta encontradas na fase de filtragem.
        /// </summary>
        public Result ExecutePara(
            View vistaAlvo,
            ExternalCommandData data,
            ref string message,
            ElementSet elements)
        {
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Checked before the cast so the next message can show the view's name and type.
            if (vistaAlvo == null)
            {
                TaskDialog.Show("ArtemisX", "Vista alvo nao informada para o detalhamento de Planta Baixa.");
                return Result.Cancelled;
            }

            // Missão 1.5: valida e posiciona na vista recebida (em vez de sempre ActiveView).
            var viewPlan = vistaAlvo as ViewPlan;
            if (viewPlan == null)
            {
                TaskDialog.Show("ArtemisX",
                    "Este comando deve ser executado em uma Vista de Planta Baixa (ViewPlan).\n\n" +
                    "Vista alvo: " + vistaAlvo.Name + " (" + vistaAlvo.ViewType.ToString() + ")");
                return Result.Cancelled;
            }

            if (viewPlan.IsTemplate)
            {
                TaskDialog.Show("ArtemisX",
                    "A vista alvo e um template. Selecione uma planta baixa real.");
                return Result.Cancelled;
            }

            // Ativar a vista recebida se não for a ativa (necessário para etapas que dependem
            // de ActiveView / seleção de plano de corte).
            if (!object.Equals(uiDoc.ActiveView?.Id, vistaAlvo.Id))
            {
                // Every stage receives only `data`, not vistaAlvo, so it sees the target only
                // through the active view. The switch must therefore happen before the first
                // stage.
                uiDoc.ActiveView = vistaAlvo;
            }

            // Aguardar vista ficar estável antes de tocar na caixa de cota.
            // Evita "Element cannot be dimmed or removed" quando a etapa inicializa
            // justamente no meio de uma regeneração pendente vinda do BatchContexto.
            Artemis.BackEnd.Detalhamento.BatchLog.AguardarEstabilizarVista(uiDoc, vistaAlvo, 5000);

            // Aguardar Revit totalmente ocioso antes da primeira etapa. O pré-cleanup do
            // BatchContexto pode disparar regeneração tardia que, sem esse respiro, colide
            // com a 1ª etapa configurável do detalhamento.
            Artemis.BackEnd.Detalhamento.BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA");

            // Reloaded before any DetPB_ flag is read, so each view in a batch uses the current
            // settings.
            ArtemisConfig.Recarregar();

            // 1. DIAGNÓSTICO: Coleta dos Parâmetros da Planta Baixa
            int scale = viewPlan.Scale;
            string nivelDetalhe = _ClassificarDetalhe(scale);

            var resultados = new System.Collections.Generic.List<ResultadoEtapa>();
            // Total time includes the 500 ms pause that follows every stage.
            var sw = Stopwatch.StartNew();

            // Shared by every stage through its closure. Each stage may overwrite what the
            // previous one left.
            string msg = "";

            // ET.01: Tubos
            if (ArtemisConfig.DetPB_Tubos)
            {
                resultados.Add(_ExecutarEtapa("ET.01 Tubos", () =>
                {
                    var cmd = new DetalharTubos.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.01b: Colunas PB
            global::DetalharColunas.Detalhamento cmdColunasPB = null;
            // Kept outside the lambda so its counters can be read after the stage has run.
            if (ArtemisConfig.DetPB_Colunas)
            {
                cmdColunasPB = new global::DetalharColunas.Detalhamento();
                resultados.Add(_ExecutarEtapa("ET.01b Colunas", () =>
                {
                    return cmdColunasPB.Execute(data, ref msg, elements);
                }));
                // Runs even when the stage threw, so the counters may reflect a partial run.
                // Logging or metrics errors are swallowed so they never change the outcome.
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                        "  ET.01b Colunas (PB) — inseridas={0} falhas={1}",
                        cmdColunasPB.TagsInseridas, cmdColunasPB.TagsFalhadas));
                    Artemis.BackEnd.Detalhamento.BatchMetrics.AdicionarTags("Colunas", cmdColunasPB.TagsInseridas);
                    // Example: 12 tags inserted add 96 combinations.
                    Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(cmdColunasPB.TagsInseridas * 8L);
                }
                catch { }
            }

            // ET.02: Peças Hidrossanitárias (Simbologia)
            if (ArtemisConfig.DetPB_Pecas)
            {
                resultados.Add(_ExecutarEtapa("ET.02 Pecas", () =>
                {
                    var cmd = new DetalharPecasHidrossanitarias.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.03: Conexões
            if (ArtemisConfig.DetPB_Conexoes)
            {
                resultados.Add(_ExecutarEtapa("ET.03 Conexoes", () =>
                {
                    var cmd = new DetalharConexoes.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.04: Acessórios
            if (ArtemisConfig.DetPB_Acessorios)
            {
                resultados.Add(_ExecutarEtapa("ET.04 Acessorios", () =>
                {
                    var cmd = new DetalharAcessorios.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.05: Cotas
            if (ArtemisConfig.DetPB_Cotas)
            {
                resultados.Add(_ExecutarEtapa("ET.05 Cotas", () =>
                {
                    var cmd = new DetalharCotas.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.05b: Sentido de Fluxo
            if (ArtemisConfig.DetPB_Fluxo)
            {
                resultados.Add(_ExecutarEtapa("ET.05b Sentido de Fluxo", () =>
                {
                    var cmd = new DetalharSentidoDeFluxo.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.05c: Comprimento de Tubo
            if (ArtemisConfig.DetPB_Comprimento)
            {
                resultados.Add(_ExecutarEtapa("ET.05c Comprimento de Tubo", () =>
                {
                    var cmd = new DetalharComprimentoDeTubo.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.06: Organizar
            if (ArtemisConfig.DetPB_Organizar)
            {
                resultados.Add(_ExecutarEtapa("ET.06 Organizar", () =>
                {
                    var cmd = new Organizar.Detalhamento();
                    return cmd.Execute(data, ref msg, elements);
                }));
            }

            // ET.07: Filtro Planta Baixa (Local)
            // - Filtro manual e local para Plantas Baixas
            // - Remove itens dentro de callouts
            // - Executa APÓS todas as demais etapas
            resultados.Add(_ExecutarEtapa("ET.07 Filtro Planta Baixa (Local)", () =>
            {
                // ET.07 ignores the config flags and always runs last, so it also filters items
                // created by earlier stages. Because it returns Succeeded unless Aplicar throws,
                // resultados is never empty.
                int inv = Artemis.BackEnd.Detalhamento.FiltroPlantaBaixaLocal.Aplicar(doc, viewPlan);
                msg = inv > 0
                    ? $"Removidos {inv} item(ns) dentro de callouts."
                    : "Nada a filtrar (sem callouts ou todas as flags PBL ligadas).";
                return Result.Succeeded;
            }));

            sw.Stop();

            // 2. RESUMO
            _MostrarResumo(viewPlan.Name, scale, nivelDetalhe, resultados, sw.ElapsedMilliseconds);

            // Log granular no BatchLog — alimenta o resumo único do modelo no final do batch.
            int etapasOk = 0;
            // Any result other than Succeeded, Cancelled included, counts as a failure.
            int etapasFail = 0;
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Iniciar("04.1 Planta Baixa — " + (viewPlan?.Name ?? "(?)"));
                foreach (var r in resultados)
                {
                    bool ok = r.Resultado == Result.Succeeded;
                    if (ok) etapasOk++; else etapasFail++;
                    // This inner catch lets one bad log line be skipped without stopping the count
                    // of the remaining stages.
                    try { Artemis.BackEnd.Detalhamento.BatchLog.Log((ok ? "[OK]   " : "[FAIL] ") + r.Nome + " — " + r.Mensagem + " (" + r.TempoMs + "ms)"); } catch { }
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log("Resumo: " + etapasOk + " ok, " + etapasFail + " falha(s) em " + resultados.Count + " etapas.");
            }
            catch { }

            // Se todas falharam, retorna Failed para o runner interpretar
            if (resultados.Count > 0 && etapasOk == 0) return Result.Failed;
            // Reached when at least one stage succeeded, even if others failed.
            return Result.Succeeded;
        }

        // =================================================================
        // MÉTODOS AUXILIARES — ORQUESTRAÇÃO
        // =================================================================
        
        private ResultadoEtapa _ExecutarEtapa(string nome, Func<Result> acao)
        {
            // Times only the action, not the pause that follows.
            var sw = Stopwatch.StartNew();
            ResultadoEtapa etapaRes;
            try
            {
                // Exceptions become Failed results, so one faulty stage never stops the following
                // ones.
                var res = acao();
                sw.Stop();
                etapaRes = new ResultadoEtapa
                {
                    Nome = nome,
                    Resultado = res,
                    Mensagem = res == Result.Succeeded ? "OK" : $"Retornou {res}",
                    TempoMs = sw.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                etapaRes = new ResultadoEtapa
                {
                    Nome = nome,
                    Resultado = Result.Failed,
                    Mensagem = $"Excecao: {ex.Message}",
                    TempoMs = sw.ElapsedMilliseconds
                };
            }

            // Respiro entre etapas: permite que o Revit regenere
            // a vista entre etapas pesadas (Tubos → Peças → Conexões → Acessórios).
            Artemis.BackEnd.Detalhamento.BatchLog.RespiroEntreEtapas(500);

            return etapaRes;
        }

        private string _ClassificarDetalhe(int escala)
        {
            // Bounds are inclusive on the scale denominator. For example 50 gives "Medio", 75
            // gives "Baixo" and 200 gives "Minimo".
            if (escala <= 25)
                return "Alto";
            if (escala <= 50)
                return "Medio";
            if (escala <= 100)
                return "Baixo";
            return "Minimo";
        }

        private void _MostrarResumo(string nomeVista, int escala, string nivelDetalhe, List<ResultadoEtapa> resultados, long tempoTotalMs)
        {
        }
    }
}
