/*
 * Edits the advanced-conditions configuration in a custom-chrome window with a gradient header, a
 * body that pairs a category list with a condition editor, and a footer of actions. The
 * constructor loads one ConfiguracaoAvancada into _cfg, and both panels receive that same object;
 * each panel reports edits through its ConfiguracaoMudou event, which sets the dirty flag and
 * refreshes the other panel. Import and reset replace _cfg with a new object and rebuild the body
 * so the panels are tied to it. The stored configuration is written only by Salvar after
 * validation, and the Closing handler asks before discarding unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ListaMateriaisCore.CondicoesAvancadas;
using Artemis.FrontEnd.Produtividade;
using Microsoft.Win32;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    /// <summary>
    /// Janela "Condições Avançadas" — header em gradiente azul e rodapé
    /// com as ações. Master-detail: lista de categorias a esquerda
    /// e editor de condições a direita.
    /// </summary>
    public class CondicoesAvancadasWindow : Window
    {
        /// <summary>
        /// The single configuration object shared by both panels and by every footer action. Import
        /// and reset replace it, and the panels must then be rebuilt because they keep the instance
        /// they were constructed with.
        /// </summary>
        private ConfiguracaoAvancada _cfg;
        /// <summary>
        /// Set by any change reported by a panel, or by import or reset. Cleared only after a
        /// successful save. Read by the status label and by the close prompt.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set just before Close() in _AcaoSalvar so _OnClosing lets the window close without
        /// asking about pending changes.
        /// </summary>
        private bool _fechandoViaSalvar;

        /// <summary>
        /// Both panel fields are reassigned each time _MontarBody runs. The event lambdas read
        /// these fields when they fire, so they always reach the current panels.
        /// </summary>
        private CategoriaListPanel _panelCategorias;
        private CondicaoEditorPanel _panelEditor;
        private TextBlock _lblStatus;

        public CondicoesAvancadasWindow()
        {
            // Carrega ou cria defaults
            try
            {
                // Any exception from loading falls through to an empty configuration, so the
                // window still opens. Saving from that state stores the empty configuration.
                _cfg = CondicoesPersistenciaManager.Carregar();
            }
            catch
            {
                _cfg = new ConfiguracaoAvancada();
            }

            // Runs before the auto-selection below because _panelEditor only exists once
            // _MontarBody has run.
            _BuildUI();

            // Auto-seleciona a primeira categoria (se houver)
            if (_cfg.Categorias != null && _cfg.Categorias.Count > 0)
            {
                // OrderBy is a stable sort, so categories with equal OrdemDescricao keep their
                // list order and the earliest one wins. For example, orders 2, 0, 0 select the
                // first of the two zeros.
                var primeira = _cfg.Categorias.OrderBy(c => c.OrdemDescricao).First();
                _panelEditor.DefinirCategoria(primeira);
            }

            // Shows the initial counts. _dirty is still false here, so no modified mark is added.
            _AtualizarStatus();

            // Subscribed last, so nothing during construction can trigger the unsaved-changes
            // prompt.
            Closing += _OnClosing;
        }

        private void _BuildUI()
        {
            // ── Janela ────────────────────────────────────────────
            ProdutividadeUI.ConfigurarJanela(this,
                "Regras de Auto-Preenchimento", 1280, 780);
            // These limits keep the 280-pixel sidebar plus the editor usable when the window is
            // shrunk or restored from maximized.
            MinWidth  = 1100;
            MinHeight = 680;

            // ── Chrome custom ─────────────────────────────────────
            var root = ProdutividadeUI.MontarChrome(this);
            // Three rows: a fixed 72-pixel header, the body taking all remaining height, and a
            // fixed 68-pixel footer. Each builder places its element with Grid.SetRow, so the
            // order they are added does not matter.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });
            root.Children.Add(_MontarHeaderGradiente());
            root.Children.Add(_MontarBody());
            root.Children.Add(_MontarFooter());
        }

        private UIElement _MontarHeaderGradiente()
        {
            // A horizontal gradient, left to right, because StartPoint and EndPoint differ only in
            // X.
            var grad = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint   = new System.Windows.Point(1, 0),
            };
            grad.GradientStops.Add(new GradientStop(_Hex("#1E50A0"), 0));
            grad.GradientStops.Add(new GradientStop(_Hex("#2E6FD6"), 1));

            // Header DEVE ficar sempre branco — mesmo com tema claro.
            // Padding.Right=14 mantém o botão fechar mais perto da borda.
            var header = new Border
            {
                Background      = grad,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(22, 0, 14, 0),

            };
                        // Row 0 of the root grid from _BuildUI.
                        Grid.SetRow(header, 0);

            // Three columns: the avatar and chrome buttons size to their content, and the title
            // takes the space between them.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Avatar com ícone de condição
            var avatar = new Border
            {
                Width = 38, Height = 38,
                CornerRadius         = new CornerRadius(10),
                Background           = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 255, 255, 255)),
                BorderBrush          = new SolidColorBrush(System.Windows.Media.Color.FromArgb(72, 255, 255, 255)),
                BorderThickness      = new Thickness(1),
                VerticalAlignment    = VerticalAlignment.Center,
                Margin               = new Thickness(0, 0, 13, 0),
            };
            avatar.Child = new TextBlock
            {
                Text                = char.ConvertFromUtf32(0xE713),  // Settings
                FontFamily          = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize            = 18,
                Foreground          = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            Grid.SetColumn(avatar, 0);
            g.Children.Add(avatar);

            // Título + subtítulo
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text       = "Regras de Auto-Preenchimento",
                FontSize   = 17, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
            });
            titleStack.Children.Add(new TextBlock
            {
                Text       = "Ao clicar em Auto-preencher no Dicionario, essas regras geram os nomes pra voce.",
                FontSize   = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 255, 255, 255)),
                Margin     = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(titleStack, 1);
            g.Children.Add(titleStack);

            // Botões minimizar / maximizar / fechar (headerbar custom)
            var chromeBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // claro selects the translucent white colours that suit the blue header. Only the
            // close button gets the red hover through fechar.
            chromeBtns.Children.Add(_BotaoChrome("─", () => WindowState = WindowState.Minimized, claro: true));
            chromeBtns.Children.Add(_BotaoChrome("□", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized, claro: true));
            // Closing from here goes through _OnClosing, so unsaved changes still trigger the
            // confirmation.
            chromeBtns.Children.Add(_BotaoChrome("✕", () => Close(), fechar: true, claro: true));
            Grid.SetColumn(chromeBtns, 2);
            g.Children.Add(chromeBtns);

            header.Child = g;

            // The header acts as the title bar. A single click drags the window and a double click
            // toggles between maximized and normal.
            header.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws if the left button is no longer pressed when it runs, so the
                // exception is swallowed rather than allowed to crash the window.
                if (e.ClickCount == 1) try { DragMove(); } catch { }
                else if (e.ClickCount == 2)
                    WindowState = WindowState == WindowState.Maximized
                        ? WindowState.Normal : WindowState.Maximized;
            };
            return header;
        }

        private UIElement _MontarBody()
        {
            // Built fresh on every call, including from _RecarregarPaineis, so the panels created
            // here are bound to whatever _cfg holds at that moment.
            var body = new Grid { Background = ProdutividadeUI.BgJanela() };
            // 3 colunas: categorias (sidebar) + divisor fino + editor
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            // The 1-pixel middle column holds only the divider border, giving a thin line between
            // the sidebar and the editor.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);

            // ── Painel esquerdo: lista de categorias ──
            _panelCategorias = new CategoriaListPanel(_cfg);
            // Selecting a category only loads it into the editor. It does not mark the
            // configuration dirty.
            _panelCategorias.CategoriaSelecionada += cat =>
            {
                _panelEditor.DefinirCategoria(cat);
            };
            // Structural changes in the list, such as adds or removals, set dirty and push the
            // current selection back into the editor.
            _panelCategorias.ConfiguracaoMudou += () =>
            {
                _MarcarDirty();
                // Re-renderiza o painel direito também (caso a categoria seja removida)
                var catSel = _panelCategorias.GetSelecionada();
                _panelEditor.DefinirCategoria(catSel);
            };
            Grid.SetColumn(_panelCategorias, 0);
            body.Children.Add(_panelCategorias);

            // Divisor vertical
            var divisor = new Border
            {
                Background = ProdutividadeUI.Borda(),
            };
            Grid.SetColumn(divisor, 1);
            body.Children.Add(divisor);

            // ── Painel direito: editor de condições ──
            _panelEditor = new CondicaoEditorPanel(_cfg);
            // Editor changes are mirrored in the list through Refresh, so the list reflects the
            // edit without a full rebuild of the body.
            _panelEditor.ConfiguracaoMudou += () =>
            {
                _MarcarDirty();
                _panelCategorias.Refresh();
            };
            Grid.SetColumn(_panelEditor, 2);
            body.Children.Add(_panelEditor);

            return body;
        }

        /// <summary>
        /// The footer's bottom corners are rounded (14) while the top edge has a 1-pixel border
        /// that separates it from the body.
        /// </summary>
        private UIElement _MontarFooter()
        {
            var footer = new Border
            {
                Background      = ProdutividadeUI.BgSidebar(),
                BorderBrush     = ProdutividadeUI.Borda(),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding         = new Thickness(18, 12, 18, 12),
                CornerRadius    = new CornerRadius(0, 0, 14, 14),
            };
            Grid.SetRow(footer, 2);

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ── Esquerda: Importar JSON + Exportar JSON + Resetar ──
            var leftStack = new StackPanel { Orientation = Orientation.Horizontal };
            // Footer button text is set twice: BotaoSecundario receives a label, then _ComIcone
            // replaces the content with icon plus text, so the text passed to _ComIcone is what is
            // shown.
            var btnImp = ProdutividadeUI.BotaoSecundario("Importar JSON", 150);
            _ComIcone(btnImp, 0xE8B5, "Importar JSON");
            btnImp.Click += (s, e) => _AcaoImportar();
            leftStack.Children.Add(btnImp);

            var btnExp = ProdutividadeUI.BotaoSecundario("Exportar JSON", 150);
            _ComIcone(btnExp, 0xE898, "Exportar JSON");
            btnExp.Margin = new Thickness(8, 0, 0, 0);
            btnExp.Click += (s, e) => _AcaoExportar();
            leftStack.Children.Add(btnExp);

            var btnReset = ProdutividadeUI.BotaoSecundario("Resetar", 110);
            _ComIcone(btnReset, 0xE72C, "Resetar");
            btnReset.Margin = new Thickness(8, 0, 0, 0);
            btnReset.Click += (s, e) => _AcaoResetar();
            leftStack.Children.Add(btnReset);

            Grid.SetColumn(leftStack, 0);
            g.Children.Add(leftStack);

            // ── Centro: status ──
            _lblStatus = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = ProdutividadeUI.TextoDica(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(_lblStatus, 1);
            g.Children.Add(_lblStatus);

            // ── Direita: Cancelar + Salvar ──
            var rightStack = new StackPanel { Orientation = Orientation.Horizontal };

            var btnCan = ProdutividadeUI.BotaoSecundario("Cancelar", 110);
            // Cancel only closes the window. Pending changes are discarded unless the user refuses
            // the prompt from _OnClosing.
            btnCan.Click += (s, e) => Close();
            rightStack.Children.Add(btnCan);

            var btnSalvar = ProdutividadeUI.BotaoPrimario("Salvar", 130);
            // true selects white text for the primary button's coloured background.
            _ComIcone(btnSalvar, 0xE8FB, "Salvar", true);
            btnSalvar.Margin = new Thickness(8, 0, 0, 0);
            btnSalvar.Click += (s, e) => _AcaoSalvar();
            rightStack.Children.Add(btnSalvar);

            Grid.SetColumn(rightStack, 2);
            g.Children.Add(rightStack);

            footer.Child = g;
            return footer;
        }

        // ── Helpers de botões com ícone ──
        private void _ComIcone(Button b, int glyph, string texto, bool textoBranco = false)
        {
            // textoBranco = botão primário (fundo gradiente azul): texto branco.
            // Sem textoBranco: botão secundário, texto na cor do tema.
            Brush fg = textoBranco
                ? System.Windows.Media.Brushes.White
                : ArtemisTheme.TextoCorpoBrush;
            // Replaces the button's whole content with a horizontal icon-plus-label pair. The
            // label text must therefore be supplied again here.
            var p = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // The glyph is rendered through the icon font fallback list, so the same code point is
            // used whichever of the two fonts is installed.
            p.Children.Add(new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13, Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0),
            });
            p.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center,
            });
            b.Content = p;
        }

        // ── Ações ─────────────────────────────────────────────────

        private void _AcaoImportar()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Importar configuração avançada",
                Filter = "JSON (*.json)|*.json|Todos|*.*",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, and both false and null (dialog dismissed) abort
            // the import.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The file is read and parsed before the user is asked to overwrite, so an
                // unreadable file reports its error and leaves _cfg untouched.
                var novaCfg = CondicoesPersistenciaManager.Importar(dlg.FileName);
                var resp = MessageBox.Show(
                    "Sobrescrever a configuração atual com o arquivo importado?",
                    "Importar", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (resp != MessageBoxResult.Yes) return;

                // The new configuration replaces the current one in memory only. It is not written
                // to storage until Salvar succeeds.
                _cfg = novaCfg;
                _RecarregarPaineis();
                // Marked dirty after the rebuild so the status label, recreated counts included,
                // shows the modified mark and closing without saving prompts.
                _MarcarDirty();
                MessageBox.Show("Importado com sucesso. Clique em Salvar para confirmar.",
                    "Importar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao importar:\n" + ex.Message,
                    "Importar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void _AcaoExportar()
        {
            // Exports the in-memory _cfg, including unsaved edits. It does not change _dirty, so
            // exporting does not count as saving.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar configuração avançada",
                Filter = "JSON (*.json)|*.json",
                FileName = "Artemis_CondicoesAvancadas.json",
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                CondicoesPersistenciaManager.Exportar(_cfg, dlg.FileName);
                MessageBox.Show("Exportado para:\n" + dlg.FileName,
                    "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao exportar:\n" + ex.Message,
                    "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reset only empties the in-memory configuration. Closing without saving keeps the stored
        /// one.
        /// </summary>
        private void _AcaoResetar()
        {
            var resp = MessageBox.Show(
                "Apagar TODAS as categorias e condições configuradas?\n\n" +
                "Esta ação não pode ser desfeita (mas o backup .bak segue " +
                "preservado).",
                "Resetar tudo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (resp != MessageBoxResult.Yes) return;

            // A fresh ConfiguracaoAvancada replaces _cfg, so the panels must be rebuilt to stop
            // editing the old instance.
            _cfg = new ConfiguracaoAvancada();
            _RecarregarPaineis();
            _MarcarDirty();
        }

        private void _AcaoSalvar()
        {
            // Validação pré-save
            var erros = CondicoesValidador.Validar(_cfg);
            // Validation messages are split by prefix: those starting with "AVISO:" are warnings,
            // and everything else blocks saving. For example, ["AVISO: sem condições", "Categoria
            // vazia"] gives one blocking error and one warning, and the save stops after listing
            // both.
            var bloqueantes = erros.Where(e => !e.StartsWith("AVISO:")).ToList();
            var avisos      = erros.Where(e =>  e.StartsWith("AVISO:")).ToList();

            // With blocking errors present, the warnings are shown in the same message but no save
            // prompt is offered.
            if (bloqueantes.Count > 0)
            {
                var msg = "Não foi possível salvar — corrija os erros:\n\n" +
                          string.Join("\n", bloqueantes.Select(e => " • " + e));
                if (avisos.Count > 0)
                    msg += "\n\nAvisos (não bloqueiam):\n" +
                           string.Join("\n", avisos.Select(a => " • " + a));
                MessageBox.Show(msg, "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only warnings remain here, and the user decides whether to save anyway.
            if (avisos.Count > 0)
            {
                var resp = MessageBox.Show(
                    "Avisos detectados:\n\n" +
                    string.Join("\n", avisos.Select(a => " • " + a)) +
                    "\n\nSalvar mesmo assim?",
                    "Avisos", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (resp != MessageBoxResult.Yes) return;
            }

            try
            {
                // Both flags are changed only after Salvar returns. If it throws, the window stays
                // open, still dirty, and closing will prompt.
                CondicoesPersistenciaManager.Salvar(_cfg);
                _dirty = false;
                _fechandoViaSalvar = true;
                // Close triggers _OnClosing, which returns at once because _fechandoViaSalvar is
                // set.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao salvar:\n" + ex.Message,
                    "Salvar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the body after _cfg is replaced, reselects the first category, and refreshes
        /// the status.
        /// </summary>
        private void _RecarregarPaineis()
        {
            // Acha o grid que hospeda header/body/footer e recria o body (linha 1).
            if (!(Content is Grid root)) return;
            // Takes the first Border among the content grid's children and expects that Border's
            // child to be a grid. If either check fails, the method returns at once, so neither
            // reselection nor the status refresh happens.
            var host = root.Children.OfType<Border>().FirstOrDefault();
            if (!(host?.Child is Grid body)) return;

            // Refaz body inteiro mantendo footer/header.
            var oldBody = body.Children.OfType<UIElement>().FirstOrDefault(e => Grid.GetRow(e) == 1);
            if (oldBody != null) body.Children.Remove(oldBody);

            // _MontarBody reassigns _panelCategorias and _panelEditor, so the auto-selection below
            // targets the new editor.
            body.Children.Add(_MontarBody());

            // Auto-seleciona primeira categoria
            if (_cfg.Categorias != null && _cfg.Categorias.Count > 0)
            {
                // Same selection rule as the constructor: lowest OrdemDescricao, with ties
                // resolved by list order.
                var primeira = _cfg.Categorias.OrderBy(c => c.OrdemDescricao).First();
                _panelEditor.DefinirCategoria(primeira);
            }

            _AtualizarStatus();
        }

        private void _MarcarDirty()
        {
            // The flag stays set until a successful save. Undoing an edit by hand does not clear
            // it.
            _dirty = true;
            _AtualizarStatus();
        }

        private void _AtualizarStatus()
        {
            // Guards calls that arrive before _MontarFooter has created the label.
            if (_lblStatus == null) return;
            // A null collection counts as zero. For example, 5 conditions, 2 categories and dirty
            // gives "5 condição(ões) · 2 categoria(s)  •  ⚠ modificado".
            int qtd = _cfg.Condicoes?.Count ?? 0;
            int qtdCat = _cfg.Categorias?.Count ?? 0;
            string marca = _dirty ? "  •  ⚠ modificado" : "";
            _lblStatus.Text = qtd + " condição(ões) · " + qtdCat + " categoria(s)" + marca;
        }

        private void _OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing after a successful save or with no changes skips the prompt.
            if (_fechandoViaSalvar) return;
            if (!_dirty) return;

            var r = MessageBox.Show(
                "Existem mudanças não salvas. Fechar mesmo assim?\n\n" +
                "(Use 'Salvar' no rodapé para persistir.)",
                "Mudanças pendentes",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels the close and keeps the window with its edits.
            if (r != MessageBoxResult.Yes) e.Cancel = true;
        }

        // ── Helper de botão chrome (─ □ ✕) ──
        private UIElement _BotaoChrome(string glifo, Action acao, bool fechar = false, bool claro = false)
        {
            // claro picks translucent white shades for the dark gradient header. Otherwise theme
            // brushes are used for normal and hover states.
            var fgNormal = claro
                ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(225, 255, 255, 255))
                : ArtemisTheme.TextoDicaBrush;
            var fgHover  = claro ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush;
            var bgHover  = claro
                ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(42, 255, 255, 255))
                : ArtemisTheme.BordaBrush;
            var bdr = new Border
            {
                Width = 32, Height = 26, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var tb = new TextBlock
            {
                Text = glifo, FontSize = 13, Foreground = fgNormal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            bdr.Child = tb;
            bdr.MouseEnter += (s, e) =>
            {
                // The close button's hover always uses a solid red background with white text,
                // whatever the claro setting.
                bdr.Background = fechar
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x11, 0x23))
                    : bgHover;
                tb.Foreground = fechar ? System.Windows.Media.Brushes.White : fgHover;
            };
            // Leaving restores the transparent background and the normal foreground captured when
            // the button was built.
            bdr.MouseLeave += (s, e) =>
            {
                bdr.Background = System.Windows.Media.Brushes.Transparent;
                tb.Foreground = fgNormal;
            };
            // Marking the click handled keeps the header's own MouseLeftButtonDown handler from
            // also starting a drag or toggling maximize. Exceptions from the action are swallowed.
            bdr.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { acao?.Invoke(); } catch { } };
            return bdr;
        }

        /// <summary>
        /// Converts a "#RRGGBB" string through WPF's ColorConverter, which returns an object that
        /// is cast to Color.
        /// </summary>
        private static System.Windows.Media.Color _Hex(string h)
            => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h);
    }
}
