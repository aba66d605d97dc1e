/*
 * Builds an editable view of one category of a ConfiguracaoAvancada. It shows the category's
 * default value and dictionary-fallback flag, then one card per condition whose CategoriaId
 * matches it, and inside each card the "Regra" children of the condition's root group. Each
 * control writes straight into the shared model objects and then raises ConfiguracaoMudou; saving
 * is left to whoever listens. Adding or removing a condition or rule changes the model first and
 * then calls DefinirCategoria again, which clears the panel and rebuilds it entirely from the
 * model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ListaMateriaisCore.CondicoesAvancadas;
using Artemis.FrontEnd.Produtividade;

namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    /// <summary>
    /// Painel direito da janela Condições Avançadas: as condições da categoria
    /// escolhida (nome, valor atribuído, prioridade, ativa) e as regras da raiz
    /// (campo, operador, valor), cada uma numa linha.
    /// </summary>
    public class CondicaoEditorPanel : ScrollViewer
    {
        /// <summary>
        /// The configuration passed in by the owner; conditions are added to and removed from its
        /// Condicoes list in place.
        /// </summary>
        private readonly ConfiguracaoAvancada _cfg;
        private readonly StackPanel _conteudo;
        /// <summary>
        /// Category currently drawn, so the remove and add-rule handlers can redraw the same
        /// category after changing the model; null means only the prompt is shown.
        /// </summary>
        private Categoria _categoria;

        /// <summary>
        /// Raised after every edit has been written to the model; the panel itself never persists
        /// anything.
        /// </summary>
        public event Action ConfiguracaoMudou;

        public CondicaoEditorPanel(ConfiguracaoAvancada cfg)
        {
            _cfg = cfg;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _conteudo = new StackPanel { Margin = new Thickness(18) };
            Content = _conteudo;
            // Starting with null shows only the prompt until the owner picks a category.
            DefinirCategoria(null);
        }

        /// <summary>
        /// Redraws everything for categoria from the model, and every structural edit refreshes the
        /// view by calling it again; null leaves just the prompt text.
        /// </summary>
        public void DefinirCategoria(Categoria categoria)
        {
            _categoria = categoria;
            // Clearing first discards the old controls with their handlers, so no stale card keeps
            // writing into a removed condition.
            _conteudo.Children.Clear();
            if (categoria == null)
            {
                _conteudo.Children.Add(ProdutividadeUI.Label("Selecione ou crie uma categoria à esquerda."));
                return;
            }

            _conteudo.Children.Add(ProdutividadeUI.TituloSecao(categoria.Nome));
            var padrao = _Campo("Valor padrão", categoria.ValorPadrao, v => categoria.ValorPadrao = v);
            _conteudo.Children.Add(padrao);
            var chkFallback = new CheckBox { Content = "Recebe o nome do dicionário quando nenhuma condição casa", IsChecked = categoria.RecebeFallbackDicionario, Foreground = ProdutividadeUI.Texto(), Margin = new Thickness(0, 6, 0, 12) };
            chkFallback.Checked += (s, e) => { categoria.RecebeFallbackDicionario = true; _Mudou(); };
            chkFallback.Unchecked += (s, e) => { categoria.RecebeFallbackDicionario = false; _Mudou(); };
            _conteudo.Children.Add(chkFallback);

            // Higher Prioridade is drawn first: priorities 1, 5, 3 appear as 5, 3, 1. Ties keep
            // their order in Condicoes because OrderByDescending is stable, and a priority edit is
            // only re-sorted on the next redraw.
            foreach (var cond in _cfg.Condicoes.Where(c => c.CategoriaId == categoria.Id).OrderByDescending(c => c.Prioridade))
                _conteudo.Children.Add(_CardCondicao(cond));

            var btnNova = ProdutividadeUI.BotaoPrimario("Nova condição", 150);
            btnNova.HorizontalAlignment = HorizontalAlignment.Left;
            btnNova.Click += (s, e) =>
            {
                // The new condition is tied to this category's Id; the redraw then places it by
                // its priority.
                _cfg.Condicoes.Add(CondicoesFactory.NovaCondicaoVazia(categoria.Id));
                _Mudou();
                DefinirCategoria(categoria);
            };
            _conteudo.Children.Add(btnNova);
        }

        /// <summary>
        /// One card per condition, holding the active flag, a remove button, the name, value and
        /// priority fields, the root composition and one row per rule.
        /// </summary>
        private UIElement _CardCondicao(Condicao cond)
        {
            var card = ProdutividadeUI.Card(12);
            card.Margin = new Thickness(0, 0, 0, 10);
            var sp = new StackPanel();
            var topo = new StackPanel { Orientation = Orientation.Horizontal };
            var chkAtiva = new CheckBox { Content = "Ativa", IsChecked = cond.Ativa, Foreground = ProdutividadeUI.Texto(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            chkAtiva.Checked += (s, e) => { cond.Ativa = true; _Mudou(); };
            chkAtiva.Unchecked += (s, e) => { cond.Ativa = false; _Mudou(); };
            topo.Children.Add(chkAtiva);
            var btnRemover = ProdutividadeUI.BotaoSecundario("Remover", 90);
            // Removes this exact object from the shared list, then redraws the category kept in
            // _categoria.
            btnRemover.Click += (s, e) => { _cfg.Condicoes.Remove(cond); _Mudou(); DefinirCategoria(_categoria); };
            topo.Children.Add(btnRemover);
            sp.Children.Add(topo);
            sp.Children.Add(_Campo("Nome", cond.Nome, v => cond.Nome = v));
            sp.Children.Add(_Campo("Valor atribuído", cond.ValorAtribuido, v => cond.ValorAtribuido = v));
            // Text that is not an integer is ignored and the previous priority stays, although the
            // box keeps showing what was typed until the next redraw.
            sp.Children.Add(_Campo("Prioridade", cond.Prioridade.ToString(), v => { if (int.TryParse(v, out int p)) cond.Prioridade = p; }));

            // Drawing a condition with no root group creates one in the model, so the code below
            // can rely on Raiz; this change does not raise ConfiguracaoMudou.
            if (cond.Raiz == null) cond.Raiz = CondicoesFactory.NovoGrupoRaiz();
            var cmbComp = ProdutividadeUI.ComboBoxModerno();
            foreach (var t in Enum.GetNames(typeof(TipoComposicao))) cmbComp.Items.Add(t);
            // A null composition is shown as E, but the model stays null until the user picks.
            // SelectedItem is set before the handler is attached, so this initial choice does not
            // call _Mudou.
            cmbComp.SelectedItem = (cond.Raiz.Composicao ?? TipoComposicao.E).ToString();
            cmbComp.SelectionChanged += (s, e) => { cond.Raiz.Composicao = (TipoComposicao)Enum.Parse(typeof(TipoComposicao), (string)cmbComp.SelectedItem); _Mudou(); };
            sp.Children.Add(ProdutividadeUI.Label("Regras (todas E / alguma OU):"));
            sp.Children.Add(cmbComp);
            // Only children whose Tipo is "Regra" get a row; children of any other type stay in
            // the model and are not shown.
            foreach (var regra in cond.Raiz.Filhos.Where(f => f.Tipo == "Regra").ToList())
                sp.Children.Add(_LinhaRegra(cond, regra));

            var btnRegra = ProdutividadeUI.BotaoSecundario("+ Regra", 90);
            btnRegra.HorizontalAlignment = HorizontalAlignment.Left;
            btnRegra.Margin = new Thickness(0, 6, 0, 0);
            btnRegra.Click += (s, e) =>
            {
                // A new rule starts as NomeFamilia / Contem with empty text, then the panel
                // redraws to show its row.
                cond.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeFamilia, OperadorRegra.Contem, ""));
                _Mudou();
                DefinirCategoria(_categoria);
            };
            sp.Children.Add(btnRegra);
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// One horizontal row for a rule: field, operator, value and a delete button, each writing
        /// back into regra.
        /// </summary>
        private UIElement _LinhaRegra(Condicao cond, No regra)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var cmbCampo = ProdutividadeUI.ComboBoxModerno();
            cmbCampo.Width = 140;
            foreach (var c in Enum.GetNames(typeof(CampoRegra))) cmbCampo.Items.Add(c);
            // A null Campo is shown as NomeFamilia, and the model is written only when the
            // selection changes.
            cmbCampo.SelectedItem = (regra.Campo ?? CampoRegra.NomeFamilia).ToString();
            cmbCampo.SelectionChanged += (s, e) => { regra.Campo = (CampoRegra)Enum.Parse(typeof(CampoRegra), (string)cmbCampo.SelectedItem); _Mudou(); };
            var cmbOp = ProdutividadeUI.ComboBoxModerno();
            cmbOp.Width = 120;
            cmbOp.Margin = new Thickness(6, 0, 6, 0);
            foreach (var o in Enum.GetNames(typeof(OperadorRegra))) cmbOp.Items.Add(o);
            cmbOp.SelectedItem = (regra.Operador ?? OperadorRegra.Contem).ToString();
            cmbOp.SelectionChanged += (s, e) => { regra.Operador = (OperadorRegra)Enum.Parse(typeof(OperadorRegra), (string)cmbOp.SelectedItem); _Mudou(); };
            // Shows ValorTexto if set, otherwise ValorNum1 in invariant format, otherwise an empty
            // box.
            var txt = ProdutividadeUI.TextBoxModerno(regra.ValorTexto ?? (regra.ValorNum1.HasValue ? regra.ValorNum1.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""));
            txt.Width = 180;
            txt.LostFocus += (s, e) =>
            {
                regra.ValorTexto = txt.Text;
                // Both forms are stored on every edit. For example, "2,5" becomes "2.5" and gives
                // ValorNum1 2.5, while "abc" keeps ValorTexto "abc" and sets ValorNum1 to null.
                regra.ValorNum1 = double.TryParse(txt.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : null;
                _Mudou();
            };
            var btnX = ProdutividadeUI.BotaoSecundario("✕", 34);
            btnX.Margin = new Thickness(6, 0, 0, 0);
            // Removes this exact node from the root's children and redraws.
            btnX.Click += (s, e) => { cond.Raiz.Filhos.Remove(regra); _Mudou(); DefinirCategoria(_categoria); };
            linha.Children.Add(cmbCampo);
            linha.Children.Add(cmbOp);
            linha.Children.Add(txt);
            linha.Children.Add(btnX);
            return linha;
        }

        /// <summary>
        /// Labelled text box whose salvar callback and _Mudou run each time it loses focus, even
        /// when the text has not changed.
        /// </summary>
        private UIElement _Campo(string rotulo, string valor, Action<string> salvar)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            sp.Children.Add(ProdutividadeUI.Label(rotulo));
            var txt = ProdutividadeUI.TextBoxModerno(valor ?? "");
            txt.LostFocus += (s, e) => { salvar(txt.Text); _Mudou(); };
            sp.Children.Add(txt);
            return sp;
        }

        /// <summary>
        /// The null check lets the panel work with no subscriber.
        /// </summary>
        private void _Mudou() { ConfiguracaoMudou?.Invoke(); }
    }
}
