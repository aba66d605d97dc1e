/*
 * Animates the sidebar logo and builds coloured buttons for the window. The logo routine gives a
 * named grid a group of four transforms. It then runs one looping storyboard whose four key-frame
 * animations reach those transforms by index, and makes the blur of the logo image's drop shadow
 * pulse. The two helpers turn a hex colour string into a brush. One returns a small flat button;
 * the other wraps a transparent button in a rounded border whose background darkens while the
 * mouse is over it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ── Animação do logo da sidebar ──
        private void _StartSidebarLogoAnimation()
        {
            // FindName yields null when the window has no element with this name, so the whole
            // animation is skipped without error.
            Grid sidebarLogoGrid = _window.FindName("sidebarLogoGrid") as Grid;
            if (sidebarLogoGrid == null)
                return;
            // Scale, skew and rotate share a fixed centre of (27, 27), so all three pivot on the
            // same point of the grid.
            ScaleTransform scaleTransform = new ScaleTransform(1.0, 1.0, 27.0, 27.0);
            SkewTransform skewTransform = new SkewTransform(0.0, 0.0, 27.0, 27.0);
            TranslateTransform translateTransform = new TranslateTransform(0.0, 0.0);
            RotateTransform rotateTransform = new RotateTransform(0.0, 27.0, 27.0);
            // Insertion order is a contract: the property paths below address the children as [0]
            // scale, [1] skew, [2] translate, [3] rotate. Reordering them would send an animation
            // to the wrong transform or leave its path unresolved.
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(skewTransform);
            transformGroup.Children.Add(translateTransform);
            transformGroup.Children.Add(rotateTransform);
            sidebarLogoGrid.RenderTransform = transformGroup;
            sidebarLogoGrid.RenderTransformOrigin = new Point(0.5, 0.5);
            Storyboard storyboard = new Storyboard();
            // The children last 7, 6, 4 and 6 s, so the storyboard cycle takes the longest, 7 s.
            // Shorter animations end on their starting value and hold it until the restart, so
            // nothing jumps between cycles.
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
            DoubleAnimationUsingKeyFrames scaleAnim = new DoubleAnimationUsingKeyFrames();
            scaleAnim.Duration = (Duration)TimeSpan.FromSeconds(7.0);
            // Every key frame uses the spline (0.4, 0, 0.6, 1), which eases each segment in and
            // out. Only ScaleX is driven, so the logo narrows to 82% width at 3.5 s and widens
            // back by 7 s.
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            Storyboard.SetTarget(scaleAnim, sidebarLogoGrid);
            Storyboard.SetTargetProperty(scaleAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scaleAnim);
            DoubleAnimationUsingKeyFrames skewAnim = new DoubleAnimationUsingKeyFrames();
            skewAnim.Duration = (Duration)TimeSpan.FromSeconds(6.0);
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            // The vertical skew tilts to -3° at 1.5 s, returns to 0 at 3 s, reaches +3° at 4.5 s
            // and settles at 0 at 6 s.
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3.0, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            Storyboard.SetTarget(skewAnim, sidebarLogoGrid);
            Storyboard.SetTargetProperty(skewAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            storyboard.Children.Add(skewAnim);
            DoubleAnimationUsingKeyFrames translateAnim = new DoubleAnimationUsingKeyFrames();
            translateAnim.Duration = (Duration)TimeSpan.FromSeconds(4.0);
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            // The logo rises 6 units by 2 s and is back in place at 4 s.
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            translateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            Storyboard.SetTarget(translateAnim, sidebarLogoGrid);
            Storyboard.SetTargetProperty(translateAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            storyboard.Children.Add(translateAnim);
            DoubleAnimationUsingKeyFrames rotateAnim = new DoubleAnimationUsingKeyFrames();
            rotateAnim.Duration = (Duration)TimeSpan.FromSeconds(6.0);
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            // A ±2° sway with the same quarter-point timing as the skew, so both peak together
            // within each 6 s cycle.
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2.0, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2.0, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            rotateAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0.0, 0.6, 1.0)));
            Storyboard.SetTarget(rotateAnim, sidebarLogoGrid);
            Storyboard.SetTargetProperty(rotateAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            storyboard.Children.Add(rotateAnim);
            storyboard.Begin();
            // O DropShadowEffect fica no Image, não no Grid
            Image image = sidebarLogoGrid.Children.Count > 0
                ? sidebarLogoGrid.Children[0] as Image
                : null;
            // Falls back to the named image when the grid is empty or its first child is not an
            // Image.
            if (image == null)
                image = _window.FindName("sidebarLogoGlow") as Image;
            // When no image is found or its effect is not a DropShadowEffect, only the glow is
            // skipped; the transform animation is already running.
            DropShadowEffect effect = image?.Effect as DropShadowEffect;
            if (effect == null)
                return;
            // The blur radius grows from 12 to 28 over 4 s and AutoReverse brings it back, giving
            // an endless 8 s pulse.
            DoubleAnimation da = new DoubleAnimation();
            da.From = new double?(12.0);
            da.To = new double?(28.0);
            da.Duration = (Duration)TimeSpan.FromSeconds(4.0);
            da.AutoReverse = true;
            da.RepeatBehavior = RepeatBehavior.Forever;
            da.EasingFunction = new SineEase() { EasingMode = EasingMode.EaseInOut };
            effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, da);
        }

        // ── Helpers UI ─────────────────────────────────────────
        private Button _MakeMiniButton(string label, string hexColor)
        {
            // The string goes through WPF's colour parser, so it must be a form that parser
            // accepts; anything else makes the conversion throw before a button is built.
            System.Windows.Media.Color color =
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(hexColor);
            return new Button
            {
                Content = label,
                Background = new SolidColorBrush(color),
                Foreground = new SolidColorBrush(Colors.White),
                Padding = new Thickness(6, 3, 6, 3),
                BorderThickness = new Thickness(0),
                FontSize = 10,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand
            };
        }

        private Border _MakeButton(string label, string hexColor)
        {
            System.Windows.Media.Color color =
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(hexColor);
            // Each channel is scaled by 0.87 and truncated, e.g. R = 200 gives 174. FromRgb always
            // sets alpha to 255, so a translucent input colour turns opaque on hover.
            System.Windows.Media.Color hoverColor = System.Windows.Media.Color.FromRgb(
                (byte)(color.R * 0.87),
                (byte)(color.G * 0.87),
                (byte)(color.B * 0.87));
            // The border carries the visible colour and the 8-unit rounding, and the button inside
            // stays transparent so that colour shows through.
            Border border = new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(8.0),
                SnapsToDevicePixels = true
            };
            Button button = new Button
            {
                Content = label,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Colors.White),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Padding = new Thickness(14, 7, 14, 7),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            border.Child = button;
            // The hover handlers swap the border's brush, not the button's. MouseLeave restores
            // the exact parsed colour, so repeated hovers never drift darker.
            button.MouseEnter += (s, e) =>
                border.Background = new SolidColorBrush(hoverColor);
            button.MouseLeave += (s, e) =>
                border.Background = new SolidColorBrush(color);
            // Callers receive the Border; to attach click handlers they must reach the Button
            // through its Child.
            return border;
        }
    }
}
