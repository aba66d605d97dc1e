/*
 * Builds a frameless, rounded, shadowed WPF dialog entirely in code. A caller first passes a
 * Window to MontarChrome, which makes it transparent and borderless and returns a clipped inner
 * Grid. The caller then fills that Grid with the header from MontarHeader, content from Card,
 * CaixaInfo, BadgeIcone and LabelColuna, and a footer from Rodape holding BotaoAcao buttons. The
 * helpers keep no state of their own: each call returns a new element the caller must place, and
 * window actions reach the Window through closures over the passed instance. Colours come from
 * fixed hex strings or from Shared.ArtemisTheme brushes, and IsEscuro selects stronger alpha tints
 * in the dark theme.
 */
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{ 
    // =====================================================================
    // AUXILIAR DE UI (criação programática) para o dialog de configurações.
    // =====================================================================
    internal static class DlgUI
    {
        /// <summary>
        /// BotaoAcao maps each value to a colour pair. Primario has no case of its own and takes
        /// the default blue; Outline also reaches the default, but its hex colours never show
        /// because outline buttons use theme brushes.
        /// </summary>
        public enum TipoBotao { Primario, Verde, Outline, Vermelho, Roxo, AzulEsc, AzulInfo }

        /// <summary>
        /// Parses a hex string such as "#7355C8" through ColorConverter and throws if the string is
        /// not a colour it recognises. Each call creates a new brush, so the hover handlers that
        /// call it allocate one on every mouse enter.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Br(string h) =>
            new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));

        /// <summary>
        /// Converts a Unicode code point into the string that an icon-font TextBlock displays.
        /// char.ConvertFromUtf32 throws for surrogate or out-of-range values.
        /// </summary>
        public static string Glifo(int code) => char.ConvertFromUtf32(code);

        public static void InjetarEstilos(Window w)
        {
            try
            {
                // Wraps the theme-processed XAML from ArtemisStyles in a ResourceDictionary root
                // that declares the WPF namespaces, so the fragment parses on its own. Merging it
                // lets the window's controls resolve those keyed styles. Any parse or cast failure
                // is swallowed, and the window keeps default styling.
                var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>");
                w.Resources.MergedDictionaries.Add(rd);
            }
            catch { }
        }

        /// <summary>
        /// The width and height given here include the 14 px transparent margin set below. For
        /// example, 560 x 420 leaves a visible card of 532 x 392. WPF only accepts
        /// AllowsTransparency before the window is shown, and only together with WindowStyle.None,
        /// so this must run before Show or ShowDialog.
        /// </summary>
        public static Grid MontarChrome(Window w, double largura, double altura)
        {
            w.Width = largura; w.Height = altura;
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = System.Windows.Media.Brushes.Transparent;
            w.ResizeMode = ResizeMode.NoResize;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Display formatting together with layout rounding keeps small text and 1 px borders
            // snapped to device pixels inside the transparent window.
            System.Windows.Media.TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);
            w.UseLayoutRounding = true;
            // WPF uses the first installed family in this comma-separated list, falling back
            // through it in order.
            w.FontFamily = new System.Windows.Media.FontFamily(
                "Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            InjetarEstilos(w);

            // Margem transparente para a sombra projetada não ser recortada
            var root = new Grid { Margin = new Thickness(14) };
            w.Content = root;

            // Sombra FORA do chrome (aplicada no Border envolvente, não no inner)
            var outer = new Border
            {
                Background = Shared.ArtemisTheme.FundoJanelaBrush,
                CornerRadius = new CornerRadius(14),
                BorderBrush = Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(0, 0, 0), BlurRadius = 24,
                    ShadowDepth = 0, Opacity = 0.32
                }
            };
            root.Children.Add(outer);

            // ClipToBounds alone clips to a square rectangle. The SizeChanged handler therefore
            // replaces the clip with a rectangle rounded at 14 px, matching the outer border
            // radius so child backgrounds do not cover its corners. The clip is rebuilt on every
            // resize because it depends on ActualWidth and ActualHeight.
            var inner = new Grid { ClipToBounds = true };
            inner.SizeChanged += (s, e) =>
            {
                try { inner.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 14, 14); }
                catch { }
            };
            outer.Child = inner;
            // Only the inner Grid goes back to the caller. The root margin and the shadowed border
            // stay fixed parts of the window content.
            return inner;
        }

        /// <summary>
        /// Lays out three columns: the icon badge (auto), the title and subtitle (star, taking the
        /// remaining width) and the window buttons (auto). The caller decides where the returned
        /// Border goes, typically the first row of the Grid from MontarChrome.
        /// </summary>
        public static Border MontarHeader(Window w, int glifoIcone, string titulo, string subtitulo, bool comMaximizar = false)
        {
            var head = new Border
            {
                Background = Shared.ArtemisTheme.CabecalhoBrush,
                BorderBrush = Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 14, 12, 14)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icoBadge = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(Shared.ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 0x73, 0x55, 0xC8)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = Glifo(glifoIcone),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 16, Foreground = Br("#7355C8"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(icoBadge, 0);
            grid.Children.Add(icoBadge);

            var tp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            tp.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = Shared.ArtemisTheme.TextoTituloBrush
            });
            // A null or empty subtitle adds no second line, so the title stands alone in the
            // vertical centre.
            if (!string.IsNullOrEmpty(subtitulo))
                tp.Children.Add(new TextBlock
                {
                    Text = subtitulo, FontSize = 11,
                    Foreground = Shared.ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap
                });
            Grid.SetColumn(tp, 1);
            grid.Children.Add(tp);

            var ws = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Minimize and close are always present, and maximize appears only when comMaximizar
            // is true. The last argument styles close with a red hover.
            ws.Children.Add(BotaoJanela("─", () => w.WindowState = WindowState.Minimized, false));
            if (comMaximizar)
                ws.Children.Add(BotaoJanela("□", () => w.WindowState = w.WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized, false));
            ws.Children.Add(BotaoJanela("✕", () => w.Close(), true));
            Grid.SetColumn(ws, 2);
            grid.Children.Add(ws);

            head.Child = grid;
            // The header acts as the title bar. A double-click toggles maximize only when
            // comMaximizar is set; every other press, including a double-click when it is not,
            // calls DragMove. DragMove throws if the left button is no longer down, which the
            // empty catch absorbs.
            head.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2 && comMaximizar)
                    w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else { try { w.DragMove(); } catch { } }
            };
            return head;
        }

        /// <summary>
        /// Uses a Border instead of a Button, so the click arrives through MouseLeftButtonDown.
        /// Setting e.Handled stops the event from bubbling to the header handler, which would
        /// otherwise start DragMove on the same press. Exceptions thrown by the action are
        /// swallowed.
        /// </summary>
        public static Border BotaoJanela(string glifo, Action acao, bool fechar)
        {
            var b = new Border
            {
                Width = 32, Height = 26, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var tb = new TextBlock
            {
                Text = glifo, FontSize = 13,
                Foreground = Shared.ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Child = tb;
            // On hover, close turns red with white text, and the other buttons take the border
            // brush with title-coloured text. MouseLeave resets both to the idle state, whichever
            // button it is.
            b.MouseEnter += (s, e) => { b.Background = fechar ? Br("#E81123") : Shared.ArtemisTheme.BordaBrush; tb.Foreground = fechar ? System.Windows.Media.Brushes.White : Shared.ArtemisTheme.TextoTituloBrush; };
            b.MouseLeave += (s, e) => { b.Background = System.Windows.Media.Brushes.Transparent; tb.Foreground = Shared.ArtemisTheme.TextoDicaBrush; };
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { acao?.Invoke(); } catch { } };
            return b;
        }

        /// <summary>
        /// Returns an empty footer that has only a top rule and horizontal padding. The caller
        /// supplies the height and the child, such as a panel of BotaoAcao results.
        /// </summary>
        public static Border Rodape()
        {
            return new Border
            {
                Background = Shared.ArtemisTheme.FundoRodapeBrush,
                BorderBrush = Shared.ArtemisTheme.BordaRodapeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 0, 16, 0)
            };
        }

        // Botão de ação próprio (não herda a paleta da aplicação hospedeira);
        // a cor segue o significado do botão: verde=confirmar, vermelho=cancelar,
        // roxo=primário do plugin, azul-esc=destaque estrutural.
        public static Border BotaoAcao(string texto, TipoBotao tipo, out Button btn,
                                       int glifo = 0, double minLargura = 0)
        {
            // The first colour of each pair (cor) is the resting background, and the second (cor2)
            // is the darker hover background.
            string cor, cor2;
            switch (tipo)
            {
                case TipoBotao.Verde: cor = "#28A050"; cor2 = "#1F8A40"; break;
                case TipoBotao.Vermelho: cor = "#C83C3C"; cor2 = "#A82C2C"; break;
                case TipoBotao.Roxo: cor = "#7355C8"; cor2 = "#5F45A8"; break;
                case TipoBotao.AzulEsc: cor = "#3A5A80"; cor2 = "#2E486B"; break;
                case TipoBotao.AzulInfo: cor = "#1E78C8"; cor2 = "#1862A8"; break;
                default: cor = "#3B82F6"; cor2 = "#2563EB"; break;
            }
            // Outline buttons ignore the hex pair: they use the card background, the input border
            // and body text colour, and show NavAtivoFundoBrush on hover.
            bool outline = tipo == TipoBotao.Outline;
            var bg = Br(cor); var bgH = Br(cor2);
            var bd = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = outline ? Shared.ArtemisTheme.FundoCardBrush : bg,
                BorderBrush = outline ? Shared.ArtemisTheme.InputBordaBrush : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(outline ? 1 : 0)
            };
            bd.SnapsToDevicePixels = true;
            bd.Margin = new Thickness(0);
            var panel = new StackPanel { Orientation = Orientation.Horizontal,
                                         HorizontalAlignment = HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center };
            // Zero means no icon, so the glyph TextBlock and its 7 px gap appear only for a
            // non-zero code point.
            if (glifo != 0) panel.Children.Add(new TextBlock
            {
                Text = Glifo(glifo), FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12.5, Foreground = outline ? Shared.ArtemisTheme.TextoCorpoBrush : System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = outline ? Shared.ArtemisTheme.TextoCorpoBrush : System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The Button is transparent and borderless inside the rounded Border, so the Border
            // supplies the visible shape and colour. The Button is handed out through btn so the
            // caller can attach Click, and the Border is returned for layout.
            btn = new Button
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 9, 16, 9),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = panel,
                MinWidth = minLargura
            };
            bd.Child = btn;
            // Captured after construction so MouseLeave restores whichever background the outline
            // check chose. The hover handlers sit on the Button, which fills the Border.
            var bgNormal = bd.Background;
            btn.MouseEnter += (s, e) => bd.Background = outline ? Shared.ArtemisTheme.NavAtivoFundoBrush : bgH;
            btn.MouseLeave += (s, e) => bd.Background = bgNormal;
            return bd;
        }

        /// <summary>
        /// A general form of the header badge that takes any colour. The tint uses the same alpha
        /// rule, 46 dark and 26 light, and the glyph is drawn at full opacity. The glyph size is
        /// half the badge, so the default 26 gives 13.
        /// </summary>
        public static Border BadgeIcone(int glifo, string corHex = "#7355C8", double tam = 26)
        {
            var cor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(corHex);
            var bd = new Border
            {
                Width = tam, Height = tam, CornerRadius = new CornerRadius(7),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(Shared.ArtemisTheme.IsEscuro ? (byte)46 : (byte)26,
                                      cor.R, cor.G, cor.B)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = Glifo(glifo),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = tam * 0.5, Foreground = new System.Windows.Media.SolidColorBrush(cor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return bd;
        }

        /// <summary>
        /// A null corHex falls back to the theme hint brush. Any other value goes through Br and
        /// must parse as a colour.
        /// </summary>
        public static TextBlock LabelColuna(string txt, string corHex = null) => new TextBlock
        {
            Text = txt, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = corHex != null ? Br(corHex) : Shared.ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Padding applies evenly on all four sides; the default 12 gives 12 px on each side.
        /// </summary>
        public static Border Card(double padding = 12) => new Border
        {
            Background = Shared.ArtemisTheme.FundoCardBrush,
            BorderBrush = Shared.ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(padding)
        };

        /// <summary>
        /// The accent colour is fixed here. The background uses alpha 30 dark or 18 light, and the
        /// border 90 or 60, so the border reads stronger than the fill, about 35% against 12% in
        /// the dark theme.
        /// </summary>
        public static Border CaixaInfo(string titulo, string texto, int glifo = 0xE946)
        {
            var cor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7355C8");
            var borda = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(Shared.ArtemisTheme.IsEscuro ? (byte)30 : (byte)18,
                                      cor.R, cor.G, cor.B)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(Shared.ArtemisTheme.IsEscuro ? (byte)90 : (byte)60,
                                      cor.R, cor.G, cor.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ic = new TextBlock
            {
                Text = Glifo(glifo),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15, Foreground = Br("#7355C8"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 10, 0)
            };
            Grid.SetColumn(ic, 0);
            g.Children.Add(ic);
            var tp = new StackPanel();
            Grid.SetColumn(tp, 1);
            // An empty or null title is skipped, leaving only the wrapped body text beside the
            // icon.
            if (!string.IsNullOrEmpty(titulo)) tp.Children.Add(new TextBlock
            { Text = titulo, FontSize = 12, FontWeight = FontWeights.SemiBold,
              Foreground = Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 2) });
            tp.Children.Add(new TextBlock
            { Text = texto, FontSize = 11, Foreground = Shared.ArtemisTheme.TextoDicaBrush,
              TextWrapping = TextWrapping.Wrap });
            g.Children.Add(tp);
            borda.Child = g;
            return borda;
        }
    }

}
