/*
 * Opens the sheet export window for the active document after checking the access plan, passing it
 * the list that ColetarPranchas builds. The command returns Cancelled when the project has no
 * sheets, Succeeded once the modal window closes, and Failed when the plan is missing or any
 * exception occurs, showing that exception to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Acesso;
using Artemis.FrontEnd.ExportarPranchasFE;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExportarPranchas
{
    /// <summary>Botão "Pranchas" (cmdExportarPranchas): abre MainWindowEP com as pranchas do projeto.</summary>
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
                var doc = data.Application.ActiveUIDocument.Document;
                // ColetarPranchas skips placeholder sheets and sorts by number as text, ignoring
                // case, so "A10" comes before "A2".
                var pranchas = ColetarPranchas(doc);
                // With no sheets there is nothing to export, so the window is not opened.
                if (pranchas.Count == 0)
                {
                    TaskDialog.Show("Artemis — Exportar Pranchas", "Nenhuma prancha encontrada no projeto.");
                    return Result.Cancelled;
                }
                new MainWindowEP(doc, pranchas).ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Artemis — Exportar Pranchas", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>As pranchas do projeto (sem os marcadores de posição), pela ordem do número.</summary>
        public static List<ViewSheet> ColetarPranchas(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}
