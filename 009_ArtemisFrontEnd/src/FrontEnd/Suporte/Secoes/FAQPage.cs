/*
 * Builds a searchable FAQ list, filtered by category, in which each question is an expandable card
 * showing its answer and two vote buttons. The constructor first loads answer texts from a
 * markdown file, keyed by heading, then builds the search box, category chips and list host and
 * renders once. Each search keystroke or chip click calls _Renderizar, which rebuilds every card
 * from the index and refills the two id-keyed dictionaries that _FecharTodos and FocarFAQ work on.
 * Opening any card first collapses all others, so at most one answer body is visible at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    /// <summary>
    /// Holds the page's controls and filter state. The root panel is created once and kept, while
    /// only the list host's children are replaced on each render.
    /// </summary>
    public class FAQPage
    {
        private readonly IndiceConteudo _indice;
        private readonly CentralSuporteWindow _janela;
        private readonly StackPanel _root;
        private TextBox _busca;
        private StackPanel _listaHost;
        /// <summary>
        /// Maps a markdown heading text to its answer body. It is filled once in the constructor
        /// and is not cleared when the list re-renders.
        /// </summary>
        private readonly Dictionary<string, string> _respostas = new Dictionary<string, string>();
        /// <summary>
        /// These two dictionaries hold only the cards currently rendered, keyed by FAQ Id. A
        /// duplicate Id keeps the card added last.
        /// </summary>
        private readonly Dictionary<string, Border> _accordionItems = new Dictionary<string, Border>();
        private readonly Dictionary<string, StackPanel> _accordionBodies = new Dictionary<string, StackPanel>();
        /// <summary>
        /// "_todas" means no category filter. It is also the id of the first chip.
        /// </summary>
        private string _categoriaAtiva = "_todas";

        public FAQPage(IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _indice = indice;
            _janela = janela;
            _root = new StackPanel();
            // Answers must be loaded before _Build, because _Build renders immediately and each
            // card reads _respostas while it is created. In the other order the first render would
            // show the placeholder everywhere.
            _CarregarRespostas();
            _Build();
        }

        /// <summary>
        /// Returns the same panel on every call.
        /// </summary>
        public UIElement GetContent() => _root;

        /// <summary>
        /// Works only when faqId is among the cards the current search and category filter left
        /// visible. Otherwise nothing happens.
        /// </summary>
        public void FocarFAQ(string faqId)
        {
            if (_accordionItems.TryGetValue(faqId, out var item))
                _ExpandirFAQ(faqId);
        }

        private void _Build()
        {
            var buscaBorda = new Border
            {
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var buscaGrid = new Grid();
            buscaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buscaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            buscaGrid.Children.Add(new TextBlock
            {
                Text = "🔍",
                FontSize = 13,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            _busca = new TextBox
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = ArtemisTheme.InputTextoBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Every change to the text rebuilds the whole list, which discards any open card.
            _busca.TextChanged += (s, e) => _Renderizar();
            Grid.SetColumn(_busca, 1);
            buscaGrid.Children.Add(_busca);

            buscaBorda.Child = buscaGrid;
            _root.Children.Add(buscaBorda);

            var chipsWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
            _root.Children.Add(chipsWrap);

            _MontarChipsCategoria(chipsWrap);

            _listaHost = new StackPanel();
            _root.Children.Add(_listaHost);

            _Renderizar();
        }

        private void _MontarChipsCategoria(WrapPanel host)
        {
            // The "Todas" chip comes first and uses one fixed colour for both shades. It is
            // followed by one chip per index category, in index order.
            var chips = new List<(string id, string nome, string cor1, string cor2)>
            {
                ("_todas", "Todas", "#7355C8", "#7355C8")
            };
            foreach (var cat in _indice.Categorias)
                chips.Add((cat.Id, cat.Nome, cat.CorClaro, cat.CorEscuro));

            foreach (var chip in chips)
            {
                var catInfo = new CategoriaInfo { Id = chip.Item1, Nome = chip.Item2, CorClaro = chip.Item3, CorEscuro = chip.Item4 };
                // The second argument is true only for the "_todas" chip, which matches the
                // initial value of _categoriaAtiva.
                var control = new ChipCategoriaControl(catInfo, chip.Item1 == "_todas");
                control.Clicado += id =>
                {
                    _categoriaAtiva = id;
                    // Marks as active only the chip whose CategoriaId equals the clicked id, and
                    // clears the others.
                    foreach (var c in host.Children.OfType<ChipCategoriaControl>())
                        c.Ativo = c.CategoriaId == id;
                    _Renderizar();
                };
                host.Children.Add(control);
            }
        }

        private void _Renderizar()
        {
            _listaHost.Children.Clear();
            _accordionItems.Clear();
            _accordionBodies.Clear();

            // For example, "  Senha " becomes "senha". An empty term matches every question.
            string termo = (_busca.Text ?? "").Trim().ToLowerInvariant();

            // Keeps entries whose category matches the active one, or all entries under "_todas",
            // and whose question text contains the term when both are lowercased. Answers are not
            // searched. The most-voted entries come first.
            var filtrados = _indice.FAQ
                .Where(f => (_categoriaAtiva == "_todas" || f.Categoria == _categoriaAtiva)
                         && (termo.Length == 0 || f.Pergunta.ToLowerInvariant().Contains(termo)))
                .OrderByDescending(f => f.Uteis)
                .ToList();

            // With no matches the dictionaries stay empty, so FocarFAQ does nothing until the
            // filters change.
            if (filtrados.Count == 0)
            {
                _listaHost.Children.Add(new TextBlock
                {
                    Text = "Nenhuma pergunta encontrada com esses filtros.",
                    FontSize = 13,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(4, 20, 0, 20)
                });
                return;
            }

            foreach (var f in filtrados)
                _listaHost.Children.Add(_AccordionItem(f));
        }

        private Border _AccordionItem(FAQInfo f)
        {
            var bd = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(0)
            };

            var container = new StackPanel();
            bd.Child = container;

            var header = new Border
            {
                Padding = new Thickness(18, 14, 18, 14),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var seta = new TextBlock
            {
                Text = "▶",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(seta);

            var perg = new TextBlock
            {
                Text = f.Pergunta,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(perg, 1);
            headerGrid.Children.Add(perg);

            var uteis = new TextBlock
            {
                Text = f.Uteis + " uteis",
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(uteis, 2);
            headerGrid.Children.Add(uteis);

            header.Child = headerGrid;
            container.Children.Add(header);

            // The body starts collapsed, and only the header's click handler, _ExpandirFAQ and
            // _FecharTodos change its visibility.
            var body = new StackPanel { Margin = new Thickness(46, 0, 18, 16), Visibility = Visibility.Collapsed };
            string resposta;
            // f.Ancora must equal a trimmed heading from the markdown file exactly, or the
            // placeholder text is shown.
            resposta = _respostas.TryGetValue(f.Ancora, out var r) ? r : "Resposta em preparacao.";

            body.Children.Add(new TextBlock
            {
                Text = resposta,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            });

            var votoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var fCapturado = f;
            votoRow.Children.Add(_BotaoVoto("👍 Util", 1, fCapturado));
            votoRow.Children.Add(_BotaoVoto("👎 Nao util", -1, fCapturado));

            body.Children.Add(votoRow);

            container.Children.Add(body);

            // The open state is read before _FecharTodos collapses everything. A click on an open
            // card therefore leaves it closed, and a click on a closed card opens only that one.
            header.MouseLeftButtonUp += (s, e) =>
            {
                bool wasOpen = body.Visibility == Visibility.Visible;
                _FecharTodos();
                if (!wasOpen)
                {
                    body.Visibility = Visibility.Visible;
                    seta.Text = "▼";
                    bd.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                }
                else
                {
                    seta.Text = "▶";
                    bd.BorderBrush = ArtemisTheme.BordaSutilBrush;
                }
            };

            _accordionItems[f.Id] = bd;
            _accordionBodies[f.Id] = body;
            return bd;
        }

        private void _ExpandirFAQ(string faqId)
        {
            // Only the body's visibility changes here. The arrow and border keep the closed style
            // that _FecharTodos set.
            _FecharTodos();
            if (_accordionBodies.TryGetValue(faqId, out var body))
                body.Visibility = Visibility.Visible;
        }

        private void _FecharTodos()
        {
            foreach (var kv in _accordionBodies)
                kv.Value.Visibility = Visibility.Collapsed;
            foreach (var kv in _accordionItems)
            {
                kv.Value.BorderBrush = ArtemisTheme.BordaSutilBrush;
                // Walks the tree built by _AccordionItem: card Border, then StackPanel, then
                // header Border as the first child, then Grid, then the arrow TextBlock as the
                // first child. If that order changes, the arrow reset is skipped without error.
                if (kv.Value.Child is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is Border hb)
                {
                    if (hb.Child is Grid g && g.Children.Count > 0 && g.Children[0] is TextBlock tb)
                        tb.Text = "▶";
                }
            }
        }

        private Border _BotaoVoto(string texto, int voto, FAQInfo f)
        {
            // The highlight is computed once when the card is built. After a vote it does not
            // change until the next _Renderizar.
            bool ativo = ProgressoUsuario.VotoFAQ(f.Id) == voto;
            var btn = new Border
            {
                Background = ativo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand
            };
            btn.Child = new TextBlock
            {
                Text = texto,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ativo ? Brushes.White : ArtemisTheme.TextoCorpoBrush
            };
            btn.MouseLeftButtonUp += (s, e) =>
            {
                // Stores +1 or -1 for this FAQ Id through ProgressoUsuario.
                ProgressoUsuario.VotarFAQ(f.Id, voto);
                _janela.MostrarToast("Voto registrado.", "★");
            };
            return btn;
        }

        private void _CarregarRespostas()
        {
            try
            {
                string path = IndiceLoader.CaminhoArquivo("FAQ/perguntas.md");
                // If the file is missing, every card shows the placeholder.
                if (!File.Exists(path)) return;
                string md = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // (?m) lets ^ match at every line start, so the text is cut at each line starting
                // with "##" and whitespace. "###" lines are not split, because a "#" follows the
                // "##". For example, "## senha\nUse o link.\n" yields "" and "senha\nUse o
                // link.\n", and the loop then stores _respostas["senha"] = "Use o link.".
                var partes = Regex.Split(md, @"(?m)^##\s+");
                foreach (var p in partes)
                {
                    // Blank parts are skipped, as are headings with no newline after them, such as
                    // a final heading at the end of the file. Text before the first heading is
                    // kept when it has a newline, keyed by its own first line.
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    int nl = p.IndexOf('\n');
                    if (nl < 0) continue;
                    // Trim also removes a trailing '\r' left by Windows line endings. A repeated
                    // heading overwrites the earlier answer.
                    string ancora = p.Substring(0, nl).Trim();
                    string corpo = p.Substring(nl + 1).Trim();
                    _respostas[ancora] = corpo;
                }
            }
            catch { }
        }
    }
}
