/*
 * Lets the user pick one .rfa file, loads it into the Revit document inside a transaction, then
 * copies the file into a per-user ApplicationData\Artemis\Familias folder under the loaded
 * family's name. After that it rebuilds the caller's family list, refills the ListBox with only
 * the families whose first symbol matches the category filter, and selects the new family. The
 * window is minimized during the load and restored on the failure, success and exception paths.
 * AtualizarListaFamilias and SelecionarNaLista are public so the rename action can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Ação para importar uma família (.rfa) para o projeto
    /// </summary>
    public static class ImportarFamiliaAction
    {
        /// <summary>
        /// Abre o seletor de arquivos (apenas .rfa), carrega no projeto e copia para o AppData
        /// </summary>
        public static void Execute(Document doc, System.Windows.Window window, ref List<FamiliaInfo> familias, System.Windows.Controls.ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            try
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Selecionar Família do Revit",
                    Filter = "Arquivos de Familia do Revit (*.rfa)|*.rfa",
                    Multiselect = false
                };

                // ShowDialog returns a nullable bool, so only an explicit true goes on; cancelling
                // or closing returns before the window or document is touched.
                if (openDialog.ShowDialog() != true)
                    return;

                string caminhoFamilia = openDialog.FileName;

                // Minimiza janela
                window.WindowState = System.Windows.WindowState.Minimized;

                // Carrega a família no documento
                using (Transaction trans = new Transaction(doc, "Importar Familia"))
                {
                    trans.Start();

                    Family familiaCarregada;
                    bool sucesso = doc.LoadFamily(caminhoFamilia,
                        new FamilyLoadOptions(),
                        out familiaCarregada);

                    // On failure the transaction is rolled back so nothing stays half loaded, and
                    // the window is restored before the dialog so the message is visible.
                    if (!sucesso || familiaCarregada == null)
                    {
                        trans.RollBack();
                        window.WindowState = System.Windows.WindowState.Normal;
                        TaskDialog.Show("Erro", "Não foi possivel carregar a família.");
                        return;
                    }

                    // Committing before the list is rebuilt lets ColetarFamiliasAction find the
                    // family that was just loaded.
                    trans.Commit();

                    // Copia também para o AppData (mantém biblioteca local atualizada)
                    try
                    {
                        string appDataPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Artemis", "Familias");
                        Directory.CreateDirectory(appDataPath);
                        // The cache name comes from the family name, not the source file name,
                        // with invalid characters replaced; for example "Tubo:50" becomes
                        // "Tubo_50.rfa", and an existing file with that name is overwritten.
                        string nomeNoAppData = NomeArquivoSeguro(familiaCarregada.Name) + ".rfa";
                        string destLocal = Path.Combine(appDataPath, nomeNoAppData);
                        File.Copy(caminhoFamilia, destLocal, true);
                    }
                    catch (Exception) { /* Mantém o que já existia, ignora erro do Copy */ }

                    // Atualiza lista
                    familias = ColetarFamiliasAction.Execute(doc);
                    // familias is passed by ref, so the caller's variable now holds the freshly
                    // collected list.
                    AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);

                    // Nome da família carregada
                    string nomeFamilia = familiaCarregada.Name;

                    // Seleciona na lista
                    SelecionarNaLista(lstFamilias, nomeFamilia);

                    // Restaura janela
                    window.WindowState = System.Windows.WindowState.Normal;
                    // Activate brings the restored window back to the front before the success
                    // dialog appears.
                    window.Activate();

                    TaskDialog.Show("Sucesso", $"Família '{nomeFamilia}' importada com sucesso!");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the load, the copy setup or the list refresh ends here, and
                // the window is restored so the user is not left with it minimized.
                window.WindowState = System.Windows.WindowState.Normal;
                TaskDialog.Show("Erro", $"Erro ao importar família:\n{ex.Message}");
            }
        }

        public static void AtualizarListaFamilias(Document doc, List<FamiliaInfo> familias, System.Windows.Controls.ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            // A null ListBox means there is nothing to refresh, so the list is left untouched.
            if (lstFamilias == null) return;

            lstFamilias.Items.Clear();

            foreach (var f in familias)
            {
                // The category is read from the first symbol, so a family without one can never
                // match the filter.
                if (f.PrimeiroSimboloId == null) continue;

                var sym = doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                // If the id does not resolve to a FamilySymbol, or the symbol has no category, the
                // null-conditional chain yields null, and null never equals the filter value.
                long? catId = sym?.Category?.Id?.ValorId();
                if (catId == (long)categoriaFiltro)
                    lstFamilias.Items.Add(f.Nome);
            }
        }

        public static void SelecionarNaLista(System.Windows.Controls.ListBox lstFamilias, string nome)
        {
            if (lstFamilias == null) return;

            for (int i = 0; i < lstFamilias.Items.Count; i++)
            {
                // The match is an exact, case-sensitive comparison of the displayed text, and only
                // the first match is selected.
                if (lstFamilias.Items[i].ToString() == nome)
                {
                    lstFamilias.SelectedIndex = i;
                    break;
                }
            }
        }

        private static string NomeArquivoSeguro(string nome)
        {
            // A null or empty name falls back to "familia", so the cache file is never just
            // ".rfa".
            if (string.IsNullOrEmpty(nome))
                return "familia";
            char[] invalidos = Path.GetInvalidFileNameChars();
            char[] chars = nome.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Each invalid character is replaced in place with '_', so the result keeps the
                // same length as the name.
                if (Array.IndexOf(invalidos, chars[i]) >= 0)
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
