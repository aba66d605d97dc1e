/*
 * Revit command that opens the main hydraulic-sizing window on the active document once the plan
 * check passes; otherwise it shows an update prompt and cancels.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.DimensionamentoFE;

namespace DimensionamentoHidraulico_FrontEnd
{
    /// <summary>
    /// Comando externo do Revit para abrir a janela principal de Dimensionamento Hidráulico.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DimensionamentoHidraulico_FrontEnd : IExternalCommand
    {
        /// <summary>
        /// Executa o comando de dimensionamento hidráulico.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Access gate: when the check fails, the command returns Cancelled before touching the
            // document, so no window is created.
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document activeDoc = uidoc.Document;
            // The window receives both the Document and the UIDocument; Succeeded is returned
            // right after Show returns, without waiting on any result from the window.
            MainWindowDH mainWindow = new MainWindowDH(activeDoc, uidoc);
            mainWindow.Show();
            return Result.Succeeded;
        }
    }
}
