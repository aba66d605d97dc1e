/*
 * Asks the user for a new name, renames the Family that owns the selected entry's first symbol
 * inside a transaction, then recollects the families and refreshes and reselects the ListBox
 * through the ImportarFamiliaAction helpers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Ação para renomear uma família
    /// </summary>
    public static class RenomearFamiliaAction
    {
        /// <summary>
        /// Renomeia a família selecionada
        /// </summary>
        public static void Execute(Document doc, System.Windows.Window window, FamiliaInfo famSelecionada, ref List<FamiliaInfo> familias, System.Windows.Controls.ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            // Without a selection there is no symbol id to resolve, so the user is warned and
            // nothing changes.
            if (famSelecionada == null)
            {
                TaskDialog.Show("Aviso", "Selecione uma família primeiro.");
                return;
            }

            try
            {
                // Pede novo nome ao usuário
                string novoNome = DialogHelper.PedirTexto("Renomear Familia", "Novo nome:", famSelecionada.Nome);

                // A blank answer, and an unchanged name, end without opening a transaction. The
                // equality check is case-sensitive, so a change of case alone still renames.
                if (string.IsNullOrWhiteSpace(novoNome))
                    return;

                if (novoNome == famSelecionada.Nome)
                    return;

                // A stale id that no longer resolves to a FamilySymbol returns silently.
                var sym = doc.GetElement(famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                if (sym == null)
                    return;

                using (Transaction trans = new Transaction(doc, "Renomear Familia"))
                {
                    trans.Start();

                    // If Revit rejects the name, the exception skips Commit and is reported by the
                    // catch below.
                    sym.Family.Name = novoNome;

                    trans.Commit();
                }

                // Atualiza lista
                familias = ColetarFamiliasAction.Execute(doc);
                // The same category filter is reused, so the renamed family appears only if its
                // category still matches.
                ImportarFamiliaAction.AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);

                // Seleciona a renomeada na lista
                if (lstFamilias != null)
                {
                    ImportarFamiliaAction.SelecionarNaLista(lstFamilias, novoNome);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Erro", $"Erro ao renomear família: {ex.Message}");
            }
        }
    }
}
