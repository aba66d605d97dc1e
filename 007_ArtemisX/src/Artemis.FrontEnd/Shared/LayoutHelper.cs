/*
 * Creates the two themed TextBlocks the pages share: a semibold section heading and a smaller
 * wrapping hint with top spacing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Peças de layout comuns às páginas de tags: rótulo de seção e dica.</summary>
    public static class LayoutHelper
    {
        public static UIElement MakeSectionLabel(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 4, 0, 8)
        };

        /// <summary>
        /// Wraps its text, so a long hint breaks over several lines within the panel width.
        /// </summary>
        public static UIElement MakeDica(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin = new Thickness(0, 10, 0, 0)
        };
    }
}
