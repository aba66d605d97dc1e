/*
 * Builds the settings tab of the materials-list window as one scrollable vertical stack with
 * sections for capture and offsets, naming dialogs, PDF background, PDF style and generation
 * options. Two settings objects are loaded once per build: the PDF style through
 * PdfEstiloManager.Carregar and the list options through ListaMateriaisConfigManager.Carregar.
 * Handlers held in closures change these objects and save them right away on each edit, so there
 * is no separate apply step. Controls get their initial state before their handlers are attached,
 * so building the panel opens no dialog and writes nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Reassigned on every _BuildConfig call; the offsets button reads _rbHidraulico.IsChecked
        /// at click time to choose between 'H' and 'S'.
        /// </summary>
        private System.Windows.Controls.RadioButton _rbHidraulico;
        private System.Windows.Controls.RadioButton _rbSanitario;

        /// <summary>
        /// Each call creates a new set of controls and reloads both settings objects from their
        /// managers. Values saved elsewhere therefore show up when the tab is built again, and all
        /// state for this tab lives in the locals captured by the handlers below.
        /// </summary>
        private UIElement _BuildConfig()
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 16, 24, 16) };
            panel.Children.Add(new TextBlock { Text = "Captura e Offsets:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            // The star column takes the leftover width for the radio buttons, and the Auto column
            // sizes to the offsets button, which keeps the button against the right edge.
            var rowPanel = new System.Windows.Controls.Grid();
            rowPanel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            rowPanel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            rowPanel.Margin = new Thickness(0, 0, 0, 16);

            var leftPanel = new System.Windows.Controls.StackPanel();
            // No GroupName is set, so these two radio buttons exclude each other only because they
            // share leftPanel as their parent. IsChecked is set here, before the Checked handler
            // is attached further down, so the initial state does not open the offsets dialog.
            _rbHidraulico = new System.Windows.Controls.RadioButton { Content = "Hidraulico (0m)", IsChecked = true, Margin = new Thickness(0, 0, 0, 6), Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush };
            _rbSanitario = new System.Windows.Controls.RadioButton { Content = "Sanitario (-1m)", Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush };
            leftPanel.Children.Add(_rbHidraulico);
            leftPanel.Children.Add(_rbSanitario);
            System.Windows.Controls.Grid.SetColumn(leftPanel, 0);
            rowPanel.Children.Add(leftPanel);

            // _MakeButton returns a wrapper whose Child is expected to be the real Button. The
            // pattern match means that if Child is something else, the button is still shown but
            // clicking it does nothing.
            var btnOffsets = _MakeButton("Config Offsets", "#3A5A80");
            if (btnOffsets.Child is System.Windows.Controls.Button b)
                b.Click += (s, e) =>
                {
                    // The radio state is read when the button is clicked, not when the panel is
                    // built. With Sanitario selected, the window gets 'S'.
                    var w = new Artemis.FrontEnd.ClassificadorElementos.ConfigOffsetsWindow(_rbHidraulico.IsChecked == true ? 'H' : 'S');
                    w.ShowDialog();
                };
            System.Windows.Controls.Grid.SetColumn(btnOffsets, 1);
            rowPanel.Children.Add(btnOffsets);
            panel.Children.Add(rowPanel);

            // Selecting a mode both switches it and opens the offsets dialog for that mode.
            // Clicking a radio that is already checked does not raise Checked again, so no dialog
            // appears in that case.
            _rbHidraulico.Checked += (s, e) =>
            {
                var w = new Artemis.FrontEnd.ClassificadorElementos.ConfigOffsetsWindow('H');
                w.ShowDialog();
            };
            _rbSanitario.Checked += (s, e) =>
            {
                var w = new Artemis.FrontEnd.ClassificadorElementos.ConfigOffsetsWindow('S');
                w.ShowDialog();
            };

            panel.Children.Add(new TextBlock { Text = "Nomenclatura:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            var nomenclaturaPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            // Each button opens its editor as a modal window; ShowDialog blocks until the window
            // is closed, and nothing is read back from it here.
            var btnDicionario = _MakeButton("Dicionario", "#1E50A0");
            var btnParamsNomes = _MakeButton("Parametros Nomes", "#6B4FA0");
            var btnRegrasAuto = _MakeButton("Regras (auto-preencher)", "#7355C8");
            if (btnDicionario.Child is System.Windows.Controls.Button bDic)
                bDic.Click += (s, e) =>
                {
                    var w = new Artemis.FrontEnd.Openings.DicionarioLMWindow();
                    w.ShowDialog();
                };
            if (btnParamsNomes.Child is System.Windows.Controls.Button bParams)
                bParams.Click += (s, e) =>
                {
                    var w = new Artemis.FrontEnd.Openings.ParamsNomesWindow();
                    w.ShowDialog();
                };
            if (btnRegrasAuto.Child is System.Windows.Controls.Button bRegras)
                bRegras.Click += (s, e) =>
                {
                    var w = new Artemis.FrontEnd.ListaMateriais.RegrasPreenchimentoWindow();
                    w.ShowDialog();
                };
            // Right margins go only on the first two buttons, which leaves an 8-unit gap between
            // the three buttons and none after the last.
            btnDicionario.Margin = new Thickness(0, 0, 8, 0);
            btnParamsNomes.Margin = new Thickness(0, 0, 8, 0);
            nomenclaturaPanel.Children.Add(btnDicionario);
            nomenclaturaPanel.Children.Add(btnParamsNomes);
            nomenclaturaPanel.Children.Add(btnRegrasAuto);
            panel.Children.Add(nomenclaturaPanel);

            // ── Fundo PDF ────────────────────────────────────────────────
            panel.Children.Add(new TextBlock {
                Text = "Fundo PDF (papel timbrado):",
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 0, 0, 8) });

            // Despite the field-style name, this is a local. Both background button handlers
            // capture it so they can refresh the description after the background changes.
            var _lblFundoAtual = new TextBlock
            {
                Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual(),
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6A82")),
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(_lblFundoAtual);

            var fundoPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            var btnPdf   = _MakeButton("Escolher PDF...", "#1E50A0");
            var btnDefault = _MakeButton("Restaurar Padrao", "#8B99A8");
            // The "as" casts leave null when Child is not a Button. The null checks further down
            // then skip wiring the click, but both wrappers are still added to the panel.
            var btnPdfC   = btnPdf.Child   as System.Windows.Controls.Button;
            var btnDefC   = btnDefault.Child as System.Windows.Controls.Button;

            btnPdf.Margin     = new Thickness(0, 0, 8, 0);

            fundoPanel.Children.Add(btnPdf);
            fundoPanel.Children.Add(btnDefault);
            panel.Children.Add(fundoPanel);

            if (btnPdfC != null)
                btnPdfC.Click += (s, e) =>
                {
                    // A WinForms dialog is used inside WPF. The filter shows only .pdf files, and
                    // RestoreDirectory puts the process's current directory back after the dialog
                    // closes.
                    var dlg = new System.Windows.Forms.OpenFileDialog
                    {
                        Title = "Escolha o PDF de papel timbrado",
                        Filter = "PDF (*.pdf)|*.pdf",
                        RestoreDirectory = true
                    };
                    // Cancelling leaves both the background and the label unchanged.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    // ImportarPdf signals failure with false. In that case the label is not
                    // refreshed, so it keeps describing the previous background.
                    if (!ListaMateriaisCore.FundoPdfManager.ImportarPdf(dlg.FileName))
                    {
                        System.Windows.MessageBox.Show(
                            "Nao foi possivel importar esse PDF.\nVerifique se o arquivo esta protegido por senha ou corrompido.",
                            "Fundo PDF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                    _lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
                };

            if (btnDefC != null)
                btnDefC.Click += (s, e) =>
                {
                    // The description is read again after the reset so the label matches whatever
                    // RestaurarPadrao left active.
                    ListaMateriaisCore.FundoPdfManager.RestaurarPadrao();
                    _lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
                };

            // ── Estilo de cores/fonte do PDF ────
            panel.Children.Add(new TextBlock {
                Text = "Estilo do PDF (cores e fonte da tabela):",
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 0, 0, 8) });
            // Loaded once per build. The lambdas capture this variable itself, not its current
            // value, so reassigning it in the reset handler points the swatches, the font combo
            // and the size box at the new object.
            var _estiloPdf = ListaMateriaisCore.PdfEstiloManager.Carregar();
            // Four equal star columns hold one colour each. The two Auto rows persist across
            // resets because only the columns are cleared.
            var _gridCores = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 12) };
            for (int c = 0; c < 4; c++)
                _gridCores.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                });
            _gridCores.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            _gridCores.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            // A getter and setter pair lets one helper serve four different colour properties. For
            // the header swatch, getCor returns CorHeader and onMudou writes CorHeader.
            Border CriarSwatch(Func<string> getCor, Action<string> onMudou)
            {
                var bd = new Border
                {
                    Width = 90, Height = 30,
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // Aplicar calls the getter every time, so the swatch shows the colour the model
                // holds now. The string must be one ColorConverter.ConvertFromString can parse,
                // such as "#RRGGBB", or that call throws.
                void Aplicar()
                {
                    bd.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(getCor()));
                }
                Aplicar();
                bd.MouseLeftButtonDown += (s, e) =>
                {
                    // The picker opens on the current colour; the null first argument is passed
                    // through as it stands.
                    var win = new ClassificadorElementos.CorPickerWindow(null, getCor());
                    // Only a true dialog result changes anything. The setter runs before Salvar so
                    // the saved style includes the new colour, and the repaint comes last.
                    // Cancelling leaves the swatch, the model and the saved file unchanged.
                    if (win.ShowDialog() == true) { onMudou(win.CorSelecionada); ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf); Aplicar(); }
                };
                return bd;
            }

            // Column indexes 0 to 3 pick the four grid columns in the order header, total, title,
            // category band; the reset handler repeats the same mapping.
            ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 0, "Header tabela",
                CriarSwatch(() => _estiloPdf.CorHeader, c => _estiloPdf.CorHeader = c));
            ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 1, "Linha de total",
                CriarSwatch(() => _estiloPdf.CorTotal, c => _estiloPdf.CorTotal = c));
            ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 2, "Titulo grande",
                CriarSwatch(() => _estiloPdf.CorTitulo, c => _estiloPdf.CorTitulo = c));
            ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 3, "Faixa categoria",
                CriarSwatch(() => _estiloPdf.CorFaixaCategoria, c => _estiloPdf.CorFaixaCategoria = c));
            panel.Children.Add(_gridCores);

            // Fonte e tamanho dos textos da tabela:
            var fontePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            fontePanel.Children.Add(new TextBlock { Text = "Fonte:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 6, 0) });
            // IsEditable lets the user type any family name, not only one of the suggestions. Text
            // is set after the items are added so the saved name is shown even when it is not in
            // the list.
            var _cmbFonte = new System.Windows.Controls.ComboBox
            {
                Width = 150,
                FontSize = 11,
                IsEditable = true,
                Padding = new Thickness(4, 2, 4, 2),
            };
            foreach (var f in ListaMateriaisCore.PdfEstiloManager.FontesSugeridas())
                _cmbFonte.Items.Add(f);
            _cmbFonte.Text = _estiloPdf.FonteFamilia;
            fontePanel.Children.Add(_cmbFonte);
            fontePanel.Children.Add(new TextBlock { Text = "   Tamanho:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(8, 0, 6, 0) });
            // Formatting with "0.#" and the invariant culture gives 10 as "10" and 9.5 as "9.5".
            // Parsing below uses the same culture, so the shown value reads back unchanged.
            var _txtTamanho = new System.Windows.Controls.TextBox
            {
                Width = 50,
                FontSize = 11,
                Padding = new Thickness(4, 2, 4, 2),
                TextAlignment = TextAlignment.Center,
                Text = _estiloPdf.FonteTamanhoLinhas.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            };
            fontePanel.Children.Add(_txtTamanho);
            // The 6–24 range is only a hint: neither handler here checks it, and any number that
            // parses is saved as typed.
            fontePanel.Children.Add(new TextBlock { Text = "pt (entre 6 e 24)", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")),
                Margin = new Thickness(6, 0, 0, 0) });
            panel.Children.Add(fontePanel);

            // LostFocus saves free-typed text, and SelectionChanged saves a picked list item.
            // Picking an item and then leaving the box saves the same value twice.
            _cmbFonte.LostFocus += (s, e) => { _estiloPdf.FonteFamilia = _cmbFonte.Text; ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf); };
            _cmbFonte.SelectionChanged += (s, e) => { if (_cmbFonte.SelectedItem is string f) { _estiloPdf.FonteFamilia = f; ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf); } };
            _txtTamanho.LostFocus += (s, e) =>
            {
                // NumberStyles.Float with the invariant culture accepts "9.5" and "1e1" but
                // rejects "9,5". Rejected text is ignored, so the model keeps its old size while
                // the box still shows what was typed.
                if (double.TryParse(_txtTamanho.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                { _estiloPdf.FonteTamanhoLinhas = d; ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf); }
            };
            // Enter commits without leaving the box. A later LostFocus parses and saves the same
            // text again.
            _txtTamanho.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    if (double.TryParse(_txtTamanho.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                    { _estiloPdf.FonteTamanhoLinhas = d; ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf); }
                }
            };

            var btnRestaurarEstilo = _MakeButton("Restaurar Padrao (PDF)", "#8B99A8");
            var btnRestEst = btnRestaurarEstilo.Child as System.Windows.Controls.Button;
            btnRestaurarEstilo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            btnRestaurarEstilo.Margin = new Thickness(0, 0, 0, 20);
            panel.Children.Add(btnRestaurarEstilo);
            if (btnRestEst != null)
                btnRestEst.Click += (s, e) =>
                {
                    // The model is replaced with a default-constructed PdfEstiloConfig and saved
                    // at once. The swatches are rebuilt because the existing ones would still show
                    // the old colours until clicked.
                    _estiloPdf = new ListaMateriaisCore.PdfEstiloConfig();
                    ListaMateriaisCore.PdfEstiloManager.Salvar(_estiloPdf);
                    // Children and columns are cleared and the four star columns are added again
                    // before the swatches are recreated.
                    _gridCores.Children.Clear();
                    _gridCores.ColumnDefinitions.Clear();
                    for (int c = 0; c < 4; c++)
                        _gridCores.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                        {
                            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                        });
                    ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 0, "Header tabela",
                        CriarSwatch(() => _estiloPdf.CorHeader, c => _estiloPdf.CorHeader = c));
                    ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 1, "Linha de total",
                        CriarSwatch(() => _estiloPdf.CorTotal, c => _estiloPdf.CorTotal = c));
                    ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 2, "Titulo grande",
                        CriarSwatch(() => _estiloPdf.CorTitulo, c => _estiloPdf.CorTitulo = c));
                    ListaMaterialCore.AdicionarCelulaCorEstilo(_gridCores, 3, "Faixa categoria",
                        CriarSwatch(() => _estiloPdf.CorFaixaCategoria, c => _estiloPdf.CorFaixaCategoria = c));
                    // Both boxes are rewritten from the new defaults using the same "0.#"
                    // invariant format as the initial fill.
                    _cmbFonte.Text = _estiloPdf.FonteFamilia;
                    _txtTamanho.Text = _estiloPdf.FonteTamanhoLinhas.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                };

            // ── Como gerar ───────────────────────────────────────────────
            panel.Children.Add(new TextBlock { Text = "Como gerar:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            // Loaded once and shared by every handler in the generation, layout, category and tube
            // sections. Each handler writes one property and saves the whole object.
            var _cfgLM = ListaMateriaisCore.ListaMateriaisConfigManager.Carregar();

            // All of these radio buttons share the parent panel, so GroupName is what keeps the
            // generation, layout and tube choices apart. Without it, picking a tube mode would
            // uncheck the section mode. If the stored value matches none of the options, no button
            // in the group starts checked.
            var _rbPorPav = new System.Windows.Controls.RadioButton
            {
                Content = "Apenas por pavimento (detalhado, sem total)",
                GroupName = "ModoSecoes",
                IsChecked = _cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasPavimento,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 4),
            };
            var _rbPavTotal = new System.Windows.Controls.RadioButton
            {
                Content = "Por pavimento + Total geral consolidado",
                GroupName = "ModoSecoes",
                IsChecked = _cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.PavimentoComTotal,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 4),
            };
            var _rbApTotal = new System.Windows.Controls.RadioButton
            {
                Content = "Apenas Total geral (sem detalhar por pavimento)",
                GroupName = "ModoSecoes",
                IsChecked = _cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasTotal,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 16),
            };
            panel.Children.Add(_rbPorPav);
            panel.Children.Add(_rbPavTotal);
            panel.Children.Add(_rbApTotal);

            // These handlers are attached after IsChecked is initialised, so building the tab
            // saves nothing. Checked fires only for the newly selected button, which gives one
            // save per change.
            _rbPorPav.Checked += (s, e) => { _cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasPavimento; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _rbPavTotal.Checked += (s, e) => { _cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.PavimentoComTotal; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _rbApTotal.Checked += (s, e) => { _cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasTotal; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };

            // ── Layout do documento (separado vs continuo) ────────────────
            panel.Children.Add(new TextBlock { Text = "Layout do documento:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            var _rbLaySeparado = new System.Windows.Controls.RadioButton
            {
                Content = "Separado por pavimento (PDF: nova pagina  /  Excel: aba)",
                GroupName = "Layout",
                IsChecked = _cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Separado,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 4),
            };
            var _rbLayContinuo = new System.Windows.Controls.RadioButton
            {
                Content = "Tudo inteiro com faixa colorida separando os pavimentos",
                GroupName = "Layout",
                IsChecked = _cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Continuo,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 12),
            };
            panel.Children.Add(_rbLaySeparado);
            panel.Children.Add(_rbLayContinuo);

            // The checkbox starts from the stored MostrarCategoria value and is saved through the
            // handlers near the end of the method.
            var _chkMostrarCat = new System.Windows.Controls.CheckBox
            {
                Content = "Mostrar categorias dos elementos com faixa (Tubos, Conexões, Acessórios, ...)",
                IsChecked = _cfgLM.MostrarCategoria,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 0, 0, 16),
                FontWeight = FontWeights.SemiBold,
            };
            panel.Children.Add(_chkMostrarCat);

            panel.Children.Add(new TextBlock { Text = "Tubos — como mostrar:", FontWeight = FontWeights.SemiBold, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });
            var _rbTuboM = new System.Windows.Controls.RadioButton { Content = "Em metros (ex: 6,10m)", GroupName = "ModoTubos", IsChecked = _cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Metros, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var _rbTuboB = new System.Windows.Controls.RadioButton { Content = "Em barras (ex: 1 Barra)", GroupName = "ModoTubos", IsChecked = _cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Barras, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var _rbTuboA = new System.Windows.Controls.RadioButton { Content = "Ambos (ex: 6,10m / 1 Barra)", GroupName = "ModoTubos", IsChecked = _cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Ambos, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(_rbTuboM); panel.Children.Add(_rbTuboB); panel.Children.Add(_rbTuboA);

            // The 20-unit left margin indents the bar-length row under the tube options. The row
            // stays editable whichever tube mode is selected.
            var barraPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 14) };
            barraPanel.Children.Add(new TextBlock { Text = "Tamanho da barra:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 6, 0) });
            // The stored length is shown with the same "0.#" invariant format: 6 becomes "6" and
            // 5.8 becomes "5.8".
            var _txtBarra = new System.Windows.Controls.TextBox { Width = 50, FontSize = 11, Padding = new Thickness(4, 2, 4, 2), TextAlignment = TextAlignment.Center, Text = _cfgLM.TamanhoBarra.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };
            barraPanel.Children.Add(_txtBarra);
            barraPanel.Children.Add(new TextBlock { Text = "metros  (padrao 6m)", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")), Margin = new Thickness(6, 0, 0, 0) });
            panel.Children.Add(barraPanel);

            // The trailing spaces only align the statements; each handler sets its mode and saves.
            _rbTuboM.Checked += (s, e) => { _cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Metros;  ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _rbTuboB.Checked += (s, e) => { _cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Barras;   ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _rbTuboA.Checked += (s, e) => { _cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Ambos;    ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };

            _rbLaySeparado.Checked += (s, e) => { _cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Separado; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _rbLayContinuo.Checked += (s, e) => { _cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Continuo; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };

            // A CheckBox raises Checked and Unchecked as separate events, so each one writes its
            // own boolean and saves.
            _chkMostrarCat.Checked   += (s, e) => { _cfgLM.MostrarCategoria = true;  ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };
            _chkMostrarCat.Unchecked += (s, e) => { _cfgLM.MostrarCategoria = false; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); };

            // Parsing follows the font-size box: "6.5" is accepted and saved, while "6,5" is
            // ignored and the previous length stays in the model.
            _txtBarra.LostFocus += (s, e) =>
            {
                if (double.TryParse(_txtBarra.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                { _cfgLM.TamanhoBarra = v; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); }
            };
            // Enter commits the bar length without leaving the box. Leaving the box afterwards
            // saves the same value again.
            _txtBarra.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    if (double.TryParse(_txtBarra.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                    { _cfgLM.TamanhoBarra = v; ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); }
                }
            };

            // An informational note only; nothing in this method generates files.
            panel.Children.Add(new TextBlock { Text = "Os arquivos sao gerados quando voce clica em Gerar Lista e escolhe PDF ou Excel. Voce define a pasta e o nome base.",
                FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

            // With Auto, the vertical scrollbar appears only when the stack is taller than the
            // visible area.
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }
}
