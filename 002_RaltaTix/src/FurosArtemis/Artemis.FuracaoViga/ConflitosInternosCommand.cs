/*
 * Revit command that opens the internal pipe-conflict window for the active document, but only if
 * the access check passes; otherwise it shows an update notice and returns Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Furos;
using Artemis.Acesso;

namespace FurosArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ConflitosInternosCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("ArtemisX") {
                    TitleAutoPrefix = false,
                    MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://www.plugin-vendor.example"
                }.Show();
                return Result.Cancelled;
            }

            try
            {
                var ui = new ConflitosInternosModerna(data.Application.ActiveUIDocument);
                // Any exception from building or showing the window is reported in a dialog and
                // returns Failed instead of reaching Revit.
                ui.ShowDialog();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                TaskDialog.Show("ArtemisX — Conflitos Internos", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
