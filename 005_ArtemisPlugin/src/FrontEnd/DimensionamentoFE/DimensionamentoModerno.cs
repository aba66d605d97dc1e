/*
 * Five Revit commands that each open one sizing dialog: equivalence, rainwater, pool, sewage and
 * hot water. Each Execute first checks the plan through AcessoManager, and on failure it shows an
 * update prompt and returns Cancelled. Otherwise it creates the dialog and runs it with ShowDialog
 * inside a try. Any exception from construction or from the dialog itself is shown in a TaskDialog
 * titled after that module and becomes Failed. None of the commands reads the Revit document.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace DimensionamentoArtemis
{
    // 1. EQUIVALÊNCIA
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class EquivalenciaCommand : IExternalCommand
    {
        /// <summary>
        /// ShowDialog blocks until the dialog closes, so Succeeded only follows a closed dialog,
        /// whatever result the dialog ended with.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            // The gate sits outside the try, so the error handler below covers only the dialog's
            // creation and run.
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            // Only the exception's Message reaches the user, and the title names the module, so a
            // failure can be traced to its dialog.
            try { new Artemis.FrontEnd.Dimensionamento.EquivalenciaModerna().ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Equivalência", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }

    // 2. PLUVIAL
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class PluvialCommand : IExternalCommand
    {
        /// <summary>
        /// With TransactionMode.Manual, Revit starts no transaction around Execute, so a model edit
        /// made from a dialog would have to open its own Transaction.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            // Same sequence as the equivalence command, with the rainwater dialog and its own
            // error title.
            try { new Artemis.FrontEnd.Dimensionamento.PluvialModerna().ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Pluvial", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }

    // 3. PISCINA
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class PiscinaCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            // Pool variant of the same gate, dialog and error handling.
            try { new Artemis.FrontEnd.Dimensionamento.PiscinaModerna().ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Piscina", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }

    // 4. ESGOTO
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class EsgotoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            // Sewage variant; a failure here is reported under the sewage title.
            try { new Artemis.FrontEnd.Dimensionamento.EsgotoModerna().ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Esgoto", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }

    // 5. ÁGUA QUENTE
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class AguaQuenteCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                TaskDialog td = new TaskDialog("ArtemisX") { TitleAutoPrefix=false, MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example" };
                td.Show();
                return Result.Cancelled;
            }

            // Hot-water variant of the same sequence: gate, modal dialog, and Failed on any
            // exception.
            try { new Artemis.FrontEnd.Dimensionamento.AguaQuenteModerna().ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { TaskDialog.Show("ArtemisX — Água Quente", "Erro:\n" + ex.Message); return Result.Failed; }
        }
    }
}
