/*
 * Draws an on/off switch whose state lives in a CheckBox, and styles the card that holds such a
 * switch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Chave liga/desliga desenhada sobre um CheckBox (oculto) e o visual do card que a contém.</summary>
    public static class ToggleSwitchHelper
    {
        /// <summary>
        /// Clicking the track flips the CheckBox, and the Checked and Unchecked handlers repaint
        /// it. Changes made in code therefore also move the knob, and the first atualizar call sets
        /// the starting look.
        /// </summary>
        public static UIElement BuildToggleSwitch(CheckBox chk)
        {
            var bolinha = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brushes.White, Margin = new Thickness(2) };
            var trilho = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10), Child = bolinha, Cursor = System.Windows.Input.Cursors.Hand };
            void atualizar()
            {
                bool on = chk.IsChecked == true;
                trilho.Background = on ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
                bolinha.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
            // An indeterminate (null) state counts as off, so a click turns it on.
            trilho.MouseLeftButtonDown += (s, e) => chk.IsChecked = chk.IsChecked != true;
            chk.Checked += (s, e) => atualizar();
            chk.Unchecked += (s, e) => atualizar();
            atualizar();
            return trilho;
        }

        public static void AtualizarVisualCardToggle(Border card, bool ligado)
        {
            if (card == null) return;
            card.BorderBrush = ligado ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
            // A switched-off card is dimmed to 60% opacity.
            card.Opacity = ligado ? 1.0 : 0.6;
        }
    }
}
