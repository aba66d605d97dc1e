/*
 * Builds the support center's home screen as a WPF element tree from a content index and the
 * user's saved progress. The tree is built once, in the constructor. It stacks five blocks: a
 * resume card, a suggested trail with a progress bar, featured tutorial cards, featured tours and
 * the most useful FAQ entries. Every click is handed back to the owning window, either through
 * AbrirTutorial with a specific tutorial or through _AbrirSecao with "tour" or "faq". Progress and
 * index data are read only while building, so anything that changes afterwards appears only when a
 * new HomePage is created.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    /// <summary>
    /// Owns one StackPanel and fills it at construction; callers only take that panel through
    /// GetContent and never rebuild it.
    /// </summary>
    public class HomePage
    {
        /// <summary>
        /// Content source for tutorials, categories, tours and FAQ; every block reads from it only
        /// during _Build.
        /// </summary>
        private readonly IndiceConteudo _indice;
        /// <summary>
        /// Window that receives navigation requests from the click handlers wired up in each block.
        /// </summary>
        private readonly CentralSuporteWindow _janela;
        /// <summary>
        /// Container for all five blocks; GetContent hands out this same instance on every call.
        /// </summary>
        private readonly StackPanel _root;

        /// <summary>
        /// _root must be created before _Build runs, because _Build appends the blocks straight
        /// into it.
        /// </summary>
        public HomePage(IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _indice = indice;
            _janela = janela;
            _root = new StackPanel();
            _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// The order of these calls is the top-to-bottom order on screen; moving a line moves that
        /// block.
        /// </summary>
        private void _Build()
        {
            _root.Children.Add(_BlocoContinue());
            _root.Children.Add(_BlocoTrilha());
            _root.Children.Add(_BlocoDestaques());
            _root.Children.Add(_BlocoTours());
            _root.Children.Add(_BlocoFAQ());
        }

        // --- Bloco: Continue de onde parou ---
        private UIElement _BlocoContinue()
        {
            // Id of the last tutorial the user opened, as kept in ProgressoUsuario; it may be
            // empty if none was recorded.
            var ultimoId = ProgressoUsuario.UltimoTutorialAberto;
            TutorialInfo ultimo = null;
            // An empty or null id skips the lookup, so ultimo stays null and the welcome card is
            // shown instead.
            if (!string.IsNullOrEmpty(ultimoId))
                ultimo = _indice.Tutoriais.FirstOrDefault(t => t.Id == ultimoId);

            // Fallback card with a greeting and a hint; it has no click handler.
            if (ultimo == null)
            {
                var vazio = new Border
                {
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(20, 16, 20, 16),
                    Margin = new Thickness(0, 0, 0, 20)
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = "Bem-vindo(a) a Central de Suporte", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
                sp.Children.Add(new TextBlock { Text = "Comece pelo tutorial \"Criar Vistas\" ou explore a Biblioteca.", FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 4, 0, 0) });
                vazio.Child = sp;
                return vazio;
            }

            // Accent-coloured bar whose whole surface is clickable, signalled by the hand cursor.
            var bar = new Border
            {
                Background = ArtemisTheme.AccentSecundarioBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 18, 22, 18),
                Margin = new Thickness(0, 0, 0, 20),
                Cursor = Cursors.Hand
            };
            // Two columns: the text takes the remaining width (star) and the pill button sizes to
            // its content (Auto).
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var sp2 = new StackPanel();
            sp2.Children.Add(new TextBlock { Text = "▶  Continue de onde parou", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Opacity = 0.85 });
            sp2.Children.Add(new TextBlock { Text = ultimo.Titulo, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) });
            sp2.Children.Add(new TextBlock { Text = ultimo.Descricao, FontSize = 12, Foreground = Brushes.White, Opacity = 0.9, Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(sp2, 0);
            grid.Children.Add(sp2);

            // White at alpha 60 of 255 gives a translucent pill over the accent background; it has
            // no handler of its own, so clicks reach the bar's handler.
            var btn = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(18, 8, 18, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            btn.Child = new TextBlock { Text = "Retomar  →", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);

            bar.Child = grid;
            // Reopens the tutorial object resolved at build time through the window.
            bar.MouseLeftButtonUp += (s, e) => _janela.AbrirTutorial(ultimo);
            return bar;
        }

        // --- Bloco: Trilha de aprendizado ---
        private UIElement _BlocoTrilha()
        {
            // Trilha = tutoriais em destaque em ordem
            var etapas = _indice.Tutoriais.Where(t => t.Destaque).Take(5).ToList();
            // Counts how many of the trail steps ProgressoUsuario reports as completed.
            int concluidos = etapas.Count(t => ProgressoUsuario.TutorialConcluido(t.Id));
            // The zero check keeps an empty trail at 0 instead of dividing by zero; for example, 2
            // done out of 5 steps gives 0.4.
            double pct = etapas.Count == 0 ? 0 : (double)concluidos / etapas.Count;

            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 18),
                Margin = new Thickness(0, 0, 0, 24)
            };
            var sp = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var leftHeader = new StackPanel();
            leftHeader.Children.Add(new TextBlock { Text = "TRILHA SUGERIDA", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoDicaBrush });
            leftHeader.Children.Add(new TextBlock { Text = "Do zero ao primeiro projeto", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(leftHeader, 0);
            header.Children.Add(leftHeader);
            // The cast truncates rather than rounds: 2 of 5 shows "2/5  •  40%", and 1 of 3 shows
            // "1/3  •  33%".
            var pctText = new TextBlock
            {
                Text = concluidos + "/" + etapas.Count + "  •  " + ((int)(pct * 100)) + "%",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pctText, 1);
            header.Children.Add(pctText);
            sp.Children.Add(header);

            // Barra de progresso
            var barFundo = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = ArtemisTheme.BordaSutilBrush,
                Margin = new Thickness(0, 14, 0, 14)
            };
            // The fill sits in the same grid cell as the background and is left-aligned, so its
            // width alone shows progress over the grey track.
            var barFill = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = ArtemisTheme.AccentSecundarioBrush,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Both bars share one cell of this grid, so the fill is drawn on top of the track.
            var barContainer = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            barContainer.Children.Add(barFundo);
            barContainer.Children.Add(barFill);
            // ActualWidth is only known after layout, so the fill width is set on each SizeChanged
            // using the pct captured at build time; a 400 px track at 0.4 gets a 160 px fill.
            barFundo.SizeChanged += (s, e) => barFill.Width = barFundo.ActualWidth * pct;
            sp.Children.Add(barContainer);

            // Etapas
            var etapasRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // One round marker per trail step, in the same order as the progress count.
            for (int i = 0; i < etapas.Count; i++)
            {
                // The completion state is queried again per step to pick the colour and the label
                // of the marker.
                bool feito = ProgressoUsuario.TutorialConcluido(etapas[i].Id);
                var dot = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = feito ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.BordaSutilBrush,
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = Cursors.Hand
                };
                // Completed steps show a check mark in white; the others show their 1-based
                // position, so the first step reads "1".
                dot.Child = new TextBlock
                {
                    Text = feito ? "✓" : (i + 1).ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = feito ? Brushes.White : ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The tutorial is copied into a local because the handler runs after the loop
                // ends, when a captured i would equal etapas.Count and index past the list.
                var captTut = etapas[i];
                dot.MouseLeftButtonUp += (s, e) => _janela.AbrirTutorial(captTut);
                // The tooltip gives the step's title, since the marker only shows a number or a
                // check mark.
                ToolTipService.SetToolTip(dot, etapas[i].Titulo);
                etapasRow.Children.Add(dot);
            }
            sp.Children.Add(etapasRow);

            card.Child = sp;
            return card;
        }

        // --- Bloco: Destaques (cards de tutorial) ---
        private UIElement _BlocoDestaques()
        {
            // Featured tutorials, using the same Destaque filter as the trail but up to eight, so
            // the first five cards are the trail steps.
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            sp.Children.Add(_LabelSecao("EM DESTAQUE"));

            var grid = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var t in _indice.Tutoriais.Where(t => t.Destaque).Take(8))
            {
                // The category may be null when no category id matches; it is passed to the card
                // control as is.
                var cat = _indice.Categorias.FirstOrDefault(c => c.Id == t.Categoria);
                var card = new CartaoTutorialControl(t, cat);
                // The card raises Clicado with its tutorial, and that tutorial is opened in the
                // window.
                card.Clicado += tt => _janela.AbrirTutorial(tt);
                grid.Children.Add(card);
            }
            sp.Children.Add(grid);
            return sp;
        }

        // --- Bloco: Tours guiados ---
        private UIElement _BlocoTours()
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };

            // Header grid puts the section label on the left and the "see all" link on the right.
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titulo = _LabelSecao("TOURS GUIADOS");
            Grid.SetColumn(titulo, 0);
            header.Children.Add(titulo);

            var ver = new TextBlock
            {
                Text = "Ver todos →",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand
            };
            // Switches the window to the tour section rather than starting a particular tour.
            ver.MouseLeftButtonUp += (s, e) => _janela._AbrirSecao("tour");
            Grid.SetColumn(ver, 1);
            header.Children.Add(ver);
            sp.Children.Add(header);

            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // At most three featured tours are shown, in index order.
            foreach (var tour in _indice.Tours.Where(tt => tt.Destaque).Take(3))
            {
                wrap.Children.Add(_CardTour(tour));
            }
            sp.Children.Add(wrap);
            return sp;
        }

        /// <summary>
        /// Fixed 320 by 110 card with an icon column and a text column; the fixed size keeps cards
        /// aligned in the WrapPanel.
        /// </summary>
        private Border _CardTour(TourInfo tour)
        {
            var card = new Border
            {
                Width = 320,
                Height = 110,
                Margin = new Thickness(0, 0, 14, 14),
                CornerRadius = new CornerRadius(10),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 14, 18, 14),
                Cursor = Cursors.Hand
            };
            var grid = new Grid();
            // A 50 px column holds the 44 px round icon, leaving a small gap before the text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Ícone
            var icone = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = ArtemisTheme.RoxoMarcaBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            icone.Child = new TextBlock { Text = "🎯", FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icone, 0);
            grid.Children.Add(icone);

            // Texto
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Long titles are cut with an ellipsis so they stay on one line within the fixed card
            // width.
            sp.Children.Add(new TextBlock { Text = tour.Titulo, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            sp.Children.Add(new TextBlock { Text = tour.Descricao, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 2, 0, 6), TextWrapping = TextWrapping.Wrap });
            var info = new StackPanel { Orientation = Orientation.Horizontal };
            // Durations under 60 seconds show in seconds, for example 45 shows "45s"; at 60 or
            // more the value is divided by 60, so 120 shows "2 min".
            info.Children.Add(new TextBlock { Text = "⏱  " + (tour.DuracaoSeg < 60 ? tour.DuracaoSeg + "s" : (tour.DuracaoSeg / 60) + " min"), FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 12, 0) });
            info.Children.Add(new TextBlock { Text = "•  " + tour.Passos + " passos", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush });
            sp.Children.Add(info);
            Grid.SetColumn(sp, 1);
            grid.Children.Add(sp);

            card.Child = grid;
            // Every tour card opens the general tour section; the tour shown on the card is not
            // passed along.
            card.MouseLeftButtonUp += (s, e) => _janela._AbrirSecao("tour");
            return card;
        }

        // --- Bloco: Perguntas frequentes ---
        private UIElement _BlocoFAQ()
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titulo = _LabelSecao("DUVIDAS FREQUENTES");
            Grid.SetColumn(titulo, 0);
            header.Children.Add(titulo);
            var ver = new TextBlock
            {
                Text = "Ver todas →",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand
            };
            ver.MouseLeftButtonUp += (s, e) => _janela._AbrirSecao("faq");
            Grid.SetColumn(ver, 1);
            header.Children.Add(ver);
            sp.Children.Add(header);

            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 6, 0, 0)
            };
            var itens = new StackPanel();
            // Top five entries by Uteis, highest first; OrderByDescending is stable, so ties keep
            // their index order.
            foreach (var fq in _indice.FAQ.OrderByDescending(x => x.Uteis).Take(5))
            {
                var linha = new Border
                {
                    Padding = new Thickness(12, 10, 12, 10),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand
                };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The question text sits in the star column and is trimmed with an ellipsis, so it
                // never pushes the count off the row.
                g.Children.Add(new TextBlock { Text = "•  " + fq.Pergunta, FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, TextTrimming = TextTrimming.CharacterEllipsis });
                var count = new TextBlock { Text = fq.Uteis + " uteis", FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(count, 1);
                g.Children.Add(count);

                linha.Child = g;
                // Hover highlight; the row starts with no background and returns to Transparent on
                // leave, so both look the same.
                linha.MouseEnter += (s, e) => linha.Background = ArtemisTheme.NavAtivoFundoBrush;
                linha.MouseLeave += (s, e) => linha.Background = Brushes.Transparent;
                // Any row opens the FAQ section as a whole, not the clicked question.
                linha.MouseLeftButtonUp += (s, e) => _janela._AbrirSecao("faq");
                itens.Children.Add(linha);
            }
            card.Child = itens;
            sp.Children.Add(card);

            return sp;
        }

        /// <summary>
        /// Shared caption style for section titles, used by the featured, tours and FAQ blocks so
        /// their headings look the same.
        /// </summary>
        private TextBlock _LabelSecao(string nome)
        {
            return new TextBlock
            {
                Text = nome,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(2, 0, 0, 8)
            };
        }
    }
}
