/*
 * Runs as a Revit external command that opens a modal preferences window for the active document,
 * but only when the access check passes; otherwise it shows a notice and cancels.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd;
using MainWindow = Artemis.FrontEnd.DetalharVistasFE.PreferenciasViewer;

namespace Preferencias_Detalhamento
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change made from
    /// the window must open its own.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    
    public class Preferencias_Detalhamento : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Artemis.Acesso.AcessoManager.EhPlanoDev())
            {
                TaskDialog ready = new TaskDialog("ArtemisX");
                // Stops Revit from prefixing the dialog title.
                ready.TitleAutoPrefix = false;
                ready.MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin-vendor.example";
                ready.Show();
                return Result.Cancelled;
            }

            // Requires an open document, since ActiveUIDocument is read directly.
            MainWindow mainWindow = new MainWindow(commandData.Application.ActiveUIDocument.Document);
            // Blocks until the window closes, so Succeeded is returned whatever the user did
            // there.
            mainWindow.ShowDialog();

            return Result.Succeeded;
        }
    }
}
