/*
 * A review dialog for automatically proposed Dictionary names: it shows one card per proposal and
 * lets the user tick which ones to keep, and the caller reads the result from Aceitas once
 * ShowDialog returns true. The constructor builds a header, a scrolling body and a footer. Each
 * card is registered in _linhasUI together with its proposal, its Border and its CheckBox. The
 * search box, the "matched rules only" toggle and the bulk-mark buttons work through that list.
 * They hide rows, or write Aceitar on the proposals, and then call _AtualizarContador to refresh
 * the footer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Produtividade;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    // Preview da proposta automatica de preenchimento do Dicionario Universal. Cada linha traz
    // a chave, o nome atual (ANTES), o nome proposto (DEPOIS) e a explicacao do padrao. O usuario
    // marca quais aceitar; so as marcadas serao gravadas no Dicionario quando confirmar.
    public class AutoPreenchimentoPreviewWindow : Window
    {
        /// <summary>
        /// Proposals shown, in display order; the constructor replaces a null input with an empty
        /// list so every later loop and count can run without null checks.
        /// </summary>
        readonly List<PropostaAutoPreencher> _propostas;
        /// <summary>
        /// One entry per card, appended by _MontarLinha in the same order as _propostas; the filter
        /// and the bulk-mark actions walk this list rather than the visual tree.
        /// </summary>
        readonly List<LinhaUI> _linhasUI = new List<LinhaUI>();

        /// <summary>
        /// The footer label and the Apply button are created only when _MontarFooter runs, so they
        /// stay null until then and _AtualizarContador checks both before using them.
        /// </summary>
        TextBlock _lblContador;
        Button _btnAplicar;
        TextBox _tbBusca;
        Button _btnFiltroCasadas;
        /// <summary>
        /// Toggled by the "matched rules only" button; when true, _AplicarFiltro also hides
        /// proposals whose CondicaoDispara is false, on top of the text search.
        /// </summary>
        bool _filtroSoCasadasAtivo;
        /// <summary>
        /// Set while _MarcarTodas changes many checkboxes at once, so the Checked and Unchecked
        /// handlers skip their own Aceitar write and counter refresh; the counter is then refreshed
        /// once at the end.
        /// </summary>
        bool _suprimirEventos;
        /// <summary>
        /// Holds the checkbox style found by _EstiloCheck so that the resource lookup is not
        /// repeated for every row once it succeeds.
        /// </summary>
        System.Windows.Style _estiloCheckCache;

        /// <summary>
        /// Builds a new list on each read, keeping only the entries of _propostas whose Aceitar is
        /// true; rows without a proposed name are forced to false in _MontarLinha, so they never
        /// appear here.
        /// </summary>
        public List<PropostaAutoPreencher> Aceitas
        {
            get { return _propostas.Where(p => p.Aceitar).ToList(); }
        }

        public AutoPreenchimentoPreviewWindow(List<PropostaAutoPreencher> propostas)
        {
            // With a null or empty input the body shows the "Nenhuma proposta" message, the
            // counter reads "0 de 0 selecionadas" and Apply stays disabled.
            _propostas = propostas ?? new List<PropostaAutoPreencher>();
            _BuildUI();
            // Runs after the whole UI exists, so the label and the button are in place and the
            // first count already reflects the rows that _MontarLinha forced to unaccepted.
            _AtualizarContador();
        }

        void _BuildUI()
        {
            // Shared window setup from ProdutividadeUI; the minimum size set below overrides any
            // minimum that setup may apply.
            ProdutividadeUI.ConfigurarJanela(this, "Auto-preenchimento do Dicionario", 900, 640);
            // A tabela de linhas precisa de folga, entao aumento o tamanho minimo aqui.
            MinWidth = 760;
            MinHeight = 480;

            // The chrome grid gets three rows: header at Auto height, body taking the remaining
            // space, and a footer fixed at 72 pixels. Each part places itself with Grid.SetRow.
            Grid raiz = ProdutividadeUI.MontarChrome(this);
            raiz.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, GridUnitType.Star) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(72) });

            // The order matters for initialisation: the body creates the rows (and the _linhasUI
            // entries) before the footer creates _lblContador and _btnAplicar.
            raiz.Children.Add(_MontarHeader());
            raiz.Children.Add(_MontarBody());
            raiz.Children.Add(_MontarFooter());
        }

        // Header roxo (estilo dos demais previews de importacao), com barra de titulo propria:
        // arrastar pelo titulo, minimizar/maximizar/fechar ficam aqui.
        UIElement _MontarHeader()
        {
            Border header = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(22, 14, 14, 14),
                ClipToBounds = true
            };
            // The header grid has three columns: icon badge, title block stretching in the middle,
            // and the window buttons at the right.
            Grid.SetRow(header, 0);

            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // The badge background uses the same RGB as the icon glyph, with a higher alpha when
            // ArtemisTheme.IsEscuro is true (46 against 26).
            Border icBorda = new Border
            {
                Width = 38, Height = 38, CornerRadius = new System.Windows.CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 0x73, 0x55, 0xC8)),
                VerticalAlignment = VerticalAlignment.Top, Margin = new System.Windows.Thickness(0, 0, 13, 0)
            };
            icBorda.Child = new TextBlock
            {
                Text = char.ConvertFromUtf32(0xE945),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18, Foreground = new SolidColorBrush(_Hex("#7355C8")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(icBorda, 0);
            g.Children.Add(icBorda);

            StackPanel tit = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            tit.Children.Add(new TextBlock
            {
                Text = "Auto-preenchimento do Dicionario", FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            tit.Children.Add(new TextBlock
            {
                Text = "Marque as que quer aceitar. As marcadas serao escritas no Dicionario ao confirmar.",
                FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(tit, 1);
            g.Children.Add(tit);

            // The window draws its own minimise, maximise/restore and close buttons here; the
            // maximise button toggles between Normal and Maximized on each click.
            StackPanel chrome = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            chrome.Children.Add(_BotaoChrome("─", () => WindowState = WindowState.Minimized));
            chrome.Children.Add(_BotaoChrome("□", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
            // Closing through this button sets DialogResult to false, so the caller sees the same
            // outcome as with Cancel.
            chrome.Children.Add(_BotaoChrome("✕", () => { DialogResult = false; Close(); }, fechar: true));
            Grid.SetColumn(chrome, 2);
            g.Children.Add(chrome);

            header.Child = g;

            // Starts a window drag on a single press and toggles maximised on a double press. On a
            // double click the first press has already gone through the single-click branch.
            header.MouseLeftButtonDown += (s, e) =>
            {
                // Only presses that land directly on a Border, TextBlock or Grid start the drag.
                // The window buttons also mark their own press as handled, so the event does not
                // reach this handler.
                if (!(e.OriginalSource is Border) && !(e.OriginalSource is TextBlock) && !(e.OriginalSource is Grid)) return;
                if (e.ClickCount == 1)
                {
                    // DragMove throws InvalidOperationException if the left button is no longer
                    // down; that exception is ignored here.
                    try { DragMove(); } catch { }
                }
                else if (e.ClickCount == 2)
                {
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }
            };

            return header;
        }

        UIElement _MontarBody()
        {
            // Body layout: the search and bulk-action toolbar in an Auto row, and the scrolling
            // list of cards in the star row below it.
            Grid g = new Grid { Background = ProdutividadeUI.BgJanela() };
            g.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, GridUnitType.Star) });
            Grid.SetRow(g, 1);

            // Toolbar de busca + botoes de marcar em massa
            Border barra = new Border
            {
                Background = ProdutividadeUI.BgSidebar(),
                BorderBrush = ProdutividadeUI.Borda(),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(18, 10, 18, 10)
            };
            Grid.SetRow(barra, 0);

            Grid barraGrid = new Grid();
            // The search box sits in a fixed 260-pixel column and the buttons are right-aligned in
            // the remaining width, so widening the window only pushes the buttons outward.
            barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(260) });
            barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });

            _tbBusca = ProdutividadeUI.TextBoxModerno();
            _tbBusca.Width = 240;
            _tbBusca.Height = 36;
            _tbBusca.FontSize = 13;
            _tbBusca.Padding = new System.Windows.Thickness(8, 6, 8, 6);
            _tbBusca.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            _tbBusca.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _tbBusca.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Puts the hint text into the box itself. The TextChanged handler is attached after
            // this call, so setting the hint does not trigger a filter pass.
            _AplicarPlaceholderBusca(_tbBusca, "Buscar por chave, nome antes ou nome depois...");
            _tbBusca.TextChanged += (s, e) =>
            {
                // The hint text counts as an empty term. When focus clears the hint, the box's
                // text changes to "" and the filter runs with no term, which shows every row that
                // passes the matched-rules toggle.
                _AplicarFiltro(_EstaExibindoPlaceholder(_tbBusca) ? "" : (_tbBusca.Text ?? ""));
            };
            Grid.SetColumn(_tbBusca, 0);
            barraGrid.Children.Add(_tbBusca);

            StackPanel botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Button btnMarcar = ProdutividadeUI.BotaoSecundario("Marcar todas", 150);
            _ComIcone(btnMarcar, 0xE73E, "Marcar todas");
            btnMarcar.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            // Marks only the visible rows that have a proposed name; the false second argument
            // means every such row gets the given value instead of following CondicaoDispara.
            btnMarcar.Click += (s, e) => { e.Handled = true; _MarcarTodas(true, false); };
            botoes.Children.Add(btnMarcar);
            Button btnDesmarcar = ProdutividadeUI.BotaoSecundario("Desmarcar todas", 170);
            _ComIcone(btnDesmarcar, 0xE739, "Desmarcar todas");
            btnDesmarcar.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            btnDesmarcar.Click += (s, e) => { e.Handled = true; _MarcarTodas(false, false); };
            botoes.Children.Add(btnDesmarcar);

            _btnFiltroCasadas = ProdutividadeUI.BotaoSecundario("Só com regras casadas", 220);
            _ComIcone(_btnFiltroCasadas, 0xE71C, "Só com regras casadas");
            _btnFiltroCasadas.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            _btnFiltroCasadas.ToolTip = "Filtra a lista mostrando so as propostas que casaram alguma regra. Clique de novo pra voltar a mostrar tudo.";
            _btnFiltroCasadas.Click += (s, e) =>
            {
                e.Handled = true;
                // Flips the flag, restyles the button to show the new state, and then re-runs the
                // filter with the current search text so both criteria apply together.
                _filtroSoCasadasAtivo = !_filtroSoCasadasAtivo;
                _AtualizarVisualFiltroCasadas();
                // Uses the same hint check as the TextChanged handler, so switching the toggle
                // while the hint is showing filters on the toggle alone.
                _AplicarFiltro((_tbBusca == null || _EstaExibindoPlaceholder(_tbBusca)) ? "" : (_tbBusca.Text ?? ""));
            };
            botoes.Children.Add(_btnFiltroCasadas);

            Grid.SetColumn(botoes, 1);
            barraGrid.Children.Add(botoes);
            barra.Child = barraGrid;

            g.Children.Add(barra);

            // Tabela de linhas — usa ScrollViewer + StackPanel manual pra colocar o nome
            // proposto bem grande em cima.
            ScrollViewer scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Padding = new System.Windows.Thickness(18, 12, 18, 12),
                Background = ProdutividadeUI.BgJanela()
            };
            Grid.SetRow(scroller, 1);

            // Cards are stacked in a plain StackPanel inside the ScrollViewer, so every proposal
            // gets its own elements built up front, with no virtualisation.
            StackPanel linhas = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            scroller.Content = linhas;

            if (_propostas.Count == 0)
            {
                linhas.Children.Add(new TextBlock
                {
                    Text = "Nenhuma proposta para revisar.",
                    Foreground = ProdutividadeUI.TextoDica(), FontStyle = FontStyles.Italic,
                    Margin = new System.Windows.Thickness(0, 20, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
            }
            else
            {
                // Each call also appends an entry to _linhasUI, so rows and proposals stay in the
                // same order.
                foreach (PropostaAutoPreencher p in _propostas)
                {
                    linhas.Children.Add(_MontarLinha(p));
                }
            }

            g.Children.Add(scroller);

            return g;
        }

        UIElement _MontarLinha(PropostaAutoPreencher p)
        {
            // A proposal counts as having no suggestion when NomeProposto is null, empty or only
            // whitespace. Such a row gets a muted background, a disabled and unchecked box, and a
            // "leave pending" text instead of a name.
            bool semProposta = string.IsNullOrWhiteSpace(p.NomeProposto);
            bool temAntes = !string.IsNullOrWhiteSpace(p.NomeAntes);

            Border linha = new Border
            {
                // Linhas sem regra que case ficam um tom mais apagadas
                Background = semProposta ? (ArtemisTheme.IsEscuro ? _Br("#1A1A1F") : _Br("#F3F4F8")) : ProdutividadeUI.BgCard(),
                BorderBrush = ProdutividadeUI.Borda(), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });

            // IsChecked is set in the initializer, before the Checked and Unchecked handlers are
            // attached, so building the row does not write Aceitar or refresh the counter.
            CheckBox cb = new CheckBox
            {
                IsChecked = p.Aceitar && !semProposta,
                IsEnabled = !semProposta,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
                ToolTip = semProposta ? "Nenhuma regra casou — nao ha proposta pra gravar" : "Marcar pra gravar esta proposta no dicionario"
            };
            // When the "ModernCheckBox" resource cannot be found, the checkbox keeps its default
            // style.
            var cbStyle = _EstiloCheck();
            if (cbStyle != null) cb.Style = cbStyle;
            // A user click writes the flag straight onto this row's proposal and recounts. During
            // _MarcarTodas both handlers do nothing, because that method writes Aceitar itself.
            cb.Checked += (s, e) => { if (!_suprimirEventos) { p.Aceitar = true; _AtualizarContador(); } };
            cb.Unchecked += (s, e) => { if (!_suprimirEventos) { p.Aceitar = false; _AtualizarContador(); } };
            // Overrides any incoming Aceitar on rows without a suggestion. For example, a proposal
            // passed in with Aceitar true and a blank NomeProposto is neither counted nor returned
            // by Aceitas.
            if (semProposta) p.Aceitar = false;
            Grid.SetColumn(cb, 0);
            grid.Children.Add(cb);

            StackPanel conteudo = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new System.Windows.Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(conteudo, 1);

            // Linha 1: chave do Dicionario em texto pequeno (so referencia)
            conteudo.Children.Add(new TextBlock
            {
                Text = p.Chave ?? "",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ProdutividadeUI.Texto(), TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });

            // Linha ANTES: so aparece se ha nome anterior
            if (temAntes)
            {
                // The "ANTES:" line appears only when NomeAntes has visible text. It uses the same
                // 58-pixel label column as "DEPOIS:", so the two values line up.
                Grid linhaAntes = new Grid { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
                linhaAntes.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(58) });
                linhaAntes.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
                TextBlock lblA = new TextBlock
                {
                    Text = "ANTES:", FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(_Hex("#9CA3AF")),
                    VerticalAlignment = VerticalAlignment.Top, Margin = new System.Windows.Thickness(0, 1, 0, 0)
                };
                Grid.SetColumn(lblA, 0);
                linhaAntes.Children.Add(lblA);
                TextBlock valA = new TextBlock
                {
                    Text = p.NomeAntes, FontSize = 12,
                    Foreground = new SolidColorBrush(_Hex("#9CA3AF")),
                    TextDecorations = System.Windows.TextDecorations.Strikethrough,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(valA, 1);
                linhaAntes.Children.Add(valA);
                conteudo.Children.Add(linhaAntes);
            }

            // Linha DEPOIS: nome que vai entrar — destaque grande
            Grid linhaDepois = new Grid { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            linhaDepois.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(58) });
            linhaDepois.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            TextBlock lblD = new TextBlock
            {
                Text = "DEPOIS:", FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(_Hex("#1E50A0")),
                VerticalAlignment = VerticalAlignment.Top, Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            Grid.SetColumn(lblD, 0);
            linhaDepois.Children.Add(lblD);
            TextBlock valD;
            // The pending text mentions the ANTES name only when one exists, e.g. a row with
            // NomeAntes set and no proposal reads "[deixar pendente — usaria o ANTES]".
            if (semProposta)
            {
                valD = new TextBlock
                {
                    Text = temAntes ? "[deixar pendente — usaria o ANTES]" : "[deixar pendente]",
                    FontSize = 12, FontStyle = FontStyles.Italic,
                    Foreground = ProdutividadeUI.TextoDica(), TextWrapping = TextWrapping.Wrap
                };
            }
            else
            {
                // The proposed name is drawn larger and bold. It takes the accent colour only when
                // CondicaoDispara is true and the normal text colour otherwise.
                valD = new TextBlock
                {
                    Text = p.NomeProposto, FontSize = 14, FontWeight = FontWeights.Bold,
                    // Quando disparou condicao, deixa o DEPOIS destacado em azul
                    Foreground = p.CondicaoDispara ? new SolidColorBrush(_Hex("#1E50A0")) : ProdutividadeUI.Texto(),
                    TextWrapping = TextWrapping.Wrap
                };
            }
            Grid.SetColumn(valD, 1);
            linhaDepois.Children.Add(valD);
            conteudo.Children.Add(linhaDepois);

            // Linha justificativa em tag pequeno
            Border tag = new Border
            {
                Background = ProdutividadeUI.BgSidebar(), BorderBrush = ProdutividadeUI.Borda(), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            // An empty or whitespace Detalhes shows a dash; the tooltip carries the full Detalhes
            // (or "") so wrapped text can still be read whole.
            tag.Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(p.Detalhes) ? "—" : p.Detalhes,
                FontSize = 10,
                Foreground = ProdutividadeUI.TextoDica(), TextWrapping = TextWrapping.Wrap,
                ToolTip = p.Detalhes ?? ""
            };
            conteudo.Children.Add(tag);

            grid.Children.Add(conteudo);
            linha.Child = grid;

            // Registers the row for later filtering by Border visibility and bulk marking through
            // its CheckBox.
            _linhasUI.Add(new LinhaUI { Proposta = p, Border = linha, CheckBox = cb });
            return linha;
        }

        UIElement _MontarFooter()
        {
            // Rodape: contador de selecionadas + botoes Cancelar/Aplicar.
            Border rodape = new Border
            {
                Background = ProdutividadeUI.BgSidebar(),
                BorderBrush = ProdutividadeUI.Borda(), BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
                Padding = new System.Windows.Thickness(18, 12, 18, 12),
                CornerRadius = new System.Windows.CornerRadius(0, 0, 14, 14)
            };
            Grid.SetRow(rodape, 2);

            Grid rg = new Grid();
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // Starts at "0 de 0 selecionadas"; the constructor's _AtualizarContador call replaces
            // it right after the UI is built.
            _lblContador = new TextBlock
            {
                Text = "0 de 0 selecionadas", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ProdutividadeUI.Texto(), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(_lblContador, 0);
            rg.Children.Add(_lblContador);

            StackPanel botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Button btnCancelar = ProdutividadeUI.BotaoSecundario("Cancelar", 110);
            btnCancelar.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            // DialogResult false tells the caller to discard the selection, whatever state the
            // checkboxes are in.
            btnCancelar.Click += (s, e) => { DialogResult = false; Close(); };
            botoes.Children.Add(btnCancelar);
            // The label given here is replaced at once by _ComIcone, and again by each
            // _AtualizarContador call, which keeps the count in the text.
            _btnAplicar = ProdutividadeUI.BotaoVerde("Aplicar selecionadas (0)", 230);
            _ComIcone(_btnAplicar, 0xE8FB, "Aplicar selecionadas (0)", textoBranco: true);
            // DialogResult true is the caller's signal to read Aceitas; the button is enabled only
            // while at least one proposal is accepted.
            _btnAplicar.Click += (s, e) => { DialogResult = true; Close(); };
            botoes.Children.Add(_btnAplicar);
            Grid.SetColumn(botoes, 1);
            rg.Children.Add(botoes);

            rodape.Child = rg;
            return rodape;
        }

        void _MarcarTodas(bool marcar, bool soComRegras)
        {
            // Events are suppressed for the whole loop and restored in finally, so an exception
            // while setting a checkbox cannot leave the per-row handlers switched off.
            _suprimirEventos = true;
            try
            {
                foreach (LinhaUI lui in _linhasUI)
                {
                    // Respeita o filtro atual da busca: so marca o que esta visivel
                    if (lui.Border.Visibility != Visibility.Visible) continue;
                    // Rows hidden by the current filter keep their state, so the footer count can
                    // include marked rows that are not on screen.
                    PropostaAutoPreencher p = lui.Proposta;
                    System.Windows.Controls.CheckBox cb = lui.CheckBox;
                    // Rows without a proposed name are skipped, which keeps their disabled boxes
                    // unchecked and their Aceitar false.
                    if (string.IsNullOrWhiteSpace(p.NomeProposto)) continue;
                    // With soComRegras true, each row is set from CondicaoDispara and the marcar
                    // argument is ignored; otherwise every eligible visible row gets marcar.
                    bool novo = soComRegras ? p.CondicaoDispara : marcar;
                    p.Aceitar = novo;
                    cb.IsChecked = novo;
                }
            }
            finally { _suprimirEventos = false; }
            // A single recount after the loop replaces the per-row refresh that the suppressed
            // handlers would have done.
            _AtualizarContador();
        }

        void _AplicarFiltro(string termo)
        {
            // The term is trimmed and lower-cased once. Each field is lower-cased with the
            // invariant culture before a substring test, so "  Viga " matches a Chave of
            // "VIGA-01".
            string t = (termo ?? "").Trim();
            bool semFiltro = string.IsNullOrEmpty(t);
            string termoLower = t.ToLowerInvariant();
            foreach (LinhaUI lui in _linhasUI)
            {
                PropostaAutoPreencher p = lui.Proposta;
                // Only Chave, NomeAntes and NomeProposto are searched; text that appears only in
                // Detalhes does not keep a row visible.
                bool casaTexto = semFiltro
                    || (p.Chave ?? "").ToLowerInvariant().Contains(termoLower)
                    || (p.NomeAntes ?? "").ToLowerInvariant().Contains(termoLower)
                    || (p.NomeProposto ?? "").ToLowerInvariant().Contains(termoLower);
                // Both conditions must hold; a collapsed row takes no space in the StackPanel, so
                // the visible cards close up.
                bool passaCasadas = !_filtroSoCasadasAtivo || p.CondicaoDispara;
                lui.Border.Visibility = (casaTexto && passaCasadas) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void _AtualizarVisualFiltroCasadas()
        {
            // Also called from the toggle's click handler; it returns early if the button does not
            // exist yet.
            if (_btnFiltroCasadas == null) return;
            if (_filtroSoCasadasAtivo)
            {
                _btnFiltroCasadas.Background = ProdutividadeUI.Roxo();
                _btnFiltroCasadas.Foreground = System.Windows.Media.Brushes.White;
                // The active state rebuilds the button content with white text and a different
                // glyph and label, so the user can see the toggle is on.
                _ComIcone(_btnFiltroCasadas, 0xE73E, "Mostrando só com regras casadas", textoBranco: true);
            }
            else
            {
                _btnFiltroCasadas.Background = ProdutividadeUI.BgCard();
                _btnFiltroCasadas.Foreground = ProdutividadeUI.Texto();
                _ComIcone(_btnFiltroCasadas, 0xE71C, "Só com regras casadas");
            }
        }

        // Placeholder manual: texto de dica no proprio TextBox, limpo ao focar
        void _AplicarPlaceholderBusca(TextBox tb, string placeholder)
        {
            // The hint is kept in Tag so that _EstaExibindoPlaceholder can tell hint text apart
            // from typed text without any extra field.
            tb.Tag = placeholder;
            SolidColorBrush corPlaceholder = ProdutividadeUI.TextoDica();
            SolidColorBrush corTexto = ProdutividadeUI.Texto();
            tb.Text = placeholder;
            tb.Foreground = corPlaceholder;
            // Focus clears the box only while it still shows the hint, so text the user has typed
            // is never erased.
            tb.GotFocus += (s, e) =>
            {
                if (_EstaExibindoPlaceholder(tb))
                {
                    tb.Text = "";
                    tb.Foreground = corTexto;
                }
            };
            // Losing focus with an empty box puts the hint and its colour back.
            tb.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(tb.Text))
                {
                    tb.Text = (string)tb.Tag;
                    tb.Foreground = corPlaceholder;
                }
            };
        }
        bool _EstaExibindoPlaceholder(TextBox tb)
        {
            // A box whose text equals the hint is treated as empty, so typing exactly the hint
            // text also counts as no search.
            return tb.Tag is string ph && tb.Text == ph;
        }

        void _AtualizarContador()
        {
            // Recounts from the whole list, including rows that are hidden, e.g. 12 proposals with
            // 5 accepted give "5 de 12 selecionadas" and "Aplicar selecionadas (5)".
            int total = _propostas.Count;
            int marcadas = _propostas.Count(p => p.Aceitar);
            if (_lblContador != null) _lblContador.Text = marcadas + " de " + total + " selecionadas";
            if (_btnAplicar != null)
            {
                _ComIcone(_btnAplicar, 0xE8FB, "Aplicar selecionadas (" + marcadas + ")", textoBranco: true);
                // Apply is disabled at zero, so the dialog can only return true with at least one
                // accepted proposal.
                _btnAplicar.IsEnabled = marcadas > 0;
            }
        }

        /// <summary>
        /// Builds a title-bar button from a Border rather than a Button. The fechar flag switches
        /// the hover colours to the close-button style; the other buttons use the theme border and
        /// title colours.
        /// </summary>
        UIElement _BotaoChrome(string glifo, System.Action acao, bool fechar = false)
        {
            Border bd = new Border
            {
                Width = 32, Height = 26, CornerRadius = new System.Windows.CornerRadius(6), Margin = new System.Windows.Thickness(2, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand
            };
            TextBlock tb = new TextBlock
            {
                Text = glifo, FontSize = 13, Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            bd.Child = tb;
            bd.MouseEnter += (s, e) =>
            {
                bd.Background = fechar ? new SolidColorBrush(_Hex("#E81123")) : ArtemisTheme.BordaBrush;
                tb.Foreground = fechar ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush;
            };
            bd.MouseLeave += (s, e) =>
            {
                bd.Background = System.Windows.Media.Brushes.Transparent;
                tb.Foreground = ArtemisTheme.TextoDicaBrush;
            };
            // The press is marked handled so the header handler does not also start a drag. Any
            // exception from the action is swallowed.
            bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { acao?.Invoke(); } catch { } };
            return bd;
        }

        static System.Windows.Media.Color _Hex(string h)
        {
            // ColorConverter parses the "#RRGGBB" literals used in this class and returns a boxed
            // Color, which is unboxed here.
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h);
        }

        static SolidColorBrush _Br(string h) { return new SolidColorBrush(_Hex(h)); }

        // Resolve o ModernCheckBox do app uma vez e reaproveita.
        // Fallback pro CheckBox padrao se nao achar o estilo.
        System.Windows.Style _EstiloCheck()
        {
            // TryFindResource returns null when the key is missing; the cache then stays null, so
            // the lookup runs again on the next row.
            if (_estiloCheckCache == null) _estiloCheckCache = TryFindResource("ModernCheckBox") as System.Windows.Style;
            return _estiloCheckCache;
        }

        // Troca o conteudo de um botao por icone (glifo Segoe Fluent) + texto
        void _ComIcone(Button b, int glyph, string texto, bool textoBranco = false)
        {
            // Replaces the button's whole Content with a fresh glyph and label pair, so repeated
            // calls (as in the counter and the toggle) swap the text rather than add to it.
            System.Windows.Media.Brush cor = textoBranco ? System.Windows.Media.Brushes.White : ProdutividadeUI.Texto();
            StackPanel sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12.5, Foreground = cor, VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 7, 0)
            });
            sp.Children.Add(new TextBlock { Text = texto, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = cor, VerticalAlignment = VerticalAlignment.Center });
            b.Content = sp;
        }

        /// <summary>
        /// Links a proposal to its card and its checkbox, so the filter can hide the card and the
        /// bulk marking can set the checkbox without searching the visual tree.
        /// </summary>
        private class LinhaUI
        {
            public PropostaAutoPreencher Proposta;
            public Border Border;
            public System.Windows.Controls.CheckBox CheckBox;
        }
    }
}
