/*
 * Builds a list of filter rows, turns them into CondicaoFiltro objects, and asks
 * BuscarSubstituirAction for the matching elements. It then replaces text in one parameter of
 * those elements. The parameter names are loaded once in the constructor and shared by every
 * parameter combo, including rows added later. _Buscar stores its result in _encontrados, and
 * _Substituir works only on that stored list. So a search must run first, and later edits to the
 * conditions have no effect until the user searches again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.BuscarSubstituir;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Buscar/Substituir: monta as condições (parâmetro, operador, valor, E/OU), busca os
    /// elementos que as atendem e troca um texto num parâmetro desses elementos.</summary>
    public class BuscarSubstituirModerna : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Parameter names offered in every parameter combo; the list stays empty if listing fails.
        /// </summary>
        private List<string> _parametros = new List<string>();
        /// <summary>
        /// Ids from the last search, and the only input _Substituir acts on.
        /// </summary>
        private List<ElementId> _encontrados = new List<ElementId>();

        private StackPanel _stkCondicoes;
        private TextBlock _lblResultado;
        private ListBox _lstResultado;
        private ComboBox _cbParametroAlvo;
        private TextBox _txtBuscar, _txtNovo;

        public BuscarSubstituirModerna(Document doc)
        {
            _doc = doc;
            // Loaded before _Montar because _ComboParametros reads this list when the target combo
            // is built.
            try { _parametros = BuscarSubstituirAction.ListarParametros(doc); } catch (Exception ex) { JanelaProdutividade.Erro(ex); }
            _Montar();
            // Starts with one condition row, added after _Montar so the panel it goes into already
            // exists.
            _AdicionarCondicao();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Buscar e Substituir",
                "Busca elementos por condições de parâmetros e substitui um texto num parâmetro deles.", out StackPanel rodape);

            StackPanel cond = JanelaProdutividade.Card(corpo, "Condições");
            _stkCondicoes = new StackPanel();
            cond.Children.Add(_stkCondicoes);
            Button btnMais = ProdutividadeUI.BotaoSecundario("+ Condição", 130);
            btnMais.HorizontalAlignment = HorizontalAlignment.Left;
            btnMais.Click += (s, e) => _AdicionarCondicao();
            cond.Children.Add(btnMais);

            StackPanel res = JanelaProdutividade.Card(corpo, "Elementos encontrados");
            _lblResultado = JanelaProdutividade.Texto("Monte as condições e clique em Buscar.");
            res.Children.Add(_lblResultado);
            _lstResultado = new ListBox { Height = 180, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            res.Children.Add(_lstResultado);

            StackPanel sub = JanelaProdutividade.Card(corpo, "Substituir");
            _cbParametroAlvo = JanelaProdutividade.Campo(sub, "Parâmetro", _ComboParametros());
            _txtBuscar = JanelaProdutividade.Campo(sub, "Texto a buscar", ProdutividadeUI.TextBoxModerno());
            _txtNovo = JanelaProdutividade.Campo(sub, "Substituir por", ProdutividadeUI.TextBoxModerno());

            Button btnBuscar = ProdutividadeUI.BotaoPrimario("Buscar", 140);
            btnBuscar.Click += (s, e) => _Buscar();
            Button btnSub = ProdutividadeUI.BotaoVerde("Substituir", 160);
            btnSub.Click += (s, e) => _Substituir();
            rodape.Children.Add(btnBuscar);
            rodape.Children.Add(btnSub);
        }

        /// <summary>
        /// Editable so a parameter name missing from the list can be typed; callers read its Text,
        /// not the selected item.
        /// </summary>
        private ComboBox _ComboParametros()
        {
            ComboBox cb = ProdutividadeUI.ComboBoxModerno();
            cb.IsEditable = true;
            foreach (string p in _parametros) cb.Items.Add(p);
            return cb;
        }

        private void _AdicionarCondicao()
        {
            StackPanel linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            ComboBox cbConector = ProdutividadeUI.ComboBoxModerno();
            cbConector.Width = 70;
            JanelaProdutividade.Item(cbConector, "E", ConectorLogico.E);
            JanelaProdutividade.Item(cbConector, "OU", ConectorLogico.Ou);
            // The first row has no earlier condition to join with, so its connector is hidden.
            // Hidden, unlike Collapsed, keeps the control's width, so the columns of all rows line
            // up.
            cbConector.Visibility = _stkCondicoes.Children.Count == 0 ? Visibility.Hidden : Visibility.Visible;
            ComboBox cbParam = _ComboParametros();
            cbParam.Width = 240;
            ComboBox cbOp = ProdutividadeUI.ComboBoxModerno();
            cbOp.Width = 150;
            JanelaProdutividade.Item(cbOp, "igual a", OperadorCondicao.Igual);
            JanelaProdutividade.Item(cbOp, "diferente de", OperadorCondicao.Diferente);
            JanelaProdutividade.Item(cbOp, "contém", OperadorCondicao.Contem);
            JanelaProdutividade.Item(cbOp, "não contém", OperadorCondicao.NaoContem);
            JanelaProdutividade.Item(cbOp, "começa com", OperadorCondicao.ComecaCom);
            JanelaProdutividade.Item(cbOp, "termina com", OperadorCondicao.TerminaCom);
            TextBox txtValor = ProdutividadeUI.TextBoxModerno();
            txtValor.Width = 220;
            Button btnRemover = ProdutividadeUI.BotaoSecundario("Remover", 90);
            // The lambda captures this row, so each Remover button removes only its own row.
            btnRemover.Click += (s, e) => _stkCondicoes.Children.Remove(linha);
            foreach (FrameworkElement c in new FrameworkElement[] { cbConector, cbParam, cbOp, txtValor, btnRemover })
            {
                c.Margin = new Thickness(0, 0, 6, 0);
                linha.Children.Add(c);
            }
            // The row's Tag holds a function rather than a built condition, so the controls are
            // read when Buscar runs and reflect the latest edits.
            linha.Tag = (Func<CondicaoFiltro>)(() => new CondicaoFiltro
            {
                Conector = (ConectorLogico)JanelaProdutividade.Selecionado(cbConector),
                Parametro = cbParam.Text,
                Operador = (OperadorCondicao)JanelaProdutividade.Selecionado(cbOp),
                Valor = txtValor.Text,
            });
            _stkCondicoes.Children.Add(linha);
        }

        private void _Buscar()
        {
            try
            {
                // Rows are taken in the order shown, so conditions reach Buscar top to bottom
                // together with their connectors.
                List<CondicaoFiltro> condicoes = _stkCondicoes.Children.OfType<StackPanel>()
                    .Select(l => ((Func<CondicaoFiltro>)l.Tag)()).ToList();
                _encontrados = BuscarSubstituirAction.Buscar(_doc, condicoes);
                _lblResultado.Text = _encontrados.Count + " elemento(s) atendem às condições.";
                _lstResultado.Items.Clear();
                // The label gives the full count but the list shows at most 500 rows; with 1200
                // matches it reads 1200 and lists the first 500.
                foreach (ElementId id in _encontrados.Take(500))
                {
                    Element e = _doc.GetElement(id);
                    _lstResultado.Items.Add((e.Category?.Name ?? "") + "  ·  " + e.Name + "  (" + id.Value + ")");
                }
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Substituir()
        {
            try
            {
                // Only the search text is required; an empty replacement text is passed through as
                // it is.
                if (_encontrados.Count == 0) { MessageBox.Show("Busque os elementos antes de substituir.", "ArtemisX"); return; }
                if (string.IsNullOrEmpty(_txtBuscar.Text)) { MessageBox.Show("Informe o texto a buscar.", "ArtemisX"); return; }
                // The changed count is set against the stored list, e.g. "7 de 10" when three
                // elements were left unchanged.
                int n = BuscarSubstituirAction.Substituir(_doc, _encontrados, _cbParametroAlvo.Text, _txtBuscar.Text, _txtNovo.Text);
                JanelaProdutividade.Concluido(n + " de " + _encontrados.Count + " elemento(s) alterado(s).");
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
