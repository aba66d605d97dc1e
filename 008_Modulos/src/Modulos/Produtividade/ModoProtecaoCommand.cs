/*
 * Revit command that opens the ModoProtecaoModerna window modally after AcessoManager.EhPlanoDev()
 * passes. If the check fails, it shows a plugin-update dialog and returns Failed.
 */
using System;
using Artemis.Acesso;
using Artemis.FrontEnd.Produtividade;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ModoProtecaoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("RaltaTix") { TitleAutoPrefix = false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" }.Show();
                return Result.Failed;
            }
            try
            {
                // Only the UIApplication is passed, so this command reads no active document
                // before the window opens.
                var w = new ModoProtecaoModerna(data.Application);
                w.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("RaltaTix — Modo Proteção", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
