/*
 * Runs a Revit external command that first checks AcessoManager.EhPlanoDev and, if that passes,
 * opens MainWindowCP for the active document without waiting for it to close.
 */
using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarPranchasFE;
using Artemis.FrontEnd;

namespace CriarPranchas_FrontEnd
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command, and Execute
    /// starts none itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CriarPranchas : IExternalCommand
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
                // Cancelled tells Revit the command did nothing, and no window is created on this
                // path.
                return Result.Cancelled;
            }

            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var document = uidoc.Document;

            MainWindowCP window = new MainWindowCP(document, uidoc);
            // Show is modeless, so Execute returns Succeeded right away while the window stays
            // open and does its own work later.
            window.Show();

            return Result.Succeeded;
        }
    }
}
