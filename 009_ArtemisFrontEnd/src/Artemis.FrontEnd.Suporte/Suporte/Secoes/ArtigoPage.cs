/*
 * Builds the WPF page for one tutorial. The page has a breadcrumb, a header with info pills, the
 * tutorial's markdown file drawn as WPF elements, a footer for voting and marking the tutorial
 * complete, and cards for related tutorials. The constructor does all the work at once, adding to
 * a single StackPanel in a fixed order. The markdown renderer reads the file one line at a time:
 * each line's prefix picks a block builder, and paragraphs, list items and callouts pass through
 * _AdicionarInline for bold, italic and code spans. Completion state and votes are read from and
 * written to ProgressoUsuario, while navigation and toast messages go through the owning window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.IO;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    /// <summary>
    /// Each instance shows one tutorial and builds its whole element tree when constructed.
    /// </summary>
    public class ArtigoPage
    {
        /// <summary>
        /// The tutorial whose fields fill every section; its Id is also the key for the progress
        /// and vote lookups in ProgressoUsuario.
        /// </summary>
        private readonly TutorialInfo      _t;
        /// <summary>
        /// Index used to turn the tutorial's category Id into a name and to turn related-tutorial
        /// Ids into tutorial entries.
        /// </summary>
        private readonly IndiceConteudo    _indice;
        /// <summary>
        /// Owning window, used for the back navigation, for opening related tutorials and for
        /// showing toast messages.
        /// </summary>
        private readonly CentralSuporteWindow _janela;

        /// <summary>
        /// Single container that every builder appends to, so the order of its Children is the
        /// top-to-bottom order on screen.
        /// </summary>
        private readonly StackPanel _root;

        /// <summary>
        /// Construction is synchronous and includes reading the markdown file from disk, so
        /// creating the page costs file I/O on the calling thread.
        /// </summary>
        public ArtigoPage(TutorialInfo t, IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _t       = t;
            _indice  = indice;
            _janela  = janela;
            _root    = new StackPanel();
            // Called only after all fields are assigned, because every builder reads _t, _indice
            // or _janela.
            _Build();
        }

        /// <summary>
        /// Returns the same panel built in the constructor; it is never rebuilt, so the header
        /// pills and footer buttons show the progress state as it was at construction.
        /// </summary>
        public UIElement GetContent() => _root;

        /// <summary>
        /// The two separators frame the article body. _RenderMarkdown appends straight to _root
        /// instead of returning an element, so it must run between them.
        /// </summary>
        private void _Build()
        {
            _root.Children.Add(_Breadcrumb());
            _root.Children.Add(_Header());
            _root.Children.Add(_Separador());
            // Returns the file text or a fixed placeholder; if the file exists but is empty, the
            // body between the two separators stays empty.
            var md = _CarregarMd();
            _RenderMarkdown(md);
            _root.Children.Add(_Separador());
            _root.Children.Add(_Rodape());
            _root.Children.Add(_Relacionados());
        }

        // ─────────────────────────────────
        // HEADER
        // ─────────────────────────────────

        private UIElement _Breadcrumb()
        {
            // Horizontal row holding the rounded back pill and, when the category is found, a
            // "category / title" trail.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            var voltar = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(16),
                Padding         = new Thickness(12,5,14,5),
                Cursor          = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            voltar.Child = new TextBlock { Text = "‹  Voltar a biblioteca", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoCorpoBrush };
            // Clicking the back pill asks the window to open its "biblioteca" section.
            voltar.MouseLeftButtonUp += (s,e) => _janela._AbrirSecao("biblioteca");
            panel.Children.Add(voltar);

            // Takes the first category whose Id matches; if none matches, the trail text is left
            // out and only the back pill appears.
            var cat = _indice.Categorias.FirstOrDefault(c => c.Id == _t.Categoria);
            if (cat != null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text                = "    /    " + cat.Nome + "    /    " + _t.Titulo,
                    FontSize            = 11,
                    Foreground          = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment   = VerticalAlignment.Center
                });
            }
            return panel;
        }

        /// <summary>
        /// Stacks the title and description above a horizontal row of info pills (duration, level,
        /// optional category, optional completion badge).
        /// </summary>
        private UIElement _Header()
        {
            var panel = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = _t.Titulo, FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush },
                    new TextBlock { Text = _t.Descricao, FontSize = 14, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 6, 0, 14) }
                }
            };

            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            meta.Children.Add(_MetaPill("⏱ " + _t.DuracaoMin + " min"));
            meta.Children.Add(_MetaPill("○ " + _t.Nivel));

            // Same lookup as in the breadcrumb; an unknown category simply drops its pill.
            var cat = _indice.Categorias.FirstOrDefault(c => c.Id == _t.Categoria);
            if (cat != null)
            {
                meta.Children.Add(_MetaPill("📚 " + cat.Nome));
            }
            // Completion is read once here, so this badge does not appear after a later click on
            // the footer button, because this page is not rebuilt.
            if (ProgressoUsuario.TutorialConcluido(_t.Id))
            {
                meta.Children.Add(_MetaPillOk("✓ Concluido"));
            }

            panel.Children.Add(meta);
            return panel;
        }

        /// <summary>
        /// Neutral rounded pill; the right margin of 8 spaces adjacent pills in the horizontal row.
        /// </summary>
        private Border _MetaPill(string txt)
        {
            return new Border
            {
                Background       = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush      = ArtemisTheme.BordaSutilBrush,
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(12),
                Padding          = new Thickness(10,4,10,4),
                Margin           = new Thickness(0,0,8,0),
                Child            = new TextBlock { Text = txt, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush }
            };
        }

        /// <summary>
        /// Same shape as _MetaPill but uses the "OK" status brushes for the fill, border and bold
        /// text.
        /// </summary>
        private Border _MetaPillOk(string txt)
        {
            return new Border
            {
                Background       = ArtemisTheme.StatusOkFundoBrush,
                BorderBrush      = ArtemisTheme.StatusOkTextoBrush,
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(12),
                Padding          = new Thickness(10,4,10,4),
                Margin           = new Thickness(0,0,8,0),
                Child            = new TextBlock { Text = txt, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.StatusOkTextoBrush }
            };
        }

        // ─────────────────────────────────
        // LEITURA DO MARKDOWN
        // ─────────────────────────────────

        private string _CarregarMd()
        {
            // Any exception from resolving the path or reading the file is swallowed. A file that
            // is missing and a file that cannot be read both end in the placeholder below.
            try
            {
                var caminho = IndiceLoader.CaminhoArquivo(_t.ArquivoMd);
                if (File.Exists(caminho))
                    return File.ReadAllText(caminho, System.Text.Encoding.UTF8);
            }
            catch { }
            // The placeholder is itself markdown, so it renders through the normal path as one H2
            // heading followed by one paragraph.
            return "## Conteudo em preparacao\n\nEste tutorial sera publicado em breve. Enquanto isso, sinta-se a vontade para entrar em contato com a equipe se precisar de ajuda.";
        }

        /// <summary>
        /// Loop driven by an index: every branch must advance i. The branches for code fences and
        /// lists take in all of their own lines before returning to the loop.
        /// </summary>
        private void _RenderMarkdown(string md)
        {
            if (string.IsNullOrEmpty(md)) return;
            // Converts CRLF to LF before splitting, so lines carry no trailing '\r'. A stray '\r'
            // would make EndsWith(")") fail for images and would end up in heading text.
            var linhas = md.Replace("\r\n","\n").Split('\n');
            int i = 0;
            while (i < linhas.Length)
            {
                var linha = linhas[i];

                // Checked first so that headings, lists and other markers inside a fence are kept
                // as code. Any text after the opening ``` on the same line is ignored.
                if (linha.StartsWith("```"))
                {
                    var code = new System.Text.StringBuilder();
                    i++;
                    // Copies lines word for word, without inline formatting, until the next line
                    // that starts with ```. With no closing fence, the block runs to the end of
                    // the document.
                    while (i < linhas.Length && !linhas[i].StartsWith("```"))
                    {
                        code.AppendLine(linhas[i]);
                        i++;
                    }
                    _root.Children.Add(_BlocoCodigo(code.ToString()));
                    // Steps past the closing fence; if there was none, i goes beyond the end and
                    // the outer loop condition stops the loop.
                    i++;
                }
                else if (linha.StartsWith("### "))
                {
                    // Substring(4) removes "### "; heading text gets no inline formatting, so
                    // asterisks or backticks appear literally.
                    _root.Children.Add(_H3(linha.Substring(4)));
                    i++;
                }
                else if (linha.StartsWith("## "))
                {
                    _root.Children.Add(_H2(linha.Substring(3)));
                    i++;
                }
                else if (linha.StartsWith("# "))
                {
                    _root.Children.Add(_H1(linha.Substring(2)));
                    i++;
                }
                else if (linha.StartsWith("---"))
                {
                    // Any line that begins with three dashes becomes a separator, including "----"
                    // or "---text"; the rest of the line is dropped.
                    _root.Children.Add(_Separador());
                    i++;
                }
                else if (linha.StartsWith("> "))
                {
                    // Each "> " line becomes its own callout, so consecutive quote lines give
                    // stacked callouts; a bare ">" with no space falls through to a paragraph.
                    _root.Children.Add(_Callout(linha.Substring(2)));
                    i++;
                }
                else if (linha.StartsWith("- ") || linha.StartsWith("* "))
                {
                    // Collects the consecutive lines that start with "- " or "* " into one list,
                    // even if the markers are mixed. A blank or indented line ends the run, and
                    // indented items become paragraphs.
                    var itens = new List<string>();
                    while (i < linhas.Length && (linhas[i].StartsWith("- ") || linhas[i].StartsWith("* ")))
                    {
                        itens.Add(linhas[i].Substring(2));
                        i++;
                    }
                    _root.Children.Add(_Lista(itens, false));
                }
                else if (Regex.IsMatch(linha, @"^\d+\.\s"))
                {
                    var itens = new List<string>();
                    // The source numbers are thrown away and _Lista renumbers from 1, so "3. a"
                    // and "7. b" show as "1." and "2.".
                    while (i < linhas.Length && Regex.IsMatch(linhas[i], @"^\d+\.\s"))
                    {
                        // Group 1 captures everything after the single whitespace character that
                        // follows the dot.
                        var m = Regex.Match(linhas[i], @"^\d+\.\s(.*)");
                        itens.Add(m.Groups[1].Value);
                        i++;
                    }
                    _root.Children.Add(_Lista(itens, true));
                }
                else
                {
                    // Detecta linha standalone de imagem markdown: ![alt](caminho)
                    if (linha.StartsWith("![") && linha.Contains("](") && linha.EndsWith(")"))
                    {
                        // Anchored pattern: the alt text cannot contain ']' and the path cannot
                        // contain ')'. A path with parentheses fails the match, and the raw line
                        // is then shown as a paragraph.
                        var m = Regex.Match(linha, @"^!\[(?<alt>[^\]]*)\]\((?<src>[^\)]+)\)$");
                        if (m.Success)
                        {
                            var img = _Imagem(m.Groups["src"].Value, m.Groups["alt"].Value);
                            // If _Imagem returns null (file missing or not loadable), nothing is
                            // shown, but the line is still consumed by the continue below.
                            if (img != null) _root.Children.Add(img);
                            i++;
                            continue;
                        }
                    }

                    // Blank lines add no element, because the spacing comes from the block
                    // margins. Each non-blank line is a separate paragraph: consecutive text lines
                    // are not joined.
                    if (!string.IsNullOrWhiteSpace(linha))
                    {
                        _root.Children.Add(_Paragrafo(linha));
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Top-level heading in 22pt; the three heading builders differ only in size, margin and,
        /// for H3, the accent color.
        /// </summary>
        private TextBlock _H1(string txt)
        {
            return new TextBlock
            {
                Text        = txt,
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 22,
                FontWeight  = FontWeights.SemiBold,
                Foreground  = ArtemisTheme.TextoTituloBrush,
                Margin      = new Thickness(0,16,0,8)
            };
        }

        private TextBlock _H2(string txt)
        {
            return new TextBlock
            {
                Text        = txt,
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 17,
                FontWeight  = FontWeights.SemiBold,
                Foreground  = ArtemisTheme.TextoTituloBrush,
                Margin      = new Thickness(0,18,0,6)
            };
        }

        private TextBlock _H3(string txt)
        {
            return new TextBlock
            {
                Text        = txt,
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 14,
                FontWeight  = FontWeights.SemiBold,
                Foreground  = ArtemisTheme.AccentSecundarioBrush,
                Margin      = new Thickness(0,12,0,4)
            };
        }

        /// <summary>
        /// A fixed 21-unit line height with BlockLineHeight keeps wrapped lines evenly spaced, even
        /// when inline code runs use a different font.
        /// </summary>
        private TextBlock _Paragrafo(string txt)
        {
            var tb = new TextBlock
            {
                FontFamily  = new FontFamily("Segoe UI"),
                FontSize    = 13,
                Foreground  = ArtemisTheme.TextoCorpoBrush,
                TextWrapping= TextWrapping.Wrap,
                Margin      = new Thickness(0, 4, 0, 4),
                LineHeight  = 21,
                LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight
            };
            _AdicionarInline(tb.Inlines, txt);
            return tb;
        }

        /// <summary>
        /// Each item is a two-column grid: a 26-wide column with the marker right-aligned, and a
        /// star column where the text wraps.
        /// </summary>
        private StackPanel _Lista(List<string> itens, bool numerada)
        {
            var panel = new StackPanel { Margin = new Thickness(8, 6, 0, 6) };
            for (int i = 0; i < itens.Count; i++)
            {
                var linha = new Grid();
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.Margin = new Thickness(0, 2, 0, 2);

                // Numbered lists show i+1 followed by a dot, so numbering always starts at 1;
                // bullet lists show a bold dot.
                var num = new TextBlock
                {
                    Text              = numerada ? (i+1) + "." : "•",
                    FontSize          = 13,
                    FontWeight        = numerada ? FontWeights.SemiBold : FontWeights.Bold,
                    Foreground        = ArtemisTheme.AccentSecundarioBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin            = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(num, 0);
                linha.Children.Add(num);

                var txt = new TextBlock
                {
                    FontFamily  = new FontFamily("Segoe UI"),
                    FontSize    = 13,
                    Foreground  = ArtemisTheme.TextoCorpoBrush,
                    TextWrapping= TextWrapping.Wrap
                };
                _AdicionarInline(txt.Inlines, itens[i]);
                Grid.SetColumn(txt, 1);
                linha.Children.Add(txt);

                panel.Children.Add(linha);
            }
            return panel;
        }

        /// <summary>
        /// Uses a borderless read-only TextBox rather than a TextBlock, so the code can be selected
        /// and copied; with NoWrap, long lines are not wrapped.
        /// </summary>
        private Border _BlocoCodigo(string codigo)
        {
            var border = new Border
            {
                Background      = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush     = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14,10,14,10),
                Margin          = new Thickness(0,8,0,8)
            };
            // TrimEnd removes the newline that AppendLine added after the last code line, so the
            // box has no empty last line.
            border.Child = new TextBox
            {
                Text                = codigo.TrimEnd('\n', '\r'),
                FontFamily          = new FontFamily("Consolas, Cascadia Mono, monospace"),
                FontSize            = 12,
                Foreground          = ArtemisTheme.TextoCorpoBrush,
                Background          = System.Windows.Media.Brushes.Transparent,
                BorderThickness     = new Thickness(0),
                IsReadOnly          = true,
                AcceptsReturn       = true,
                TextWrapping        = TextWrapping.NoWrap
            };
            return border;
        }

        /// <summary>
        /// The start of the text picks the variant. "⚠" or "AVISO" gives the warning style with the
        /// error brushes, "✓" or "OK" gives the success style, and anything else gives the 💡 accent
        /// style.
        /// </summary>
        private Border _Callout(string txt)
        {
            string icone = "💡";
            Brush cor = ArtemisTheme.AccentSecundarioBrush;
            Brush fundoCallout = ArtemisTheme.BotaoOutlineFundoSutilBrush;
            // Example: "AVISO: desligue" gets the warning style but keeps its "AVISO:" prefix,
            // because only a leading icon is removed further down.
            if (txt.StartsWith("⚠") || txt.StartsWith("AVISO") || txt.StartsWith("AVISO:"))
            {
                icone = "⚠";
                cor   = ArtemisTheme.StatusErroTextoBrush;
                fundoCallout = ArtemisTheme.StatusErroFundoBrush;
            }
            else if (txt.StartsWith("✓") || txt.StartsWith("OK"))
            {
                icone = "✓";
                cor   = ArtemisTheme.StatusOkTextoBrush;
                fundoCallout = ArtemisTheme.StatusOkFundoBrush;
            }

            // BorderThickness is 0, so BorderBrush does not show; the colored stripe in the grid
            // draws the accent instead.
            var border = new Border
            {
                Background      = fundoCallout,
                BorderBrush     = cor,
                BorderThickness = new Thickness(0),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14,10,14,10),
                Margin          = new Thickness(0,8,0,8)
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The negative margin equals the border padding and cancels it, so the 3-wide stripe
            // reaches the rounded edges; the children's own margins put the inner spacing back.
            g.Margin = new Thickness(-14,-10,-14,-10);

            // Faixa lateral colorida
            var faixa = new Border { Background = cor };
            Grid.SetColumn(faixa, 0);
            g.Children.Add(faixa);

            // Icone
            var iconTb = new TextBlock
            {
                Text              = icone,
                FontSize          = 14,
                Foreground        = cor,
                Margin            = new Thickness(10, 10, 0, 10),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconTb, 1);
            g.Children.Add(iconTb);

            // Texto
            var conteudo = new TextBlock
            {
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 12,
                Foreground   = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(6, 10, 14, 10)
            };
            // Uses icon.Length rather than 1 because "💡" takes two UTF-16 chars; "⚠ Cuidado"
            // becomes "Cuidado".
            if (txt.StartsWith(icone)) txt = txt.Substring(icone.Length).TrimStart();
            _AdicionarInline(conteudo.Inlines, txt);
            Grid.SetColumn(conteudo, 2);
            g.Children.Add(conteudo);

            border.Child = g;
            return border;
        }

        /// <summary>
        /// Resolves the image path the same way as the markdown file; returns null when the file is
        /// missing or loading throws, and the caller then skips the image.
        /// </summary>
        private UIElement _Imagem(string src, string alt)
        {
            try
            {
                var caminho = IndiceLoader.CaminhoArquivo(src);
                if (!File.Exists(caminho)) return null;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not kept open
                // afterwards; freezing makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(caminho, UriKind.Absolute);
                bmp.EndInit();
                if (bmp.CanFreeze) bmp.Freeze();

                return new Border
                {
                    BorderBrush     = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Padding         = new Thickness(0),
                    Margin          = new Thickness(0,10,0,12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds    = true,
                    Child = new Image
                    {
                        Source  = bmp,
                        MaxWidth = 720,
                        Stretch = Stretch.Uniform
                    }
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One-unit-high line with 18 units of space above and below; used around the article body
        /// and for "---" lines.
        /// </summary>
        private Border _Separador()
        {
            return new Border
            {
                Height     = 1,
                Background = ArtemisTheme.BordaSutilBrush,
                Margin     = new Thickness(0,18,0,18)
            };
        }

        // Renderiza negrito (**), itálico (*) e inline code (`)
        private void _AdicionarInline(InlineCollection col, string texto)
        {
            // "**" comes before "*" in the alternation, so "**x**" becomes bold rather than
            // italic. A token cannot contain its own delimiter, so spans do not nest, and a lone
            // delimiter stays as literal text.
            var regex = new Regex(@"(\*\*[^\*]+\*\*|\*[^\*]+\*|`[^`]+`)");
            int pos = 0;
            // Example: "Use **F5** ou `npm start`" becomes the plain run "Use ", a bold "F5", the
            // plain run " ou " and a code run "npm start".
            foreach (Match m in regex.Matches(texto))
            {
                // Adds the plain text between the previous match and this one as a normal run.
                if (m.Index > pos) col.Add(new Run(texto.Substring(pos, m.Index - pos)));
                var tok = m.Value;
                if (tok.StartsWith("**"))
                {
                    // Trim('*') removes every leading and trailing asterisk, which leaves only the
                    // inner text of the bold span.
                    col.Add(new Run(tok.Trim('*')) { FontWeight = FontWeights.SemiBold });
                }
                else if (tok.StartsWith("*"))
                {
                    col.Add(new Run(tok.Trim('*')) { FontStyle = FontStyles.Italic });
                }
                else if (tok.StartsWith("`"))
                {
                    var run = new Run(tok.Trim('`'))
                    {
                        FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
                        Background = ArtemisTheme.BordaSutilBrush,
                        Foreground = ArtemisTheme.AccentSecundarioBrush
                    };
                    col.Add(run);
                }
                // Moves past the token so that the next gap starts right after it.
                pos = m.Index + m.Length;
            }
            // Adds any text after the last match; with no matches at all, this adds the whole
            // string as one run.
            if (pos < texto.Length) col.Add(new Run(texto.Substring(pos)));
        }

        // ─────────────────────────────────
        // RODAPÉ — votação + concluir
        // ─────────────────────────────────

        private UIElement _Rodape()
        {
            var panel = new Border
            {
                Background      = ArtemisTheme.FundoSecaoSutilBrush,
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(18,14,18,14),
                Margin          = new Thickness(0,6,0,6)
            };

            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var esquerda = new StackPanel();
            esquerda.Children.Add(new TextBlock
            {
                Text       = "Foi util?",
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush
            });
            var voto = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,8,0,0) };
            voto.Children.Add(_BotaoVoto("👍 Sim", 1));
            voto.Children.Add(_BotaoVoto("👎 Nao", -1));
            esquerda.Children.Add(voto);
            Grid.SetColumn(esquerda, 0);
            linha.Children.Add(esquerda);

            // Read once when the footer is built; the initial color and label of the button come
            // from this value.
            bool concluido = ProgressoUsuario.TutorialConcluido(_t.Id);
            var btnConcluir = new Border
            {
                Background       = concluido ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush,
                CornerRadius     = new CornerRadius(20),
                Padding          = new Thickness(18,8,18,8),
                Cursor           = System.Windows.Input.Cursors.Hand,
                VerticalAlignment= VerticalAlignment.Center
            };
            btnConcluir.Child = new TextBlock
            {
                Text       = concluido ? "✓ Marcado como concluido" : "Marcar como concluido",
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            };
            // On click, records completion, shows a toast and changes the button's color and label
            // in place. The cast relies on Child being the TextBlock set just above.
            btnConcluir.MouseLeftButtonUp += (s,e) =>
            {
                ProgressoUsuario.MarcarTutorialConcluido(_t.Id);
                _janela.MostrarToast("Tutorial concluido. +1 progresso na trilha.", "✓");
                btnConcluir.Background = ArtemisTheme.StatusOkTextoBrush;
                ((TextBlock)btnConcluir.Child).Text = "✓ Marcado como concluido";
            };
            Grid.SetColumn(btnConcluir, 1);
            linha.Children.Add(btnConcluir);

            panel.Child = linha;
            return panel;
        }

        /// <summary>
        /// A vote button is highlighted when the stored vote for this tutorial equals its own
        /// value, 1 for yes or -1 for no.
        /// </summary>
        private Border _BotaoVoto(string texto, int voto)
        {
            bool ativo = ProgressoUsuario.VotoTutorial(_t.Id) == voto;
            var b = new Border
            {
                Background      = ativo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(18),
                Padding         = new Thickness(14,6,14,6),
                Margin          = new Thickness(0,0,8,0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            b.Child = new TextBlock
            {
                Text       = texto,
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ativo ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoCorpoBrush
            };
            // Records this button's value as the vote and shows a toast; the highlight colors were
            // computed when the button was created.
            b.MouseLeftButtonUp += (s,e) =>
            {
                ProgressoUsuario.VotarTutorial(_t.Id, voto);
                _janela.MostrarToast("Voto registrado. Obrigado!", "★");
            };
            return b;
        }

        /// <summary>
        /// With no related Ids, returns a 30-unit empty spacer so the page still has room at the
        /// bottom.
        /// </summary>
        private UIElement _Relacionados()
        {
            if (_t.Relacionados == null || _t.Relacionados.Count == 0)
                return new Border { Height = 30 };

            var panel = new StackPanel { Margin = new Thickness(0, 20, 0, 20) };
            panel.Children.Add(new TextBlock
            {
                Text       = "TUTORIAIS RELACIONADOS",
                FontSize   = 10,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new Thickness(0,0,0,10)
            });

            var wrap = new WrapPanel();
            // Cards follow the order of _t.Relacionados; an Id with no match in the index is
            // skipped without any message.
            foreach (var idRel in _t.Relacionados)
            {
                var rel = _indice.Tutoriais.FirstOrDefault(x => x.Id == idRel);
                if (rel == null) continue;
                // The click handler captures this card's own tutorial entry.
                var capt = rel;

                var b = new Border
                {
                    Width            = 260,
                    Height           = 70,
                    Margin           = new Thickness(0,0,12,12),
                    CornerRadius     = new CornerRadius(8),
                    Background       = ArtemisTheme.FundoCardBrush,
                    BorderBrush      = ArtemisTheme.BordaSutilBrush,
                    BorderThickness  = new Thickness(1),
                    Padding          = new Thickness(14,10,14,10),
                    Cursor           = System.Windows.Input.Cursors.Hand
                };
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(new TextBlock { Text = "▢  " + rel.Titulo, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
                stack.Children.Add(new TextBlock { Text = rel.DuracaoMin + " min  •  " + rel.Nivel, FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0,4,0,0) });
                b.Child = stack;
                // Clicking a card asks the window to open the related tutorial.
                b.MouseLeftButtonUp += (s,e) => _janela.AbrirTutorial(capt);
                wrap.Children.Add(b);
            }
            panel.Children.Add(wrap);
            return panel;
        }
    }
}
