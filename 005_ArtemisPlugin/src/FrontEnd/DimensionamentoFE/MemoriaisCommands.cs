/*
 * Two Revit commands that pass the plan check and then open the same memorial dialog on the active
 * document, the calculation command passing true and the descriptive one false; any exception is
 * shown in a TaskDialog and returns Failed.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using DimensionamentoArtemis.Memoriais;

namespace DimensionamentoArtemis
{
    // ── MEMORIAL DE CÁLCULO ───────────────────────────────
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class MemorialCalculoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            // On failure the command returns Cancelled before the document is read.
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            try
            {
                // ActiveUIDocument.Document is read inside the try, so an exception there, such as
                // a null reference when no document is active, is reported instead of escaping to
                // Revit.
                new Artemis.FrontEnd.Dimensionamento.MemorialModerna(data.Application.ActiveUIDocument.Document, true).ShowDialog();
                // Succeeded follows the closing of the dialog, whatever the user did in it.
                return Result.Succeeded;
            }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Memorial de Cálculo", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }

    // ── MEMORIAL DESCRITIVO ───────────────────────────────
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class MemorialDescritivoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            try
            {
                // Identical to the calculation command except for the false argument and the error
                // title.
                new Artemis.FrontEnd.Dimensionamento.MemorialModerna(data.Application.ActiveUIDocument.Document, false).ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Memorial Descritivo", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }
}
