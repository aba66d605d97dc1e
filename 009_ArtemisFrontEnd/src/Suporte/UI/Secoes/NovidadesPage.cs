/*
 * Reads a markdown changelog from the content folder and renders it as a vertical timeline of WPF
 * elements. The constructor builds everything once. _CarregarChangelog parses headings and bullet
 * lines into EntradaChangelog records in file order. _Build shows the first record in a
 * highlighted banner as the current version, then adds one timeline row per record through
 * _EntradaTimeline. Rows are marked new by comparing their version with
 * ProgressoUsuario.UltimaVersaoVista, which is read once at build time, so the page stays as built
 * until it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    public class NovidadesPage
    {
        private readonly IndiceConteudo _indice;
        private readonly StackPanel _root;

        public NovidadesPage(IndiceConteudo indice)
        {
            _indice = indice;
            _root = new StackPanel();
            _Build();
        }

        public UIElement GetContent() { return _root; }

        private void _Build()
        {
            var entradas = _CarregarChangelog();
            // A missing file, a file with no matching heading, or a read failure all give an empty
            // list and end here with only the placeholder message.
            if (entradas.Count == 0)
            {
                _root.Children.Add(new TextBlock { Text = "Sem novidades registradas ainda.", FontSize = 13, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(4, 16, 0, 16) });
                return;
            }

            // The banner uses the first heading in the file, so the newest version has to be
            // listed at the top; no sorting is done.
            var atual = entradas[0];
            var hero = new Border
            {
                Background = ArtemisTheme.AccentSecundarioBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 14, 20, 14),
                Margin = new Thickness(0, 0, 0, 24)
            };
            var heroStack = new StackPanel();
            heroStack.Children.Add(new TextBlock { Text = "\uD83D\uDE80  VERSAO ATUAL · " + atual.Versao, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Opacity = 0.85 });
            heroStack.Children.Add(new TextBlock { Text = "Publicada em " + atual.Data, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) });
            hero.Child = heroStack;
            _root.Children.Add(hero);

            string ultimaVista = ProgressoUsuario.UltimaVersaoVista;
            // Every entry becomes a timeline row, including the one already shown in the banner. A
            // row is flagged new whenever its version string differs from the stored last-seen
            // value. With "v2.0.0" stored, only the "v2.0.0" row lacks the badge.
            foreach (var entr in entradas)
            {
                _root.Children.Add(_EntradaTimeline(entr, entr.Versao != ultimaVista));
            }
        }

        /// <summary>
        /// Builds a two-column row: a 28-pixel rail with a line and a round node, and a content
        /// column with version, date and one line per bullet. eNova gives the node the accent
        /// colour and adds the badge.
        /// </summary>
        private UIElement _EntradaTimeline(EntradaChangelog entr, bool eNova)
        {
            Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid dot = new Grid();
            Border line = new Border { Width = 2, Background = ArtemisTheme.BordaSutilBrush, HorizontalAlignment = HorizontalAlignment.Center };
            dot.Children.Add(line);
            Border node = new Border
            {
                Width = 14, Height = 14,
                CornerRadius = new CornerRadius(7),
                Background = eNova ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.BordaSutilBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0)
            };
            dot.Children.Add(node);
            Grid.SetColumn(dot, 0);
            grid.Children.Add(dot);

            StackPanel content = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            StackPanel versaoRow = new StackPanel { Orientation = Orientation.Horizontal };
            versaoRow.Children.Add(new TextBlock { Text = entr.Versao + "  ·  " + entr.Data, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
            if (eNova)
            {
                Border badge = new Border
                {
                    Background = ArtemisTheme.AccentBrush,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = new TextBlock { Text = "NOVO", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                versaoRow.Children.Add(badge);
            }
            content.Children.Add(versaoRow);

            foreach (var item in entr.Itens)
            {
                StackPanel itemRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                itemRow.Children.Add(new TextBlock { Text = item.Item1, FontSize = 12, Width = 22, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
                // MaxWidth gives the text a width to wrap at, because a horizontal StackPanel
                // measures its children with unlimited width.
                itemRow.Children.Add(new TextBlock { Text = item.Item2, FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 700 });
                content.Children.Add(itemRow);
            }

            Grid.SetColumn(content, 1);
            grid.Children.Add(content);

            return grid;
        }

        /// <summary>
        /// Parses line by line. A heading opens a new entry and closes the previous one, and a "- "
        /// bullet adds an item to the open entry. Every other line is ignored, as is any bullet
        /// before the first heading.
        /// </summary>
        private List<EntradaChangelog> _CarregarChangelog()
        {
            var lista = new List<EntradaChangelog>();
            try
            {
                string caminho = IndiceLoader.CaminhoArquivo("Novidades/changelog.md");
                if (!File.Exists(caminho)) return lista;
                string[] linhas = File.ReadAllLines(caminho, Encoding.UTF8);
                EntradaChangelog atual = null;
                foreach (var linha in linhas)
                {
                    // Matches "## ", a three-part version with an optional leading "v", a hyphen
                    // or em dash, then any text. "## v2.1.0 - primeira entrega" gives Versao
                    // "v2.1.0" and Data "primeira entrega". A two-part version such as "2.1" does
                    // not match and the line is ignored.
                    Match heading = Regex.Match(linha, @"^##\s+(?<v>v?\d+\.\d+\.\d+)\s*[—\-]\s*(?<d>.+)$");
                    if (heading.Success)
                    {
                        // Closing the previous entry here keeps the list in file order; the last
                        // entry is added after the loop.
                        if (atual != null) lista.Add(atual);
                        atual = new EntradaChangelog { Versao = heading.Groups["v"].Value, Data = heading.Groups["d"].Value.Trim() };
                        continue;
                    }
                    if (atual != null && linha.StartsWith("- "))
                    {
                        string texto = linha.Substring(2).TrimStart();
                        string icone = "•";
                        // A recognised leading marker becomes the item's icon and is cut from the
                        // text. Checks stop at the first match, and the default bullet icon is
                        // kept otherwise.
                        if (texto.StartsWith("\uD83C\uDD95")) { icone = "\uD83C\uDD95"; texto = texto.Substring(2).TrimStart(); }
                        else if (texto.StartsWith("\uD83D\uDEE0")) { icone = "\uD83D\uDEE0"; texto = texto.Substring(2).TrimStart(); }
                        else if (texto.StartsWith("\uD83D\uDC1B")) { icone = "\uD83D\uDC1B"; texto = texto.Substring(2).TrimStart(); }
                        else if (texto.StartsWith("✨")) { icone = "✨"; texto = texto.Substring(2).TrimStart(); }
                        else if (texto.StartsWith("⚡")) { icone = "⚡"; texto = texto.Substring(2).TrimStart(); }
                        atual.Itens.Add(new Tuple<string, string>(icone, texto));
                    }
                }
                // The final entry has no later heading to close it, so it is added here.
                if (atual != null) lista.Add(atual);
            }
            catch { }
            // Any exception while reading or parsing is swallowed. Entries completed before it are
            // returned, and the one in progress is dropped.
            return lista;
        }

        /// <summary>
        /// Holds one parsed changelog section. Versao and Data come from the heading as written,
        /// and Itens holds (icon, text) pairs in bullet order.
        /// </summary>
        private class EntradaChangelog
        {
            public string Versao;
            public string Data;
            public List<Tuple<string, string>> Itens = new List<Tuple<string, string>>();
        }
    }
}
