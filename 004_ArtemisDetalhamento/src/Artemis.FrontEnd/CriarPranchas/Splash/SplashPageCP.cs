/*
 * Builds the Criar Pranchas splash screen once, in the constructor, as a tree of WPF elements: a
 * gradient background, a logo image (or a text logo if the image fails), a title, a slogan, a
 * short description and a rounded "Comecar" button. The host places the element returned by
 * GetContent. The only behaviour on the page is the button: clicking it calls the callback given
 * at construction, and hovering dims it slightly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Artemis.FrontEnd.CriarPranchas.Splash
{
    /// <summary>
    /// Splash page do Criar Pranchas (mesma forma de SplashPageEP/LM/CC).
    /// </summary>
    public class SplashPageCP
    {
        private readonly Action _onComecar;
        private readonly UIElement _root;

        public SplashPageCP(Action onComecar)
        {
            _onComecar = onComecar;
            // Built once, so GetContent returns the same element every time. A WPF element can
            // have only one parent, so the host should place it in one spot only.
            _root = _Build();
        }

        public UIElement GetContent() => _root;

        private UIElement _Build()
        {
            // ClipToBounds keeps anything that spills past the grid, such as the title's glow,
            // inside the page area.
            var root = new Grid { ClipToBounds = true };
            // Relative points (0,0) to (1,1) run the gradient diagonally from the top-left corner
            // to the bottom-right.
            root.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
                },
                new Point(0, 0), new Point(1, 1));

            // MaxWidth 520 limits how wide the text can grow, so the description wraps. The panel
            // is centred both ways in the grid.
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 520
            };

            // If creating the image throws, the catch adds a text logo instead, so the page still
            // has a header.
            try
            {
                panel.Children.Add(new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png", UriKind.Absolute)),
                    Width = 110, Height = 110, Opacity = 0.9,
                    Margin = new Thickness(0, 0, 0, 16)
                });
            }
            catch
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "ARTEMISX", FontSize = 36, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // The shadow has depth 0 and a large blur, so it has no offset and shows as a cyan
            // glow around the title.
            panel.Children.Add(new TextBlock
            {
                Text = "CRIAR PRANCHAS",
                FontSize = 34,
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
                Text = "Selecione. Agrupe. Gere.",
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // The explicit "\n" breaks and the centre alignment keep the three sentences as
            // centred lines, and wrapping splits any line longer than the 520 limit.
            panel.Children.Add(new TextBlock
            {
                Text = "Monte pranchas a partir das vistas e tabelas do projeto.\n" +
                       "Layouts prontos ou editados, carimbo e tamanho de folha.\n" +
                       "Gere todas as pranchas de uma vez.",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 32)
            });

            // A Border acts as the button, so the gradient and the corner radius show without a
            // control template; clicks come from MouseLeftButtonDown.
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
                Padding = new Thickness(48, 13, 48, 13),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "Comecar  ->",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // Hover feedback is a drop to 0.85 opacity, and leaving the button restores full
            // opacity.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // The callback fires on mouse-button press rather than release. A null callback is
            // allowed and does nothing.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();
            panel.Children.Add(btn);

            // The panel is the grid's only child, so it sits centred over the whole gradient.
            root.Children.Add(panel);
            return root;
        }
    }
}
