/*
 * Builds the splash screen shown before the cart-creation flow. It is a dark gradient grid holding
 * an animated logo, a title, three badges and a start button, with a transparent canvas on top
 * where small glowing dots run around the border. The whole tree is built once in the constructor
 * and handed out by GetContent. Its only outward effect is the callback run when the start button
 * is pressed. The logo animations start on the logo's Loaded event, and the border dots are
 * created on the root's Loaded event because their paths depend on the rendered width and height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Artemis.FrontEnd.CriarCarrinho.Splash;

/// <summary>
/// Splash do CC: logo animada em loop + LED percorrendo a borda.
/// </summary>
public class SplashPageCC
{
    /// <summary>
    /// Callback run when the start button gets a left mouse press; if it is null, the press does
    /// nothing.
    /// </summary>
    private readonly Action   _onComecar;
    /// <summary>
    /// Built once by _Build in the constructor, so every GetContent call returns this same element.
    /// </summary>
    private readonly UIElement _root;
    /// <summary>
    /// Assigned inside _Build, before the root's Loaded handler can run, so _StartBorderLED finds
    /// it set.
    /// </summary>
    private Canvas? _ledCanvas;

    /// <summary>
    /// Builds the full visual tree eagerly; only the animations tied to Loaded events wait until
    /// the element is shown.
    /// </summary>
    public SplashPageCC(Action onComecar)
    {
        _onComecar = onComecar;
        _root      = _Build();
    }

    // ── Build ─────────────────────────────────────────────────────────────────

    public UIElement GetContent() => _root;

    private UIElement _Build()
    {
        // ClipToBounds keeps the glow effects and the LED dots from drawing past the grid, since
        // the dots' paths start half a dot outside the edges.
        var root = new Grid { ClipToBounds = true };
        // The gradient runs diagonally from the top-left corner to the bottom-right corner in
        // relative coordinates, so it stretches with any window size.
        root.Background = new LinearGradientBrush(
            new GradientStopCollection {
                new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1),
            }, new Point(0, 0), new Point(1, 1));

        // MaxWidth caps the content column at 520 units while the grid itself fills the available
        // space.
        var center = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            MaxWidth = 520,
        };

        // Logo animada
        center.Children.Add(_BuildLogo());

        // Título principal
        center.Children.Add(new TextBlock
        {
            Text       = "CRIAR CARRINHO",
            FontSize   = 38,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin     = new Thickness(0, 0, 0, 4),
            Effect = new DropShadowEffect
            {
                Color      = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = 30, Opacity = 0.7,
            },
        });

        // Subtítulo
        center.Children.Add(new TextBlock
        {
            Text       = "Organize. Configure. Gere.",
            FontSize   = 15,
            FontStyle  = FontStyles.Italic,
            Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#00D9FF")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin     = new Thickness(0, 0, 0, 20),
        });

        // Divider
        center.Children.Add(new Border
        {
            Height     = 2,
            Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                    new GradientStop(Colors.Transparent, 1),
                }, new Point(0, 0), new Point(1, 0)),
            Margin = new Thickness(40, 0, 40, 24),
        });

        // Descritivo
        center.Children.Add(new TextBlock
        {
            Text      = "Organize seu orcamento por pavimento.\nSelecione niveis, configure parametros e\ngere listas de materiais automaticamente.",
            FontSize  = 12,
            Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#B0CCFF")),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping  = TextWrapping.Wrap,
            LineHeight    = 20,
            Margin = new Thickness(0, 0, 0, 32),
        });

        // Badges
        var badges = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 36),
        };
        // Three fixed labels, each styled the same way by _Badge.
        badges.Children.Add(_Badge("Niveis"));
        badges.Children.Add(_Badge("Config"));
        badges.Children.Add(_Badge("Gerar Lista"));
        center.Children.Add(badges);

        // Botão comecar
        center.Children.Add(_BuildBotaoComecar());
        root.Children.Add(center);

        // LED canvas overlay
        _ledCanvas = new Canvas { IsHitTestVisible = false };
        // Added after the center panel, so the canvas draws above the content; IsHitTestVisible
        // false lets mouse events pass through it to the start button.
        root.Children.Add(_ledCanvas);

        // ActualWidth and ActualHeight stay zero until layout has run, so the border path is
        // computed on Loaded. It uses the size at that moment and is not recomputed when the grid
        // is resized.
        root.Loaded += (_, _) =>
        {
            _StartBorderLED(root.ActualWidth, root.ActualHeight);
        };

        return root;
    }

    // ── Logo ──────────────────────────────────────────────────────────────────

    private UIElement _BuildLogo()
    {
        // Container da logo
        var wrapper = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
        };

        // TransformGroup para suportar todas as animações da logo
        var logoTransforms = new TransformGroup();
        // Each transform pivots at (55,55), the center of the 110x110 logo image, so scaling,
        // skewing and rotation happen about the logo's middle instead of its top-left corner.
        var scale  = new ScaleTransform(1, 1, 55, 55);
        var skew   = new SkewTransform(0, 0, 55, 55);
        var translate = new TranslateTransform(0, 0);
        var rotate = new RotateTransform(0, 55, 55);
        // The order of adding matters, because the storyboard in _StartLogoAnimation addresses
        // these by index: 0 scale, 1 skew, 2 translate, 3 rotate.
        logoTransforms.Children.Add(scale);
        logoTransforms.Children.Add(skew);
        logoTransforms.Children.Add(translate);
        logoTransforms.Children.Add(rotate);
        wrapper.RenderTransform = logoTransforms;

        // Carrega a logo PNG
        try {
            // Pack URI into another assembly's resources; if creating the bitmap throws, the catch
            // shows a text logo instead.
            var logoUri = new System.Uri("pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png");
            // One bitmap feeds two stacked images. The second, which carries the drop shadow, must
            // stay at child index 1 because _StartLogoAnimation looks for it there to pulse its
            // blur.
            var logoImg = new BitmapImage(logoUri);
            
            // Imagem base
            wrapper.Children.Add(new Image {
                Source  = logoImg,
                Width   = 110, Height = 110, Opacity = 0.9,
            });
            
            // Glow effect layer
            wrapper.Children.Add(new Image {
                Source  = logoImg,
                Width   = 110, Height = 110, Opacity = 0.5,
                Effect = new DropShadowEffect {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0, BlurRadius = 40, Opacity = 1
                }
            });
        } catch {
            // fallback texto
            wrapper.Children.Add(new TextBlock {
                Text = "ARTEMISX",
                FontSize = 36, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        // ── Animação da logo (loop contínuo) ──────────────────────────────
        _StartLogoAnimation(scale, skew, translate, rotate, wrapper);

        // In the fallback case the wrapper holds only the text block, so the glow pulse is skipped
        // but the transform animations still run on the text.
        return wrapper;
    }

    /// <summary>
    /// Animação em loop da logo: pulso de escala, inclinação, flutuação vertical,
    /// leve rotação e pulso do brilho.
    /// </summary>
    private void _StartLogoAnimation(
        ScaleTransform scale, SkewTransform skew, TranslateTransform translate,
        RotateTransform rotate, FrameworkElement target)
    {
        // Repeats forever. One pass lasts as long as its longest child, 6 s, so the 4 s float
        // animation ends and holds its last value of 0 for 2 s before the next pass.
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // PULSE (ScaleX 1→0.82→1, duas vezes) — 6s
        var scaleX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6.0) };
        // Every later frame uses the spline (0.4,0,0.6,1), an ease-in-out curve. Over 6 s, ScaleX
        // reaches 0.82 at 1.5 s, 1 at 3 s, 0.82 at 4.5 s and 1 at 6 s. ScaleY is not animated, so
        // the logo narrows only horizontally.
        scaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
        scaleX.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
        scaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
        scaleX.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
        scaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
        Storyboard.SetTarget(scaleX, target);
        // The property path walks from RenderTransform to the TransformGroup child at index 0. It
        // works only because the wrapper's RenderTransform is that group.
        Storyboard.SetTargetProperty(scaleX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
        sb.Children.Add(scaleX);

        // MOTION (skew ±3deg) — 6s
        var skewX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6.0) };
        // Drives AngleY of the skew at index 1: 0, then -3 at 1.5 s, 0 at 3 s, +3 at 4.5 s, and
        // back to 0 at 6 s.
        skewX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
        skewX.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
        skewX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
        skewX.KeyFrames.Add(new SplineDoubleKeyFrame(3.0, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
        skewX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
        Storyboard.SetTarget(skewX, target);
        Storyboard.SetTargetProperty(skewX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
        sb.Children.Add(skewX);

        // FLUTUAÇÃO vertical (sobe 6px e volta) — 4s
        var rotAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4.0) };
        // Drives TranslateTransform.Y at index 2. Negative Y moves up, so the logo rises 6 units
        // by 2 s and is back by 4 s.
        rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
        rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
        rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
        Storyboard.SetTarget(rotAnim, target);
        Storyboard.SetTargetProperty(rotAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
        sb.Children.Add(rotAnim);

        // ROTAÇÃO leve (±2deg) — 6s
        var translateAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6.0) };
        // Drives RotateTransform.Angle at index 3: -2 degrees at 1.5 s, 0 at 3 s, +2 at 4.5 s and
        // 0 at 6 s.
        translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
        translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2.0, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
        translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
        translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2.0, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
        translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
        Storyboard.SetTarget(translateAnim, target);
        Storyboard.SetTargetProperty(translateAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
        sb.Children.Add(translateAnim);

        // Glow pulse (blur do brilho da segunda imagem)
        if (target is Grid grid && grid.Children.Count >= 2 && grid.Children[1] is Image glowImg)
        {
            if (glowImg.Effect is DropShadowEffect ds)
            {
                // Started directly on the effect rather than through the storyboard. It therefore
                // begins at once, independent of Loaded, and runs its own 6 s cycle: 3 s rising
                // from 30 to 55, then 3 s back.
                ds.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                    new DoubleAnimation
                    {
                        From          = 30, To = 55,
                        Duration      = TimeSpan.FromSeconds(3),
                        AutoReverse   = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    });
            }
        }

        // Begun on Loaded with the wrapper as the containing object; the true argument makes the
        // storyboard controllable.
        target.Loaded += (_, _) => sb.Begin(target, true);
    }

    // ── Border LED — volta completa em 9s ─────────────────────────────────────

    private record LedDotConfig(double Size, double Blur, double Delay, double Opacity);

    /// <summary>
    /// Sets up six dots that travel clockwise around the grid edge once every 9 s. t1, t2 and t3
    /// are the fractions of the perimeter at the top-right, bottom-right and bottom-left corners,
    /// so each edge gets time in proportion to its length and the speed stays constant. For
    /// example, W=800 and H=600 give perim 2800, t1≈0.286, t2=0.5 and t3≈0.786, which is about 311
    /// units per second.
    /// </summary>
    private void _StartBorderLED(double W, double H)
    {
        // Below 10 units in either direction, or with no canvas, no dots are created.
        if (W < 10 || H < 10 || _ledCanvas is null) return;
        double perim = 2 * (W + H);
        double t1 = W / perim, t2 = (W + H) / perim, t3 = (W + H + W) / perim;

        // Each dot starts 0.3 s after the previous one and is smaller, less blurred and dimmer, so
        // the six read as a head with a fading tail on the same path.
        foreach (var cfg in new[] {
            new LedDotConfig(6.0, 16, 0.0, 1.0),
            new LedDotConfig(4.5, 12, 0.3, 0.8),
            new LedDotConfig(3.5, 10, 0.6, 0.6),
            new LedDotConfig(2.8,  8, 0.9, 0.42),
            new LedDotConfig(2.2,  6, 1.2, 0.28),
            new LedDotConfig(1.8,  5, 1.5, 0.16),
        })
        {
            // Each dot is added to the canvas, then animated. Half its size is passed so its
            // center, not its corner, follows the edge.
            var dot = _CreateLedDot(cfg.Size, cfg.Blur);
            _ledCanvas.Children.Add(dot);
            _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, cfg.Size / 2, cfg.Delay, cfg.Opacity);
        }
    }

    /// <summary>
    /// Radial fill that is white at the center, cyan at 40% of the radius and transparent at the
    /// rim, plus a cyan glow whose blur comes from the config.
    /// </summary>
    private static Ellipse _CreateLedDot(double size, double blur)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Colors.White, 0));
        brush.GradientStops.Add(new GradientStop(
            (Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        return new Ellipse
        {
            Width = size, Height = size, Fill = brush,
            Effect = new DropShadowEffect
            {
                Color       = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1,
            },
        };
    }

    /// <summary>
    /// Canvas.Left and Canvas.Top follow linear frames through top-left, top-right, bottom-right,
    /// bottom-left and back to top-left at the t fractions. Subtracting half centers the dot on the
    /// edge line, so it starts at (-half,-half). BeginTime delays only the first pass; after that
    /// each dot repeats on the same 9 s period, keeping the stagger.
    /// </summary>
    private static void _AnimateLedDot(
        Ellipse dot, double W, double H,
        double t1, double t2, double t3,
        double dur, double half, double beginSec, double fullOpacity)
    {
        var begin = TimeSpan.FromSeconds(beginSec);
        var d     = TimeSpan.FromSeconds(dur);

        var anX = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
        anX.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(0)));
        anX.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,     KeyTime.FromPercent(t1)));
        // Between t1 and t2, X holds at the right edge while Y moves down.
        anX.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,     KeyTime.FromPercent(t2)));
        anX.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(t3)));
        anX.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(1)));

        var anY = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
        anY.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(0)));
        // Y stays at the top until t1, so the first segment moves along the top edge only.
        anY.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(t1)));
        anY.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,     KeyTime.FromPercent(t2)));
        anY.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,     KeyTime.FromPercent(t3)));
        anY.KeyFrames.Add(new LinearDoubleKeyFrame(-half,        KeyTime.FromPercent(1)));

        double fi = t1 + 0.03, fo = 0.97;  // fade window — invisível no trecho da borda superior
        var anOp = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
        // Discrete frames hold the opacity at exactly 0 from the start through t1. It then ramps
        // to fullOpacity over 3% of the cycle (0.27 s), holds until 97%, and fades back to 0 over
        // the last 0.27 s on the left edge.
        anOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,           KeyTime.FromPercent(0)));
        anOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,           KeyTime.FromPercent(t1)));
        anOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,   KeyTime.FromPercent(fi)));
        anOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,   KeyTime.FromPercent(fo)));
        anOp.KeyFrames.Add(new LinearDoubleKeyFrame(0,             KeyTime.FromPercent(1)));

        // Three independent animations run on the same dot; Left and Top share duration and
        // BeginTime, so they stay in step.
        dot.BeginAnimation(Canvas.LeftProperty,      anX);
        dot.BeginAnimation(Canvas.TopProperty,       anY);
        dot.BeginAnimation(UIElement.OpacityProperty, anOp);
    }

    // ── Badge ─────────────────────────────────────────────────────────────────

    private UIElement _Badge(string texto)
    {
        // Pill-shaped label. Corner radius 10 rounds it, and horizontal margins of 4 space the
        // badges apart in their row.
        var border = new Border
        {
            Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A4A")),
            BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A4A7A")),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(10, 4, 10, 4),
            Margin          = new Thickness(4, 0, 4, 0),
        };
        border.Child = new TextBlock
        {
            Text       = texto,
            FontSize   = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#7090C0")),
        };
        return border;
    }

    // ── Botão Comecar ─────────────────────────────────────────────────────────

    private UIElement _BuildBotaoComecar()
    {
        // A styled Border stands in for a button, so hover and press behaviour come only from the
        // handlers below.
        var btn = new Border
        {
            Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#6B4FA0"), 1),
                }, new Point(0, 0), new Point(1, 0)),
            CornerRadius = new CornerRadius(24),
            Padding      = new Thickness(48, 13, 48, 13),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor   = System.Windows.Input.Cursors.Hand,
            Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#1E50A0"),
                ShadowDepth = 0, BlurRadius = 20, Opacity = 0.6,
            },
            Child = new TextBlock
            {
                Text       = "Comecar  ->",
                FontSize   = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };

        // Hover feedback is only a dim to 0.85 opacity, restored on leave.
        btn.MouseEnter += (_, _) => btn.Opacity = 0.85;
        btn.MouseLeave += (_, _) => btn.Opacity = 1.0;
        // Fires on the press, not on release; the null-conditional makes a null callback a no-op.
        btn.MouseLeftButtonDown += (_, _) => _onComecar?.Invoke();
        return btn;
    }
}
