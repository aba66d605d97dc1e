/*
 * Duplicates the selected family under a name the user types: it opens the family in the family
 * editor, saves it as an .rfa in the temp folder, and loads that file back into the project inside
 * a transaction. It then rebuilds the caller's family list with ColetarFamiliasAction, which is
 * why the list is passed by ref, and hands the new list and the new name to ImportarFamiliaAction.
 * The window is minimized while the editor is in use and restored at the end or on error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para copiar familia.
/// </summary>
public static class CopiarFamiliaAction
{
    public static void Execute(
        Document doc,
        Window window,
        FamiliaInfo famSelecionada,
        ref List<FamiliaInfo> familias,
        ListBox lstFamilias,
        BuiltInCategory categoriaFiltro)
    {
        if (famSelecionada == null)
        {
            TaskDialog.Show("Aviso", "Selecione uma família primeiro.");
            return;
        }

        try
        {
            // Pede o nome da nova familia
            string novoNome = DialogHelper.PedirTexto(
                "Copiar Familia",
                "Nome da copia:",
                famSelecionada.Nome + " - Copia");

            // A blank or whitespace-only name ends the action with nothing changed.
            if (string.IsNullOrWhiteSpace(novoNome))
                return;

            // Verifica se ja existe
            if (familias.Any(f => f.Nome == novoNome))
            {
                // The check above uses ==, which is ordinal and case-sensitive and only sees the
                // cached list, so "Fam A" and "fam a" are treated as different names.
                TaskDialog.Show("Aviso", "JÁ existe uma família chamada '" + novoNome + "'.");
                return;
            }

            window.WindowState = System.Windows.WindowState.Minimized;

            // Abre a familia para edicao
            var symbol = doc.GetElement(famSelecionada.PrimeiroSimboloId) as FamilySymbol;
            // If the element at PrimeiroSimboloId is not a FamilySymbol, the exception falls into
            // the catch, which restores the window and shows the message.
            var familyDoc = doc.EditFamily(symbol.Family);

            if (familyDoc != null)
            {
                // Salva a familia como nova
                string tempPath = Path.Combine(Path.GetTempPath(), novoNome + ".rfa");
                // The temp file takes the new name so the loaded copy is named after it, and
                // overwrite stops a leftover file with the same name from blocking the save.
                var saveAsOptions = new SaveAsOptions { OverwriteExistingFile = true };

                familyDoc.SaveAs(tempPath, saveAsOptions);
                // Closing without saving leaves the source family as it was, so the copy exists
                // only in the temp file.
                familyDoc.Close(false);

                // Carrega a nova familia no projeto
                using (var t = new Transaction(doc, "Copiar Familia"))
                {
                    t.Start();
                    // LoadFamily changes the project, so it must run inside the transaction
                    // started above.
                    doc.LoadFamily(tempPath, new FamilyLoadOptions(), out var newFam);
                    t.Commit();
                }

                // Remove arquivo temporario
                try { File.Delete(tempPath); } catch { }

                // Atualiza a lista
                familias = ColetarFamiliasAction.Execute(doc);
                ImportarFamiliaAction.AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);
                ImportarFamiliaAction.SelecionarNaLista(lstFamilias, novoNome);
            }

            // This runs even when EditFamily returned null, so the window always comes back.
            window.WindowState = System.Windows.WindowState.Normal;
            window.Activate();
        }
        catch (Exception ex)
        {
            window.WindowState = System.Windows.WindowState.Normal;
            TaskDialog.Show("Erro", "Erro ao copiar família: " + ex.Message);
        }
    }
}
