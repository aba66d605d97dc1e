/*
 * Revit external command that opens the export window. If AcessoManager.EhPlanoDev returns false,
 * it shows a notice and returns Failed without opening anything. Otherwise it stores the
 * UIApplication in SketchfabSession.UiApp and shows SketchfabWindow modally for the active
 * document. Any exception is shown in a dialog and the command returns Failed.
 */
using System;
using Artemis.Acesso;
using Artemis.FrontEnd.Exportar;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExportarSketchfab
{
    /// <summary>Botão "Sketchfab" (cmdExportarSketchfab): abre a SketchfabWindow (modal: a exportação .glb roda nela).</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Exportar : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog.Show("Artemis", "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example");
                return Result.Failed;
            }
            try
            {
                SketchfabSession.UiApp = data.Application;
                // ShowDialog blocks until the window closes, so Succeeded is returned only after
                // the user has finished with it.
                new SketchfabWindow(data.Application.ActiveUIDocument.Document).ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Artemis — Sketchfab", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
