/*
 * Builds a read-only progress page from the shared ProgressoUsuario state and the tutorial count
 * in the index. The constructor assembles three blocks in a fixed order: an overall level card,
 * one card per learning trail, and an achievement grid. All figures are read once at construction,
 * so the page shows progress as of that moment. The bars rescale on resize but never re-read
 * progress. Building the achievement block also writes to ProgressoUsuario, unlocking two
 * achievements before their cards are drawn.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    public class ProgressoPage
    {
        private readonly IndiceConteudo _indice;
        private readonly CentralSuporteWindow _janela;
        private readonly StackPanel _root;

        public ProgressoPage(IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _indice = indice;
            _janela = janela;
            _root = new StackPanel();
            _Build();
        }

        public UIElement GetContent() { return _root; }

        private void _Build()
        {
            _root.Children.Add(_BlocoNivel());
            _root.Children.Add(_BlocoTrilhas());
            _root.Children.Add(_BlocoConquistas());
        }

        private UIElement _BlocoNivel()
        {
            // pct is completed tutorials over the index's tutorial total, and 0 when the index is
            // empty. concl is whatever ProgressoUsuario reports and is not clamped to total.
            int total = _indice.Tutoriais.Count;
            int concl = ProgressoUsuario.TotalConcluidos();
            double pct = total == 0 ? 0 : (double)concl / total;

            string nivelTitulo;
            string nivelDesc;
            // Thresholds are checked top-down on the completed count. With total 20 the third cut
            // is (int)(20*0.7)=14, so 2 gives Iniciante, 5 Detalhador Aprendiz, 10 Engenheiro BIM
            // and 14 Mestre ArtemisX. When the cut truncates to 8 or less, the third tier is
            // skipped. With total 10 the cut is 7, so 8 completed goes straight to Mestre.
            if (concl < 3) { nivelTitulo = "Iniciante"; nivelDesc = "Voce esta comecando — continue!"; }
            else if (concl < 8) { nivelTitulo = "Detalhador Aprendiz"; nivelDesc = "Voce esta pegando o jeito do plugin."; }
            else if (concl < (int)(total * 0.7)) { nivelTitulo = "Engenheiro BIM"; nivelDesc = "Voce domina a maior parte do plugin."; }
            else { nivelTitulo = "Mestre ArtemisX"; nivelDesc = "Voce e referencia em produtividade BIM."; }

            Border card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 18, 22, 22),
                Margin = new Thickness(0, 0, 0, 22)
            };
            StackPanel inner = new StackPanel();

            // The star column holds the level text and the Auto column the count, so the count
            // stays at its natural width on the right.
            Grid topRow = new Grid();
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock { Text = "SEU NIVEL", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoDicaBrush });
            left.Children.Add(new TextBlock { Text = nivelTitulo, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.AccentSecundarioBrush, Margin = new Thickness(0, 4, 0, 2) });
            left.Children.Add(new TextBlock { Text = nivelDesc, FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush });
            Grid.SetColumn(left, 0);
            topRow.Children.Add(left);

            TextBlock num = new TextBlock { Text = concl + " / " + total, FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(num, 1);
            topRow.Children.Add(num);

            inner.Children.Add(topRow);

            // The track and the fill are overlaid in one Grid cell. The fill is left-aligned, so a
            // smaller Width grows it from the left edge.
            Border barFundo = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 14, 0, 0) };
            Border barFill = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = ArtemisTheme.AccentSecundarioBrush, HorizontalAlignment = HorizontalAlignment.Left };
            Grid barGrid = new Grid();
            barGrid.Children.Add(barFundo);
            barGrid.Children.Add(barFill);
            // ActualWidth is 0 until layout, so the fill width is set each time the track is
            // sized, including every later resize. pct is captured here and does not change.
            barFundo.SizeChanged += delegate { barFill.Width = barFundo.ActualWidth * pct; };
            inner.Children.Add(barGrid);
            // The percentage is truncated, not rounded: 7 of 9 is 0.777… and shows "77% completo".
            inner.Children.Add(new TextBlock { Text = ((int)(pct * 100)) + "% completo", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right });

            card.Child = inner;
            return card;
        }

        private UIElement _BlocoTrilhas()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
            stack.Children.Add(new TextBlock { Text = "TRILHAS", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(2, 0, 0, 10) });

            // Each trail is a fixed list of tutorial ids. An id in more than one trail, such as
            // "ifc-colorido", counts toward each of them.
            var trilhas = new[]
            {
                new { Id = "iniciacao", Nome = "Do zero ao primeiro projeto", Tutoriais = new[] { "criar-vistas", "detalhar-vistas", "criar-pranchas", "ifc-colorido", "compras-do-meu-jeito" } },
                new { Id = "avancado", Nome = "Detalhamento avancado", Tutoriais = new[] { "preferencias", "detalhar-vistas", "exportar-pranchas" } },
                new { Id = "automacao", Nome = "Automacoes BIM", Tutoriais = new[] { "furos", "exportar-sketchfab", "ifc-colorido" } }
            };

            foreach (var t in trilhas)
            {
                int total = t.Tutoriais.Length;
                // Counts the trail's ids that ProgressoUsuario reports as completed. With 2 of the
                // 3 "automacao" ids done, pct is 0.667 and the label reads "2/3".
                int concl = t.Tutoriais.Count(id => ProgressoUsuario.TutorialConcluido(id));
                double pct = total == 0 ? 0 : (double)concl / total;

                Border card = new Border
                {
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(18, 14, 18, 14),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel leftS = new StackPanel();
                leftS.Children.Add(new TextBlock { Text = t.Nome, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });

                Border barFundo = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 8, 0, 0) };
                // At pct 1.0 the fill, the label colour and the label text switch to the OK status
                // style and "✓ Concluida".
                Border barFill = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = pct >= 1.0 ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush, HorizontalAlignment = HorizontalAlignment.Left };
                Grid barG = new Grid();
                barG.Children.Add(barFundo);
                barG.Children.Add(barFill);
                // Uses the same deferred sizing as the level bar, with one handler per trail card.
                barFundo.SizeChanged += delegate { barFill.Width = barFundo.ActualWidth * pct; };
                leftS.Children.Add(barG);
                Grid.SetColumn(leftS, 0);
                row.Children.Add(leftS);

                string label = pct >= 1.0 ? "✓ Concluida" : concl + "/" + total;
                TextBlock right = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = pct >= 1.0 ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(right, 1);
                row.Children.Add(right);

                card.Child = row;
                stack.Children.Add(card);
            }

            return stack;
        }

        private UIElement _BlocoConquistas()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(0, 0, 0, 28) };
            stack.Children.Add(new TextBlock { Text = "CONQUISTAS", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(2, 0, 0, 12) });

            // Lists the achievements in display order; Dica becomes each card's tooltip. Unlock
            // state is looked up in ProgressoUsuario by Id.
            var conquistas = new[]
            {
                new { Id = "primeiro-tutorial", Emoji = "\uD83C\uDF93", Nome = "Primeiro tutorial", Dica = "Conclua qualquer tutorial" },
                new { Id = "primeiro-tour",     Emoji = "\uD83E\uDDED", Nome = "Tour completo",    Dica = "Conclua o tour Primeiro Contato" },
                new { Id = "trilha-iniciacao",  Emoji = "\uD83D\uDE80", Nome = "Iniciacao",        Dica = "Conclua a trilha Do zero ao primeiro projeto" },
                new { Id = "dez-tutoriais",     Emoji = "\uD83D\uDCDA", Nome = "Dez no placar",    Dica = "Conclua 10 tutoriais" },
                new { Id = "mestre-ifc",        Emoji = "\uD83C\uDFA8", Nome = "Mestre do IFC",    Dica = "Conclua o tutorial IFC Colorido" },
                new { Id = "dimensionador",     Emoji = "\uD83E\uDDEE", Nome = "Dimensionador",     Dica = "Conclua o tutorial de Dimensionamento" },
                new { Id = "veterano-30d",      Emoji = "⏳", Nome = "Veterano (30 dias)", Dica = "30 dias usando o plugin" },
                new { Id = "explorador",        Emoji = "\uD83D\uDDFA", Nome = "Explorador",        Dica = "Visite todas as secoes da Central" },
                new { Id = "supremo",           Emoji = "\uD83D\uDC51", Nome = "Supremo ArtemisX", Dica = "Conclua todos os tutoriais" },
                new { Id = "contribuidor",      Emoji = "\uD83D\uDCAC", Nome = "Voz da comunidade", Dica = "Vote em 5 conteudos" },
                new { Id = "madrugador",        Emoji = "\uD83C\uDF19", Nome = "Madrugador",       Dica = "Use o plugin antes das 6h" },
                new { Id = "zen",               Emoji = "✨", Nome = "Zen detalhista",      Dica = "Termine um projeto sem TaskDialog de erro" }
            };

            // These unlocks run before the loop reads state, so achievements earned by the current
            // count show as unlocked in this same render. They depend only on the completed count:
            // above 0 for the first, 10 or more for the second.
            if (ProgressoUsuario.TotalConcluidos() > 0) ProgressoUsuario.DesbloquearConquista("primeiro-tutorial");
            if (ProgressoUsuario.TotalConcluidos() >= 10) ProgressoUsuario.DesbloquearConquista("dez-tutoriais");

            // The WrapPanel flows the fixed 140-pixel cards into as many columns as fit the
            // available width.
            WrapPanel wrap = new WrapPanel();
            foreach (var c in conquistas)
            {
                // Apart from the two ids unlocked above, each card shows whatever ProgressoUsuario
                // already holds for its id.
                bool desbloqueada = ProgressoUsuario.ConquistaDesbloqueada(c.Id);
                wrap.Children.Add(_CardConquista(c.Emoji, c.Nome, c.Dica, desbloqueada));
            }
            stack.Children.Add(wrap);

            return stack;
        }

        /// <summary>
        /// Builds a square card in one of two styles. Unlocked shows the emoji at full opacity with
        /// a 2-pixel accent border. Locked shows a fixed placeholder glyph at 45% opacity on the
        /// subtle background. The hint tooltip is attached in both states.
        /// </summary>
        private Border _CardConquista(string emoji, string nome, string dica, bool desbloqueada)
        {
            Border card = new Border
            {
                Width = 140,
                Height = 140,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 12, 12)
            };
            card.Background = desbloqueada ? ArtemisTheme.FundoCardBrush : ArtemisTheme.FundoSecaoSutilBrush;
            card.BorderBrush = desbloqueada ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.BordaSutilBrush;
            card.BorderThickness = new Thickness(desbloqueada ? 2 : 1);
            ToolTipService.SetToolTip(card, dica);

            // Centred in the card with an 8-pixel inset, so wrapped names stay inside the
            // 140-pixel square.
            StackPanel stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
            stack.Children.Add(new TextBlock { Text = desbloqueada ? emoji : "\uD83D\uDD12", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center, Opacity = desbloqueada ? 1.0 : 0.45 });
            stack.Children.Add(new TextBlock
            {
                Text = nome,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = desbloqueada ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            card.Child = stack;
            return card;
        }
    }
}
