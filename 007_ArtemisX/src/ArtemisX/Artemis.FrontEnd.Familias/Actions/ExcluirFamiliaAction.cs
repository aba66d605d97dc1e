/*
 * Removes the selected family from the project after a Yes/No confirmation. It finds the family by
 * exact name and deletes each of its type ids inside one transaction. It then reloads the caller's
 * list through the ref parameter and refreshes the ListBox. Errors are shown in a dialog and are
 * not rethrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para excluir familia.
/// </summary>
public static class ExcluirFamiliaAction
{
    public static void Execute(
        Document doc,
        FamiliaInfo famSelecionada,
        ref List<FamiliaInfo> familias,
        System.Windows.Controls.ListBox lstFamilias,
        BuiltInCategory categoriaFiltro)
    {
        if (famSelecionada == null)
        {
            TaskDialog.Show("Aviso", "Selecione uma família primeiro.");
            return;
        }

        try
        {
            // Confirmar exclusao
            var result = TaskDialog.Show("Confirmar Exclusao",
                "Tem certeza que deseja excluir a família '" + famSelecionada.Nome + "'?\n\nEsta ação nao pode ser desfeita!",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);

            // Any answer other than Yes, including closing the dialog, cancels.
            if (result != TaskDialogResult.Yes)
                return;

            // The lookup uses the current name in the document and a case-sensitive match, and a
            // family that is no longer there ends the action silently.
            var fam = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Family))
                .Cast<Autodesk.Revit.DB.Family>()
                .FirstOrDefault(f => f.Name == famSelecionada.Nome);

            if (fam == null)
                return;

            // The ids are copied to a list before any deletion starts.
            var symbols = fam.GetFamilySymbolIds().ToList();

            using (var t = new Transaction(doc, "Excluir Familia"))
            {
                // All deletions share one transaction, so they form a single undo step.
                t.Start();
                foreach (var symId in symbols)
                {
                    doc.Delete(symId);
                }
                t.Commit();
            }

            // The rebuilt list keeps only annotation families.
            familias = ColetarFamiliasAction.Execute(doc);
            ImportarFamiliaAction.AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Erro", "Erro ao excluir família: " + ex.Message);
        }
    }
}
