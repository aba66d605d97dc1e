/*
 * Runs the view-detailing command behind the same access check. It shows MainWindowDV modally and
 * continues only when ExecutarDetalhamento is set and at least one view was picked. It then
 * applies per-view template overrides in one transaction, applies annotation settings temporarily,
 * and imports chosen templates from a sidecar .rvt file. Finally it hands the views to
 * Detalhamento.Execute. Nested finally blocks restore the annotation settings and clear the
 * window's temporary import, and any exception is shown in a dialog and returns Result.Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DetalharVistas;
using Artemis.FrontEnd.DetalharVistasFE;

namespace DetalharVistas_FrontEnd
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DetalharVistas_FrontEnd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("ArtemisX")
                {
                    TitleAutoPrefix = false,
                    MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example"
                }.Show();
                return Result.Cancelled;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var document = uidoc.Document;

            MainWindowDV window = new MainWindowDV(document, uidoc);
            // ShowDialog blocks, so every window property read below reflects its state after it
            // closed.
            window.ShowDialog();

            if (!window.ExecutarDetalhamento)
            {
                // When the window did not ask for detailing, the command ends as Succeeded with
                // the document unchanged.
                return Result.Succeeded;
            }

            List<ElementId> vistas = window.VistasSelecionadas;
            // A null or empty selection also ends as Succeeded before any transaction or import.
            if (vistas == null || vistas.Count == 0) return Result.Succeeded;

            try
            {
                try
                {
                    // Aplica overrides de modelo de vista das ongles Vistas (mapa viewId→templateName)
                    var overrides = window.OverridesModeloVista;
                    if (overrides != null && overrides.Count > 0)
                    {
                        // Templates are collected once before the loop and matched by Name, so
                        // repeated names resolve to the first one in collector order.
                        var templatesDoc = new FilteredElementCollector(document)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => v.IsTemplate)
                            .ToList();

                        // All overrides commit together before detailing, and an exception inside
                        // leaves the transaction uncommitted when using disposes it.
                        using (Transaction tx = new Transaction(document, "ArtemisX — Aplicar Modelos de Vista"))
                        {
                            tx.Start();
                            foreach (var kv in overrides)
                            {
                                var view = document.GetElement(
                                    Autodesk.Revit.DB.ElementIdCompat.DeId(kv.Key)) as View;
                                // Keys pass through ElementIdCompat.DeId, and a key that yields no
                                // View is skipped.
                                if (view == null) continue;
                                string templateName = kv.Value;

                                Parameter param = view.get_Parameter(
                                    Autodesk.Revit.DB.BuiltInParameter.VIEW_TEMPLATE);
                                if (param == null) continue;

                                if (string.IsNullOrEmpty(templateName))
                                {
                                    // A null or empty template name clears the view's template: a
                                    // value of "" removes whatever template the view had.
                                    param.Set(ElementId.InvalidElementId);
                                }
                                else
                                {
                                    var tpl = templatesDoc.FirstOrDefault(
                                        t => t.Name == templateName);
                                    // A name with no matching template leaves the parameter as it
                                    // was, without an error.
                                    if (tpl != null) param.Set(tpl.Id);
                                }
                            }
                            tx.Commit();
                        }
                    }

                    var detalharVistas = new Detalhamento();
                    detalharVistas.VistasParaDetalhar = vistas;
                    detalharVistas.TelaPreAberta = window.TelaPreAberta;

                    // Aplica configuracoes de anotacao temporarias e importa os
                    // templates .rvt escolhidos. As alteracoes de anotacao sao
                    // temporarias — restauradas no finally apos o detalhamento.
                    bool anotacaoAplicada = false;
                    // This finally calls Restaurar even when the import or detailing throws. It
                    // does so only if AplicarTemporariamente completed, which anotacaoAplicada
                    // records.
                    try
                    {
                        if (window.ConfigTemporaria != null)
                        {
                            window.ConfigTemporaria.AplicarTemporariamente();
                            anotacaoAplicada = true;
                        }

                        // Importa templates escolhidos do sidecar antes do detalhamento,
                        // assim o engine pode acha-los no documento bound.
                        if (!string.IsNullOrEmpty(window.RvtSidecarImportado) &&
                            window.NomesTemplatesImportados != null &&
                            window.NomesTemplatesImportados.Count > 0 &&
                            System.IO.File.Exists(window.RvtSidecarImportado))
                        {
                            // The import runs only when the sidecar path exists on disk and at
                            // least one template name was chosen. Its failures are swallowed so
                            // detailing still proceeds.
                            try
                            {
                                Artemis.FrontEnd.Familias.Actions.ImportarTemplatesAction.Execute(
                                    document,
                                    window.RvtSidecarImportado,
                                    window.NomesTemplatesImportados);
                            }
                            catch (Exception) { /* best-effort */ }
                        }

                        // The message Detalhamento writes goes into this local and is not copied
                        // to the command's message.
                        var mensagemDetalhamento = "";
                        // Detalhamento's Result becomes the command's Result, and both finally
                        // blocks run before it reaches Revit.
                        return detalharVistas.Execute(commandData, ref mensagemDetalhamento, elements);
                    }
                    finally
                    {
                        if (anotacaoAplicada)
                        {
                            // Errors from Restaurar are swallowed so they cannot replace the
                            // detailing result or an exception already in flight.
                            try { window.ConfigTemporaria.Restaurar(); } catch { }
                        }
                    }
                }
                finally
                {
                    // Runs after the annotation restore on every path past the selection check,
                    // including when detailing throws.
                    window.LimparTmpImportado();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the overrides transaction, detailing or LimparTmpImportado end
                // here as Failed.
                TaskDialog.Show("ArtemisX - Detalhar Vistas", "Erro ao detalhar: " + ex.Message);
                return Result.Failed;
            }
        }
    }
}
