/*
 * Revit command that opens the ColorizarModerna window on the active document, but only when the
 * session is on the dev plan; any other session gets a message and the command returns Failed. An
 * exception while building or showing the window is shown in a dialog and also returns Failed.
 */
using System;
using Artemis.Acesso;
using Artemis.FrontEnd.Colorizar;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ColorizarCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            // EhPlanoDev needs an Ativo session whose plan is "dev" in any letter case.
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("RaltaTix") { TitleAutoPrefix = false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" }.Show();
                return Result.Failed;
            }
            try
            {
                var w = new ColorizarModerna(data.Application.ActiveUIDocument.Document);
                w.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("RaltaTix — Colorizar Tubos", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
