/*
 * Implements a pill-shaped search box that ranks help content from an IndiceConteudo as the user
 * types and shows the matches in a popup anchored below it. Every text change rebuilds the popup's
 * result panel from scratch: tutorials and FAQs are scored against the trimmed, lower-cased term,
 * and the top entries are rendered as clickable rows under group labels. Clicking a row closes the
 * popup and raises AbrirTutorial, AbrirFAQ or PedirContato, so the host decides what to open.
 * Escape clears the box, and Enter replays a click on the first clickable row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Componentes
{
    /// <summary>
    /// Controle de busca global do topo. Aparece como uma pilula
    /// com icone de lupa e dica "Buscar tutoriais, duvidas, atalhos..." (placeholder
    /// cinza), visivel somente enquanto o campo esta vazio.
    ///
    /// Ao digitar, abre um popup com resultado agrupado por categoria:
    ///   - TUTORIAIS (em ordem de relevancia)
    ///   - DUVIDAS FREQUENTES (FAQ filtrados por palavras-chave)
    ///   - LINHA "Nao achou? Falar com a equipe" que dispara o evento PedirContato
    /// </summary>
    public class BuscaGlobalControl : Border
    {
        private readonly TextBox _input;
        private readonly Popup _popup;
        /// <summary>
        /// Rebuilt on every text change; the order of its children matters, because Enter activates
        /// the first Border found here.
        /// </summary>
        private readonly StackPanel _resultados;
        /// <summary>
        /// Never null after construction, so the scoring queries can read its lists without checks.
        /// </summary>
        private readonly IndiceConteudo _indice;

        /// <summary>Evento disparado quando o usuario clica num tutorial dos resultados.</summary>
        public event Action<TutorialInfo> AbrirTutorial;
        /// <summary>Evento disparado quando o usuario clica numa FAQ nos resultados.</summary>
        public event Action<FAQInfo> AbrirFAQ;
        /// <summary>Evento disparado quando o usuario clica em "Falar com equipe".</summary>
        public event Action PedirContato;

        public BuscaGlobalControl(IndiceConteudo indice)
        {
            // A null index falls back to a fresh IndiceConteudo, so the control still builds and
            // searches whatever that default instance holds.
            _indice = indice ?? new IndiceConteudo();
            Background      = ArtemisTheme.InputFundoBrush;
            BorderBrush     = ArtemisTheme.InputBordaBrush;
            BorderThickness = new Thickness(1);
            CornerRadius    = new CornerRadius(20);
            Padding         = new Thickness(14, 6, 14, 6);
            Height          = 40;

            // Layout horizontal: lupa + input + dica
            var stack = new Grid();
            // Three columns: the icon sizes to content, the input takes the remaining width, and
            // the Ctrl+K badge sizes to content at the right edge.
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Lupa
            var icon = new TextBlock
            {
                Text               = "\U0001f50d",
                FontSize           = 14,
                Foreground         = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment  = VerticalAlignment.Center,
                Margin             = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(icon, 0);
            stack.Children.Add(icon);

            // Input transparente (texto do usuario)
            _input = new TextBox
            {
                FontFamily         = new FontFamily("Segoe UI"),
                FontSize           = 13,
                Foreground         = ArtemisTheme.InputTextoBrush,
                Background         = Brushes.Transparent,
                BorderThickness    = new Thickness(0),
                VerticalAlignment  = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Each keystroke, paste or programmatic Text assignment rebuilds the results,
            // including the clear done by Escape.
            _input.TextChanged += (s, e) => _AtualizarResultados();
            _input.GotFocus += (s, e) =>
            {
                // Reopens the popup with the rows built by the last text change; with empty text
                // it stays closed, because nothing was built. The lambda reads _popup only when
                // focus arrives, after the constructor has assigned it.
                if (!string.IsNullOrEmpty(_input.Text)) _popup.IsOpen = true;
            };
            _input.KeyDown += _OnKeyDown;
            Grid.SetColumn(_input, 1);
            stack.Children.Add(_input);

            // Placeholder (dica de uso) — aparece enquanto nao ha texto
            var placeholder = new TextBlock
            {
                Text              = "Buscar tutoriais, duvidas, atalhos...",
                FontFamily        = new FontFamily("Segoe UI"),
                FontSize          = 13,
                Foreground        = ArtemisTheme.TextoDicaBrush,
                IsHitTestVisible  = false,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The placeholder shares column 1 with the TextBox and is drawn over it;
            // IsHitTestVisible false lets clicks pass through to the input underneath.
            Grid.SetColumn(placeholder, 1);
            stack.Children.Add(placeholder);
            // Mostrar dica somente quando input vazio
            _input.TextChanged += (s, e) =>
            {
                // Any non-empty text hides the hint, even text that is only spaces and therefore
                // produces no search.
                placeholder.Visibility = string.IsNullOrEmpty(_input.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            };

            // Atalho visual (Ctrl+K discreto)
            var kbd = new Border
            {
                Background      = ArtemisTheme.BordaSutilBrush,
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text       = "Ctrl+K",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize   = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                },
            };
            // The badge only displays the shortcut; moving focus here happens through FocarInput.
            Grid.SetColumn(kbd, 2);
            stack.Children.Add(kbd);

            Child = stack;

            // Popup com resultados
            _resultados = new StackPanel();
            var popupBorder = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(8),
                MinWidth        = 480,
                MaxHeight       = 420,
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color       = Color.FromArgb(40, 0, 0, 0),
                    BlurRadius  = 20,
                    ShadowDepth = 4,
                },
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = _resultados,
                },
            };
            // StaysOpen false closes the popup when the user clicks outside it. PlacementTarget
            // and Bottom anchor it under the pill, 6 pixels lower.
            _popup = new Popup
            {
                Child             = popupBorder,
                Placement         = PlacementMode.Bottom,
                PlacementTarget   = this,
                AllowsTransparency = true,
                StaysOpen         = false,
                PopupAnimation    = PopupAnimation.Fade,
                HorizontalOffset  = 0,
                VerticalOffset    = 6,
            };
        }

        /// <summary>Foca o campo de texto (usado pelo atalho Ctrl+K global).</summary>
        public void FocarInput()
        {
            // Taking focus raises GotFocus, so the popup reappears if the box already holds text.
            _input.Focus();
        }

        /// <summary>
        /// Clears the old rows, scores the content, adds the group rows and the contact footer,
        /// then opens the popup; an empty term only closes it.
        /// </summary>
        private void _AtualizarResultados()
        {
            _resultados.Children.Clear();
            // Normalisation makes matching case-insensitive and ignores outer spaces: "  Backup "
            // becomes "backup". Text made only of spaces becomes empty and closes the popup.
            var termo = (_input.Text ?? "").Trim().ToLowerInvariant();
            if (termo.Length == 0)
            {
                _popup.IsOpen = false;
                return;
            }

            // Tutoriais: ranquear e filtrar
            var tutPorScore = _indice.Tutoriais
                .Select(t => new { t, score = _Score(termo, t) })
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score)
                .Take(6)
                .Select(x => x.t)
                .ToList();

            // FAQ
            var faqPorScore = _indice.FAQ
                .Select(f => new { f, score = _ScoreFAQ(termo, f) })
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score)
                .Take(4)
                .Select(x => x.f)
                .ToList();

            // Categorias (match por nome)
            var catsMatch = _indice.Categorias
                .Where(c => c.Nome.ToLowerInvariant().Contains(termo))
                .ToList();

            // Only items scoring above zero are kept, up to six tutorials and four FAQs, highest
            // score first; OrderByDescending is stable, so equal scores keep their order in the
            // index. Categories match by plain substring of the lower-cased name.
            if (tutPorScore.Count == 0 && faqPorScore.Count == 0 && catsMatch.Count == 0)
            {
                // The message quotes the raw text as typed, not the trimmed, lower-cased term used
                // for matching.
                _resultados.Children.Add(new TextBlock
                {
                    Text     = "Nenhum resultado para \"" + _input.Text + "\".",
                    FontSize = 12,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin     = new Thickness(8, 8, 8, 8),
                });
            }
            else
            {
                // Group labels are TextBlocks, not Borders, so the Enter handler passes over them
                // and reaches the first real row.
                if (tutPorScore.Count > 0)
                {
                    _resultados.Children.Add(_GrupoLabel("TUTORIAIS"));
                    foreach (var t in tutPorScore)
                        _resultados.Children.Add(_ItemTutorial(t));
                }

                if (faqPorScore.Count > 0)
                {
                    _resultados.Children.Add(_GrupoLabel("DUVIDAS FREQUENTES"));
                    foreach (var f in faqPorScore)
                        _resultados.Children.Add(_ItemFAQ(f));
                }
            }

            // Rodape "Nao achou? Falar com a equipe"
            _resultados.Children.Add(new Border
            {
                Height     = 1,
                Background = ArtemisTheme.BordaSutilBrush,
                Margin     = new Thickness(8, 8, 8, 4),
            });
            // The footer is added whenever the term is non-empty, including when nothing matched.
            // Its action closes the popup before raising PedirContato, so a handler that opens a
            // window does not leave the popup over it.
            var ok = _ItemAcao("\U0001f4ac", "Nao achou? Falar com a equipe →",
                () =>
                {
                    _popup.IsOpen = false;
                    PedirContato?.Invoke();
                });
            _resultados.Children.Add(ok);

            // The popup opens only after all rows exist, so it first appears with its final
            // content.
            _popup.IsOpen = true;
        }

        /// <summary>
        /// The checks add up instead of stopping at the first hit. For the term "back", a tutorial
        /// titled "Backup" gets 50 for the prefix plus 30 for the substring, which is 80. An exact
        /// title "backup" gets 100+50+30=180, before the description and tag bonuses.
        /// </summary>
        private static int _Score(string termo, TutorialInfo t)
        {
            int score = 0;
            var titulo = t.Titulo.ToLowerInvariant();
            // An exact title also passes StartsWith and Contains, so it always collects all three
            // title bonuses.
            if (titulo == termo)              score += 100;
            if (titulo.StartsWith(termo))     score += 50;
            if (titulo.Contains(termo))       score += 30;
            if (t.Descricao.ToLowerInvariant().Contains(termo)) score += 10;
            // Each matching tag adds 15 on its own, so two matching tags add 30, more than a
            // description hit.
            foreach (var tag in t.Tags)
                if (tag.ToLowerInvariant().Contains(termo)) score += 15;
            return score;
        }

        /// <summary>
        /// Unlike _Score, the tiers are exclusive and only the question text counts: exact 100,
        /// prefix 50, substring 25, otherwise 0, which drops the FAQ from the results.
        /// </summary>
        private static int _ScoreFAQ(string termo, FAQInfo f)
        {
            var perg = f.Pergunta.ToLowerInvariant();
            if (perg == termo) return 100;
            if (perg.StartsWith(termo)) return 50;
            if (perg.Contains(termo)) return 25;
            return 0;
        }

        /// <summary>
        /// Small bold caption that heads a group; it has no click handler.
        /// </summary>
        private TextBlock _GrupoLabel(string nome)
        {
            return new TextBlock
            {
                Text        = nome,
                FontSize    = 10,
                FontWeight  = FontWeights.Bold,
                Foreground  = ArtemisTheme.TextoDicaBrush,
                Margin      = new Thickness(10, 10, 10, 4),
            };
        }

        /// <summary>
        /// Builds a tutorial row: title and description stacked on the left, duration in minutes on
        /// the right. The single-line description is cut with an ellipsis.
        /// </summary>
        private Border _ItemTutorial(TutorialInfo t)
        {
            var bd = new Border
            {
                Background   = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 8, 10, 8),
                Cursor       = Cursors.Hand,
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text       = "▢  " + t.Titulo,
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });
            sp.Children.Add(new TextBlock
            {
                Text       = t.Descricao,
                FontSize   = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin     = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(sp, 0);
            grid.Children.Add(sp);
            var tempo = new TextBlock
            {
                Text       = t.DuracaoMin + " min",
                FontSize   = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tempo, 1);
            grid.Children.Add(tempo);
            bd.Child = grid;
            // Hover highlight. Leaving restores Transparent rather than null, so the whole row
            // area keeps receiving mouse events.
            bd.MouseEnter += (s, e) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
            bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            // Closes the popup before raising AbrirTutorial, so the popup is already gone when the
            // handler reacts. The captured t is the tutorial this row was built for.
            bd.MouseLeftButtonUp += (s, e) =>
            {
                _popup.IsOpen = false;
                AbrirTutorial?.Invoke(t);
            };
            return bd;
        }

        /// <summary>
        /// FAQ row with only the question text; clicking closes the popup and raises AbrirFAQ with
        /// that entry.
        /// </summary>
        private Border _ItemFAQ(FAQInfo f)
        {
            var bd = new Border
            {
                Background   = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 8, 10, 8),
                Cursor       = Cursors.Hand,
                Child = new TextBlock
                {
                    // ASCII-safe - simple "?" marker to suggest a question.
                    Text       = "?  " + f.Pergunta,
                    FontSize   = 12,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                },
            };
            bd.MouseEnter += (s, e) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
            bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            bd.MouseLeftButtonUp += (s, e) =>
            {
                _popup.IsOpen = false;
                AbrirFAQ?.Invoke(f);
            };
            return bd;
        }

        /// <summary>
        /// Generic row of icon and caption that runs the supplied action on left-button release.
        /// </summary>
        private Border _ItemAcao(string icone, string texto, Action acao)
        {
            var bd = new Border
            {
                Background   = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 8, 10, 8),
                Cursor       = Cursors.Hand,
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text     = icone,
                FontSize = 14,
                Margin   = new Thickness(0, 0, 8, 0),
            });
            // The accent brush is built from the theme's hex string each time a row is created,
            // instead of reading a shared brush.
            sp.Children.Add(new TextBlock
            {
                Text       = texto,
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentSecundarioHex)),
            });
            bd.Child = sp;
            bd.MouseEnter += (s, e) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
            bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            // This row does not close the popup itself; the action passed in has to do it, as the
            // contact footer's does.
            bd.MouseLeftButtonUp += (s, e) => acao();
            return bd;
        }

        /// <summary>
        /// Handles Escape and Enter only; other keys reach the TextBox unchanged.
        /// </summary>
        private void _OnKeyDown(object sender, KeyEventArgs e)
        {
            // Esc fecha e limpa; Enter aciona o primeiro item da lista
            if (e.Key == Key.Escape)
            {
                _popup.IsOpen = false;
                // Clearing the text also fires TextChanged, which empties the result panel and
                // closes the popup again.
                _input.Text = "";
                return;
            }
            if (e.Key == Key.Enter)
            {
                // Simula o clique no primeiro item clicavel (Border) dos resultados.
                var primeiroItem = _resultados.Children.OfType<Border>().FirstOrDefault();
                // Raises the same routed event the row handlers subscribe to, so Enter behaves
                // like a click on the first Border: it opens the top tutorial, or the top FAQ when
                // no tutorial matched. With the popup closed and no rows, nothing is raised.
                primeiroItem?.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                });
            }
        }
    }
}
