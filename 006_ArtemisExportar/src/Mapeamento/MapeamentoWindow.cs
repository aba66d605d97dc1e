/*
 * Shows a modal review list of pending materials, with one row per SugestaoNome pairing its
 * original key with an editable ComboBox filled with that item's suggestions. The window is built
 * with DlgUI: chrome, a header in row 0, a scrollable body in row 1, and a footer with Cancel and
 * Save buttons in row 2. Each item is kept together with its ComboBox in _linhas. Only the Save
 * click reads the boxes back, writes NomeEscolhido on the same item objects, fills Resultados and
 * closes with DialogResult true; Cancel or the header's close button leave Resultados empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ComprasDoMeuJeito;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    /// <summary>Tela de revisão de mapeamento.
    /// Exibe materiais novos e permite que o usuário escolha ou
    /// digite o nome final antes de salvar.</summary>
    public class MapeamentoWindow : Window
    {
        /// <summary>Lista de resultados: cada item pendente com o nome escolhido pelo usuário.</summary>
        public List<SugestaoNome> Resultados { get; } = new List<SugestaoNome>();
        /// <summary>
        /// Pairs each pending item with the ComboBox built for it, in input order, so the Save
        /// handler can read every box back.
        /// </summary>
        private readonly List<System.Tuple<SugestaoNome, ComboBox>> _linhas = new List<System.Tuple<SugestaoNome, ComboBox>>();

        public MapeamentoWindow(List<SugestaoNome> itensPendentes)
        {
            // 760 by 520 is the outer size, including the chrome's transparent margin.
            var inner = DlgUI.MontarChrome(this, 760, 520);
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            //0 header
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); //1 corpo
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            //2 rodapé

            // ── Header ─────────────────────────────────────────────────────────
            var headerBand = DlgUI.MontarHeader(this, 0xE8A5,
                "Novos Materiais Encontrados",
                "Revise os nomes. O que voce aprovar sera memorizado pelo Artemis.",
                false);
            Grid.SetRow(headerBand, 0);
            inner.Children.Add(headerBand);

            // ── Corpo ───────────────────────────────────────────────────────────
            var corpo = new Grid { Margin = new Thickness(22, 16, 22, 12) };
            // The column titles take their natural height, and the scrolling rows fill the rest of
            // the body.
            corpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            corpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Cabeçalho das colunas
            var colH = new Grid { Margin = new Thickness(2, 0, 12, 8) };
            // Uses the same 1.2 to 1 split as each item row, so the titles sit over their columns.
            colH.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            colH.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var labelChave = DlgUI.LabelColuna("Chave Original do Revit");
            Grid.SetColumn(labelChave, 0);
            colH.Children.Add(labelChave);
            var labelNome = DlgUI.LabelColuna("Nome Final (Escolha ou Digite livremente)", "#28A050");
            Grid.SetColumn(labelNome, 1);
            colH.Children.Add(labelNome);
            Grid.SetRow(colH, 0);
            corpo.Children.Add(colH);

            // Scroll com linhas
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var rows = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            scroll.Content = rows;
            Grid.SetRow(scroll, 1);
            corpo.Children.Add(scroll);

            Grid.SetRow(corpo, 1);
            inner.Children.Add(corpo);

            // ── Rodapé (padrão CriarCarrinho) ──────────────────────────────────────
            var rodape = DlgUI.Rodape();
            // Rodape sets no height, so one is given here.
            rodape.MinHeight = 60;

            var botoesPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                               VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.Border secBordas;
            System.Windows.Controls.Button btnCancelar;
            // The Border goes into the footer panel, while the Button comes back through out so
            // Click can be wired below.
            secBordas = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out btnCancelar, minLargura:84);
            secBordas.Margin = new Thickness(0,0,8,0);
            botoesPanel.Children.Add(secBordas);
            System.Windows.Controls.Border bordaOk;
            System.Windows.Controls.Button btnOk;
            bordaOk = DlgUI.BotaoAcao("Salvar e Continuar", DlgUI.TipoBotao.Verde, out btnOk, glifo:59643);
            botoesPanel.Children.Add(bordaOk);

            rodape.Child = botoesPanel;
            Grid.SetRow(rodape, 2);
            inner.Children.Add(rodape);

            // ── NOVOS ITENS COM COMBOBOX ─────────────────────
            foreach (var item in itensPendentes)
            {
                var linha = new Border
                {
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 8)
                };
                
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Coluna 1: Chave original do Revit
                var txtOriginal = new TextBlock
                {
                    Text = item.ChaveOriginal.Replace(" || ", "\n"),
                    FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(txtOriginal, 0);
                grid.Children.Add(txtOriginal);

                // Coluna 2: ComboBox editável com as sugestões
                var cbNome = new ComboBox
                {
                    IsEditable = true,  // <--- Permite digitar livremente!
                    FontSize = 12,
                    Height = 32,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Voce pode apagar e escrever o nome que desejar."
                };

                // Preenche as opções do dropdown
                foreach (var sugestao in item.Sugestoes)
                    cbNome.Items.Add(sugestao);

                // Seleciona a primeira sugestão
                if (cbNome.Items.Count > 0)
                    cbNome.SelectedIndex = 0;

                // Because the box is editable, its Text holds either the selected suggestion or
                // whatever was typed; with no suggestions it starts empty.
                Grid.SetColumn(cbNome, 1);
                grid.Children.Add(cbNome);

                linha.Child = grid;
                rows.Children.Add(linha);
                // The Save handler reads only this pair; the visual row itself is not kept.
                _linhas.Add(new System.Tuple<SugestaoNome, ComboBox>(item, cbNome));
            }

            // Setting DialogResult closes a window opened with ShowDialog; false leaves Resultados
            // empty.
            btnCancelar.Click += (s, e) => { this.DialogResult = false; };

            btnOk.Click += (s, e) =>
            {
                foreach (var tp in _linhas)
                {
                    // Blank text falls back to the first suggestion, so clearing the box when the
                    // suggestions are "A" and "B" gives "A"; with no suggestions a blank box stays
                    // blank, and non-blank text is kept exactly as typed, untrimmed.
                    tp.Item1.NomeEscolhido = string.IsNullOrWhiteSpace(tp.Item2.Text) && tp.Item2.Items.Count > 0 ? tp.Item2.Items[0].ToString() : tp.Item2.Text;
                    // Items are updated in place, so the caller's own SugestaoNome objects also
                    // carry NomeEscolhido.
                    Resultados.Add(tp.Item1);
                }
                // Closes the dialog with true only after every row has been written to Resultados.
                this.DialogResult = true;
            };
        }
    }
}
