/*
 * Renders a category as a rounded, clickable chip whose colors show an active or inactive state.
 * The constructor resolves the category's theme color once into _corHex and builds the label. It
 * then applies the initial state through _AplicarEstado, which the Ativo setter also calls.
 * Clicking raises Clicado with the category id but never toggles the chip, so any visual change
 * comes from code setting Ativo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Componentes
{
    /// <summary>
    /// Chip de categoria — clicável, alterna ativo/inativo visualmente.
    /// </summary>
    public class ChipCategoriaControl : Border
    {
        private readonly TextBlock _txt;
        /// <summary>
        /// Resolved once at construction and re-parsed on every state change, so a later theme
        /// switch does not affect this chip.
        /// </summary>
        private readonly string    _corHex;
        private          bool      _ativo;

        public string CategoriaId { get; }
        public event Action<string> Clicado;

        public ChipCategoriaControl(CategoriaInfo cat, bool inicialAtivo = false)
        {
            // A null category yields an empty id, which is then what Clicado reports.
            CategoriaId = cat?.Id ?? "";
            _corHex = ArtemisTheme.IsEscuro
                ? (cat?.CorEscuro ?? ArtemisTheme.AccentSecundarioHex)
                : (cat?.CorClaro  ?? ArtemisTheme.AccentSecundarioHex);

            Cursor          = Cursors.Hand;
            CornerRadius    = new CornerRadius(14);
            Padding         = new Thickness(14, 6, 14, 6);
            Margin          = new Thickness(0, 0, 8, 8);
            BorderThickness = new Thickness(1);

            _txt = new TextBlock
            {
                Text                = cat?.Nome ?? "",
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 12,
                FontWeight          = FontWeights.SemiBold,
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Child = _txt;

            // Must run after _txt is assigned, because it sets the label's foreground.
            _AplicarEstado(inicialAtivo);

            // Fires on button press rather than release and passes only the id; _ativo is left
            // unchanged.
            MouseLeftButtonDown += (s, e) => Clicado?.Invoke(CategoriaId);
        }

        public bool Ativo
        {
            get => _ativo;
            // Reapplies all brushes on every set, even when the value does not change.
            set => _AplicarEstado(value);
        }

        private void _AplicarEstado(bool ativo)
        {
            _ativo = ativo;
            var cor = (Color)ColorConverter.ConvertFromString(_corHex);

            if (ativo)
            {
                Background  = new SolidColorBrush(cor);
                BorderBrush = new SolidColorBrush(cor);
                _txt.Foreground = Brushes.White;
            }
            else
            {
                // The inactive state keeps the same hue at low alpha: the background is 45/255
                // (about 18%) on dark themes or 30/255 (about 12%) on light. The border uses
                // double those alphas, and the label uses the full color.
                var claro = Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)45 : (byte)30, cor.R, cor.G, cor.B);
                Background  = new SolidColorBrush(claro);
                BorderBrush = new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)90 : (byte)60, cor.R, cor.G, cor.B));
                _txt.Foreground = new SolidColorBrush(cor);
            }
        }
    }
}
