/*
 * Builds the Guided Tour tab of the support center: a banner, a heading and one clickable card per
 * tour in the index. The content tree is built once in the constructor, and GetContent returns
 * that same panel. Clicking a card looks up the tour's steps, hides the support window through
 * reflection and runs a TourOverlay over the real interface. When the tour finishes or is
 * cancelled, the window is shown again; a finished tour is recorded in ProgressoUsuario and
 * unlocks the "primeiro-tour" achievement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Suporte.Tour;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    /// <summary>Aba Tour Guiado — lista os tours disponíveis e os inicia.</summary>
    public class TourPage
    {
        private readonly IndiceConteudo _indice;
        private readonly CentralSuporteWindow _janela;
        private readonly StackPanel _root;

        /// <summary>
        /// Cards are created immediately, so their progress labels reflect the saved state at
        /// construction time.
        /// </summary>
        public TourPage(IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _indice = indice;
            _janela = janela;
            _root = new StackPanel();
            _Build();
        }

        public UIElement GetContent() => _root;

        private void _Build()
        {
            // Banner explicativo
            var banner = new Border
            {
                Background = ArtemisTheme.AccentSecundarioBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 16, 22, 18),
                Margin = new Thickness(0, 0, 0, 22),
            };
            var sb = new StackPanel();
            sb.Children.Add(new TextBlock { Text = "🎯  TOUR GUIADO", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Opacity = 0.85 });
            sb.Children.Add(new TextBlock { Text = "Aprenda dentro do Revit, com balao apontando para cada botao.", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 4) });
            sb.Children.Add(new TextBlock { Text = "A Central de Suporte desaparece e o tour roda sobre a interface real do plugin. Use ESC ou clique em \"Pular\" para sair a qualquer momento.", FontSize = 12, Foreground = Brushes.White, Opacity = 0.9, TextWrapping = TextWrapping.Wrap });
            banner.Child = sb;
            _root.Children.Add(banner);

            _root.Children.Add(new TextBlock
            {
                Text = "TOURS DISPONIVEIS",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(2, 0, 0, 10),
            });

            // Cards follow the order of the Tours list; an empty list leaves only the banner and
            // heading.
            foreach (var tour in _indice.Tours)
                _root.Children.Add(_CardTour(tour));
        }

        private Border _CardTour(TourInfo tour)
        {
            var bd = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 12),
                Cursor = Cursors.Hand,
            };

            var grid = new Grid();
            // Three columns: a fixed 60-unit icon slot, text taking the remaining width, and the
            // button sized to its content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Ícone
            var icone = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(24),
                Background = ArtemisTheme.RoxoMarcaBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icone.Child = new TextBlock
            {
                Text = _IconePorId(tour.Icone),
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icone, 0);
            grid.Children.Add(icone);

            // Texto
            var spText = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            spText.Children.Add(new TextBlock { Text = tour.Titulo, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
            spText.Children.Add(new TextBlock { Text = tour.Descricao, FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 2, 0, 6), TextWrapping = TextWrapping.Wrap });
            var sub = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Durations under a minute show seconds, and longer ones show whole minutes rounded
            // down, so 45 shows "45s" and 150 shows "2 min".
            sub.Children.Add(new TextBlock { Text = "⏱  " + (tour.DuracaoSeg < 60 ? tour.DuracaoSeg + "s" : (tour.DuracaoSeg / 60) + " min"), FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 14, 0) });
            sub.Children.Add(new TextBlock { Text = "•  " + tour.Passos + " passos", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush });
            // The done state is read from saved progress when the card is built; nothing in this
            // class rebuilds the card after a tour finishes.
            if (ProgressoUsuario.TourFeito(tour.Id))
                sub.Children.Add(new TextBlock { Text = "  •  ✓ Concluido", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.StatusOkTextoBrush });
            spText.Children.Add(sub);
            Grid.SetColumn(spText, 1);
            grid.Children.Add(spText);

            // CTA
            var btn = new Border
            {
                Background = ArtemisTheme.AccentSecundarioBrush,
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(18, 8, 18, 8),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The pill is only visual: clicks on it bubble up to the card's MouseLeftButtonUp
            // handler like clicks anywhere else on the card.
            btn.Child = new TextBlock
            {
                Text = ProgressoUsuario.TourFeito(tour.Id) ? "Refazer  →" : "Iniciar  →",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
            };
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);

            bd.Child = grid;
            // The hover highlight swaps only the border brush.
            bd.MouseEnter += (s, e) => bd.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
            bd.MouseLeave += (s, e) => bd.BorderBrush = ArtemisTheme.BordaSutilBrush;

            // Each card's handler keeps its own tour.
            var captTour = tour;
            bd.MouseLeftButtonUp += (s, e) => _IniciarTour(captTour);

            return bd;
        }

        private void _IniciarTour(TourInfo tour)
        {
            var passos = TourCatalogo.Buscar(tour.Id);
            // A tour id with no registered steps shows a toast and leaves the window open.
            if (passos.Count == 0)
            {
                _janela.MostrarToast("Tour ainda nao implementado.", "⚠");
                return;
            }

            // Esconde a janela e inicia o overlay
            _janela.GetType().GetMethod("EsconderTemporariamente",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(_janela, null);

            // The window was hidden just before by looking up the method by name at run time,
            // public or not. If no such method exists, ?.Invoke does nothing and the tour starts
            // with the window still visible.
            var overlay = new TourOverlay();
            // Completion records progress first, then shows the window again and the toast;
            // cancelling only shows the window again.
            overlay.Iniciar(passos,
                onConcluido: () =>
                {
                    ProgressoUsuario.MarcarTourFeito(tour.Id);
                    _ReabrirCentral();
                    _janela.MostrarToast("Tour concluido. Conquista desbloqueada!", "★");
                    // DesbloquearConquista writes only once, so finishing any later tour leaves
                    // the achievement as it is.
                    ProgressoUsuario.DesbloquearConquista("primeiro-tour");
                },
                onCancelado: () => _ReabrirCentral()
            );
        }

        private void _ReabrirCentral()
        {
            // Same name-based lookup as for hiding; if the method is missing, nothing is called.
            _janela.GetType().GetMethod("MostrarNovamente",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(_janela, null);
        }

        private static string _IconePorId(string icone)
        {
            // Unknown names and null fall through to the default target icon.
            switch (icone)
            {
                case "compass": return "🧭";
                case "rocket": return "🚀";
                case "calc": return "🧮";
                case "palette": return "🎨";
                default: return "🎯";
            }
        }
    }
}
