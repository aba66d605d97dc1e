/*
 * Builds a fixed-size clickable tutorial card as a WPF Border. The constructor stores the tutorial
 * and styles the border. It then fills a two-row grid with a gradient thumbnail from
 * _ConstruirThumb and a text panel from _ConstruirConteudo, which uses _MetaItem for the duration
 * and level line. Both builders read the Tutorial property, so it is assigned before either runs.
 * Mouse enter and leave slide the card through _AnimarSubir, and releasing the left button raises
 * Clicado with the tutorial, leaving the reaction to the subscriber.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Componentes
{
    /// <summary>
    /// Card de tutorial com thumbnail colorido, título, duração e nível.
    /// Disparado ao clicar — quem abre é o chamador.
    /// </summary>
    public class CartaoTutorialControl : Border
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to every Clicado handler.
        /// </summary>
        public TutorialInfo Tutorial { get; }
        /// <summary>
        /// Raised on left-button release anywhere on the card; with no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        public event Action<TutorialInfo> Clicado;

        public CartaoTutorialControl(TutorialInfo tutorial, CategoriaInfo categoria)
        {
            // Assigned first because _ConstruirThumb and _ConstruirConteudo below read Tutorial's
            // members; moving this after them would make those builders dereference null.
            Tutorial        = tutorial;
            Width           = 240;
            Height          = 270;
            Margin          = new Thickness(0, 0, 14, 14);
            CornerRadius    = new CornerRadius(10);
            Background      = ArtemisTheme.FundoCardBrush;
            BorderBrush     = ArtemisTheme.BordaSutilBrush;
            BorderThickness = new Thickness(1);
            Cursor          = Cursors.Hand;

            // Animação de hover — sobe 4px
            RenderTransformOrigin = new Point(0.5, 0.5);
            // A TranslateTransform is required here because _AnimarSubir casts RenderTransform to
            // it and animates its Y; any other transform type makes that cast yield null and hover
            // stops moving the card.
            RenderTransform       = new TranslateTransform(0, 0);

            // Black at alpha 20 of 255, further scaled by Opacity 0.7, keeps the shadow faint.
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color       = System.Windows.Media.Color.FromArgb(20, 0, 0, 0),
                BlurRadius  = 16,
                ShadowDepth = 2,
                Opacity     = 0.7
            };

            // Layout interno: thumbnail no topo, conteúdo abaixo
            var raiz = new Grid();
            // Fixed 140-unit thumbnail row; with the 270 height minus the 1-unit border on top and
            // bottom, the star row below gets 128 units for title, description and meta.
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Child = raiz;

            var thumb = _ConstruirThumb(categoria);
            Grid.SetRow(thumb, 0);
            raiz.Children.Add(thumb);

            var conteudo = _ConstruirConteudo();
            Grid.SetRow(conteudo, 1);
            raiz.Children.Add(conteudo);

            // Hover e clique
            MouseEnter      += (s, e) => _AnimarSubir(true);
            MouseLeave      += (s, e) => _AnimarSubir(false);
            // Uses button-up, so the event fires on release; handlers receive the same
            // TutorialInfo instance given to the constructor.
            MouseLeftButtonUp += (s, e) => Clicado?.Invoke(Tutorial);
        }

        // ── THUMBNAIL COLORIDO ──────────────────────────────────────────────
        private Border _ConstruirThumb(CategoriaInfo cat)
        {
            // Picks the category color for the current theme, falling back to the secondary accent
            // when the category or its color is null. The theme is read only at construction, so a
            // later theme switch does not recolor an existing card.
            string corHex = ArtemisTheme.IsEscuro
                ? (cat?.CorEscuro  ?? ArtemisTheme.AccentSecundarioHex)
                : (cat?.CorClaro   ?? ArtemisTheme.AccentSecundarioHex);

            // An unparseable hex string makes ColorConverter throw here, which aborts construction
            // of the whole card.
            Color base_ = (Color)ColorConverter.ConvertFromString(corHex);

            // Gradiente diagonal sutil com a cor da categoria + accent
            var grad = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint   = new Point(1, 1)
            };
            grad.GradientStops.Add(new GradientStop(base_, 0.0));
            var accentC = (Color)ColorConverter.ConvertFromString("#7355C8");
            // The end stop is the channel-wise integer average of the category color and the fixed
            // accent, fully opaque. For example, a base red of 200 and an accent red of 100 give
            // (200+100)/2 = 150. The byte channels are summed as int, so the sum cannot overflow,
            // and the halved result always fits back into a byte.
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(255,
                (byte)((base_.R + accentC.R) / 2),
                (byte)((base_.G + accentC.G) / 2),
                (byte)((base_.B + accentC.B) / 2)), 1.0));

            // Only the top corners are rounded, so the thumbnail follows the card's 10-unit corner
            // radius and meets the content row with a straight edge.
            var fundo = new Border
            {
                Background      = grad,
                CornerRadius    = new CornerRadius(10, 10, 0, 0)
            };

            // Ícone "play" no centro
            var iconGrid = new Grid();
            // White at alpha 180 lets the gradient show through the play glyph.
            var icon = new TextBlock
            {
                Text                = "▶",
                FontSize            = 40,
                Foreground          = new SolidColorBrush(Color.FromArgb(180,255,255,255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            iconGrid.Children.Add(icon);

            // Badge "Destaque"
            if (Tutorial.Destaque)
            {
                // Badge, icon and check all share iconGrid's single cell and are kept apart only
                // by alignment: the badge top-left, the check top-right, and the icon centered.
                var badge = new Border
                {
                    Background      = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)),
                    CornerRadius    = new CornerRadius(8),
                    Padding         = new Thickness(8, 3, 8, 3),
                    Margin          = new Thickness(10, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment   = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text       = "★ Destaque",
                        FontSize   = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentHex))
                    }
                };
                iconGrid.Children.Add(badge);
            }

            // Check de concluído
            if (ProgressoUsuario.TutorialConcluido(Tutorial.Id))
            {
                // Shown only when ProgressoUsuario reports this tutorial's Id as completed. The
                // check is evaluated once here, so completing the tutorial later does not update a
                // card that already exists.
                var check = new Border
                {
                    Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.StatusOkTextoHex)),
                    CornerRadius    = new CornerRadius(12),
                    Width           = 28, Height = 28,
                    Margin          = new Thickness(0, 10, 10, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment   = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text                = "✓",
                        FontSize            = 16,
                        FontWeight          = FontWeights.Bold,
                        Foreground          = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center
                    }
                };
                iconGrid.Children.Add(check);
            }

            fundo.Child = iconGrid;
            return fundo;
        }

        // ── CONTEÚDO ABAIXO DO THUMB ────────────────────────────────────────
        private StackPanel _ConstruirConteudo()
        {
            var painel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };

            // No wrapping is set, so long titles stay on one line and are cut with an ellipsis.
            painel.Children.Add(new TextBlock
            {
                Text                = Tutorial.Titulo,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 14,
                FontWeight          = FontWeights.SemiBold,
                Foreground          = ArtemisTheme.TextoTituloBrush,
                TextTrimming        = TextTrimming.CharacterEllipsis
            });

            // Wraps, but MaxHeight 32 allows only about two lines at size 11; anything beyond is
            // cut off without an ellipsis.
            painel.Children.Add(new TextBlock
            {
                Text                = Tutorial.Descricao,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 11,
                Foreground          = ArtemisTheme.TextoDicaBrush,
                TextWrapping        = TextWrapping.Wrap,
                Margin              = new Thickness(0, 4, 0, 10),
                MaxHeight           = 32
            });

            // Meta — duração + nível
            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            // Duration is shown as DuracaoMin followed by "min", while Nivel is displayed as
            // given.
            meta.Children.Add(_MetaItem("⏱", $"{Tutorial.DuracaoMin} min"));
            meta.Children.Add(_MetaItem("○", Tutorial.Nivel));
            painel.Children.Add(meta);

            return painel;
        }

        /// <summary>
        /// Builds one icon-plus-text pair; its 14-unit right margin is what spaces consecutive
        /// pairs in the horizontal meta row.
        /// </summary>
        private StackPanel _MetaItem(string icone, string texto)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 14, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text      = icone,
                        FontSize  = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        Margin    = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text      = texto,
                        FontSize  = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        /// <summary>
        /// Animates the transform's Y to -4 (up) or back to 0 over 160 ms with ease-out. No From
        /// value is set, so each animation starts at the current Y. Leaving the card mid-rise
        /// therefore reverses smoothly, and the new BeginAnimation replaces the one still running.
        /// </summary>
        private void _AnimarSubir(bool subir)
        {
            double alvo = subir ? -4 : 0;
            var anim = new DoubleAnimation
            {
                To       = alvo,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            (RenderTransform as TranslateTransform)?.BeginAnimation(TranslateTransform.YProperty, anim);
        }
    }
}
