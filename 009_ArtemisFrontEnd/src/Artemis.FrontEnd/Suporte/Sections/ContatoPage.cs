/*
 * Builds a static contact page as one StackPanel with three parts: a status card, a row of four
 * channel cards and an opening-hours box. Each channel card comes from _CardCanal, which uses one
 * color for the icon, the subtitle, the button fill and the hover border. Each card also takes a
 * click action, which here always calls _AbrirUrl with the channel's target. That target goes to
 * the system shell. GetContent returns the tree built in the constructor.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    public class ContatoPage
    {
        private readonly StackPanel _root;

        public ContatoPage()
        {
            _root = new StackPanel();
            _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// ArtemisTheme.IsEscuro and the theme brushes are read once while building, so the fixed
        /// colors chosen here stay as they are until a new page is created.
        /// </summary>
        private void _Build()
        {
            // Card de status
            var cardStatus = new Border
            {
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#1B2144" : "#EEF0FF")),
                BorderBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#2E3566" : "#DADEFB")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(26, 20, 26, 22),
                Margin          = new Thickness(0, 0, 0, 22)
            };
            var statusStack = new StackPanel();
            statusStack.Children.Add(new TextBlock
            {
                Text = "ESTAMOS AQUI PARA AJUDAR", FontSize = 11, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush
            });
            statusStack.Children.Add(new TextBlock
            {
                Text = "Tempo medio de resposta: 12 minutos no horario comercial.",
                FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 6, 0, 6)
            });
            statusStack.Children.Add(new TextBlock
            {
                Text = "Escolha o canal que voce preferir. Se nao for urgente, o email costuma ter respostas mais detalhadas.",
                FontSize = 12.5, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap
            });
            cardStatus.Child = statusStack;
            _root.Children.Add(cardStatus);

            // 4 cards de canais
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 24) };
            // Four equal star columns give each channel card a quarter of the available width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each lambda captures its own target, and the click runs it.
            var card1 = _CardCanal("💬", "WhatsApp", "Comunidade", "Tire duvidas no grupo com a equipe e outros usuarios.",
                "Entrar no grupo", "#25D366",
                () => _AbrirUrl("https://chat.whatsapp.com/GROUP_INVITE_ID"));
            // The outer cards keep no margin on their outer edge, while neighbours give 6 each, so
            // the gap between two cards is 12.
            card1.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(card1, 0);
            grid.Children.Add(card1);

            // A mailto target goes through the same shell launch as the web links, so the system's
            // default handler for that scheme opens it.
            var card2 = _CardCanal("✉", "Email", "Detalhado", "Resposta no mesmo dia util.", "Enviar email", "#7355C8",
                () => _AbrirUrl("mailto:contato@suporte-plugin.example?subject=Suporte%20Artemis"));
            card2.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetColumn(card2, 1);
            grid.Children.Add(card2);

            var card3 = _CardCanal("📷", "Instagram", "Novidades", "Dicas, lancamentos e bastidores do Artemis.", "Abrir perfil", "#E1306C",
                () => _AbrirUrl("https://www.instagram.com/perfil_do_plugin"));
            card3.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetColumn(card3, 2);
            grid.Children.Add(card3);

            var card4 = _CardCanal("🌐", "Site oficial", "Base de conhecimento", "Tutoriais publicos e artigos.", "Abrir site", "#1464BE",
                () => _AbrirUrl("https://suporte-plugin.example/"));
            card4.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(card4, 3);
            grid.Children.Add(card4);

            _root.Children.Add(grid);

            // Horário de atendimento
            var horario = new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var horarioStack = new StackPanel();
            horarioStack.Children.Add(new TextBlock
            {
                Text = "HORARIO DE ATENDIMENTO", FontSize = 10, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush
            });
            // LineHeight 20 with FontSize 12 gives the wrapped hours text more line spacing.
            horarioStack.Children.Add(new TextBlock
            {
                Text = "Segunda a sexta, das 8h as 18h. WhatsApp direto: +55 00 0000-0000. Fora do horario, deixe sua mensagem que retornamos no proximo dia util.",
                FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), LineHeight = 20
            });
            horario.Child = horarioStack;
            _root.Children.Add(horario);
        }

        /// <summary>
        /// Returns one clickable channel card. corHex must be a string that ColorConverter can
        /// parse, because an unparsable value throws here while the page is being built.
        /// </summary>
        private Border _CardCanal(string icone, string nome, string subt, string desc, string cta, string corHex, Action onClick)
        {
            var bd = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 18, 20, 20),
                Cursor = Cursors.Hand,
                MinHeight = 220
            };
            var stack = new StackPanel();

            // The parsed color is used in two forms: as a solid brush for the glyph, subtitle,
            // button and hover border, and as its R, G and B channels for the translucent icon
            // background.
            var color = (Color)ColorConverter.ConvertFromString(corHex);
            var corBrush = new SolidColorBrush(color);

            // Circular icon box
            var iconBox = new Border
            {
                Width = 54, Height = 54, CornerRadius = new CornerRadius(27),
                Background = new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)42 : (byte)28, color.R, color.G, color.B)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // The disc behind the glyph has alpha 42 of 255 in the dark theme and 28 in the light
            // theme, which gives a faint tint. Its CornerRadius of 27 is half its 54 size, so it
            // draws as a circle.
            iconBox.Child = new TextBlock
            {
                Text = icone, FontSize = 24, Foreground = corBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            stack.Children.Add(iconBox);

            stack.Children.Add(new TextBlock { Text = subt, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = corBrush, Margin = new Thickness(0, 0, 0, 3) });
            stack.Children.Add(new TextBlock { Text = nome, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
            // MinHeight 50 on the description, together with the card's MinHeight 220, keeps the
            // buttons of cards with short text from moving up compared with their neighbours.
            stack.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 16), MinHeight = 50, VerticalAlignment = VerticalAlignment.Top
            });

            // CTA buttom (cheio com cor do canal)
            var ctaBtn = new Border
            {
                Background = corBrush,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10)
            };
            // The star column takes the leftover width, so the label sits on the left and the
            // auto-width arrow sits at the right edge.
            var ctaGrid = new Grid();
            ctaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ctaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ctaText = new TextBlock { Text = cta, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(ctaText, 0);
            ctaGrid.Children.Add(ctaText);
            var arrow = new TextBlock { Text = "→", FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arrow, 1);
            ctaGrid.Children.Add(arrow);
            ctaBtn.Child = ctaGrid;
            stack.Children.Add(ctaBtn);

            bd.Child = stack;
            // The whole card reacts to the click, not just the colored button. The
            // null-conditional call lets a null action do nothing.
            bd.MouseLeftButtonUp += (s, e) => onClick?.Invoke();
            // The hover swaps the border to the channel color, and leaving restores the shared
            // theme brush.
            bd.MouseEnter += (s, e) => bd.BorderBrush = corBrush;
            bd.MouseLeave += (s, e) => bd.BorderBrush = ArtemisTheme.BordaSutilBrush;
            return bd;
        }

        /// <summary>
        /// UseShellExecute = true lets the shell pick the program for a URL or mailto target.
        /// Without it, Process.Start would treat the string as an executable path. Any exception is
        /// caught here, so a failed launch leaves the page unchanged and shows no message.
        /// </summary>
        private static void _AbrirUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { /* sem acao */ }
        }
    }
}
