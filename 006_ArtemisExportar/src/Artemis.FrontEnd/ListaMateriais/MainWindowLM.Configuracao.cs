/*
 * Builds the material-list window's configuration tab as WPF controls in code, and also holds the
 * generation entry point and the level-card helpers. _BuildConfigNovo places cards in a two-column
 * grid. Each control saves its change at once to one of four persisted stores: capture mode
 * through SettingsManager, PDF colours and font through PdfEstiloManager, list options through
 * ListaMateriaisConfigManager, and the PDF background through FundoPdfManager. The local functions
 * capture the controls and the loaded config objects, so every handler works on the same
 * instances. _Gerar reads the checked cards that _AddNodeToList put in _lstNiveis, asks where to
 * save, then sets _handler's action and raises _exEvent so the backend run happens when that event
 * fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComprasDoMeuJeito;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore;
using Microsoft.Win32;
using WpfTextBox = System.Windows.Controls.TextBox;
using WPF = System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
// Conflitos com using ComprasDoMeuJeito + Artemis.FrontEnd.Shared
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfPanel = System.Windows.Controls.Panel;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfGrid = System.Windows.Controls.Grid;
using WpfGridLength = System.Windows.GridLength;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfBorder = System.Windows.Controls.Border;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfWrapPanel = System.Windows.Controls.WrapPanel;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfControl = System.Windows.Controls.Control;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfContentControl = System.Windows.Controls.ContentControl;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfThickness = System.Windows.Thickness;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfRoutedEventHandler = System.Windows.RoutedEventHandler;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfSelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using WpfCursors = System.Windows.Input.Cursors;
using ArtemisTheme = Artemis.FrontEnd.Shared.ArtemisTheme;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ── TAB CONFIG: nova UI (Card + RadioButton + Botão Pill) ──
        private System.Windows.UIElement _BuildConfigNovo()
        {
            // All numbers on this page are formatted and parsed with the invariant culture, so the
            // decimal separator shown and accepted is always '.', whatever the user's regional
            // settings.
            var ptInv = CultureInfo.InvariantCulture;
            // Two rows: an auto-height row for the header bar, and a star row that gives the
            // scrollable card grid all the remaining height.
            var root = new WpfGrid { Margin = new WpfThickness(22, 12, 22, 14)};
            root.RowDefinitions.Add(new WpfRowDefinition { Height = WPF.GridLength.Auto });
            root.RowDefinitions.Add(new WpfRowDefinition { Height = new WpfGridLength(1, WPF.GridUnitType.Star) });

            // header das seções (botão Config. Offsets)
            var headerBar = new WpfGrid { Margin = new WpfThickness(7, 0, 7, 2)};
            // The _Botao* helpers return a Border that wraps the real Button, so Click has to be
            // wired on Child.
            var btnOffsets = _BotaoDark("Config. Offsets", 0xE713);
            btnOffsets.HorizontalAlignment = WPF.HorizontalAlignment.Right;
            if (btnOffsets.Child as WpfButton is WpfButton bo) bo.Click += BtnOffsets_Click;
            headerBar.Children.Add(btnOffsets);
            WpfGrid.SetRow(headerBar, 0);
            root.Children.Add(headerBar);

            // grid de 2 colunas
            var grid = new WpfGrid();
            grid.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WPF.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WPF.GridUnitType.Star) });
            // Auto-height rows for the cards; _Add below places cards in rows 0 to 4.
            for (int i = 0; i < 6; i++)
                grid.RowDefinitions.Add(new WpfRowDefinition { Height = WPF.GridLength.Auto });

            // ── 1) Captura e Offsets (esquerda, linha 0) ──
            var spC = new WpfStackPanel();
            // Both radios share the group name "ModoCaptura", so checking one unchecks the other.
            // Hidraulico always starts checked, whatever mode was saved.
            _rbHidraulico = _Radio("Hidraulico (0m)", true,  "ModoCaptura");
            _rbSanitario  = _Radio("Sanitario (-1m)", false, "ModoCaptura");
            spC.Children.Add(_rbHidraulico);
            spC.Children.Add(_rbSanitario);
            // These handlers are attached after the initial IsChecked values, so building the page
            // neither applies offsets nor saves. A later choice sets base and top offset of every
            // listed level to 0 m or -1 m, then stores the mode name.
            _rbHidraulico.Checked += (s, e) => { _AplicarOffsetGlobal(0.0);  SettingsManager.Save("hidraulico"); };
            _rbSanitario.Checked  += (s, e) => { _AplicarOffsetGlobal(-1.0); SettingsManager.Save("sanitario");  };
            // The card goes in row 0, column 0, and spans one column.
            _Add(_CardConfig(0xE81E, "Captura e Offsets", spC), 0, 0, 1);

            // ── 2) Dicionário, Nomenclatura, Regras (wrap, direita, linha 0) ──
            var spNM = new WpfStackPanel();
            var wpNM = new WpfWrapPanel { Orientation = WpfOrientation.Horizontal };

            var btnDic    = _MakeButton("Dicionario", "#3B82F6");
            var btnParams = _BotaoOutline("Parametros Nomes", "#7355C8");
            var btnDrawer = _BotaoOutline("Regras (auto-preencher)", "#7355C8");

            // The right margin of 8 separates buttons on the same wrap line, and the bottom margin
            // of 8 separates lines when the wrap panel breaks. The last button needs no right gap.
            btnDic.Margin    = new WpfThickness(0,0,8,8);
            btnParams.Margin = new WpfThickness(0,0,8,8);
            btnDrawer.Margin = new WpfThickness(0,0,0,8);

            wpNM.Children.Add(btnDic);
            wpNM.Children.Add(btnParams);
            wpNM.Children.Add(btnDrawer);
            spNM.Children.Add(wpNM);

            // Same Border-to-Button pattern as the offsets button; a Child that is not a Button is
            // left unwired.
            if (btnDic.Child    as WpfButton is WpfButton bd)  bd.Click  += BtnDic_Click;
            if (btnParams.Child as WpfButton is WpfButton bp)  bp.Click  += BtnParams_Click;
            if (btnDrawer.Child as WpfButton is WpfButton bdr) bdr.Click += BtnDrawer_Click;

            _Add(_CardConfig(0xE8A5, "Nomenclatura", spNM), 0, 1, 1);

            // ── 3) Fundo PDF (linha 1, 2 colunas) ──
            var spF = new WpfStackPanel();
            // The label shows the current background description. BtnFundo_Click and
            // BtnResetar_Click rewrite it after they change the setting.
            var lblFundoAtual = new WpfTextBlock
            {
                Text = FundoPdfManager.DescricaoFundoAtual(),
                FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new WpfThickness(0,0,0,8), TextWrapping = WPF.TextWrapping.Wrap
            };
            spF.Children.Add(lblFundoAtual);
            var wpF = new WpfStackPanel { Orientation = WpfOrientation.Horizontal };
            var btnFundo   = _MakeButton("Escolher PDF...", "#3B82F6");
            var btnResetar = _BotaoOutline("Restaurar Padrao", "#8B99A8");
            btnFundo.Margin = new WpfThickness(0,0,8,0);
            wpF.Children.Add(btnFundo);
            wpF.Children.Add(btnResetar);
            spF.Children.Add(wpF);
            if (btnFundo.Child   as WpfButton is WpfButton bf) bf.Click += BtnFundo_Click;
            if (btnResetar.Child as WpfButton is WpfButton br) br.Click += BtnResetar_Click;
            // Row 1, spanning both columns.
            _Add(_CardConfig(0xE8B9, "Fundo PDF (papel timbrado)", spF), 1, 0, 2);

            // ── 3.1) Estilo do PDF: cores e fonte ──
            var spE = new WpfStackPanel();
            // Loaded once and captured by the local functions below. Confirmar and
            // BtnRestaurarEstilos_Click reassign this variable, and the closures capture the
            // variable rather than its value, so every later read and save uses the reloaded
            // object.
            var estiloPdf = PdfEstiloManager.Carregar();

            // Grid de cores por seção (4 colunas x 2 linhas)
            var gridCores = new WpfGrid();
            // Four equal star columns, one per colour cell. AdicionarCelulaCor sets each cell's
            // column from its index.
            for (int i = 0; i < 4; i++)
                gridCores.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(1, WPF.GridUnitType.Star) });
            gridCores.RowDefinitions.Add(new WpfRowDefinition { Height = WPF.GridLength.Auto });
            gridCores.RowDefinitions.Add(new WpfRowDefinition { Height = WPF.GridLength.Auto });

            // The getter and setter lambdas read estiloPdf when they are called, not when they are
            // created, so they follow the reassignments made after each save or restore.
            AdicionarCelulaCor(0, "Header tabela",    () => estiloPdf.CorHeader,     v => estiloPdf.CorHeader = v);
            AdicionarCelulaCor(1, "Linha de total",   () => estiloPdf.CorTotal,      v => estiloPdf.CorTotal = v);
            AdicionarCelulaCor(2, "Titulo grande",    () => estiloPdf.CorTitulo,     v => estiloPdf.CorTitulo = v);
            AdicionarCelulaCor(3, "Faixa categoria",  () => estiloPdf.CorCategoria,   v => estiloPdf.CorCategoria = v);
            spE.Children.Add(gridCores);

            // Linha da fonte (combo editável + tamanho)
            var wpFonte = new WpfStackPanel { Orientation = WpfOrientation.Horizontal, Margin = new WpfThickness(0, 12, 0, 12) };
            var lblFonte = new WpfTextBlock { Text = "Fonte:", FontSize = 11, VerticalAlignment = WPF.VerticalAlignment.Center, Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new WpfThickness(0, 0, 6, 0) };
            // Because the combo is editable, a font name typed by hand can be used even when
            // FontesSugeridas does not list it. Text is then filled from the saved style, which
            // may also be a name outside the list.
            var cmbFonte = new WpfComboBox { Width = 160, FontSize = 12, IsEditable = true };   // permite digitar fonte addicional
            foreach (var id in PdfEstiloManager.FontesSugeridas()) cmbFonte.Items.Add(id);
            cmbFonte.Text = estiloPdf.FonteFamilia;
            wpFonte.Children.Add(lblFonte);
            wpFonte.Children.Add(cmbFonte);

            var lblTam = new WpfTextBlock { Text = "Tamanho:", FontSize = 11, VerticalAlignment = WPF.VerticalAlignment.Center, Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new WpfThickness(14, 0, 6, 0) };
            // "0.#" prints at most one decimal and no trailing zero, e.g. 10.0 shows "10" and 9.5
            // shows "9.5".
            var txtTamanho = new WpfTextBox { Width = 56, FontSize = 12, TextAlignment = WPF.TextAlignment.Center, Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", ptInv) };
            wpFonte.Children.Add(lblTam);
            wpFonte.Children.Add(txtTamanho);
            wpFonte.Children.Add(new WpfTextBlock { Text = "pt (entre 6 e 24)", FontSize = 10, VerticalAlignment = WPF.VerticalAlignment.Center, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new WpfThickness(6, 0, 0, 0) });
            spE.Children.Add(wpFonte);

            // Eventos de fonte (salvam ao perder foco / mudar combo)
            cmbFonte.LostFocus        += (s, ev) => AtualizarFonteDoCombo();
            cmbFonte.SelectionChanged += (s, ev) => AtualizarFonteDoCombo();
            txtTamanho.LostFocus      += (s, ev) => AtualizarTamanhoLinhas();
            // Enter commits without leaving the box. Tabbing away afterwards commits again, which
            // only re-saves the same value.
            txtTamanho.KeyDown        += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Return) AtualizarTamanhoLinhas(); };

            // Botão restaurar (volta cores + fonte ao padrão da Artemis)
            var btnRestore = _BotaoOutline("Restaurar Padrao (PDF)", "#8B99A8");
            btnRestore.HorizontalAlignment = WPF.HorizontalAlignment.Left;
            spE.Children.Add(btnRestore);
            if (btnRestore.Child as WpfButton is WpfButton br2) br2.Click += BtnRestaurarEstilos_Click;

            _Add(_CardConfig(0xE790, "Estilo do PDF (cores e fonte da tabela)", spE), 2, 0, 2);

            // Carrega config da LM (modo seções + layout)
            var cfgLM = ListaMateriaisConfigManager.Carregar();

            // ── 4) Como gerar (coluna esquerda, linha 3) ──
            var spM = new WpfStackPanel();
            // The radio that matches the saved ModoSecoes starts checked. All three share the
            // group "ModoSecoes", so they are mutually exclusive.
            var rbPorPav     = _Radio("Apenas por pavimento (detalhado, sem total)", cfgLM.ModoSecoes == ModoSecoes.ApenasPavimento,  "ModoSecoes");
            var rbPavTotal   = _Radio("Por pavimento + Total geral consolidado",     cfgLM.ModoSecoes == ModoSecoes.PavimentoComTotal, "ModoSecoes");
            var rbApTotal    = _Radio("Apenas Total geral (sem detalhar)",           cfgLM.ModoSecoes == ModoSecoes.ApenasTotal,       "ModoSecoes");
            spM.Children.Add(rbPorPav);
            spM.Children.Add(rbPavTotal);
            spM.Children.Add(rbApTotal);
            _Add(_CardConfig(0xE713, "Como gerar", spM), 3, 0, 1);

            // ── 5) Layout do documento (coluna direita, linha 3) ──
            var spL = new WpfStackPanel();
            // Layout radios use their own group "Layout", so they do not interfere with the
            // ModoSecoes choice above.
            var rbLaySeparado = _Radio("Separado por pavimento (PDF: pagina / Excel: aba)", cfgLM.ModoLayoutPavimentos == ModoLayoutPavimentos.Separado, "Layout");
            var rbLayContinuo = _Radio("Tudo inteiro com faixa colorida separando",         cfgLM.ModoLayoutPavimentos == ModoLayoutPavimentos.Continuo, "Layout");
            var chkMostrarCat = _Check("Mostrar categorias com faixa (Tubos, Conexoes, ...)", cfgLM.MostrarCategoria);
            chkMostrarCat.Margin = new WpfThickness(0, 6, 0, 0);
            spL.Children.Add(rbLaySeparado);
            spL.Children.Add(rbLayContinuo);
            spL.Children.Add(chkMostrarCat);
            _Add(_CardConfig(0xE8A1, "Layout do documento", spL), 3, 1, 1);

            // ── 6) Tubos (largura total, linha 4) ──
            var spTb = new WpfStackPanel();
            // Third independent group, "ModoTubos", initialised from the saved tube display mode.
            var rbTuboM = _Radio("Em metros (ex: 6,10m)",           cfgLM.ModoTubos == ModoTubos.Metros, "ModoTubos");
            var rbTuboB = _Radio("Em barras (ex: 1 Barra)",         cfgLM.ModoTubos == ModoTubos.Barras, "ModoTubos");
            var rbTuboA = _Radio("Ambos (ex: 6,10m / 1 Barra)",     cfgLM.ModoTubos == ModoTubos.Ambos,  "ModoTubos");
            spTb.Children.Add(rbTuboM);
            spTb.Children.Add(rbTuboB);
            spTb.Children.Add(rbTuboA);

            var spBarra = new WpfStackPanel { Orientation = WpfOrientation.Horizontal, Margin = new WpfThickness(0,6,0,0) };
            spBarra.Children.Add(new WpfTextBlock
            {
                Text = "Tamanho da barra:", FontSize = 11,
                VerticalAlignment = WPF.VerticalAlignment.Center, Foreground = ArtemisTheme.TextoCorpoBrush,
                Margin = new WpfThickness(0,0,6,0)
            });
            // Bar length in metres, formatted like the font size, e.g. 6.0 shows "6".
            var txtBarra = new WpfTextBox
            {
                Width = 56, FontSize = 12, TextAlignment = WPF.TextAlignment.Center,
                Text = cfgLM.TamanhoBarra.ToString("0.#", ptInv)
            };
            spBarra.Children.Add(txtBarra);
            spBarra.Children.Add(new WpfTextBlock
            {
                Text = "metros (padrao 6m)", FontSize = 10,
                VerticalAlignment = WPF.VerticalAlignment.Center, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new WpfThickness(6,0,0,0)
            });
            spTb.Children.Add(spBarra);
            // Row 4, spanning both columns.
            _Add(_CardConfig(0xE9D9, "Tubos — como mostrar", spTb), 4, 0, 2);

            // Eventos de config (salvam ao alterar)
            rbPorPav.Checked     += (s,e) => { cfgLM.ModoSecoes          = ModoSecoes.ApenasPavimento;  ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbPavTotal.Checked   += (s,e) => { cfgLM.ModoSecoes          = ModoSecoes.PavimentoComTotal; ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbApTotal.Checked    += (s,e) => { cfgLM.ModoSecoes          = ModoSecoes.ApenasTotal;       ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbTuboM.Checked      += (s,e) => { cfgLM.ModoTubos           = ModoTubos.Metros;             ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbTuboB.Checked      += (s,e) => { cfgLM.ModoTubos           = ModoTubos.Barras;             ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbTuboA.Checked      += (s,e) => { cfgLM.ModoTubos           = ModoTubos.Ambos;              ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbLaySeparado.Checked += (s,e) => { cfgLM.ModoLayoutPavimentos = ModoLayoutPavimentos.Separado; ListaMateriaisConfigManager.Salvar(cfgLM); };
            rbLayContinuo.Checked += (s,e) => { cfgLM.ModoLayoutPavimentos = ModoLayoutPavimentos.Continuo; ListaMateriaisConfigManager.Salvar(cfgLM); };
            // A checkbox needs both Checked and Unchecked handlers, because unchecking does not
            // raise Checked.
            chkMostrarCat.Checked   += (s,e) => { cfgLM.MostrarCategoria = true;  ListaMateriaisConfigManager.Salvar(cfgLM); };
            chkMostrarCat.Unchecked += (s,e) => { cfgLM.MostrarCategoria = false; ListaMateriaisConfigManager.Salvar(cfgLM); };

            // Like the font size, the bar length commits on focus loss or Enter and is then
            // re-shown from the stored value.
            txtBarra.LostFocus   += (s,e) => AtualizarTamanhoBarra();
            txtBarra.KeyDown     += (s,e) => { if (e.Key == System.Windows.Input.Key.Return) AtualizarTamanhoBarra(); };

            // Only the card grid scrolls; the header bar in row 0 stays fixed above it.
            var scrollCfg = new WpfScrollViewer
            {
                Content = grid,
                VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
                Padding = new WpfThickness(0, 4, 4, 0)
            };
            WpfGrid.SetRow(scrollCfg, 1);
            root.Children.Add(scrollCfg);

            // The local functions below are declared after the return but are callable anywhere in
            // the method. They share grid, gridCores, estiloPdf, cfgLM and the controls above.
            return root;

            // ── helpers locais da página (usam os controles e configs acima) ──
            void _Add(System.Windows.UIElement el, int row, int col, int span)
            {
                // Places a card at the given row and column and lets it span one or two columns of
                // the card grid.
                WpfGrid.SetRow(el, row);
                WpfGrid.SetColumn(el, col);
                WpfGrid.SetColumnSpan(el, span);
                grid.Children.Add(el);
            }

            // Célula de cor do estilo: rótulo + amostra + hex editável (salva ao confirmar).
            void AdicionarCelulaCor(int col, string rotulo, Func<string> getCor, Action<string> setCor)
            {
                // Builds one colour cell: a label, a swatch Border and a hex TextBox, stacked
                // vertically.
                var sp = new WpfStackPanel { Margin = new WpfThickness(0, 0, 10, 0) };
                sp.Children.Add(new WpfTextBlock { Text = rotulo, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new WpfThickness(0, 0, 0, 4) });
                var amostra = new WpfBorder { Height = 22, CornerRadius = new WpfCornerRadius(4), BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new WpfThickness(1) };
                var txtHex = new WpfTextBox { FontSize = 11, Margin = new WpfThickness(0, 4, 0, 0), TextAlignment = WPF.TextAlignment.Center };
                void Pintar()
                {
                    // Both the text and the swatch come from getCor(), so after a save and reload
                    // they show the stored value, not the typed one. ConvertFromString throws on
                    // text it cannot parse. The swatch then keeps its previous background while
                    // the text still updates.
                    txtHex.Text = getCor();
                    try { amostra.Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(getCor())); } catch { }
                }
                void Confirmar()
                {
                    // The steps run in order: write the typed text into the style, save it, reload
                    // it, repaint. Because estiloPdf is replaced here, the font handlers also work
                    // on the reloaded object from this point on.
                    setCor(txtHex.Text);
                    PdfEstiloManager.Salvar(estiloPdf);
                    estiloPdf = PdfEstiloManager.Carregar();   // o gerente saneia o hex (volta ao anterior se inválido)
                    Pintar();
                }
                // Focus loss and Enter both confirm, so a value is saved whichever way the user
                // leaves the box.
                txtHex.LostFocus += (s, e) => Confirmar();
                txtHex.KeyDown   += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) Confirmar(); };
                // Painted once before the cell is added, so the swatch and text show the saved
                // colour from the start.
                Pintar();
                sp.Children.Add(amostra);
                sp.Children.Add(txtHex);
                WpfGrid.SetColumn(sp, col);
                gridCores.Children.Add(sp);
            }

            void AtualizarFonteDoCombo()
            {
                // SelectedItem is read first because, during SelectionChanged of an editable
                // combo, Text can still hold the previous entry. Text is the fallback for a name
                // typed by hand. Blank input returns early and keeps the previous font.
                string fonte = cmbFonte.SelectedItem as string ?? cmbFonte.Text;
                if (string.IsNullOrWhiteSpace(fonte)) return;
                estiloPdf.FonteFamilia = fonte.Trim();
                PdfEstiloManager.Salvar(estiloPdf);
            }

            void AtualizarTamanhoLinhas()
            {
                // The comma is swapped for a dot so "8,5" parses as 8.5 under the invariant
                // culture. Only values from 6 to 24 inclusive are stored, e.g. "30" or "abc" leave
                // the style unchanged.
                if (double.TryParse(txtTamanho.Text.Replace(',', '.'), NumberStyles.Float, ptInv, out double t) && t >= 6 && t <= 24)
                {
                    estiloPdf.FonteTamanhoLinhas = t;
                    PdfEstiloManager.Salvar(estiloPdf);
                }
                // The box is always rewritten from the stored value. A rejected entry therefore
                // snaps back to the previous size, and an accepted "8,50" is shown as "8.5".
                txtTamanho.Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", ptInv);
            }

            void AtualizarTamanhoBarra()
            {
                // The accepted range is above 0 and up to 24, so "0" and negative values are
                // rejected while "6,1" is stored as 6.1.
                if (double.TryParse(txtBarra.Text.Replace(',', '.'), NumberStyles.Float, ptInv, out double tb) && tb > 0 && tb <= 24)
                {
                    cfgLM.TamanhoBarra = tb;
                    ListaMateriaisConfigManager.Salvar(cfgLM);
                }
                // The bar-length box is rewritten from cfgLM the same way, so invalid text reverts
                // to the last valid length.
                txtBarra.Text = cfgLM.TamanhoBarra.ToString("0.#", ptInv);
            }

            // Collects the NivelNode from the Tag of every card in _lstNiveis, checked or not, and
            // edits them in ConfigOffsetsWindow. When _lstNiveis is null an empty list is passed.
            void BtnOffsets_Click(object sender, WpfRoutedEventArgs e)
            {
                try
                {
                    var nodos = new List<NivelNode>();
                    if (_lstNiveis != null)
                        foreach (System.Windows.Controls.CheckBox cb in _lstNiveis.Items) nodos.Add((NivelNode)cb.Tag);
                    var win = new Artemis.FrontEnd.CriarCarrinhoFE.ConfigOffsetsWindow(nodos) { Owner = _window };
                    // After a confirmed edit the offsets may match neither preset, so both capture
                    // radios are cleared. Setting IsChecked to false raises no Checked event, so
                    // no global offset is applied. The diagram is then redrawn with the new
                    // offsets.
                    if (win.ShowDialog() == true)
                    {
                        _rbHidraulico.IsChecked = false;
                        _rbSanitario.IsChecked = false;
                        _AtualizarDiagrama();
                    }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            }

            void BtnDic_Click(object sender, WpfRoutedEventArgs e)
            {
                try
                {
                    // Keeps at most one dictionary window: a visible one is brought to the front
                    // instead of opening another. The Closed handler clears the field, so the next
                    // click creates a new window.
                    if (_dicioAberto != null && _dicioAberto.IsVisible) { _dicioAberto.Activate(); return; }
                    _dicioAberto = new Artemis.FrontEnd.CriarCarrinhoFE.DicionarioWindow(_handler, _exEvent, CATS) { Owner = _window };
                    _dicioAberto.Closed += (s2, e2) => _dicioAberto = null;
                    _dicioAberto.Show();
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            }

            void BtnParams_Click(object sender, WpfRoutedEventArgs e)
            {
                // Modal: the parameters window blocks this window until it closes.
                try { new Artemis.FrontEnd.CriarCarrinhoFE.ParametrosWindow(_parametrosPorCat) { Owner = _window }.ShowDialog(); }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            }

            void BtnDrawer_Click(object sender, WpfRoutedEventArgs e)
            {
                // Modeless, and a new rules window is created on each click.
                try { new Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas.CondicoesAvancadasWindow { Owner = _window }.Show(); }
                catch (Exception ex) { System.Windows.MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            }

            void BtnFundo_Click(object sender, WpfRoutedEventArgs e)
            {
                // The dialog starts on the current custom PDF only when that file still exists.
                // Cancelling returns before anything is saved or relabelled.
                var dlg = new OpenFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf|Todos os arquivos|*.*",
                    Title  = "Escolher Fundo PDF (papel timbrado)"
                };
                var atual = FundoPdfManager.CarregarCaminhoCustomizado();
                if (!string.IsNullOrEmpty(atual) && System.IO.File.Exists(atual)) dlg.FileName = atual;
                if (dlg.ShowDialog() != true) return;
                FundoPdfManager.SalvarCaminhoCustomizado(dlg.FileName);
                lblFundoAtual.Text = FundoPdfManager.DescricaoFundoAtual();
            }

            void BtnResetar_Click(object sender, WpfRoutedEventArgs e)
            {
                // The background goes back to the default and the label is refreshed to describe
                // it.
                FundoPdfManager.ResetarParaPadrao();
                lblFundoAtual.Text = FundoPdfManager.DescricaoFundoAtual();
            }

            void BtnRestaurarEstilos_Click(object sender, WpfRoutedEventArgs e)
            {
                // Each colour cell's TextBox and swatch hold their own copy of the colour, so
                // after the reset the cells are cleared and rebuilt from the reloaded style. The
                // font combo and size box are refreshed directly.
                PdfEstiloManager.ResetarParaPadrao();
                estiloPdf = PdfEstiloManager.Carregar();
                gridCores.Children.Clear();
                AdicionarCelulaCor(0, "Header tabela",    () => estiloPdf.CorHeader,    v => estiloPdf.CorHeader = v);
                AdicionarCelulaCor(1, "Linha de total",   () => estiloPdf.CorTotal,     v => estiloPdf.CorTotal = v);
                AdicionarCelulaCor(2, "Titulo grande",    () => estiloPdf.CorTitulo,    v => estiloPdf.CorTitulo = v);
                AdicionarCelulaCor(3, "Faixa categoria",  () => estiloPdf.CorCategoria, v => estiloPdf.CorCategoria = v);
                cmbFonte.Text = estiloPdf.FonteFamilia;
                txtTamanho.Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", ptInv);
            }
        }

        // Card modernizado (estilo LM): borda + glyph no header
        private WpfBorder _CardConfig(int glyphCode, string titulo, System.Windows.UIElement conteudo)
        {
            // Card layout: a rounded, bordered panel whose vertical stack holds a header row
            // (glyph tile and title) above the supplied content.
            var bd = new WpfBorder
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new WpfThickness(1),
                CornerRadius = new WpfCornerRadius(12),
                Padding = new WpfThickness(18, 15, 18, 16),
                Margin = new WpfThickness(7)
            };
            var sp = new WpfStackPanel();

            var headerSp = new WpfStackPanel { Orientation = WpfOrientation.Horizontal, Margin = new WpfThickness(0, 0, 0, 13) };
            // The tile reuses one RGB with a theme-dependent alpha: 46/255 is about 18% opacity on
            // the dark theme, and 26/255 is about 10% on the light theme.
            var glyphBox = new WpfBorder
            {
                Width = 30, Height = 30, CornerRadius = new WpfCornerRadius(9),
                Background = new WpfSolidColorBrush(WpfColor.FromArgb(ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 0x73, 0x55, 0xC8)),
                Margin = new WpfThickness(0,0,11,0), VerticalAlignment = WPF.VerticalAlignment.Center
            };
            // char.ConvertFromUtf32 turns the code point into a string. The font list falls back
            // to the second family when the first is not installed.
            glyphBox.Child = new WpfTextBlock
            {
                Text = char.ConvertFromUtf32(glyphCode),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15, Foreground = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = WPF.HorizontalAlignment.Center, VerticalAlignment = WPF.VerticalAlignment.Center
            };
            headerSp.Children.Add(glyphBox);
            headerSp.Children.Add(new WpfTextBlock
            {
                Text = titulo, FontSize = 13.5, FontWeight = WPF.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = WPF.VerticalAlignment.Center,
                TextWrapping = WPF.TextWrapping.Wrap
            });
            sp.Children.Add(headerSp);
            sp.Children.Add(conteudo);
            bd.Child = sp;
            return bd;
        }

        /// <summary>
        /// Radios with the same GroupName are mutually exclusive. TryFindResource returns null when
        /// "ModernRadio" is not found, and the `as` cast then leaves Style null, so the default
        /// radio style applies.
        /// </summary>
        private WpfRadioButton _Radio(string texto, bool chk, string grupo) => new WpfRadioButton
        {
            Content = texto, IsChecked = chk, GroupName = grupo,
            Foreground = ArtemisTheme.TextoCorpoBrush, FontSize = 12, Cursor = WpfCursors.Hand,
            Margin = new WpfThickness(0, 0, 0, 5), VerticalContentAlignment = WPF.VerticalAlignment.Center,
            Style = _window.TryFindResource("ModernRadio") as WPF.Style
        };

        private WpfCheckBox _Check(string texto, bool chk)
        {
            var c = new WpfCheckBox
            {
                Content = texto, IsChecked = chk, Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12, Cursor = WpfCursors.Hand, VerticalContentAlignment = WPF.VerticalAlignment.Center
            };
            // The style is assigned only when the resource is found, so a missing "ModernCheckBox"
            // keeps the default checkbox look.
            if (_window.TryFindResource("ModernCheckBox") is WPF.Style s) c.Style = s;
            return c;
        }

        // Botão escuro pill com glyph (header das seções, estilo mockup)
        private WpfBorder _BotaoDark(string texto, int glyphCode)
        {
            // The base colour depends on the theme. Hover switches to one fixed colour for both
            // themes.
            var border = new WpfBorder
            {
                CornerRadius = new WpfCornerRadius(8),
                SnapsToDevicePixels = true,
                Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#1B2550" : "#13234E"))
            };
            var sp = new WpfStackPanel { Orientation = WpfOrientation.Horizontal, HorizontalAlignment = WPF.HorizontalAlignment.Center, VerticalAlignment = WPF.VerticalAlignment.Center };
            sp.Children.Add(new WpfTextBlock
            {
                Text = char.ConvertFromUtf32(glyphCode),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13, Foreground = WpfBrushes.White, VerticalAlignment = WPF.VerticalAlignment.Center,
                Margin = new WpfThickness(0,0,8,0)
            });
            sp.Children.Add(new WpfTextBlock
            {
                Text = texto, FontSize = 12.5, FontWeight = WPF.FontWeights.SemiBold,
                Foreground = WpfBrushes.White, VerticalAlignment = WPF.VerticalAlignment.Center
            });
            // A transparent, borderless Button fills the Border, so the Border's rounded
            // background shows through and the Button supplies click handling.
            var btn = new WpfButton
            {
                Content = sp, Background = WpfBrushes.Transparent, BorderThickness = new WpfThickness(0),
                Padding = new WpfThickness(16, 9, 16, 9), Cursor = WpfCursors.Hand
            };
            border.Child = btn;
            // The original brush is captured so MouseLeave can restore exactly the background the
            // button was created with.
            var bg = border.Background;
            btn.MouseEnter += (s,e) => border.Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#1B2E63"));
            btn.MouseLeave += (s,e) => border.Background = bg;
            return border;
        }

        // Botão outline (ação secundária colorida no card), com hover
        private WpfBorder _BotaoOutline(string texto, string hexCor)
        {
            // ConvertFromString throws on a string it cannot parse, so hexCor must be a valid
            // colour; every caller here passes a literal.
            var cor = (WpfColor)WpfColorConverter.ConvertFromString(hexCor);
            var border = new WpfBorder
            {
                CornerRadius = new WpfCornerRadius(8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = new WpfSolidColorBrush(cor),
                BorderThickness = new WpfThickness(1),
                SnapsToDevicePixels = true
            };
            var btn = new WpfButton
            {
                Content = new WpfTextBlock { Text = texto, FontSize = 12, FontWeight = WPF.FontWeights.SemiBold, Foreground = new WpfSolidColorBrush(cor) },
                Background = WpfBrushes.Transparent, BorderThickness = new WpfThickness(0),
                Padding = new WpfThickness(13, 7, 13, 7), Cursor = WpfCursors.Hand
            };
            border.Child = btn;
            var bg = border.Background;
            // Hover tints the card with the outline colour at alpha 30 on the dark theme (about
            // 12%) or 18 on the light theme (about 7%). MouseLeave restores the card brush.
            btn.MouseEnter += (s,e) => border.Background = new WpfSolidColorBrush(WpfColor.FromArgb(ArtemisTheme.IsEscuro ? (byte)30 : (byte)18, cor.R, cor.G, cor.B));
            btn.MouseLeave += (s,e) => border.Background = bg;
            return border;
        }

        /// <summary>
        /// Checks that levels exist and at least one is checked, asks for a folder and base name,
        /// then queues the backend run. Every early exit returns before the status label or handler
        /// is touched.
        /// </summary>
        private void _Gerar(bool pdf, bool excel)
        {
            if (_lstNiveis is null)
            {
                System.Windows.MessageBox.Show("Navegue ate a secao Niveis e marque os pavimentos.", "ArtemisX - Lista de Materiais", WPF.MessageBoxButton.OK, WPF.MessageBoxImage.Information);
                return;
            }
            // Only checked cards take part; each card's Tag holds its NivelNode.
            var nodesAtivos = new List<NivelNode>();
            foreach (System.Windows.Controls.CheckBox cb in _lstNiveis.Items)
                if (cb.IsChecked ?? false) nodesAtivos.Add((NivelNode)cb.Tag);
            if (nodesAtivos.Count == 0)
            {
                System.Windows.MessageBox.Show("Marque a caixa de pelo menos um pavimento para gerar a Lista de Materiais.", "ArtemisX - Lista de Materiais", WPF.MessageBoxButton.OK, WPF.MessageBoxImage.Warning);
                return;
            }

            // Pergunta ONDE salvar e com qual nome (sugere nome a partir do modelo atual).
            var nomeBase = _SugerirNomeBase();
            // With both formats chosen, the filter still shows only .pdf. Only the folder and the
            // name without extension are used below, so the extension picked here does not name
            // the output.
            var filtro   = pdf && excel ? "Lista de Materiais (PDF + Excel)|*.pdf"
                         : pdf          ? "PDF (*.pdf)|*.pdf"
                                        : "Excel XML 2003 (*.xls)|*.xls";
            var dlg = new SaveFileDialog
            {
                Title            = pdf && excel ? "Escolha pasta e nome base — Lista de Materiais (PDF + Excel)"
                                 : pdf          ? "Salvar Lista de Materiais (PDF)"
                                                : "Salvar Lista de Materiais (Excel)",
                FileName         = nomeBase,
                Filter           = filtro,
                DefaultExt       = pdf ? ".pdf" : ".xls",
                OverwritePrompt  = false
            };
            bool? resDialog = dlg.ShowDialog();
            if (resDialog != true) return;

            // e.g. choosing D:\saida\Lista.pdf gives the folder "D:\saida" and the name "Lista".
            string pastaEscolhida = System.IO.Path.GetDirectoryName(dlg.FileName);
            string nomeEscolhido  = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);

            if (_lblStatus != null) _lblStatus.Text = "Processando...";
            // The lambda captures the checked nodes and the chosen names. It is stored on the
            // handler and runs only after _exEvent is raised, so the status stays "Processando..."
            // until the backend updates _lblStatus.
            _handler.ActionToExecute = app =>
            {
                ListaMateriaisBackend.GerarLista(
                    app, nodesAtivos, CATS,
                    pdf, excel, false,
                    pastaEscolhida, nomeEscolhido,
                    _window,
                    _lblStatus);
            };
            _exEvent.Raise();
        }

        private string _SugerirNomeBase()
        {
            // When there is no document the name falls back to "Modelo". A trailing ".rvt" is
            // removed whatever its case, e.g. "Casa.RVT" gives "Lista_de_Materiais_Casa".
            string proj = _doc?.Title ?? "Modelo";
            if (proj.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                proj = proj.Substring(0, proj.Length - 4);
            return "Lista_de_Materiais_" + proj;
        }

        /// <summary>
        /// Adds one level as a checkbox card, checked by default, with the NivelNode in Tag.
        /// _Gerar, _AplicarOffsetGlobal and BtnOffsets_Click read the node back from that Tag.
        /// </summary>
        private void _AddNodeToList(NivelNode node, int insertIndex = -1)
        {
            var item = new WpfStackPanel { VerticalAlignment = WPF.VerticalAlignment.Center };
            item.Children.Add(new WpfTextBlock
            {
                Text = node.Name,
                FontSize = 12.5, FontWeight = WPF.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextTrimming = WPF.TextTrimming.CharacterEllipsis
            });

            // node.Bounds must not be empty, because First() throws on an empty sequence. ZMin is
            // in feet and is converted to metres, e.g. 10 ft × 0.3048 = 3.048, shown as "+3,05 m"
            // in pt-BR format.
            double ZMinFt = node.Bounds.First().ZMin;
            double offsetM = (ZMinFt * 0.3048);
            // Zero and positive values get an explicit "+" (0 shows "+0,00 m"). Negative values
            // already carry a minus from ToString.
            string prefix = offsetM >= 0 ? "+" : "";
            // A node with more than one bound is marked "Agrupado" before its elevation. The
            // elevation comes from the first bound only.
            string txt = (node.Bounds.Count > 1 ? "Agrupado  ·  " : "") + prefix + offsetM.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + " m";
            item.Children.Add(new WpfTextBlock
            {
                Text = txt, FontSize = 10.5,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new WpfThickness(0, 2, 0, 0)
            });

            var card = new WpfCheckBox
            {
                Tag        = node,
                IsChecked  = true,
                Content    = item,
                Template   = _TemplateNivelCard(),
                Margin     = new WpfThickness(0, 0, 0, 6),
                Cursor     = WpfCursors.Hand,
                Background = ArtemisTheme.BordaBrush
            };

            // Checking or unchecking a card redraws the diagram, so it always reflects the current
            // selection.
            card.Checked   += (s, e) => _AtualizarDiagrama();
            card.Unchecked += (s, e) => _AtualizarDiagrama();
            // Double-click selects the card in the list and marks the event handled, so it does
            // not travel on to parent elements.
            card.MouseDoubleClick += (s, e) =>
            {
                _lstNiveis.SelectedItem = card;
                e.Handled = true;
                if (_lblStatus != null) _lblStatus.Text = "Pavimento selecionado — clique Isolar 3D.";
            };

            // insertIndex may range from 0 to Count inclusive, where Count appends at the end. The
            // default -1 and any other out-of-range value also append.
            if (insertIndex >= 0 && insertIndex <= _lstNiveis.Items.Count)
                _lstNiveis.Items.Insert(insertIndex, card);
            else
                _lstNiveis.Items.Add(card);
        }

        private void _AplicarOffsetGlobal(double valorMeters)
        {
            // Does nothing, and does not redraw, when the level list has not been built.
            if (_lstNiveis is null) return;
            // Every listed level is changed, checked or not. Base and top offsets both get the
            // same value, then the diagram is redrawn once at the end.
            foreach (System.Windows.Controls.CheckBox cb in _lstNiveis.Items)
            {
                var nd = (NivelNode)cb.Tag;
                nd.OffsetBase = valorMeters;
                nd.OffsetTopo = valorMeters;
            }
            _AtualizarDiagrama();
        }
    }
}
