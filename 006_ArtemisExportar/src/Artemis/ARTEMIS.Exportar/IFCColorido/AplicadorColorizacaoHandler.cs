/*
 * Runs one pipe colouring pass inside a single Revit transaction when an ExternalEvent fires.
 * Configurar stores the document, the two colour maps keyed by system-type and type ids, the
 * target view and the mode. Execute later reads that state, hands it to AplicadorColorizacaoVistas
 * for either every template or one view, and reports success and a summary through the completion
 * callback. Configurar must run before the event is raised, and each Execute uses whatever was
 * configured last.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Handler de ExternalEvent que aplica a colorização dentro de um
    /// contexto válido da API Revit, numa única transação.
    ///
    /// Dois modos, configurados via Configurar():
    ///   - AplicadorColorizacaoVistas.AplicarEmTodosOsTemplates(doc, ...)
    ///   - AplicadorColorizacaoVistas.AplicarEmVista(doc, view, ...)
    /// </summary>
    public class AplicadorColorizacaoHandler : IExternalEventHandler
    {
        private Document _doc;
        private Dictionary<ElementId, Color> _coresSistema;
        private Dictionary<ElementId, Color> _coresTipo;
        private View _vistaAlvo;
        private bool _aplicarEmTodos;
        private Action<string> _onLog;
        private Action<bool, string> _onConcluido;   // (sucesso, resumo)

        public void Configurar(Document doc,
                                Dictionary<ElementId, Color> coresSistema,
                                Dictionary<ElementId, Color> coresTipo,
                                View vistaAlvo,
                                bool aplicarEmTodosTemplates,
                                Action<string> onLog,
                                Action<bool, string> onConcluido)
        {
            _doc = doc;
            // Null maps become empty ones so the appliers can iterate without checks, and null
            // callbacks below become no-ops for the same reason.
            _coresSistema = coresSistema ?? new Dictionary<ElementId, Color>();
            _coresTipo = coresTipo ?? new Dictionary<ElementId, Color>();
            _vistaAlvo = vistaAlvo;
            _aplicarEmTodos = aplicarEmTodosTemplates;
            _onLog = onLog ?? (_ => { });
            _onConcluido = onConcluido ?? ((_, __) => { });
        }

        public void Execute(UIApplication app)
        {
            string resumo = "OK";
            // Starts false so every path that throws reports failure; only a completed Commit sets
            // it true.
            bool sucesso = false;
            try
            {
                // Exceptions while creating or starting the transaction skip the inner catch and
                // reach the outer one, where they are reported as "Erro externo".
                using (Transaction tx = new Transaction(_doc, "ArtemisX — Colorizar"))
                {
                    tx.Start();
                    try
                    {
                        // All-templates mode takes precedence over a target view. With neither,
                        // nothing is changed, but the empty transaction is still committed and
                        // reported as success.
                        if (_aplicarEmTodos)
                        {
                            int n = AplicadorColorizacaoVistas.AplicarEmTodosOsTemplates(
                                _doc, _coresSistema, _coresTipo, _onLog);
                            resumo = $"Aplicado em {n} modelos de vista.";
                        }
                        else if (_vistaAlvo != null)
                        {
                            AplicadorColorizacaoVistas.AplicarEmVista(
                                _doc, _vistaAlvo, _coresSistema, _coresTipo, _onLog);
                            resumo = $"Aplicado em '{_vistaAlvo.Name ?? "?"}'.";
                        }
                        else
                        {
                            resumo = "Nenhuma vista alvo definida.";
                        }

                        tx.Commit();
                        sucesso = true;
                    }
                    catch (Exception exTx)
                    {
                        // Rolls back only while the transaction is still open, so every change
                        // from this run is discarded together.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        resumo = $"Erro: {exTx.Message}";
                        sucesso = false;
                    }
                }
            }
            catch (Exception ex)
            {
                resumo = $"Erro externo: {ex.Message}";
                sucesso = false;
            }

            // Wrapped so that an exception thrown by the caller's callback cannot escape Execute.
            try { _onConcluido?.Invoke(sucesso, resumo); } catch { }
        }

        public string GetName() => "Artemis_AplicadorColorizacao";
    }
}
