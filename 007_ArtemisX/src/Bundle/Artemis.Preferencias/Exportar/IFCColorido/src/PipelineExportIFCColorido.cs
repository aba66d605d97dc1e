/*
 * Colors pipes in a Revit transaction, exports the model to IFC, then rolls back, so the colors
 * exist only for the export. The two public entry points differ only in the colorizer they pass:
 * one colors by system, the other by pipe type. Both forward to _Executar, which returns true only
 * when the export reports success. Argument errors throw, while other failures are logged and
 * returned as false.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    public static class PipelineExportIFCColorido
    {
        public static bool ExecutarPorSistema(
            Document doc,
            View3D vista3D,
            List<SistemaInfo> sistemas,
            string caminhoIfcSaida,
            Action<string> onLog = null,
            IFCExportConfig config = null)
        {
            // The lambda captures the system list, so _Executar runs the colorizer without knowing
            // how the pipes are grouped.
            return _Executar(doc, vista3D, caminhoIfcSaida, onLog, config,
                (d, log) => ColorizadorPipes.AplicarPorSistema(d, sistemas, log));
        }

        public static bool ExecutarPorFamilia(
            Document doc,
            View3D vista3D,
            List<TipoTuboInfo> tipos,
            string caminhoIfcSaida,
            Action<string> onLog = null,
            IFCExportConfig config = null)
        {
            return _Executar(doc, vista3D, caminhoIfcSaida, onLog, config,
                (d, log) => ColorizadorPipes.AplicarPorFamilia(d, tipos, log));
        }

        private static bool _Executar(
            Document doc,
            View3D vista3D,
            string caminhoIfc,
            Action<string> onLog,
            IFCExportConfig config,
            Action<Document, Action<string>> aplicarColorizacao)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(caminhoIfc))
                throw new ArgumentException("Caminho IFC obrigatorio.", nameof(caminhoIfc));

            var sucesso = false;
            // A no-op logger means the later log calls need no null checks.
            Action<string> log = onLog ?? (_ => { });

            using (var t = new Transaction(doc, "ArtemisX — IFC Colorido"))
            {
                try
                {
                    t.Start();

                    try
                    {
                        aplicarColorizacao(doc, log);
                    }
                    catch (Exception ex)
                    {
                        log($"[Pipeline] Falha ao colorizar: {ex.Message}");
                        // If colorizing fails, the transaction rolls back at once and the method
                        // returns false without trying the export.
                        t.RollBack();
                        return false;
                    }

                    try
                    {
                        // A null config selects the exporter's default settings path.
                        sucesso = config != null
                            ? ExportadorIFCConfig.ExportarComConfig(doc, vista3D, caminhoIfc, log, config)
                            : ExportadorIFCConfig.Exportar(doc, vista3D, caminhoIfc, log);
                    }
                    catch (Exception ex)
                    {
                        log($"[Pipeline] Exportacao IFC lancou excecao: {ex.Message}");
                        // An export exception counts as failure, but the finally block still runs
                        // to discard the colors.
                        sucesso = false;
                    }
                }
                catch (Exception ex)
                {
                    log($"[Pipeline] Erro inesperado: {ex.Message}");
                    sucesso = false;
                }
                finally
                {
                    try
                    {
                        // No Commit is ever called, so on every path where Start succeeded, any
                        // colors applied are undone here. The HasEnded check skips a second
                        // rollback after the early return above.
                        if (t.HasStarted() && !t.HasEnded())
                            t.RollBack();
                    }
                    catch (Exception ex)
                    {
                        log($"[Pipeline] Aviso: rollback falhou — {ex.Message}");
                    }
                }
            }

            return sucesso;
        }
    }
}
