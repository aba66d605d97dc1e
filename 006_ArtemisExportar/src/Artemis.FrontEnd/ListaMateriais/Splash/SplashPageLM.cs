/*
 * Builds a WPF splash screen for the materials-list tool. It is a gradient-filled Grid with a
 * centered stack (logo, title, subtitle, divider, description, feature badges, start button) and a
 * Canvas overlay on which glowing dots travel around the page border. The constructor stores the
 * start callback and builds the whole tree once, and GetContent hands out that one element. The
 * animations start lazily: the logo storyboard runs when the logo grid raises Loaded, and the
 * border dots are created when the root raises Loaded, using the root's actual size at that
 * moment. Pressing the start button is the only thing that invokes the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ListaMateriais.Splash
{
    public class SplashPageLM
    {
        /// <summary>
        /// Called when the start button is pressed; it may be null, because the click handler
        /// invokes it with ?. and so does nothing in that case.
        /// </summary>
        private readonly Action _onComecar;


        /// <summary>
        /// _root is built once and is never replaced. _ledCanvas is assigned inside _Build and
        /// filled later by _StartBorderLED, which returns early while it is null.
        /// </summary>
        private readonly UIElement _root; private Canvas _ledCanvas;
        public SplashPageLM(Action onComecar)
        {
            // The tree is built right away. GetContent returns this same instance, so the page can
            // be parented in only one place at a time, as WPF allows only one parent per element.
            _onComecar = onComecar; _root = _Build();
        }
        /// <summary>
        /// Returns the element built in the constructor; nothing is rebuilt per call.
        /// </summary>
        public UIElement GetContent()
        {
            return _root;
        }

        private UIElement _Build()
        {
            // ClipToBounds matters for the border dots: their positions are offset by minus half
            // their size, so part of each dot lies outside the grid and is clipped at the edge.
            Grid root = new Grid
            { ClipToBounds = true };

            // Fundo dark navy + roxo sutil
            root.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
            }, new Point(0, 0), new Point(1, 1));

            // MaxWidth 560 caps the centered column, so the description text wraps within that
            // width on wide windows.
            StackPanel conteudo = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 560
            };

            // The logo comes first in the column; its transforms and animation are set up inside
            // _BuildLogo.
            conteudo.Children.Add(_BuildLogo());

            // Titulo
            conteudo.Children.Add(new TextBlock
            {
                Text = "LISTA DE MATERIAIS",
                FontSize = 32,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new DropShadowEffect
                { Color = (Color)ColorConverter.ConvertFromString("#00D9FF"), ShadowDepth = 0, BlurRadius = 30, Opacity = 0.7 }
            });

            // Subtitulo
            conteudo.Children.Add(new TextBlock
            {
                Text = "Liste. Quantifique. Exporte.",
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Divider cyan
            conteudo.Children.Add(new Border
            {
                Height = 2,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                    new GradientStop(Colors.Transparent, 1)
                }, new Point(0, 0), new Point(1, 0)),
                Margin = new Thickness(40, 0, 40, 24)
            });

            // Descricao
            conteudo.Children.Add(new TextBlock
            {
                Text = "Gere a Lista de Materiais por pavimento.\nSelecione niveis, configure parametros e\nexporte em PDF, Excel ou ambos.",
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 32)
            });

            // Badges funcionalidades
            StackPanel badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 36)
            };
            // Three fixed badges in one horizontal, centered row; each gets a new Border from
            // _Badge.
            badges.Children.Add(_Badge("Niveis"));
            badges.Children.Add(_Badge("Config"));
            badges.Children.Add(_Badge("PDF / Excel / Tudo"));
            conteudo.Children.Add(badges);

            // Botao Comecar
            conteudo.Children.Add(_BuildBotaoComecar());

            // The content stack and the LED canvas share the single grid cell, so the canvas
            // overlays the whole page area.
            root.Children.Add(conteudo);

            // Canvas para LEDs da borda
            _ledCanvas = new Canvas { IsHitTestVisible = false };
            // Because the canvas is added after the content, it is drawn on top of it.
            // IsHitTestVisible false lets mouse input pass through to the start button underneath.
            root.Children.Add(_ledCanvas);

            // Iniciar LEDs quando o layout estiver pronto
            root.Loaded += (s, e) => _StartBorderLED(root.ActualWidth, root.ActualHeight);

            // ActualWidth/ActualHeight are 0 until layout has run, which is why the border dots
            // are created from the Loaded handler. The path uses the size at that moment and is
            // not recomputed on resize.
            return root;
        }


        /// <summary>
        /// Puts the logo (or fallback text) in a grid carrying four render transforms, then wires
        /// the animation that targets them.
        /// </summary>
        private UIElement _BuildLogo()
        {
            Grid logoGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };

            // The center (55,55) is half of the 110x110 image, so scale, skew and rotate pivot
            // about the image's middle rather than its top-left corner.
            ScaleTransform scale = new ScaleTransform(1, 1, 55, 55);
            SkewTransform skew = new SkewTransform(0, 0, 55, 55);
            TranslateTransform translate = new TranslateTransform(0, 0);
            RotateTransform rotate = new RotateTransform(0, 55, 55);

            // The order of the children is part of the contract: the storyboard property paths
            // address TransformGroup.Children[0] to [3] by index, so reordering or inserting a
            // transform here retargets the animations.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(skew);
            tg.Children.Add(translate);
            tg.Children.Add(rotate);
            logoGrid.RenderTransform = tg;

            try
            {
                // If building the bitmap or the images throws, the catch below replaces them with
                // a text label.
                BitmapImage img = new BitmapImage(
                    new Uri("pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png", UriKind.Absolute));

                // The same bitmap is stacked twice: this copy is drawn at 0.9 opacity.
                logoGrid.Children.Add(new Image
                {
                    Source = img,
                    Width = 110,
                    Height = 110,
                    Opacity = 0.9
                });

                // This second copy, at 0.5 opacity with a zero-depth shadow, produces the glow. As
                // child index 1 it is what _StartLogoAnimation looks for to animate the blur.
                logoGrid.Children.Add(new Image
                {
                    Source = img,
                    Width = 110,
                    Height = 110,
                    Opacity = 0.5,
                    Effect = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                        ShadowDepth = 0,
                        BlurRadius = 40,
                        Opacity = 1
                    }
                });
            }
            catch
            {
                // Fallback path. The grid then has a single child, so the blur animation in
                // _StartLogoAnimation is skipped, while the transform animations still apply.
                logoGrid.Children.Add(new TextBlock
                {
                    Text = "ARTEMISX",
                    FontSize = 36,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // The storyboard is created now but only begins on the grid's Loaded event.
            _StartLogoAnimation(scale, skew, translate, rotate, logoGrid);
            return logoGrid;
        }

        /// <summary>
        /// Combines four keyframe animations in one repeating storyboard, plus a separate blur
        /// animation on the glow image.
        /// </summary>
        private void _StartLogoAnimation(
            ScaleTransform scale, SkewTransform skew,
            TranslateTransform translate, RotateTransform rotate,
            FrameworkElement target)
        {
            // The child durations differ (6 s, 6 s, 4 s, 6 s). A storyboard's natural duration is
            // its longest child, so each cycle is 6 s, and the 4 s translate animation holds its
            // final value of 0 for the last 2 s before repeating.
            Storyboard sb = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Scale
            DoubleAnimationUsingKeyFrames scaleAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // The ScaleX timeline is 1.0, then 0.82 at 1.5 s, 1.0 at 3 s, 0.82 at 4.5 s and 1.0 at
            // 6 s. Only X is scaled, so the logo narrows horizontally without shrinking
            // vertically. KeySpline (0.4,0,0.6,1) eases in and out on each segment.
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,
                KeyTime.FromPercent(0)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82,
                KeyTime.FromPercent(0.25),
                new KeySpline(0.4, 0, 0.6, 1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,
                KeyTime.FromPercent(0.5),
                new KeySpline(0.4, 0, 0.6, 1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82,
                KeyTime.FromPercent(0.75),
                new KeySpline(0.4, 0, 0.6, 1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,
                KeyTime.FromPercent(1),
                new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(scaleAnim, target);
            // Index 0 is the ScaleTransform added first in _BuildLogo.
            Storyboard.SetTargetProperty(scaleAnim,
                new PropertyPath(
                    "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(scaleAnim);

            // Skew
            DoubleAnimationUsingKeyFrames skewAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // Skew AngleY follows 0, -3, 0, 3, 0 degrees on the same quarter points as the scale,
            // so both stay in phase.
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3,
                KeyTime.FromPercent(0.25),
                new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(0.5),
                new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3,
                KeyTime.FromPercent(0.75),
                new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(1),
                new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(skewAnim, target);
            // Index 1 is the SkewTransform.
            Storyboard.SetTargetProperty(skewAnim,
                new PropertyPath(
                    "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skewAnim);

            // Translate Y
            DoubleAnimationUsingKeyFrames translateAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(4)
            };
            // Float effect: TranslateTransform.Y reaches -6 (6 px up) at 2 s and returns to 0 at 4
            // s.
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(0)));
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6,
                KeyTime.FromPercent(0.5),
                new KeySpline(0.4, 0, 0.6, 1)));
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(1),
                new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(translateAnim, target);
            // Index 2 is the TranslateTransform.
            Storyboard.SetTargetProperty(translateAnim,
                new PropertyPath(
                    "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(translateAnim);

            // Rotate
            DoubleAnimationUsingKeyFrames rotateAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // Rotation swings between -2 and +2 degrees, again at the quarter points of the 6 s
            // cycle.
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(0)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2,
                KeyTime.FromPercent(0.25),
                new KeySpline(0.4, 0, 0.6, 1)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(0.5),
                new KeySpline(0.4, 0, 0.6, 1)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2,
                KeyTime.FromPercent(0.75),
                new KeySpline(0.4, 0, 0.6, 1)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,
                KeyTime.FromPercent(1),
                new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(rotateAnim, target);
            // Index 3 is the RotateTransform.
            Storyboard.SetTargetProperty(rotateAnim,
                new PropertyPath(
                    "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rotateAnim);

            // DropShadow blur
            Grid logoGridTarget = target as Grid;
            // The blur runs outside the storyboard and starts immediately rather than on Loaded.
            // It applies only when the second child is an Image with a DropShadowEffect, which is
            // true only on the image path.
            if (logoGridTarget != null && logoGridTarget.Children.Count >= 2)
            {
                Image img2 = logoGridTarget.Children[1] as Image;
                if (img2 != null && img2.Effect is DropShadowEffect)
                {
                    // BlurRadius goes from 30 to 55 over 3 s and AutoReverse brings it back, so
                    // one full cycle takes 6 s. The initial value of 40 set in _BuildLogo is
                    // replaced by the From value.
                    img2.Effect.BeginAnimation(
                        DropShadowEffect.BlurRadiusProperty,
                        new DoubleAnimation
                        {
                            From = 30,
                            To = 55,
                            Duration = TimeSpan.FromSeconds(3),
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                        });
                }
            }

            // The target is passed as the containing object so the element-based targets resolve;
            // isControllable allows the storyboard to be paused or stopped later through the same
            // target.
            target.Loaded += (s, e) => sb.Begin(target, isControllable: true);
        }



        // ================================================================
        //  BORDA LED
        // ================================================================

        private void _StartBorderLED(double W, double H)
        {
            // Below 10 px in either dimension (including 0 before layout), or without a canvas, no
            // dots are created.
            if (W < 10 || H < 10 || _ledCanvas == null) return;

            // t1, t2 and t3 are the fractions of the perimeter at which a dot reaches the
            // top-right, bottom-right and bottom-left corners, so its speed is the same on every
            // edge. For example, with W=800 and H=600 the perimeter is 2800, giving t1≈0.286,
            // t2=0.5 and t3≈0.786.
            double perim = 2 * (W + H);
            double
                t1 = W / perim,
                t2 = (W + H) / perim,
                t3 = (W + H + W) / perim;

            // Six dots of falling size, blur and opacity, each starting 0.3 s after the previous
            // one, so they follow the same path as a fading trail behind the largest dot.
            var specs = new[]
            {
                new { Size=6.0, Blur=16.0, Delay=0.0, Opacity=1.0 },
                new { Size=4.5, Blur=12.0, Delay=0.3, Opacity=0.8 },
                new { Size=3.5, Blur=10.0, Delay=0.6, Opacity=0.6 },
                new { Size=2.8, Blur=8.0,  Delay=0.9, Opacity=0.42 },
                new { Size=2.2, Blur=6.0,  Delay=1.2, Opacity=0.28 },
                new { Size=1.8, Blur=5.0,  Delay=1.5, Opacity=0.16 },
            };

            foreach (var s in specs)
            {
                var dot = _CreateLedDot(s.Size, s.Blur);
                _ledCanvas.Children.Add(dot);
                // Every dot has a 9 s lap. Passing half the size as the offset centers each dot on
                // the border line instead of hanging it inside the edge.
                _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, s.Size / 2.0, s.Delay, s.Opacity);
            }
        }

        /// <summary>
        /// The fill is a radial gradient from a white center, through the accent color at 40%, to
        /// transparent at the rim, with a zero-depth shadow adding the glow.
        /// </summary>
        private static System.Windows.Shapes.Ellipse _CreateLedDot(double size, double blur)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            brush.GradientStops.Add(new GradientStop(
                (Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

            return new System.Windows.Shapes.Ellipse
            {
                Width = size,
                Height = size,
                Fill = brush,
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0,
                    BlurRadius = blur,
                    Opacity = 1.0
                }
            };
        }

        /// <summary>
        /// Left, Top and Opacity get separate animations with the same duration, repeat and begin
        /// time, which keeps them in step as one motion.
        /// </summary>
        private static void _AnimateLedDot(
            System.Windows.Shapes.Ellipse dot,
            double W, double H,
            double t1, double t2, double t3,
            double dur, double half,
            double beginSec, double fullOpacity)
        {
            TimeSpan begin = TimeSpan.FromSeconds(beginSec);
            TimeSpan duration = TimeSpan.FromSeconds(dur);

            // ── Left (Canvas.Left = X) ─────────────────────────────────────
            var aLeft = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin
            };
            // X runs along the top edge to W-half by t1, holds during the right edge, returns to
            // -half along the bottom edge by t3, and holds on the left edge until the end of the
            // lap.
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t1)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t2)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t3)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.LeftProperty, aLeft);

            // ── Top (Canvas.Top = Y) ────────────────────────────────────────
            var aTop = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin
            };
            // Y complements X: it stays at the top until t1, descends the right edge by t2, holds
            // along the bottom and rises up the left edge. Combined, the dot moves clockwise from
            // the top-left corner.
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t1)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t2)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t3)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.TopProperty, aTop);

            // ── Opacity ─────────────────────────────────────────────────────
            double rampTime = t1 + 0.03;
            // The opacity keyframes keep each dot invisible along the whole top edge (discrete 0
            // until t1), fade it in over 3% of the lap, hold it until 97% and fade it out by the
            // end. With 9 s and t1≈0.286, a dot is hidden for about 2.57 s and fades in over 0.27
            // s.
            double holdUntil = 0.97;
            var aOpac = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin
            };
            aOpac.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            aOpac.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(t1)));
            aOpac.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(rampTime)));
            aOpac.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(holdUntil)));
            aOpac.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            // BeginAnimation on the dependency properties starts each animation at once; there is
            // no storyboard to stop them later.
            dot.BeginAnimation(UIElement.OpacityProperty, aOpac);
        }

        /// <summary>
        /// The button is a plain Border, not a Button, and it acts on MouseLeftButtonDown, so it
        /// fires on press rather than on release.
        /// </summary>
        private UIElement _BuildBotaoComecar()
        {
            Border btnBorder = new Border
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#6B4FA0"), 1)
                }, new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(48, 13, 48, 13),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#1E50A0"),
                    ShadowDepth = 0,
                    BlurRadius = 20,
                    Opacity = 0.6
                },
                Child = new TextBlock
                {
                    Text = "Comecar  ->",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            // Hover feedback changes opacity only; MouseLeave restores full opacity.
            btnBorder.MouseEnter += (s, e) => btnBorder.Opacity = 0.85;
            btnBorder.MouseLeave += (s, e) => btnBorder.Opacity = 1.0;
            // The field is read at click time, and ?. turns a null callback into a no-op.
            btnBorder.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();

            return btnBorder;
        }
        /// <summary>Badge de funcionalidade — estilo pill escura.</summary>
        private UIElement _Badge(string texto)
        {
            // CornerRadius 10 with 4 px vertical padding gives the pill shape; the 4 px side
            // margins leave 8 px between neighbouring badges.
            return new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = texto,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7090C0"))
                }
            };
        }


    }
}
