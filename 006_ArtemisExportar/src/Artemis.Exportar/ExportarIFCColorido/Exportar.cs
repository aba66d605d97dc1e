/*
 * Runs the coloured IFC export command: it checks the access plan, then opens IFCColoridoWindow
 * modally on the active document, where the export itself happens.
 */
using System;
using Artemis.Acesso;
using Artemis.FrontEnd.Exportar;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExportarIFCColorido
{
    /// <summary>Botão "IFC Colorido" (cmdExportarIFCColorido): abre a IFCColoridoWindow (modal: a exportação roda nela).</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Exportar : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            // Without the required plan the user gets an upgrade notice and the command fails
            // before any window opens.
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog.Show("Artemis", "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example");
                return Result.Failed;
            }
            try
            {
                new IFCColoridoWindow(data.Application.ActiveUIDocument.Document).ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from opening or running the window is shown with its message and
                // reported to Revit as a failure.
                TaskDialog.Show("Artemis — IFC Colorido", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
