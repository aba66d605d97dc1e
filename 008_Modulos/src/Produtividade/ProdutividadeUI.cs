/*
 * Builds the WPF look shared by the productivity windows: theme-aware colour brushes made from hex
 * strings, window setup, a rounded frameless chrome, a draggable header with window buttons,
 * styled buttons and simple form controls. The expected order is ConfigurarJanela, then
 * MontarChrome, whose returned inner Grid receives the MontarHeader result and the rest of the
 * content. Every colour helper builds a new brush and reads ArtemisTheme.IsEscuro when it is
 * called, so a control keeps the colours of the theme active when it was built. The only shared
 * state is the lazily parsed button template in _btnTpl.
 */
namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Construção visual compartilhada pelas janelas do Gerenciador de Produtividade.
    /// Replica o padrão visual dos outros gerenciadores do ArtemisX.</summary>
    public static class ProdutividadeUI
    {
        // Helpers de cor (re-dispara a cada uso para respeitar troca de tema via ArtemisTheme)
        public static System.Windows.Media.Color _Hex(string h) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h);
        /// <summary>
        /// Each call returns a new, unfrozen brush, so no two controls share a brush instance and
        /// changing one button's Background brush never affects another.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush _Br(string h) => new System.Windows.Media.SolidColorBrush(_Hex(h));

        /// <summary>
        /// Theme-dependent helpers pick the dark or light hex at call time; the chosen colour is
        /// fixed in the brush, so already-built controls do not follow a later theme switch.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush BgJanela()   => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#0F0F12") : _Br("#FFFFFF");
        public static System.Windows.Media.SolidColorBrush BgCard()     => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#FFFFFF");
        public static System.Windows.Media.SolidColorBrush BgSidebar()  => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#F8F9FB");
        public static System.Windows.Media.SolidColorBrush Borda()      => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#26262C") : _Br("#E5E7EB");
        public static System.Windows.Media.SolidColorBrush BordaForte() => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#2E2E36") : _Br("#D1D5DB");
        public static System.Windows.Media.SolidColorBrush Texto()      => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#E8EAF2") : _Br("#1F2937");
        public static System.Windows.Media.SolidColorBrush TextoDica()  => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#9AA0B0") : _Br("#6B7280");
        /// <summary>
        /// The accent colours from here to VerdeHover and Ambar/Roxo are the same in both themes;
        /// only RoxoSubtle below varies.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush AzulPrim()   => _Br("#3B82F6");
        public static System.Windows.Media.SolidColorBrush AzulHover()  => _Br("#2563EB");
        public static System.Windows.Media.SolidColorBrush Verde()      => _Br("#28A050");
        public static System.Windows.Media.SolidColorBrush VerdeHover() => _Br("#1F8A40");
        public static System.Windows.Media.SolidColorBrush Ambar()      => _Br("#C87820");
        public static System.Windows.Media.SolidColorBrush Roxo()       => _Br("#7355C8");
        public static System.Windows.Media.SolidColorBrush RoxoSubtle() => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#241B33") : _Br("#F5F3FA");

        /// <summary>Aplica metadados + recursos do tema na janela.</summary>
        public static void ConfigurarJanela(System.Windows.Window w, string titulo, double largura, double altura)
        {
            // Every window title gets the same prefix, so a titulo of "Metas" shows as "ArtemisX -
            // Metas".
            w.Title = "ArtemisX - " + titulo;
            w.Width = largura; w.Height = altura;
            // WPF lets MinWidth/MinHeight win over Width/Height, so a request of 800 x 600 still
            // opens at 980 x 640.
            w.MinWidth = 980; w.MinHeight = 640;
            w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // Janela frameless (sem o header padrão do Windows) — sidebar/header
            // já implementam arrastar + controles de minimizar/maximizar/fechar.
            w.WindowStyle = System.Windows.WindowStyle.None;
            // WPF only accepts AllowsTransparency = true when WindowStyle is None and before the
            // window is shown, which is why WindowStyle is set first and this must run before
            // Show.
            w.AllowsTransparency = true;
            // A transparent window background lets the 15px margin added in MontarChrome stay
            // invisible except for the drop shadow, and shows the desktop behind the rounded
            // corners.
            w.Background = System.Windows.Media.Brushes.Transparent;
            w.ResizeMode = System.Windows.ResizeMode.CanResize;
            // Texto nítido: força TextFormattingMode=Display (modo GDI) e ClearType.
            // Sem isso o WPF usa Ideal, que com fontes pesadas (ex.: Segoe UI Bold)
            // gera "blur" perceptível em títulos. Display O torna pixel-perfect.
            System.Windows.Media.TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(w, System.Windows.Media.TextRenderingMode.ClearType);
            // Layout rounding snaps element bounds to whole pixels, which goes with Display mode
            // to keep edges and text sharp.
            w.UseLayoutRounding = true;
            // Inter (Google Font, alta legibilidade em UI) com fallback pra Segoe UI Variable (Win11) e Segoe UI (Win10).
            w.FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            // The theme XAML is wrapped in a ResourceDictionary root declaring the WPF and x
            // namespaces so its keyed resources parse; any parse error is swallowed and the window
            // keeps default styles.
            try
            {
                var rd = (System.Windows.ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
                    + Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml)
                    + "</ResourceDictionary>");
                // Calling this method twice on the same window merges a second copy of the
                // dictionary.
                w.Resources.MergedDictionaries.Add(rd);
            }
            catch { /* opcional */ }
        }

        /// <summary>Monta o chrome da janela (Border raiz com cor de fundo + DropShadowEffect
        /// + Clip arredondado no inner grid). Retorna o `Grid` interno onde o caller pode
        /// adicionar sidebar/header/conteúdo. Atualiza w.Content pra apontar ao Border.</summary>
        public static System.Windows.Controls.Grid MontarChrome(System.Windows.Window w)
        {
            // Janela frameless precisa de margin pra sombra `BlurRadius=24` não ser cortada
            // nas bordas da WPF window. 15px é o suficiente pra blur 24 com offset zero.
            // O Border migra aqui DENTRO, ao invés de ser Window.Content direto.
            var wrapper = new System.Windows.Controls.Grid();
            // MontarChrome replaces whatever was in w.Content, so content added before this call
            // is discarded.
            wrapper.Margin = new System.Windows.Thickness(15);
            w.Content = wrapper;

            // Colours are read now, so the chrome keeps the theme active at construction.
            var rootBorder = new System.Windows.Controls.Border
            {
                Background = BgJanela(),
                CornerRadius = new System.Windows.CornerRadius(14),
                BorderBrush = Borda(),
                BorderThickness = new System.Windows.Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(0, 0, 0),
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = 0.32
                }
            };
            wrapper.Children.Add(rootBorder);

            // Grid principal onde sidebar/header/conteúdo são colocados — com ClipToBounds
            // e Clip arredondado pra refletir o CornerRadius=14 da janela.
            var inner = new System.Windows.Controls.Grid { ClipToBounds = true };
            // ClipToBounds alone clips to a square rectangle, letting children paint over the
            // rounded corners; a RectangleGeometry has a fixed size, so it is rebuilt on every
            // size change with radius 14 to match the border.
            inner.SizeChanged += (s, e) =>
            {
                try { inner.Clip = new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 14, 14); }
                catch { /* janela ainda desenhando */ }
            };
            // Callers receive the inner Grid and define its rows and columns themselves; the
            // wrapper and border are not returned.
            rootBorder.Child = inner;
            return inner;
        }

        /// <summary>Cria header bar com título/subtítulo e botões de janela (min/max/close).
        /// Como a janela é frameless (sem WindowStyle do Windows), o header também serve de
        /// área de arrasto via DragMove em MouseDown na parte livre (não-swatch).</summary>
        public static System.Windows.Controls.Border MontarHeader(System.Windows.Window w, string titulo, string subtitulo)
        {
            // The header reuses the sidebar background and draws only a 1px bottom line to
            // separate it from content.
            var hdr = new System.Windows.Controls.Border
            {
                Background = BgSidebar(),
                BorderBrush = Borda(),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(22, 16, 14, 16)
            };
            var hg = new System.Windows.Controls.Grid();
            // Column 0 takes all remaining width for the titles and column 1 sizes to the buttons,
            // which keeps them pinned to the right edge.
            hg.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            hg.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            hdr.Child = hg;

            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            System.Windows.Controls.Grid.SetColumn(sp, 0);
            var t1 = new System.Windows.Controls.TextBlock { Text = titulo, FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Texto() };
            sp.Children.Add(t1);
            // A null or empty subtitle adds no second TextBlock, so the header is shorter.
            if (!string.IsNullOrEmpty(subtitulo))
            {
                var t2 = new System.Windows.Controls.TextBlock { Text = subtitulo, FontSize = 11, Margin = new System.Windows.Thickness(0, 2, 0, 0), Foreground = TextoDica() };
                sp.Children.Add(t2);
            }
            hg.Children.Add(sp);

            // Botões de janela — versão compacta dos outros gerenciadores
            var btnPainel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            System.Windows.Controls.Grid.SetColumn(btnPainel, 1);
            // Each window button only calls its action; the caption glyph is its only content.
            btnPainel.Children.Add(BotaoTitulo("—", () => w.WindowState = System.Windows.WindowState.Minimized));
            // Same toggle as the header double-click: Maximized goes to Normal, any other state
            // goes to Maximized.
            btnPainel.Children.Add(BotaoTitulo("☐", () => w.WindowState = w.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized));
            // fechar: true gives this button the red hover with white text.
            btnPainel.Children.Add(BotaoTitulo("✕", () => w.Close(), fechar: true));
            hg.Children.Add(btnPainel);

            // Janela frameless: arrastar pela área livre do header (não-swatch dos botões
            // de janela, que têm handler próprio). Double-click alterna Maximize/Restore.
            hdr.MouseLeftButtonDown += (s, e) =>
            {
                // WPF buttons mark MouseLeftButtonDown as handled, so clicks on the window buttons
                // do not bubble here and start a drag.
                if (e.ClickCount == 1)
                {
                    // DragMove throws when the left button is no longer pressed, for example after
                    // a very fast click; the exception is ignored.
                    try { w.DragMove(); } catch { /* DragMove falha se botão já liberado */ }
                }
                else if (e.ClickCount == 2)
                {
                    // On a double-click the first press already went through DragMove; the second
                    // press arrives with ClickCount 2 and toggles the state.
                    w.WindowState = w.WindowState == System.Windows.WindowState.Maximized
                        ? System.Windows.WindowState.Normal
                        : System.Windows.WindowState.Maximized;
                }
            };
            return hdr;
        }

        /// <summary>
        /// Compact 34x26 caption button; fechar only changes the hover colours.
        /// </summary>
        public static System.Windows.Controls.Button BotaoTitulo(string glifo, System.Action acao, bool fechar = false)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = glifo,
                Width = 34, Height = 26,
                Margin = new System.Windows.Thickness(2, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = TextoDica(),
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new System.Windows.Thickness(0)
            };
            // Template sem hover visual próprio — o hover é tratado pelos handlers abaixo.
            try
            {
                // The custom template draws just a rounded Border bound to Background, so the
                // hover handlers below decide the look; if parsing fails the button keeps the
                // default template.
                b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"
                  + "<Border Background='{TemplateBinding Background}' CornerRadius='6' SnapsToDevicePixels='True'>"
                  + "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>"
                  + "</Border></ControlTemplate>");
            }
            catch { /* usar template padrão */ }
            // Hover: the close button turns red with white text; the others get the same grey as
            // Borda() for the current theme.
            b.MouseEnter += (s, e) =>
            {
                b.Background = fechar ? _Br("#E81123") : (Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#26262C") : _Br("#E5E7EB"));
                b.Foreground = fechar ? System.Windows.Media.Brushes.White : Texto();
            };
            b.MouseLeave += (s, e) =>
            {
                // Leaving restores transparency and rebuilds the hint colour from the theme active
                // at that moment.
                b.Background = System.Windows.Media.Brushes.Transparent;
                b.Foreground = TextoDica();
            };
            // A null acao does nothing, and any exception thrown by the action is swallowed so it
            // does not escape the click handler.
            b.Click += (s, e) => { try { acao?.Invoke(); } catch { } };
            return b;
        }

        /// <summary>
        /// All three action buttons use a fixed Segoe UI font instead of the window's Inter chain,
        /// and an 8px left margin that spaces them in a horizontal row.
        /// </summary>
        public static System.Windows.Controls.Button BotaoPrimario(string texto, double largura = 140)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = texto, Width = largura, Height = 36,
                Background = AzulPrim(), Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Template = _BtnTpl()
            };
            // The normal and hover brushes are created once here, so this button's colours stay
            // fixed even if the theme changes.
            EstilizarBotao(b, AzulPrim(), AzulHover());
            return b;
        }

        /// <summary>
        /// Same shape as BotaoPrimario; only the green normal and hover brushes differ.
        /// </summary>
        public static System.Windows.Controls.Button BotaoVerde(string texto, double largura = 140)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = texto, Width = largura, Height = 36,
                Background = Verde(), Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Template = _BtnTpl()
            };
            EstilizarBotao(b, Verde(), VerdeHover());
            return b;
        }

        /// <summary>
        /// The secondary button has a 1px strong border, which shows because the shared template
        /// binds BorderThickness and BorderBrush.
        /// </summary>
        public static System.Windows.Controls.Button BotaoSecundario(string texto, double largura = 120)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = texto, Width = largura, Height = 36,
                Background = BgCard(), Foreground = Texto(),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = BordaForte(), BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(8, 0, 0, 0)
            };
            b.Template = _BtnTpl();
            // Hover muda background pra cinza claro/escuro do tema atual
            var bgOrig = b.Background;
            b.MouseEnter += (s, e) => b.Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#1F1F26") : _Br("#F3F4F6");
            b.MouseLeave += (s, e) => b.Background = bgOrig;
            return b;
        }

        /// <summary>
        /// Cache for the rounded button template, shared by every primary, green and secondary
        /// button.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate _btnTpl;
        private static System.Windows.Controls.ControlTemplate _BtnTpl()
        {
            // The first call parses the XAML and later calls reuse it; unlike BotaoTitulo there is
            // no try/catch, so a parse error reaches the caller.
            if (_btnTpl != null) return _btnTpl;
            _btnTpl = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"
                + "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'"
                + " CornerRadius='8' SnapsToDevicePixels='True'>"
                + "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>"
                + "</Border></ControlTemplate>");
            return _btnTpl;
        }

        /// <summary>
        /// Only Background is swapped; each call adds another pair of handlers, so calling it twice
        /// on one button leaves both pairs active.
        /// </summary>
        public static void EstilizarBotao(System.Windows.Controls.Button b, System.Windows.Media.SolidColorBrush normal, System.Windows.Media.SolidColorBrush hover)
        {
            b.MouseEnter += (s, e) => b.Background = hover;
            b.MouseLeave += (s, e) => b.Background = normal;
        }

        /// <summary>
        /// A 12px bottom margin spaces cards stacked in a vertical panel; padding is the same on
        /// all four sides, 16 by default.
        /// </summary>
        public static System.Windows.Controls.Border Card(double padding = 16)
        {
            var b = new System.Windows.Controls.Border
            {
                Background = BgCard(),
                BorderBrush = Borda(),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(padding),
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            return b;
        }

        /// <summary>Título de seção dentro de card</summary>
        public static System.Windows.Controls.TextBlock TituloSecao(string txt)
        {
            // The 10px bottom margin separates the section title from the first field.
            return new System.Windows.Controls.TextBlock
            {
                Text = txt, FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Texto(),
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>Label de campo (cinza dica)</summary>
        public static System.Windows.Controls.TextBlock Label(string txt)
        {
            // 11px hint-coloured text with 4px below, meant to sit directly above its input
            // control.
            return new System.Windows.Controls.TextBlock
            {
                Text = txt, FontSize = 11,
                Foreground = TextoDica(),
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>ComboBox estilizado (mais simples — WinForms-like)</summary>
        public static System.Windows.Controls.ComboBox ComboBoxModerno()
        {
            // A fixed 30px height matches TextBoxModerno so combos and text boxes line up in a
            // row.
            return new System.Windows.Controls.ComboBox
            {
                Height = 30, FontSize = 12,
                Padding = new System.Windows.Thickness(6, 4, 6, 4),
                BorderBrush = Borda(),
                Background = BgCard(),
                Foreground = Texto()
            };
        }

        public static System.Windows.Controls.TextBox TextBoxModerno(string textoInicial = "")
        {
            // A null textoInicial becomes an empty string.
            return new System.Windows.Controls.TextBox
            {
                Height = 30, FontSize = 12,
                Text = textoInicial ?? "",
                Padding = new System.Windows.Thickness(6, 4, 6, 4),
                BorderBrush = Borda(),
                Background = BgCard(),
                Foreground = Texto()
            };
        }

        public static System.Windows.Controls.TextBox TextBoxNumerico(string textoInicial = "")
        {
            // Only the alignment differs from TextBoxModerno; any text can still be typed, so
            // callers must parse and validate the value.
            var t = TextBoxModerno(textoInicial);
            t.TextAlignment = System.Windows.TextAlignment.Right;
            return t;
        }
    }
}
