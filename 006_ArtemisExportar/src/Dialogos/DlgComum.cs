/*
 * Builds WPF dialog pieces in code so that every dialog shares one look: a borderless transparent
 * window with a rounded, shadowed frame, a draggable header, a footer strip, action buttons, icon
 * badges, cards and info boxes. A dialog calls MontarChrome first, which also merges the app
 * resources through InjetarEstilos. It then puts MontarHeader's Border in row 0 of the returned
 * Grid, adds its own body, and adds a Rodape filled with BotaoAcao buttons. Colors come from
 * ArtemisTheme brushes or from hex strings parsed by Br, and Glifo turns glyph codes into
 * icon-font text. Brushes whose alpha depends on ArtemisTheme.IsEscuro are built once per call, so
 * they reflect the theme that is active when the piece is constructed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Helpers pra construir diálogos no mesmo padrão visual do app:
    /// chrome arredondado, header com ícone, rodapé com botões, tokens do app.</summary>
    internal static class DlgUI
    {
        /// <summary>
        /// Parses a color string such as "#7355C8" through WPF's ColorConverter and returns a new
        /// brush on each call; a string the converter cannot read makes it throw, so callers pass
        /// fixed hex literals.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Br(string h) =>
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));

        /// <summary>
        /// Turns a Unicode code point into its string: one char for values up to 0xFFFF, a
        /// surrogate pair above that, and an exception for values that are not valid code points;
        /// callers display the result with the Segoe icon fonts.
        /// </summary>
        public static string Glifo(int code) => char.ConvertFromUtf32(code);

        /// <summary>Injeta os tokens (Brushes dinâmicos) + estilos do app na janela.
        /// Sem isso, DynamicResource inexistente quebra o parse XAML da janela.</summary>
        public static void InjetarEstilos(Window w)
        {
            // Any failure while building or parsing the dictionary is swallowed, so the window
            // still opens, only without the merged app resources.
            try
            {
                // XamlReader.Parse needs the presentation and x: namespaces declared on the root
                // element, because the string from AplicarTema is pasted in as the children of
                // this wrapper ResourceDictionary.
                string ns = @"xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";
                var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary " + ns + ">" + ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>");
                // The dictionary is merged rather than assigned, so resources the window already
                // holds stay in place.
                w.Resources.MergedDictionaries.Add(rd);
            }
            catch { }
        }

        /// <summary>Monta a janela-base: chrome arredondado (inset 14, Clip pelo
        /// SizeChanged) + borda + DropShadow 24/0/32. Retorna o Grid interno onde o
        /// conteúdo (header+corpo+rodapé em Grid com RowDefinitions, como CriarCarrinho)
        /// deve ser adicionado. Sets Width/Height/Window settings já.</summary>
        public static System.Windows.Controls.Grid MontarChrome(Window w, double largura, double altura)
        {
            // This is the outer window size, which includes the 14-pixel transparent margin on
            // each side; for 760 by 520 the visible frame is 732 by 492.
            w.Width = largura; w.Height = altura;
            // WPF only accepts AllowsTransparency together with WindowStyle None, so the style is
            // set first; both must be set before the window is shown.
            w.WindowStyle = System.Windows.WindowStyle.None;
            w.AllowsTransparency = true;
            // A transparent background lets the margin around the frame show what is behind the
            // window, with only the drop shadow drawn there.
            w.Background = System.Windows.Media.Brushes.Transparent;
            w.ResizeMode = System.Windows.ResizeMode.NoResize;
            w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // Display text formatting and layout rounding keep text and 1-pixel borders snapped to
            // device pixels instead of blurred.
            System.Windows.Media.TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);
            w.UseLayoutRounding = true;
            w.FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            // Styles are injected before any content is built, so DynamicResource lookups in the
            // children can resolve.
            InjetarEstilos(w);

            // The 14-pixel margin leaves room inside the transparent window for the shadow's
            // 24-pixel blur to draw around the frame without being cut off.
            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(14) };
            w.Content = root;
            var chrome = new System.Windows.Controls.Border
            {
                Background = ArtemisTheme.FundoJanelaBrush, CornerRadius = new System.Windows.CornerRadius(14),
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new System.Windows.Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(0, 0, 0), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.32 }
            };
            root.Children.Add(chrome);

            // A Border's CornerRadius does not clip its child, so the clip is placed on this inner
            // Grid; without it, a header or footer background would paint square corners over the
            // rounded frame.
            var inner = new System.Windows.Controls.Grid { ClipToBounds = true };
            // The clip geometry uses the Grid's current ActualWidth and ActualHeight, so it is
            // rebuilt on every size change; the radius of 14 matches the chrome's CornerRadius.
            // For a 760 by 520 window the inner area is 730 by 490, after the margin and the
            // 1-pixel border.
            inner.SizeChanged += (s2,e2)=> { try { inner.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0,0,inner.ActualWidth,inner.ActualHeight),14,14); } catch {} };
            chrome.Child = inner;
            // Callers add their row definitions and content to this Grid, not to the window.
            return inner;
        }

        /// <summary>Header do app (fundo cabecalho + badge ícone + título/descrição +
        /// botões Min e Fechar). Retorna Border pronto pra ir na Row 0 do Grid.</summary>
        public static System.Windows.Controls.Border MontarHeader(Window w, int glifoIcone,
            string titulo, string subtitulo, bool comMaximizar = false)
        {
            // Only a bottom border line is drawn, separating the header from the body below it.
            var border = new System.Windows.Controls.Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(18, 14, 12, 14)
            };

            // There are three columns: the badge at its natural size, the title block taking the
            // remaining width, and the window buttons at their natural size.
            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // The badge tint is RGB 115,85,200, the same color as the glyph's #7355C8, at alpha 46
            // on the dark theme and 26 on the light one, so the icon sits on a faint square of its
            // own color.
            var badge = new System.Windows.Controls.Border {
                Width = 34, Height = 34, CornerRadius = new System.Windows.CornerRadius(9),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(ArtemisTheme.IsEscuro?46:26), 115,85,200)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0,0,12,0)
            };
            badge.Child = new System.Windows.Controls.TextBlock {
                Text = Glifo(glifoIcone),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16, Foreground = Br("#7355C8"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(badge, 0);
            g.Children.Add(badge);

            var tt = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            tt.Children.Add(new System.Windows.Controls.TextBlock {
                Text = titulo, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            // The subtitle TextBlock is only added when there is text, so a null or empty subtitle
            // leaves no gap under the title.
            if (!string.IsNullOrEmpty(subtitulo))
                tt.Children.Add(new System.Windows.Controls.TextBlock {
                    Text = subtitulo, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new System.Windows.Thickness(0,1,0,0), TextWrapping = System.Windows.TextWrapping.Wrap
                });
            System.Windows.Controls.Grid.SetColumn(tt, 1);
            g.Children.Add(tt);

            var botoes = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Minimize is always present, maximize only when comMaximizar is set, and close is
            // added last so it ends up at the far right.
            botoes.Children.Add(BotaoJanela("─", () => { w.WindowState = System.Windows.WindowState.Minimized; }, false));
            if (comMaximizar)
                botoes.Children.Add(BotaoJanela("□", () => { w.WindowState = w.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; }, false));
            botoes.Children.Add(BotaoJanela("✕", () => w.Close(), true));
            System.Windows.Controls.Grid.SetColumn(botoes, 2);
            g.Children.Add(botoes);

            border.Child = g;

            // A double click toggles maximize only when comMaximizar is set; every other left
            // press, including a double click without that flag, starts a window drag.
            border.MouseLeftButtonDown += (s3,e3)=> {
                if (e3.ClickCount == 2 && comMaximizar) { w.WindowState = w.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; return; }
                // DragMove throws if the left button is no longer down by the time it runs, so the
                // call is guarded.
                try { w.DragMove(); } catch {}
            };

            return border;
        }

        /// <summary>
        /// Builds a small hover-highlighted Border that acts as a title-bar button; fechar selects
        /// a red hover with a white glyph instead of the border-colored hover.
        /// </summary>
        public static System.Windows.Controls.Border BotaoJanela(string glifo, Action acao, bool fechar)
        {
            var bd = new System.Windows.Controls.Border { Width = 32, Height = 26, CornerRadius = new System.Windows.CornerRadius(6), Margin = new System.Windows.Thickness(2,0,0,0), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            var tb = new System.Windows.Controls.TextBlock { Text = glifo, FontSize = 13, Foreground = ArtemisTheme.TextoDicaBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            bd.Child = tb;
            bd.MouseEnter += (s,e)=> { bd.Background = fechar ? Br("#E81123") : ArtemisTheme.BordaBrush; tb.Foreground = fechar ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush; };
            bd.MouseLeave += (s,e)=> { bd.Background = System.Windows.Media.Brushes.Transparent; tb.Foreground = ArtemisTheme.TextoDicaBrush; };
            // Marking the press as handled keeps it from reaching the header's MouseLeftButtonDown
            // handler, which would otherwise start a drag; exceptions thrown by the action are
            // swallowed.
            bd.MouseLeftButtonDown += (s,e)=> { e.Handled = true; try { acao?.Invoke(); } catch{} };
            return bd;
        }

        /// <summary>Rodapé com Grid.Column/Width (padrão do app). O caller monta os botões dentro.</summary>
        public static System.Windows.Controls.Border Rodape()
        {
            // Only a top line is drawn; the caller sets Child and any height, because none is set
            // here.
            return new System.Windows.Controls.Border {
                Background = ArtemisTheme.FundoRodapeBrush,
                BorderBrush = ArtemisTheme.BordaRodapeBrush, BorderThickness = new System.Windows.Thickness(0,1,0,0),
                Padding = new System.Windows.Thickness(16,0,16,0)
            };
        }

        /// <summary>
        /// Primario and Outline have no case of their own in BotaoAcao and fall to its default blue
        /// pair; Outline then ignores those colors.
        /// </summary>
        public enum TipoBotao { Primario, Verde, Outline, Vermelho, Roxo, AzulEsc, AzulInfo }

        /// <summary>Cria um Button no padrão CriarCarrinho: text-only (Foreground
        /// no TextBlock), glifo opcional antes do texto, Background=Transparent.</summary>
        public static System.Windows.Controls.Border BotaoAcao(string texto, TipoBotao tipo, out System.Windows.Controls.Button btn, int glifo=0, double minLargura=0)
        {
            // Each case sets a normal color and a darker hover color.
            string corNormal, corHover;
            switch (tipo)
            {
                case TipoBotao.Verde:    corNormal="#28A050"; corHover="#1F8A40"; break;
                case TipoBotao.Vermelho: corNormal="#C83C3C"; corHover="#A82C2C"; break;
                case TipoBotao.Roxo:     corNormal="#7355C8"; corHover="#5F45A8"; break;
                case TipoBotao.AzulEsc:  corNormal="#3A5A80"; corHover="#2E486B"; break;
                case TipoBotao.AzulInfo: corNormal="#1E78C8"; corHover="#1862A8"; break;
                default:                 corNormal="#3B82F6"; corHover="#2563EB"; break;
            }
            // Outline draws a card-colored background with a 1-pixel input-colored border and
            // body-colored text; every other type is a solid fill with white text.
            bool outline = tipo == TipoBotao.Outline;
            var bgN = Br(corNormal); var bgH = Br(corHover);

            var bd = new System.Windows.Controls.Border {
                CornerRadius = new System.Windows.CornerRadius(8),
                Background = outline ? ArtemisTheme.FundoCardBrush : bgN,
                BorderBrush = outline ? ArtemisTheme.InputBordaBrush : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(outline ? 1 : 0),
                SnapsToDevicePixels = true, Margin = new System.Windows.Thickness(0)
            };

            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // A glifo of 0 means no icon; any other code adds an icon TextBlock with 7 pixels of
            // space before the label.
            if (glifo != 0)
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = Glifo(glifo), FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 12.5, Foreground = outline ? ArtemisTheme.TextoCorpoBrush : System.Windows.Media.Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0,0,7,0) });
            sp.Children.Add(new System.Windows.Controls.TextBlock {
                Text = texto, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = outline ? ArtemisTheme.TextoCorpoBrush : System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center });

            // The Button itself is transparent and borderless, so the visible fill and rounded
            // corners come from the surrounding Border. The Button is handed back through out so
            // the caller can attach Click, while the Border is what goes into the layout.
            btn = new System.Windows.Controls.Button {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(16,9,16,9),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = sp,
                MinWidth = minLargura
            };
            bd.Child = btn;

            // The starting background is captured after construction, so MouseLeave restores the
            // card brush for Outline and the normal fill for the other types.
            var bgNormal = bd.Background;
            // Outline hover uses NavAtivoFundoBrush instead of a hex hover color.
            btn.MouseEnter += (s4,e4)=> bd.Background = outline ? ArtemisTheme.NavAtivoFundoBrush : bgH;
            btn.MouseLeave += (s5,e5)=> bd.Background = bgNormal;

            return bd;
        }

        /// <summary>Badge de ícone colorido (pra labels de coluna em tabelas).
        /// corHex = cor de fundo/texto do glifo (com alpha no fundo). tam=tamanho total.</summary>
        public static System.Windows.Controls.Border BadgeIcone(int glifo, string corHex="#7355C8", double tam=26)
        {
            // The color is parsed once and reused for both the translucent fill and the solid
            // glyph.
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(corHex);
            // The fill keeps the color's RGB at alpha 46 on the dark theme or 26 on the light one,
            // as in the header badge; the glyph is half the badge size, so the default 26 gives
            // 13.
            return new System.Windows.Controls.Border
            {
                Width=tam, Height=tam, CornerRadius=new System.Windows.CornerRadius(7),
                Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(ArtemisTheme.IsEscuro?46:26), c.R,c.G,c.B)),
                VerticalAlignment=System.Windows.VerticalAlignment.Center, Margin=new System.Windows.Thickness(0,0,10,0),
                Child = new System.Windows.Controls.TextBlock { Text=Glifo(glifo),
                    FontFamily=new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize=tam*0.5,
                    Foreground=new System.Windows.Media.SolidColorBrush(c),
                    HorizontalAlignment=System.Windows.HorizontalAlignment.Center, VerticalAlignment=System.Windows.VerticalAlignment.Center }
            };
        }

        /// <summary>Label de coluna padrão (TextBlock) pra headers de tabela/grid.</summary>
        public static System.Windows.Controls.TextBlock LabelColuna(string txt, string corHex = null)
        {
            // With a null corHex the label uses the hint brush; otherwise the hex string is parsed
            // by Br.
            return new System.Windows.Controls.TextBlock { Text=txt, FontSize=11, FontWeight=System.Windows.FontWeights.SemiBold,
                Foreground = corHex != null ? Br(corHex) : ArtemisTheme.TextoDicaBrush, VerticalAlignment=System.Windows.VerticalAlignment.Center };
        }

        /// <summary>Card Border padrão (fundo card + borda + padding/corner do app).</summary>
        public static System.Windows.Controls.Border Card(double padding = 12)
        {
            // The single padding value is applied to all four sides, 12 by default.
            return new System.Windows.Controls.Border {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(padding)
            };
        }

        /// <summary>Caixa de informação/dica: Border com fundo roxo claro + borda roxa clara +
        /// glifo 59718 (ℹ) à esquerda + texto (titulo opcional em negrito)
        /// à direita. Retorna Border.</summary>
        public static System.Windows.Controls.Border CaixaInfo(string titulo, string texto, int glifo = 59718)
        {
            // The same purple as the header badge, parsed here so its RGB can be reused with
            // different alphas.
            var cPurple = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7355C8");
            // Fill and border share the purple's RGB with theme-dependent alpha: a fill of 30 and
            // a border of 90 on the dark theme, 18 and 60 on the light theme, so the border always
            // reads stronger than the fill.
            var bd = new System.Windows.Controls.Border {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(ArtemisTheme.IsEscuro?30:18), cPurple.R, cPurple.G, cPurple.B)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(ArtemisTheme.IsEscuro?90:60), cPurple.R, cPurple.G, cPurple.B)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(12, 10, 12, 10)
            };

            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // The icon is top-aligned and moved down 1 pixel so it stays beside the first line
            // when the text wraps over several lines.
            var iconeTb = new System.Windows.Controls.TextBlock {
                Text = DlgUI.Glifo(glifo),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15,
                Foreground = DlgUI.Br("#7355C8"),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(0, 1, 10, 0)
            };
            System.Windows.Controls.Grid.SetColumn(iconeTb, 0);
            g.Children.Add(iconeTb);

            var corpo = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Grid.SetColumn(corpo, 1);
            // The bold title line is only added when titulo has text; the body text is always
            // added.
            if (!string.IsNullOrEmpty(titulo))
                corpo.Children.Add(new System.Windows.Controls.TextBlock {
                    Text = titulo, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush, Margin=new System.Windows.Thickness(0,0,0,2)
                });
            corpo.Children.Add(new System.Windows.Controls.TextBlock {
                Text = texto, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            g.Children.Add(corpo);

            bd.Child = g;
            return bd;
        }
    }
}
