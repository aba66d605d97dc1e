/*
 * Builds a full-window WPF splash view once, in the constructor, and hands back that same element
 * from GetContent. A scale factor k shrinks the logo, fonts, margins and button padding in compact
 * mode. The centred panel stacks a logo (or a text fallback), a title, a tagline, a description
 * and a button made from a Border. Pressing that button runs the callback passed to the
 * constructor, which the caller uses to expand the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Artemis.FrontEnd.CriarVistas.Splash
{
    /// <summary>
    /// Splash page do Criar Vistas (mesma forma de SplashPageCP/EP). No modo compacto
    /// (janela 380x540) os textos ficam menores; "Comecar" expande a janela.
    /// </summary>
    public class SplashPageCV
    {
        /// <summary>
        /// Run when the button is pressed; it may be null, because the click handler invokes it
        /// with ?.
        /// </summary>
        private readonly Action _onExpand;
        private readonly bool _isCompact;
        private readonly UIElement _root;

        public SplashPageCV(Action onExpand, bool isCompact)
        {
            _onExpand = onExpand;
            _isCompact = isCompact;
            // Built once here, so every GetContent call returns the same element. A WPF element
            // can have only one parent, so it can be hosted in only one place at a time.
            _root = _Build();
        }

        public UIElement GetContent() => _root;

        private UIElement _Build()
        {
            // Every scaled size is multiplied by k. In compact mode the logo becomes 110 * 0.7 =
            // 77 and the title font 34 * 0.7 = 23.8.
            double k = _isCompact ? 0.7 : 1.0;
            // ClipToBounds keeps the content from drawing outside the grid.
            var root = new Grid { ClipToBounds = true };
            root.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
                },
                new Point(0, 0), new Point(1, 1));

            // MaxWidth is set directly instead of through k (320 versus 520). It limits the line
            // width, so the description wraps inside the narrow compact window.
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = _isCompact ? 320 : 520
            };

            // If creating the logo image throws, the catch adds a text title in its place, so the
            // panel always starts with a header element.
            try
            {
                panel.Children.Add(new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png", UriKind.Absolute)),
                    Width = 110 * k, Height = 110 * k, Opacity = 0.9,
                    Margin = new Thickness(0, 0, 0, 16 * k)
                });
            }
            catch
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "ARTEMISX", FontSize = 36 * k, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Only the font size scales here; the bottom margin of 4 and the shadow blur stay the
            // same in both modes.
            panel.Children.Add(new TextBlock
            {
                Text = "CRIAR VISTAS",
                FontSize = 34 * k,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0, BlurRadius = 30, Opacity = 0.7
                }
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Defina. Crie. Detalhe.",
                FontSize = 15 * k,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20 * k)
            });

            // The \n characters force three lines, and TextWrapping can split them further when a
            // line is wider than the panel's MaxWidth.
            panel.Children.Add(new TextBlock
            {
                Text = "Marque areas, sub-areas e detalhes na planta baixa.\n" +
                       "Plantas, dependentes, cortes e vistas 3D com os modelos de vista.\n" +
                       "Depois, detalhe as vistas criadas.",
                FontSize = 12 * k,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20 * k,
                Margin = new Thickness(0, 0, 0, 32 * k)
            });

            // A Border stands in for a button, so hover feedback and clicks are wired up by hand
            // below.
            var btn = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"), 0),
                        new GradientStop((Color)ColorConverter.ConvertFromString("#6B4FA0"), 1)
                    },
                    new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(48 * k, 13 * k, 48 * k, 13 * k),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "Comecar  ->",
                    FontSize = 15 * k,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // Lowering the opacity while the mouse is over the button is its only hover feedback;
            // MouseLeave restores it.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // Handled = true stops the click from bubbling up to parent elements before the expand
            // callback runs.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; _onExpand?.Invoke(); };
            panel.Children.Add(btn);

            root.Children.Add(panel);
            return root;
        }
    }
}
