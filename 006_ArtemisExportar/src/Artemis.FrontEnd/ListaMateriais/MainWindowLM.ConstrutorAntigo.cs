/*
 * Builds the Lista de Materiais window's controls in this constructor and wires each one to store
 * its change as soon as it happens, so there is no separate save step. Three top buttons open the
 * dictionary, parameters and advanced-conditions windows, each owned by _window. The PDF section
 * edits one style object loaded from PdfEstiloManager: colour swatches, font family and row size
 * each change it and pass it to PdfEstiloManager.Salvar, and the restore button replaces it with a
 * freshly loaded one. The configuration section copies the ListaMateriaisConfigManager instance
 * into radio buttons, a checkbox and a text box. One SalvarConfigLM closure then writes every
 * field back from the controls on any change.
 */
#nullable disable
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComprasDoMeuJeito;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    /// <summary>
    /// Janela principal do Lista de Materiais.
    /// As janelas de Dicionário / Parâmetros / Condições Avançadas são abertas pelos botões.
    /// </summary>
    public partial class MainWindowLM
    {
        /// <summary>
        /// Every handler below closes over locals of this constructor, so the controls and the
        /// style object stay reachable for as long as those handlers do.
        /// </summary>
        public MainWindowLM(ArtemisRequestHandler handler, Autodesk.Revit.UI.ExternalEvent exEvent)
        {
            // The request handler and the external event are kept in fields so the dictionary
            // window can be given both when it is opened later.
            _handler = handler; _exEvent = exEvent;

            UserPrefs.TryLoadIfNeeded();
            // The loaded style is kept in _estiloPdf and also copied into the local estiloPdf at
            // the colour section, and both are reassigned together on restore.
            _estiloPdf = Artemis.FrontEnd.ListaMateriaisCore.PdfEstiloManager.Carregar();

            var titulo = new TextBlock
            {
                Text = "LISTA DE MATERIAIS", FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TituloBrush, Margin = new Thickness(0, 0, 0, 10),
            };
            var btnDicio = ArtemisTheme.BtnPrincipal("Ajustar Dicionário de Categorias, Tipos e Comprimentos");
            btnDicio.Click += (s, e) =>
            {
                try
                {
                    // Keeps a single dictionary window: while one is open and visible, a click
                    // only brings it to the front instead of creating a second one.
                    if (_dicioAberto != null && _dicioAberto.IsVisible) { _dicioAberto.Activate(); return; }
                    _dicioAberto = new Artemis.FrontEnd.CriarCarrinhoFE.DicionarioWindow((ArtemisRequestHandler)_handler, _exEvent, CATS) { Owner = _window };
                    // Clearing the field on Closed lets the next click create a fresh window,
                    // because the visibility check above only sees the window still held in
                    // _dicioAberto.
                    _dicioAberto.Closed += (s2, e2) => _dicioAberto = null;
                    _dicioAberto.Show();
                }
                catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            };
            var btnParams = ArtemisTheme.BtnPrincipal("Ajustar Parâmetros Importantes que este comando lê");
            btnParams.Click += (s, e) =>
            {
                // Modal, unlike the other two windows, so the user must close it before going back
                // to this one; _parametrosPorCat is passed straight to it.
                try { new Artemis.FrontEnd.CriarCarrinhoFE.ParametrosWindow(_parametrosPorCat) { Owner = _window }.ShowDialog(); }
                catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            };
            var btnAvanc = ArtemisTheme.BtnPrincipal("Configurar as Condições Avançadas");
            btnAvanc.Click += (s, e) =>
            {
                try
                {
                    // No single-instance guard here, so each click opens another modeless window.
                    new Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas.CondicoesAvancadasWindow
                        { Owner = _window }.Show();
                }
                catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
            };

            // ===== Aba "Personalizar PDF"

            var btnFundoPadrao = ArtemisTheme.BtnSecundario("Escolher fundo PDF...");
            // The label text always comes from FundoPdfManager.DescricaoFundoAtual, and the choose
            // and reset handlers re-read it after they change the background.
            var lblFundoAtual  = new TextBlock { Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual(),
                                                  FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0,6,0,6) };
            btnFundoPadrao.Click += (s, e) =>
            {
                try
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "PDF (*.pdf)|*.pdf|Todos os arquivos|*.*",
                        Title  = "Escolher Fundo PDF (papel timbrado)"
                    };
                    var atual = ListaMateriaisCore.FundoPdfManager.CarregarCaminhoCustomizado();
                    // Pre-selects the saved custom file only when it still exists on disk; a
                    // missing or empty path leaves the dialog with no preselected name.
                    if (!string.IsNullOrEmpty(atual) && File.Exists(atual)) dlg.FileName = atual;
                    // Cancelling or closing the dialog returns here, leaving the saved path and
                    // the label unchanged.
                    if (dlg.ShowDialog() != true) return;
                    ListaMateriaisCore.FundoPdfManager.SalvarCaminhoCustomizado(dlg.FileName);
                    lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
                }
                catch (Exception ph) { MessageBox.Show("Erro: " + ph.Message, "ArtemisX - Lista de Materiais"); }
            };

            var btnResetFundo = ArtemisTheme.BtnSecundario("Resetar para padrão");
            btnResetFundo.Click += (s, e) =>
            {
                // This handler has no try/catch, unlike the others, so an exception from the reset
                // or the description call is not shown in a MessageBox here.
                ListaMateriaisCore.FundoPdfManager.ResetarParaPadrao();
                lblFundoAtual.Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual();
            };

            // ----- Cores (4 botões)
            var gridCores = new System.Windows.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };

            // Returns a clickable swatch. getCor reads the current hex colour on each call and
            // onMudou receives the new one, so the swatch itself holds no colour state.
            Border MkColorButton(Func<string> getCor, Action<string> onMudou)
            {
                var bd = new Border
                {
                    Height = 30, BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                void AtualizarFundo()
                {
                    // A null colour draws black, and a string ColorConverter cannot parse falls
                    // back to a gray swatch instead of throwing.
                    try { bd.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(getCor() ?? "#000000")); }
                    catch { bd.Background = new SolidColorBrush(Colors.Gray); }
                }
                AtualizarFundo();
                // Marking the event handled stops the mouse press from also reaching parent
                // elements of the swatch.
                bd.MouseLeftButtonDown += (_s, e) =>
                {
                    e.Handled = true;
                    try
                    {
                        // A null colour opens the palette at #1E50A0. An unparsable string throws
                        // here and is reported by the catch below.
                        var c = (Color)ColorConverter.ConvertFromString(getCor() ?? "#1E50A0");
                        var pal = new Artemis.FrontEnd.Exportar.PaletaCoresWindow(c.R, c.G, c.B, false) { Owner = _window };
                        pal.ShowDialog();
                        if (pal.Confirmado)
                        {
                            // Formats each channel as two uppercase hex digits; for example r=30,
                            // g=80, b=160 gives "#1E50A0".
                            var (r, g, b) = pal.CorEscolhida;
                            // onMudou must store the value before the next line, because
                            // AtualizarFundo reads it back through getCor.
                            onMudou(string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b));
                            // Atualiza visual do botão.
                            AtualizarFundo();
                        }
                    }
                    catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX - Lista de Materiais"); }
                };
                return bd;
            }

            // Puts the label in row 0 and the swatch in row 1 of the given column. The grid
            // defines no rows, so the row indices do nothing here and layout comes from the column
            // alone.
            void MkColorRow(int col, string label, Border sw)
            {
                var lbl = new TextBlock { Text = label, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                                          Margin = new Thickness(0, 0, 8, 4) };
                Grid.SetColumn(lbl, col); Grid.SetRow(lbl, 0); gridCores.Children.Add(lbl);
                sw.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(sw, col); Grid.SetRow(sw, 1); gridCores.Children.Add(sw);
            }

            // The lambdas below capture this variable, not its current value, so after restore
            // reassigns it they read and save the reloaded object.
            var estiloPdf = _estiloPdf;

            // Header (fundo do cabeçalho da tabela)
            MkColorRow(0, "Header:", MkColorButton(() => estiloPdf.CorHeader, v => { estiloPdf.CorHeader = v; ListaMateriaisCore.PdfEstiloManager.Salvar(estiloPdf); }));
            // Total (fundo da linha de total)
            MkColorRow(1, "Total:",  MkColorButton(() => estiloPdf.CorTotal,  v => { estiloPdf.CorTotal  = v; ListaMateriaisCore.PdfEstiloManager.Salvar(estiloPdf); }));
            // Título
            MkColorRow(2, "Título:", MkColorButton(() => estiloPdf.CorTitulo, v => { estiloPdf.CorTitulo = v; ListaMateriaisCore.PdfEstiloManager.Salvar(estiloPdf); }));
            // Categoria (barra de divisão)
            MkColorRow(3, "Categoria:", MkColorButton(() => estiloPdf.CorCategoria, v => { estiloPdf.CorCategoria = v; ListaMateriaisCore.PdfEstiloManager.Salvar(estiloPdf); }));

            // ----- Fonte (família + tamanho dos itens)
            var painelFonte = new StackPanel { Orientation = Orientation.Horizontal };
            var cmbFonte = new ComboBox { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var fonte in new[] { "Helvetica, Arial, sans-serif", "Arial, sans-serif",
                                          "Times New Roman, serif", "Georgia, serif",
                                          "Verdana, sans-serif", "Trebuchet MS, sans-serif",
                                          "Consolas, monospace", "Calibri, sans-serif" })
                cmbFonte.Items.Add(fonte);
            // Text is set before the SelectionChanged and LostFocus handlers are attached at the
            // end of this block, so showing the stored family saves nothing.
            cmbFonte.Text = estiloPdf.FonteFamilia;
            var lblTam = new TextBlock { Text = "Tamanho (pt):", FontSize = 12,
                                         VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,6,0) };
            var txtTamanho = new TextBox { Width = 60,
                                           Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };
            // Invariant culture treats a comma as a thousands separator, so the comma-to-dot
            // replacement below makes "12,5" parse as 12.5 rather than 125.
            System.Globalization.CultureInfo ptInv = System.Globalization.CultureInfo.InvariantCulture;
            // The family is taken from Text rather than the selected item, so a name the user
            // types is kept, trimmed, if not blank.
            void SalvarFonte()
            {
                if (!string.IsNullOrWhiteSpace(cmbFonte.Text)) estiloPdf.FonteFamilia = cmbFonte.Text.Trim();
                // Sizes outside 6 to 24 points or unparsable text are ignored, but the call still
                // saves the family and the rest of the style. For example "30" leaves the old
                // size, and "7,5" stores 7.5.
                if (double.TryParse(txtTamanho.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, ptInv, out var sz) && sz >= 6 && sz <= 24)
                    estiloPdf.FonteTamanhoLinhas = sz;
                ListaMateriaisCore.PdfEstiloManager.Salvar(estiloPdf);
            }
            cmbFonte.LostFocus += (s, e) => SalvarFonte();
            // SelectionChanged fires before the combo's Text reflects the new item, so this save
            // may read the previous family. LostFocus saves again once Text is current.
            cmbFonte.SelectionChanged += (s, e) => SalvarFonte();
            txtTamanho.LostFocus += (s, e) => SalvarFonte();
            // Return saves at once. LostFocus covers leaving the box by mouse or Tab.
            txtTamanho.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) SalvarFonte(); };
            painelFonte.Children.Add(cmbFonte);
            painelFonte.Children.Add(lblTam);
            painelFonte.Children.Add(txtTamanho);

            // ----- Restaurar padrão
            var btnRestaurarPadrao = ArtemisTheme.BtnSecundario("Restaurar padrão (apagar config customizada)");
            btnRestaurarPadrao.Click += (s, e) =>
            {
                ListaMateriaisCore.PdfEstiloManager.ResetarParaPadrao();
                // Loads the default style after the custom one is cleared and assigns it to both
                // the local and the field, so the colour closures and later code use the same
                // object.
                estiloPdf = ListaMateriaisCore.PdfEstiloManager.Carregar();
                _estiloPdf = estiloPdf;
                cmbFonte.Text = estiloPdf.FonteFamilia;
                // The swatch backgrounds are not repainted here. Each one updates only when it is
                // next clicked and confirmed.
                txtTamanho.Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _TrocarSecao("Config");
            };

            // ===== Aba "Configurar": Modo de Seções, Modo de Tubos, Tamanho de Barra,
            //       Layout Pavimentos Separados e Mostrar Categoria.
            var cfgLM = ListaMateriaisCore.ListaMateriaisConfigManager.Instancia;

            // Seções — exclusivo
            var rbPorPav = new RadioButton { GroupName = "SecoesLM", Content = "Apenas pavimento", Margin = new Thickness(0,2,0,2) };
            var rbPavTotal = new RadioButton { GroupName = "SecoesLM", Content = "Pavimento + Total", Margin = new Thickness(0,2,0,2) };
            var rbApTotal = new RadioButton { GroupName = "SecoesLM", Content = "Apenas Total", Margin = new Thickness(0,2,0,2) };
            // If the stored mode is none of the three cases, no radio is checked, and
            // SalvarConfigLM then leaves ModoSecoes unchanged because none of its branches match.
            switch (cfgLM.ModoSecoes)
            {
                case ListaMateriaisCore.ModoSecoes.ApenasPavimento: rbPorPav.IsChecked = true; break;
                case ListaMateriaisCore.ModoSecoes.PavimentoComTotal: rbPavTotal.IsChecked = true; break;
                case ListaMateriaisCore.ModoSecoes.ApenasTotal: rbApTotal.IsChecked = true; break;
            }

            // Tubos — exclusivo
            var rbTuboM = new RadioButton { GroupName = "TuboLM", Content = "Apenas metros", Margin = new Thickness(0,2,0,2) };
            var rbTuboB = new RadioButton { GroupName = "TuboLM", Content = "Apenas barras", Margin = new Thickness(0,2,0,2) };
            var rbTuboA = new RadioButton { GroupName = "TuboLM", Content = "Barras + metros", Margin = new Thickness(0,2,0,2) };
            // These switches set IsChecked before the Checked handlers are attached, so showing
            // the stored values triggers no saves.
            switch (cfgLM.ModoTubos)
            {
                case ListaMateriaisCore.ModoTubos.Metros: rbTuboM.IsChecked = true; break;
                case ListaMateriaisCore.ModoTubos.Barras: rbTuboB.IsChecked = true; break;
                case ListaMateriaisCore.ModoTubos.Ambos: rbTuboA.IsChecked = true; break;
            }

            // Tamanho de barra (double)
            var txtBarra = new TextBox { Width = 70, Text = cfgLM.TamanhoBarra.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };

            // Layout pavimentos separados (exclusivo)
            var rbLaySeparado = new RadioButton { GroupName = "LayoutPavLM", Content = "Separado", Margin = new Thickness(0,2,0,2) };
            var rbLayContinuo = new RadioButton { GroupName = "LayoutPavLM", Content = "Continuo", Margin = new Thickness(0,2,0,2) };
            switch (cfgLM.ModoLayoutPavimentos)
            {
                case ListaMateriaisCore.ModoLayoutPavimentos.Separado: rbLaySeparado.IsChecked = true; break;
                case ListaMateriaisCore.ModoLayoutPavimentos.Continuo: rbLayContinuo.IsChecked = true; break;
            }

            // Mostrar categoria
            var chkMostrarCat = new CheckBox { Content = "Mostrar Categoria", Margin = new Thickness(0,6,0,0) };
            chkMostrarCat.IsChecked = cfgLM.MostrarCategoria;

            // Salvar tudo — chamado por qualquer mudança nos controles da aba.
            System.Action SalvarConfigLM = () =>
            {
                // Each group is read from whichever radio is checked, so a single save rewrites
                // every setting, not only the control that changed.
                if (rbPorPav.IsChecked == true) cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasPavimento;
                else if (rbPavTotal.IsChecked == true) cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.PavimentoComTotal;
                else if (rbApTotal.IsChecked == true) cfgLM.ModoSecoes = ListaMateriaisCore.ModoSecoes.ApenasTotal;

                if (rbTuboM.IsChecked == true) cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Metros;
                else if (rbTuboB.IsChecked == true) cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Barras;
                else if (rbTuboA.IsChecked == true) cfgLM.ModoTubos = ListaMateriaisCore.ModoTubos.Ambos;

                if (rbLaySeparado.IsChecked == true) cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Separado;
                else if (rbLayContinuo.IsChecked == true) cfgLM.ModoLayoutPavimentos = ListaMateriaisCore.ModoLayoutPavimentos.Continuo;

                // A null IsChecked counts as false here.
                cfgLM.MostrarCategoria = chkMostrarCat.IsChecked == true;

                // Same comma handling as the font size. Values up to 0 or above 24, or unparsable
                // text, keep the old bar length, for example "0" or "30". The other settings are
                // still saved.
                if (double.TryParse(txtBarra.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    ptInv,
                    out var tb) && tb > 0 && tb <= 24) cfgLM.TamanhoBarra = tb;

                ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(cfgLM);
            };

            // Hookup mudanças.
            rbPorPav.Checked += (s, e) => SalvarConfigLM();
            rbPavTotal.Checked += (s, e) => SalvarConfigLM();
            rbApTotal.Checked += (s, e) => SalvarConfigLM();
            rbTuboM.Checked += (s, e) => SalvarConfigLM();
            rbTuboB.Checked += (s, e) => SalvarConfigLM();
            rbTuboA.Checked += (s, e) => SalvarConfigLM();
            rbLaySeparado.Checked += (s, e) => SalvarConfigLM();
            rbLayContinuo.Checked += (s, e) => SalvarConfigLM();
            chkMostrarCat.Checked += (s, e) => SalvarConfigLM();
            // The checkbox needs both events, because clearing it raises Unchecked rather than
            // Checked.
            chkMostrarCat.Unchecked += (s, e) => SalvarConfigLM();
            // The bar length is saved on losing focus or on Return, never on each keystroke, so
            // partial input such as "1," is not read.
            txtBarra.LostFocus += (s, e) => SalvarConfigLM();
            txtBarra.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) SalvarConfigLM(); };
        }
    }
}
