/*
 * Shows the local library folder and its files, lists the project's families and view templates as
 * checkboxes, and hands the marked names to BibliotecaAction to export them. It can also load a
 * chosen folder of families into the project. The constructor builds the controls first and only
 * then fills them, because _Carregar writes into fields that _Montar creates. Each action button
 * runs its BibliotecaAction call inside a try block that sends any exception to
 * JanelaProdutividade.Erro. After every export or import, _Carregar rebuilds all three lists so
 * the window follows the new folder and project contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Biblioteca: mostra a pasta local de famílias e o que ela tem, exporta para ela as famílias
    /// e os templates de vista marcados e carrega no projeto um pacote de famílias.</summary>
    public class BibliotecaModerna : Window
    {
        /// <summary>
        /// Revit document read by every listing, export and import for the life of the window.
        /// </summary>
        private readonly Document _doc;

        private TextBlock _lblPasta;
        private ListBox _lstArquivos;
        private StackPanel _stkFamilias, _stkTemplates;

        public BibliotecaModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Carregar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Biblioteca",
                "Biblioteca local de famílias e templates do Artemis.", out StackPanel rodape);

            StackPanel bib = JanelaProdutividade.Card(corpo, "Pasta da biblioteca");
            // The folder path is read once here; _Carregar refreshes the file list but never this
            // label.
            _lblPasta = JanelaProdutividade.Texto(BibliotecaAction.PastaBiblioteca());
            _lblPasta.Foreground = ProdutividadeUI.TextoDica();
            bib.Children.Add(_lblPasta);
            _lstArquivos = new ListBox { Height = 160, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            bib.Children.Add(_lstArquivos);

            StackPanel fam = JanelaProdutividade.Card(corpo, "Famílias do projeto");
            _stkFamilias = new StackPanel();
            fam.Children.Add(new ScrollViewer { MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _stkFamilias });
            Button btnFam = ProdutividadeUI.BotaoSecundario("Exportar marcadas para a biblioteca", 280);
            btnFam.HorizontalAlignment = HorizontalAlignment.Left;
            btnFam.Click += (s, e) => _ExportarFamilias();
            fam.Children.Add(btnFam);

            StackPanel tpl = JanelaProdutividade.Card(corpo, "Templates de vista");
            _stkTemplates = new StackPanel();
            tpl.Children.Add(new ScrollViewer { MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _stkTemplates });
            Button btnTpl = ProdutividadeUI.BotaoSecundario("Exportar marcados (" + BibliotecaAction.ARQUIVO_TEMPLATES + ")", 280);
            btnTpl.HorizontalAlignment = HorizontalAlignment.Left;
            btnTpl.Click += (s, e) => _ExportarTemplates();
            tpl.Children.Add(btnTpl);

            Button btnImp = ProdutividadeUI.BotaoVerde("Importar pacote…", 180);
            btnImp.Click += (s, e) => _ImportarPacote();
            rodape.Children.Add(btnImp);
        }

        /// <summary>
        /// Clears and refills the file list, the family checkboxes and the template checkboxes from
        /// the current folder and document. Clearing first matters because this runs again after
        /// each action, and without it every refresh would append duplicates. When the folder
        /// yields no files, a placeholder line is added so the list is never blank.
        /// </summary>
        private void _Carregar()
        {
            try
            {
                _lstArquivos.Items.Clear();
                foreach (string a in BibliotecaAction.ListarArquivos()) _lstArquivos.Items.Add(a);
                if (_lstArquivos.Items.Count == 0) _lstArquivos.Items.Add("A biblioteca está vazia.");
                _stkFamilias.Children.Clear();
                foreach (string f in BibliotecaAction.ListarFamilias(_doc)) _stkFamilias.Children.Add(JanelaProdutividade.Marcador(f, false, f));
                _stkTemplates.Children.Clear();
                foreach (string t in BibliotecaAction.ListarTemplates(_doc)) _stkTemplates.Children.Add(JanelaProdutividade.Marcador(t, false, t));
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        /// <summary>
        /// Collects the Tag of every checked CheckBox in the panel, cast to string. Children that
        /// are not a CheckBox are ignored, and the IsChecked == true test treats the indeterminate
        /// (null) state as unmarked.
        /// </summary>
        private static List<string> _Marcados(StackPanel stk) =>
            stk.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();

        private void _ExportarFamilias()
        {
            try
            {
                List<string> nomes = _Marcados(_stkFamilias);
                if (nomes.Count == 0) { MessageBox.Show("Marque ao menos uma família.", "ArtemisX"); return; }
                List<string> gravados = BibliotecaAction.ExportarFamilias(_doc, nomes);
                // Compares written against requested: 5 marked and 4 written reads "4 de 5", so a
                // partial export is visible to the user.
                JanelaProdutividade.Concluido(gravados.Count + " de " + nomes.Count + " família(s) gravada(s) na biblioteca.");
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _ExportarTemplates()
        {
            try
            {
                List<string> nomes = _Marcados(_stkTemplates);
                if (nomes.Count == 0) { MessageBox.Show("Marque ao menos um template.", "ArtemisX"); return; }
                // ExportarTemplates reports only success or failure, so the success message counts
                // the marked names rather than templates actually written. A false result shows
                // the explanation below instead.
                if (BibliotecaAction.ExportarTemplates(_doc, nomes))
                    JanelaProdutividade.Concluido(nomes.Count + " template(s) gravado(s) em " + BibliotecaAction.ARQUIVO_TEMPLATES + ".");
                else
                    MessageBox.Show("Não foi possível exportar os templates (é preciso um template de projeto padrão no Revit).", "ArtemisX");
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        /// <summary>
        /// Asks for a folder with the WinForms folder dialog, and any result other than OK, such as
        /// cancel, returns without touching the project. The returned count is shown and the lists
        /// are refreshed.
        /// </summary>
        private void _ImportarPacote()
        {
            try
            {
                var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Pasta do pacote de famílias (.rfa)" };
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                int n = BibliotecaAction.ImportarPacote(_doc, dlg.SelectedPath);
                JanelaProdutividade.Concluido(n + " família(s) carregada(s) no projeto.");
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
