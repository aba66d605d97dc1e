/*
 * Runs 3D-view detailing as a Revit external command. It requires a non-template View3D, activates
 * it, waits for Revit to settle, reloads preferences and copies the Det3D_ flags into locals. If
 * the view's orientation is unlocked, it locks it in its own transaction before the steps and
 * unlocks it again afterward, and it never unlocks a view that was already locked. Up to eight
 * sub-commands run in this file's own order, each wrapped by _ExecutarEtapa, which returns an
 * EtapaInfo record instead of updating counters. The records become a text report plus column-tag
 * metrics, and any failed step makes the command return Failed.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharVista3D
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // ===== FLAGS DE VISIBILIDADE DE ERROS =====
        // O comando NÃO roda se vista não é 3D nem se é template.
        private const bool ERRO_VISTA_NAO_3D_ATIVO        = true;
        private const bool ERRO_VISTA_3D_TEMPLATE_ATIVO   = true;
        private const bool RELATORIO_DETALHAMENTO_ATIVO   = true;
        private const bool RELATORIO_ERROS_ATIVO          = true;
        private const bool MOSTRAR_AVISOS_GERAL           = false;
        // ===== /FLAGS =====

        private const string ERRO_VISTA_NAO_3D_TITULO = "ArtemisX";
        private const string ERRO_VISTA_NAO_3D_MSG = "A vista ativa nao e uma vista 3D.\nAtive uma vista 3D e tente novamente.";

        private const string ERRO_VISTA_3D_TEMPLATE_TITULO = "ArtemisX";
        private const string ERRO_VISTA_3D_TEMPLATE_MSG = "A vista ativa e um template, nao uma vista 3D de trabalho.";

        /// <summary>
        /// Chosen below by whether any step failed.
        /// </summary>
        private const string RELATORIO_TITULO_OK = "ArtemisX — Detalhamento concluido";
        private const string RELATORIO_TITULO_ERR = "ArtemisX — Detalhamento com erros";

        private static bool _Mostrar(bool flagIndividual) => false;

        /// <summary>
        /// Revit calls this entry point, and it delegates with the active view, so the 3D and
        /// template checks apply to whatever view is open.
        /// </summary>
        public Result Execute(
           ExternalCommandData data,
           ref string message,
           ElementSet elements)
        {
            Document _doc = data.Application.ActiveUIDocument.Document;
            return ExecutePara((_doc.ActiveView), data, ref message, elements);
        }

        /// <summary>
        /// Unlike the section and elevation pipelines, invalid input here returns Failed rather
        /// than Cancelled.
        /// </summary>
        public Result ExecutePara(
          View vistaAlvo,
          ExternalCommandData data,
          ref string message,
          ElementSet elements)
        {
            var _uiDoc = data.Application.ActiveUIDocument;
            var _doc = _uiDoc.Document;

            // ---- Validação 1: vistaAlvo tem que ser 3D
            if (vistaAlvo == null)
            {
                if (_Mostrar(ERRO_VISTA_NAO_3D_ATIVO))
                    TaskDialog.Show(ERRO_VISTA_NAO_3D_TITULO, ERRO_VISTA_NAO_3D_MSG);
                return Result.Failed;
            }

            // The as cast yields null for any view that is not a View3D, such as plans, sections
            // or elevations, and that path returns Failed.
            var vista3D = vistaAlvo as View3D;
            if (vista3D == null)
            {
                if (_Mostrar(ERRO_VISTA_NAO_3D_ATIVO))
                    TaskDialog.Show(ERRO_VISTA_NAO_3D_TITULO, ERRO_VISTA_NAO_3D_MSG);
                return Result.Failed;
            }

            // ---- Validação 2: vista 3D não pode ser template
            if (vista3D.IsTemplate)
            {
                // The cast alone would accept a 3D view template, so IsTemplate rejects it
                // separately.
                if (_Mostrar(ERRO_VISTA_3D_TEMPLATE_ATIVO))
                    TaskDialog.Show(ERRO_VISTA_3D_TEMPLATE_TITULO, ERRO_VISTA_3D_TEMPLATE_MSG);
                return Result.Failed;
            }

            // Garante que a vista está ativa para as sub-etapas que leem _uiDoc.ActiveView.
            if (_uiDoc.ActiveView?.Id != vistaAlvo.Id) _uiDoc.ActiveView = vistaAlvo;
            // The waits follow the view switch so that locking and the steps operate on a view
            // Revit has finished activating.
            BatchLog.AguardarEstabilizarVista(_uiDoc, vistaAlvo, 5000);
            BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA");

            // Recarrega preferências
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }

            // Each flag is read once after the reload into a local, so the set of steps is fixed
            // for this run even if preferences change while the steps execute.
            bool det3d_Colunas      = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Colunas;
            bool det3d_Pecas        = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Pecas;
            bool det3d_Tubos        = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Tubos;
            bool det3d_Conexoes     = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Conexoes;
            bool det3d_Acessorios   = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Acessorios;
            bool det3d_Cotas        = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Cotas;
            bool det3d_Fluxo        = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Fluxo;
            bool det3d_Comprimento  = Artemis.FrontEnd.Shared.ArtemisConfig.Det3D_Comprimento;

            // ============================================================
            // LOCK/UNLOCK DA VISTA 3D
            //
            // Trava a orientação antes de rodar as etapas; só destrava ao
            // final se a vista não estava travada antes.
            // ============================================================

            // Verificar se vista já está trancada
            bool estavaTrancada = vista3D.IsLocked;

            // Locking changes the document, and the command uses TransactionMode.Manual, so
            // SaveOrientationAndLock needs its own committed transaction. It is skipped when the
            // view was already locked, leaving that lock untouched.
            if (!estavaTrancada)
            {
                using (var tx = new Transaction(_doc, "ArtemisX — Travar Vista 3D"))
                {
                    tx.Start();
                    vista3D.SaveOrientationAndLock();
                    tx.Commit();
                }

                // Espera o Revit reconstruir a vista após o travamento.
                BatchLog.AguardarEstabilizarVista(_uiDoc, vistaAlvo, 5000);
                BatchLog.EsperarRevitTotalmenteOcioso("LOCKED");
            }

            // ============================================================
            // ORDEM DAS ETAPAS
            // Colunas → Peças Hidro → Tubos → Conexões → Acessórios →
            // Cotas → Sentido de Fluxo → Comprimento de Tubo
            // ============================================================
            var etapas = new List<EtapaInfo>();
            // The total timer starts after locking, so the reported total excludes the time spent
            // locking and the waits that follow it.
            var swTotal = Stopwatch.StartNew();
            string msg = "";

            // ETAPA 01 — COLUNAS
            DetalharColunas.Detalhamento cmdColunas = null;
            // cmdColunas stays null when this flag is off, and the tag sub-report below checks for
            // that. When the flag is on, the instance is kept outside the lambda so its tag
            // counters can be read after the step.
            if (det3d_Colunas)
            {
                cmdColunas = new DetalharColunas.Detalhamento();
                etapas.Add(_ExecutarEtapa("Colunas", () =>
                {
                    return cmdColunas.Execute(data, ref msg, elements);
                }));
            }

            // ETAPA 02 — PEÇAS HIDROSSANITÁRIAS
            if (det3d_Pecas)
                etapas.Add(_ExecutarEtapa("Pecas Hidrossanitarias", () =>
                {
                    // The 3D order runs hydrosanitary pieces before pipes, whereas the section and
                    // elevation pipelines run pipes first; it also has no Organizacao step.
                    return new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 03 — TUBOS
            if (det3d_Tubos)
                etapas.Add(_ExecutarEtapa("Tubos", () =>
                {
                    return new DetalharTubos.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 04 — CONEXÕES
            if (det3d_Conexoes)
                etapas.Add(_ExecutarEtapa("Conexoes", () =>
                {
                    return new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 05 — ACESSÓRIOS
            if (det3d_Acessorios)
                etapas.Add(_ExecutarEtapa("Acessorios", () =>
                {
                    return new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 06 — COTAS
            if (det3d_Cotas)
                etapas.Add(_ExecutarEtapa("Cotas", () =>
                {
                    return new DetalharCotas.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 07 — SENTIDO DE FLUXO
            if (det3d_Fluxo)
                etapas.Add(_ExecutarEtapa("Sentido de Fluxo", () =>
                {
                    return new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements);
                }));

            // ETAPA 08 — COMPRIMENTO DE TUBO
            if (det3d_Comprimento)
                etapas.Add(_ExecutarEtapa("Comprimento de Tubo", () =>
                {
                    return new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements);
                }));

            // The timer is stopped before unlocking, so the unlock transaction is not counted in
            // the total.
            swTotal.Stop();

            // Destravar ao final (se nós travamos)
            if (!estavaTrancada && vista3D.IsLocked)
            {
                // Only a view this command locked, and that is still locked, gets unlocked; a lock
                // the user set earlier survives. Because _ExecutarEtapa catches step exceptions,
                // this point is reached even when a step throws.
                using (var tx = new Transaction(_doc, "ArtemisX — Destravar Vista 3D"))
                {
                    tx.Start();
                    vista3D.Unlock();
                    tx.Commit();
                }
            }

            // Relatório
            int sucessos = 0; int falhas = 0;
            // Each executed step produces one report line; steps whose flag was off add nothing.
            var linhas = new List<string>();
            foreach (var e in etapas)
            {
                // Any Result other than Succeeded, including Cancelled, is shown as ERRO and
                // counted in falhas.
                string status = e.Resultado == Result.Succeeded ? "OK" : "ERRO";
                if (e.Resultado == Result.Succeeded) sucessos++; else falhas++;
                // :F1 shows each step's duration with one decimal, for example 3.25 s as 3.2 or
                // 3.3 depending on rounding, from the Duracao captured in _ExecutarEtapa.
                string linha = $"  {e.Nome} — {status} ({e.Duracao.TotalSeconds:F1}s)";
                // MensagemErro is set only when the step threw, so a step that merely returned
                // Failed gets a line without an extra message.
                if (!string.IsNullOrEmpty(e.MensagemErro)) linha += $" — {e.MensagemErro}";
                linhas.Add(linha);
            }

            // Sub-relatório de Colunas: TagsInseridas / TagsFalhadas
            int totalTagsInseridas = 0;
            // This runs only when the Colunas step ran, whatever its outcome, and reports the tag
            // counters the instance holds.
            if (cmdColunas != null)
            {
                totalTagsInseridas += cmdColunas.TagsInseridas;
                linhas.Add($"    Colunas: {cmdColunas.TagsInseridas} tag(s) inserida(s), {cmdColunas.TagsFalhadas} falhas");
                try
                {
                    BatchMetrics.AdicionarTags("Colunas", cmdColunas.TagsInseridas);
                    // The 8L makes the product a long, so the multiplication runs in 64-bit
                    // arithmetic. The try/catch keeps a metrics exception from affecting the
                    // report or the Result.
                    BatchMetrics.IncrementarCombinacoes(cmdColunas.TagsInseridas * 8L);
                }
                catch { }
            }

            // A single failed step switches the whole report to the error title.
            string tituloRelatorio = falhas == 0 ? RELATORIO_TITULO_OK : RELATORIO_TITULO_ERR;
            string relatorio = $"Vista: {vista3D.Name}\nTempo total: {swTotal.Elapsed.TotalSeconds:F1}s\n\n" + string.Join("\n", linhas);
            // The hint is added only when at least one step ran, none failed and
            // totalTagsInseridas, which sums only Colunas tags, is 0. For example, Colunas ran,
            // inserted 0 tags and every step returned Succeeded.
            if (etapas.Count > 0 && totalTagsInseridas == 0 && falhas == 0)
                relatorio += "\n\nNenhuma tag foi inserida. Verifique as preferencias (familia de anotacao e mapeamento Sistema/Familia x Sobe/Desce).";

            if (falhas == 0 ? _Mostrar(RELATORIO_DETALHAMENTO_ATIVO) : _Mostrar(RELATORIO_ERROS_ATIVO))
                TaskDialog.Show(tituloRelatorio, relatorio);

            // This is stricter than the other pipelines: one failure among eight steps returns
            // Failed. With every flag off, etapas is empty, falhas is 0 and the result is
            // Succeeded.
            return falhas == 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// Holds the outcome of one executed step. MensagemErro is filled only on the exception
        /// path, and Duracao excludes the pause taken after the step.
        /// </summary>
        private class EtapaInfo
        {
            public string Nome;
            public Result Resultado;
            public TimeSpan Duracao;
            public string MensagemErro;
        }

        /// <summary>
        /// Executa uma etapa do detalhamento 3D registrando resultado, duração e erro (se houver).
        /// </summary>
        private EtapaInfo _ExecutarEtapa(string nome, Func<Result> acao)
        {
            // Nome is set before the step runs, so a step that throws is still reported under its
            // name.
            var info = new EtapaInfo { Nome = nome };
            var sw = Stopwatch.StartNew();
            try
            {
                // A step that returns normally keeps its own Result, including Cancelled, which
                // the report then counts as a failure.
                info.Resultado = acao();
            }
            catch (Exception ex)
            {
                // A thrown exception is converted to Failed, so later steps still run and the
                // unlock and report code is still reached.
                info.Resultado = Result.Failed;
                info.MensagemErro = ex.Message;
            }
            sw.Stop();
            // Duracao is captured before the pause below, so the 500 ms gap between steps is not
            // included in any step's reported time.
            info.Duracao = sw.Elapsed;

            // The pause runs after every step, on both the success and the exception path, before
            // the record is returned.
            BatchLog.RespiroEntreEtapas(500);
            return info;
        }
    }
}
