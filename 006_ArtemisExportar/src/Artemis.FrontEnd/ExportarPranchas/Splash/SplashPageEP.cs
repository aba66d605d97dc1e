/*
 * Builds a WPF splash screen entirely in code: a clipped grid with a diagonal gradient, a centered
 * column with a logo, title, tagline, divider, description, four badges and a start button, plus
 * an overlay canvas of glowing dots that circle the edges. The constructor builds the tree once,
 * and GetContent hands back that element. The logo's transform animations begin when the logo grid
 * loads. The edge dots start only when the root grid loads, because their paths are computed from
 * its measured size. Pressing the button runs the callback given to the constructor, and nothing
 * in the class stops the animations.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ExportarPranchas.Splash
{
    /// <summary>
    /// Splash page do Exportar Pranchas.
    /// </summary>
    public class SplashPageEP
    {
        /// <summary>
        /// Callback run when the start button gets a left mouse press; a null value is tolerated
        /// because the handler uses ?.Invoke.
        /// </summary>
        private readonly Action _onComecar;
        private readonly UIElement _root;
        /// <summary>
        /// Created in _Build and filled with dots by _StartBorderLED, which returns early while
        /// this is still null.
        /// </summary>
        private Canvas _ledCanvas;

        public SplashPageEP(Action onComecar)
        {
            _onComecar = onComecar;
            // The button handler reads _onComecar when it is clicked, not when it is created, so
            // the field holds the callback by the time any press arrives.
            _root = _Build();
        }

        /// <summary>
        /// Each call returns the same element, so it can sit in only one parent at a time.
        /// </summary>
        public UIElement GetContent() => _root;

        // -------------------------------------------------------------------
        // BUILD
        // -------------------------------------------------------------------
        private UIElement _Build()
        {
            // Clipping matters because every dot's path is offset by half its size outside the
            // edges; without it the glow would spill past the grid.
            var root = new Grid { ClipToBounds = true };
            root.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
                },
                new Point(0, 0), new Point(1, 1));

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 520
            };

            panel.Children.Add(_BuildLogo());

            // Título
            panel.Children.Add(new TextBlock
            {
                Text = "EXPORTAR PRANCHAS",
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0,
                    BlurRadius = 30,
                    Opacity = 0.7
                }
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Selecione. Configure. Exporte.",
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // A 2 px divider, transparent at both ends and cyan in the middle, inset 40 px on each
            // side.
            panel.Children.Add(new Border
            {
                Height = 2,
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                        new GradientStop(Colors.Transparent, 1)
                    },
                    new Point(0, 0), new Point(1, 0)),
                Margin = new Thickness(40, 0, 40, 24)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Exportação avançada de pranchas em PDF e DWG.\n" +
                       "Nomenclatura personalizada e configuração detalhada.\n" +
                       "Exporte todas as pranchas em lote automaticamente.",
                FontSize = 12,
                Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 32)
            });

            // Badges
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 36)
            };
            // Badges sit left to right in the order they are added here.
            badges.Children.Add(_Badge("PDF"));
            badges.Children.Add(_Badge("DWG"));
            badges.Children.Add(_Badge("Nomenclatura"));
            badges.Children.Add(_Badge("Lote"));
            panel.Children.Add(badges);

            panel.Children.Add(_BuildBotaoComecar());
            root.Children.Add(panel);

            // LED no canvas do root (acima de tudo)
            _ledCanvas = new Canvas { IsHitTestVisible = false };
            // Added after the panel, so it draws on top of it; IsHitTestVisible is false, so the
            // dots never block clicks on the start button.
            root.Children.Add(_ledCanvas);

            // ActualWidth and ActualHeight are still zero before Loaded, and _StartBorderLED would
            // then skip. The dot paths stay fixed to the size measured at this moment.
            root.Loaded += (s, e) => _StartBorderLED(root.ActualWidth, root.ActualHeight);
            return root;
        }

        // -------------------------------------------------------------------
        // LOGO
        // -------------------------------------------------------------------
        private UIElement _BuildLogo()
        {
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };

            // The pivot (55, 55) is the center of the 110×110 images, so scale, skew and rotation
            // all turn about the logo's middle.
            var scale = new ScaleTransform(1, 1, 55, 55);
            var skew = new SkewTransform(0, 0, 55, 55);
            var translate = new TranslateTransform(0, 0);
            var rotate = new RotateTransform(0, 55, 55);
            // The order of these four children is load-bearing: _StartLogoAnimation targets them
            // by index 0 to 3 in its property paths, so reordering would animate the wrong
            // transform.
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(skew);
            group.Children.Add(translate);
            group.Children.Add(rotate);
            grid.RenderTransform = group;

            // If creating the image throws, the catch puts a single text block in the grid
            // instead.
            try
            {
                // Pack URI to an image resource held in another component assembly.
                var imgPath = "pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png";

                var bmp = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));

                // Two copies of the same bitmap are stacked: this plain one first, then a glowing
                // one above it. The glow copy must stay at index 1, because _StartLogoAnimation
                // looks for it there.
                grid.Children.Add(new Image
                {
                    Source = bmp,
                    Width = 110,
                    Height = 110,
                    Opacity = 0.9
                });

                // imagem com glow
                grid.Children.Add(new Image
                {
                    Source = bmp,
                    Width = 110,
                    Height = 110,
                    Opacity = 0.5,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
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
                // fallback texto
                grid.Children.Add(new TextBlock
                {
                    Text = "ARTEMISX",
                    FontSize = 36,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Animations are wired now, but the storyboard itself waits for the grid's Loaded
            // event.
            _StartLogoAnimation(scale, skew, translate, rotate, grid);

            return grid;
        }

        /// <summary>
        /// Drives the four transforms through one looping storyboard and, separately, pulses the
        /// glow image's blur. The storyboard runs as long as its longest child, 6 s. The 4 s float
        /// therefore plays, then holds at 0 for 2 s in each cycle.
        /// </summary>
        private void _StartLogoAnimation(
            ScaleTransform scale, SkewTransform skew,
            TranslateTransform translate, RotateTransform rotate,
            FrameworkElement target)
        {
            // RepeatBehavior is set on the storyboard rather than on the children, so all four
            // tracks restart together every 6 s.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            // ScaleX only, not ScaleY, so the logo narrows horizontally: 1 → 0.82 at 1.5 s → 1 at
            // 3 s → 0.82 at 4.5 s → 1 at 6 s. Each spline (0.4, 0, 0.6, 1) eases in and out.
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.50), new KeySpline(0.4, 0, 0.6, 1)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.00), new KeySpline(0.4, 0, 0.6, 1)));
            // The path starts at the grid's RenderTransform and indexes into the TransformGroup,
            // which is why that group's child order is fixed.
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(anim);

            // Vertical skew swings 0 → −3° → 0 → +3° → 0 on the same quarter points as the scale.
            var skewAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.50), new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.00), new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(skewAnim, target);
            Storyboard.SetTargetProperty(skewAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skewAnim);

            // Floats the logo 6 px upward by 2 s and back by 4 s. Negative Y is up in WPF.
            var transAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.50), new KeySpline(0.4, 0, 0.6, 1)));
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.00), new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(transAnim, target);
            Storyboard.SetTargetProperty(transAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(transAnim);

            // A gentle tilt of ±2° around the center, in step with the skew.
            var rotAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.50), new KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.00), new KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(rotAnim, target);
            Storyboard.SetTargetProperty(rotAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rotAnim);

            // This only matches when the bitmap loaded and the glow image sits at index 1. The
            // text fallback leaves a single child, so no pulse is added.
            if (target is Grid g && g.Children.Count >= 2 &&
                g.Children[1] is Image img && img.Effect is DropShadowEffect glow)
            {
                // Runs immediately and independently of the storyboard: blur 30 → 55 over 3 s,
                // then back, for a 6 s round trip. From = 30 overrides the 40 set on the effect.
                glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation
                {
                    From = 30,
                    To = 55,
                    Duration = TimeSpan.FromSeconds(3),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            }

            // Begins on Loaded, so the target is already in the visual tree. isControllable keeps
            // the storyboard open to later pause, resume or stop calls.
            target.Loaded += (s, e) => sb.Begin(target, isControllable: true);
        }

        // -------------------------------------------------------------------
        // BORDA LED — bolinhas de tamanhos variados percorrendo o perímetro
        // -------------------------------------------------------------------
        private void _StartBorderLED(double W, double H)
        {
            // Under 10 px in either dimension, or before the canvas exists, no dots are created at
            // all.
            if (W < 10 || H < 10 || _ledCanvas == null) return;

            // t1, t2 and t3 are the lap fractions at which a dot reaches the top-right,
            // bottom-right and bottom-left corners. Time per edge is proportional to its length,
            // so speed is constant. Example W = 800, H = 600: perimeter 2800, t1 ≈ 0.2857, t2 =
            // 0.5, t3 ≈ 0.7857; at 9 s per lap that is about 311 px/s.
            var perim = 2 * (W + H);
            var t1 = W / perim;
            var t2 = (W + H) / perim;
            var t3 = (W + H + W) / perim;

            // Six dots shrink in size, blur and opacity, and each starts 0.3 s after the previous
            // one. On the same path they read as a head with a fading tail.
            var dots = new[]
            {
                new { Size = 6.0,  Blur = 16.0, Delay = 0.0, Opacity = 1.0  },
                new { Size = 4.5,  Blur = 12.0, Delay = 0.3, Opacity = 0.8  },
                new { Size = 3.5,  Blur = 10.0, Delay = 0.6, Opacity = 0.6  },
                new { Size = 2.8,  Blur = 8.0,  Delay = 0.9, Opacity = 0.42 },
                new { Size = 2.2,  Blur = 6.0,  Delay = 1.2, Opacity = 0.28 },
                new { Size = 1.8,  Blur = 5.0,  Delay = 1.5, Opacity = 0.16 },
            };

            foreach (var d in dots)
            {
                var dot = _CreateLedDot(d.Size, d.Blur);
                _ledCanvas.Children.Add(dot);
                // 9.0 is the seconds per lap. Half the size is passed so Canvas.Left/Top places
                // each dot's center exactly on the edge line.
                _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, d.Size / 2, d.Delay, d.Opacity);
            }
        }

        /// <summary>
        /// Radial fill runs from a white core through cyan at 40 % to a transparent rim, plus a
        /// cyan glow of the given blur radius.
        /// </summary>
        private static Ellipse _CreateLedDot(double size, double blur)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

            return new Ellipse
            {
                Width = size,
                Height = size,
                Fill = brush,
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0,
                    BlurRadius = blur,
                    Opacity = 1
                }
            };
        }

        /// <summary>
        /// Sends one dot clockwise around the rectangle with linear keyframes on Canvas.Left and
        /// Canvas.Top: along the top, down the right, back along the bottom, up the left. All three
        /// tracks share the same duration and delay, so they stay in step.
        /// </summary>
        private static void _AnimateLedDot(
            Ellipse dot,
            double W, double H,
            double t1, double t2, double t3,
            double dur,
            double half,
            double beginSec,
            double fullOpacity)
        {
            // BeginTime delays only the first start; repeats follow on directly, so each dot keeps
            // the same constant lag behind the lead dot.
            var beginTime = TimeSpan.FromSeconds(beginSec);
            var duration = TimeSpan.FromSeconds(dur);

            // X
            var xAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime
            };
            // X runs from left to right by t1, holds at the right edge while Y descends, returns
            // left by t3, then holds at the left edge while Y rises.
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t1)));
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t2)));
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t3)));
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.LeftProperty, xAnim);

            // Y
            var yAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime
            };
            // Y stays at the top for the first edge, reaches the bottom by t2, holds there through
            // t3, then climbs back to the top at the lap's end.
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t1)));
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t2)));
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t3)));
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.TopProperty, yAnim);

            // Opacidade
            var fadeStart = t1 + 0.03;
            // t1 is always below 0.5, since W / (2(W + H)) < 1/2, so fadeStart stays below 0.97
            // and the keyframes remain in ascending order.
            var fadeEnd = 0.97;
            var opAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime
            };
            // Discrete frames keep the dot invisible along the whole top edge. It fades in over 3
            // % of a lap after the first corner, holds, then fades out over the last 3 %. With t1
            // ≈ 0.2857 and 9 s per lap: hidden until about 2.57 s, full by about 2.84 s, fading
            // from about 8.73 s.
            opAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            opAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(t1)));
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(fadeStart)));
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(fadeEnd)));
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            dot.BeginAnimation(UIElement.OpacityProperty, opAnim);
        }

        // -------------------------------------------------------------------
        // BADGE
        // -------------------------------------------------------------------
        private UIElement _Badge(string texto)
        {
            // A pill-shaped label: dark fill, 1 px lighter outline, radius 10, and 4 px of margin
            // on each side to space neighbouring badges.
            return new Border
            {
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = texto,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#7090C0"))
                }
            };
        }

        // -------------------------------------------------------------------
        // BOTÃO
        // -------------------------------------------------------------------
        private UIElement _BuildBotaoComecar()
        {
            // A styled Border stands in for a Button, so clicks come from raw mouse events rather
            // than a Click command.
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

            // Hover feedback is only this opacity change; there is no pressed state.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // Fires on mouse press, not release.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();

            return btn;
        }
    }
}
