/*
 * Builds the Versões window, which saves copies of the model as versions on named branches and
 * lists them. _Carregar gets the versions from VersoesAction.Listar, newest first. It rebuilds the
 * branch choices from the branches in use plus the default, keeps whatever branch text was there,
 * and fills the list. _Salvar calls VersoesAction.Salvar, which saves the document and copies the
 * file. It then clears the description and reloads, so the new version appears at the top.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Versoes;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Versões: salva uma versão do modelo com descrição num ramo e lista as versões
    /// (ramo, data, tamanho e versão anterior).</summary>
    public class VersoesModerna : Window
    {
        private readonly Document _doc;

        private TextBox _txtDescricao;
        private ComboBox _cbBranch;
        private TextBlock _lblPasta;
        private ListBox _lstVersoes;

        public VersoesModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Carregar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Versões",
                "Guarda cópias do modelo salvo, com descrição, por ramo.", out StackPanel rodape);

            StackPanel nova = JanelaProdutividade.Card(corpo, "Nova versão");
            _txtDescricao = JanelaProdutividade.Campo(nova, "Descrição", ProdutividadeUI.TextBoxModerno());
            _cbBranch = JanelaProdutividade.Campo(nova, "Ramo (escolha ou digite um novo)", ProdutividadeUI.ComboBoxModerno());
            // Editable so a new branch name can be typed. _cbBranch.Text, not the selected item,
            // is what _Salvar passes on.
            _cbBranch.IsEditable = true;
            _lblPasta = JanelaProdutividade.Texto();
            _lblPasta.Foreground = ProdutividadeUI.TextoDica();
            nova.Children.Add(_lblPasta);

            StackPanel lst = JanelaProdutividade.Card(corpo, "Versões salvas");
            _lstVersoes = new ListBox { Height = 300, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            lst.Children.Add(_lstVersoes);

            Button btn = ProdutividadeUI.BotaoVerde("Salvar versão", 160);
            btn.Click += (s, e) => _Salvar();
            rodape.Children.Add(btn);
        }

        private void _Carregar()
        {
            try
            {
                var versoes = VersoesAction.Listar(_doc);
                // The branch text is captured before the items are cleared and is restored
                // afterwards, so reloading after a save keeps the branch the user was on.
                string atual = _cbBranch.Text;
                _cbBranch.Items.Clear();
                // Appending BRANCH_PADRAO offers the default branch even when no version exists.
                // Distinct removes the repeat when it is already in use.
                foreach (string b in versoes.Select(v => v.Branch).Append(VersoesAction.BRANCH_PADRAO).Distinct())
                    _cbBranch.Items.Add(b);
                // An empty branch field falls back to the default "principal".
                _cbBranch.Text = string.IsNullOrWhiteSpace(atual) ? VersoesAction.BRANCH_PADRAO : atual;
                // An empty PathName means the project has never been saved, and
                // VersoesAction.Listar then returns no versions.
                _lblPasta.Text = string.IsNullOrWhiteSpace(_doc.PathName)
                    ? "Salve o projeto (.rvt) para criar versões."
                    : "Pasta: " + VersoesAction.PastaVersoes(_doc);

                _lstVersoes.Items.Clear();
                foreach (Commit c in versoes)
                    _lstVersoes.Items.Add(c.Id + "  [" + c.Branch + "]  " + c.Data.ToString("dd/MM/yyyy HH:mm") + "  "
                        + (c.TamanhoBytes / 1024.0 / 1024.0).ToString("0.0") + " MB  —  " + c.Descricao
                        + (c.ParentId == null ? "" : "   (anterior: " + c.ParentId + ")"));
                // The placeholder row is added after the loop, so it appears only when the list
                // would otherwise be empty.
                if (versoes.Count == 0) _lstVersoes.Items.Add("Nenhuma versão salva.");
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Salvar()
        {
            try
            {
                // Salvar throws when the project has no saved file on disk, and the catch shows
                // that message instead of a version.
                Commit c = VersoesAction.Salvar(_doc, _txtDescricao.Text, _cbBranch.Text);
                JanelaProdutividade.Concluido("Versão " + c.Id + " salva no ramo " + c.Branch + ".");
                // Clearing the description keeps the next version from reusing the same text by
                // accident.
                _txtDescricao.Text = "";
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
