/*
 * Builds a borderless, rounded WPF window for browsing a material library: categories on the left,
 * a searchable alphabetical item list on the right, and a header used for dragging and closing.
 * All controls are built in code from the constructor. Two fields, the current category and the
 * search text, drive a full rebuild of the item list whenever either changes. Each row shows a
 * flat color swatch, or in the "Texturas" category a small tiled brush chosen from keywords in the
 * item's texture text. Clicking a row opens a detail dialog, and only when that dialog reports the
 * material was used does this window store it in Selecionado and close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#pragma warning disable CS8618

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de biblioteca de materiais.
    /// Sidebar esquerda com categorias (140px), área direita com itens em rows.
    /// </summary>
    public class BibliotecaMateriaisWindow : Window
    {
        /// <summary>
        /// Null until a row's detail dialog reports that its material was used; a caller reads it
        /// after this window closes, and closing through the header button leaves it null.
        /// </summary>
        public Artemis.Exportar.Sketchfab.MaterialBibliotecaItem? Selecionado { get; private set; }

        /// <summary>
        /// Assigned in _BuildBusca; the null! initializers only silence nullable warnings until the
        /// constructor's build steps assign the real controls.
        /// </summary>
        private TextBox _txtBusca = null!;
        private StackPanel _stkCategorias = null!;
        private StackPanel _stkItens = null!;
        /// <summary>
        /// Category name passed to MaterialBiblioteca.ItensPorCategoria and compared
        /// case-insensitively with each sidebar entry to decide which button is highlighted.
        /// </summary>
        private string _categoriaAtual = "Todos";
        /// <summary>
        /// Empty means no name filter; otherwise it holds the raw search box text, which is lowered
        /// only when filtering.
        /// </summary>
        private string _filtroBusca = "";

        public BibliotecaMateriaisWindow()
        {
            // Every child control and the fields that point to them are created here, so the
            // window is fully populated as soon as it is constructed.
            _MontarJanela();
        }

        private void _MontarJanela()
        {
            Title = "Biblioteca de materiais";
            Width = 540; Height = 540;
            MinWidth = 460; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With no system chrome and a transparent background, the rounded Border built below
            // is the only visible frame. That is why the header supplies its own drag handling and
            // close button. AllowsTransparency must be set before the window is shown, which this
            // constructor path ensures.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.CanResize;
            // Display formatting with ClearType, together with layout rounding, keeps small text
            // and one-pixel borders snapped to device pixels instead of blurred.
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

            // Carrega estilos XAML
            try
            {
                // Wraps the shared style markup in a ResourceDictionary root with the WPF
                // presentation namespace so XamlReader.Parse returns a dictionary. If parsing or
                // the cast fails, the exception is swallowed and the window keeps default control
                // styles.
                var res = (ResourceDictionary)
                    System.Windows.Markup.XamlReader.Parse(
                        "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                        Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml +
                        "</ResourceDictionary>");
                Resources.MergedDictionaries.Add(res);
            }
            catch { /* Carrega silenciosa */ }

            // Scrollbars modernas — finas
            try
            {
                // Replaces the scrollbars of every ScrollViewer in this window with a 10-unit
                // track that has no arrow buttons, only a rounded thumb whose color changes on
                // hover and drag. The page-up and page-down repeat buttons stay in the Track but
                // are invisible, so clicking empty track still pages. IsDirectionReversed keeps
                // the vertical minimum at the top, and the Orientation trigger swaps width and
                // height for horizontal bars.
                const string ScrollbarXaml =
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
                    "                     xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n" +
                    "  <Style x:Key='ScrollThumbModerno' TargetType='Thumb'>\r\n" +
                    "    <Setter Property='OverridesDefaultStyle' Value='True'/>\r\n" +
                    "    <Setter Property='Background' Value='#9CA3AF'/>\r\n" +
                    "    <Setter Property='Template'>\r\n" +
                    "      <Setter.Value>\r\n" +
                    "        <ControlTemplate TargetType='Thumb'>\r\n" +
                    "          <Border x:Name='b' Background='{TemplateBinding Background}' CornerRadius='4' Margin='2'/>\r\n" +
                    "          <ControlTemplate.Triggers>\r\n" +
                    "            <Trigger Property='IsMouseOver' Value='True'>\r\n" +
                    "              <Setter TargetName='b' Property='Background' Value='#7355C8'/>\r\n" +
                    "            </Trigger>\r\n" +
                    "            <Trigger Property='IsDragging' Value='True'>\r\n" +
                    "              <Setter TargetName='b' Property='Background' Value='#5F46AB'/>\r\n" +
                    "            </Trigger>\r\n" +
                    "          </ControlTemplate.Triggers>\r\n" +
                    "        </ControlTemplate>\r\n" +
                    "      </Setter.Value>\r\n" +
                    "    </Setter>\r\n" +
                    "  </Style>\r\n" +
                    "  <Style TargetType='ScrollBar'>\r\n" +
                    "    <Setter Property='Width' Value='10'/>\r\n" +
                    "    <Setter Property='Background' Value='Transparent'/>\r\n" +
                    "    <Setter Property='Template'>\r\n" +
                    "      <Setter.Value>\r\n" +
                    "        <ControlTemplate TargetType='ScrollBar'>\r\n" +
                    "          <Grid Background='Transparent'>\r\n" +
                    "            <Track x:Name='PART_Track' IsDirectionReversed='True'>\r\n" +
                    "              <Track.Thumb><Thumb Style='{StaticResource ScrollThumbModerno}'/></Track.Thumb>\r\n" +
                    "              <Track.IncreaseRepeatButton>\r\n" +
                    "                <RepeatButton Command='ScrollBar.PageDownCommand' Background='Transparent' BorderThickness='0' Opacity='0' Focusable='False'/>\r\n" +
                    "              </Track.IncreaseRepeatButton>\r\n" +
                    "              <Track.DecreaseRepeatButton>\r\n" +
                    "                <RepeatButton Command='ScrollBar.PageUpCommand' Background='Transparent' BorderThickness='0' Opacity='0' Focusable='False'/>\r\n" +
                    "              </Track.DecreaseRepeatButton>\r\n" +
                    "            </Track>\r\n" +
                    "          </Grid>\r\n" +
                    "          <ControlTemplate.Triggers>\r\n" +
                    "            <Trigger Property='Orientation' Value='Horizontal'>\r\n" +
                    "              <Setter Property='Width' Value='Auto'/>\r\n" +
                    "              <Setter Property='Height' Value='10'/>\r\n" +
                    "            </Trigger>\r\n" +
                    "          </ControlTemplate.Triggers>\r\n" +
                    "        </ControlTemplate>\r\n" +
                    "      </Setter.Value>\r\n" +
                    "    </Setter>\r\n" +
                    "  </Style>\r\n" +
                    "</ResourceDictionary>";
                // Merged after the shared dictionary, so for identical keys these scrollbar styles
                // take precedence; a parse failure leaves the earlier styles in place.
                var resScroll = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(ScrollbarXaml);
                Resources.MergedDictionaries.Add(resScroll);
            }
            catch { }

            // The 12-unit corner radius and one-pixel border form the visible window edge, since
            // the window itself is transparent.
            var borda = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoJanelaBrush,
                CornerRadius = new System.Windows.CornerRadius(12),
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
            };

            // Header and search rows take their natural height and the category/list area gets all
            // remaining space, so resizing only grows the lists.
            var stackPai = new Grid();
            stackPai.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // Título
            stackPai.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // Busca
            stackPai.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });  // Conteúdo

            // Header com título + botão fechar
            stackPai.Children.Add(_BuildHeader());

            // Busca embaixo do título
            var busca = _BuildBusca();
            Grid.SetRow(busca, 1);
            stackPai.Children.Add(busca);

            // Conteúdo: sidebar + list
            var conteudo = _BuildBody();
            Grid.SetRow(conteudo, 2);
            stackPai.Children.Add(conteudo);

            borda.Child = stackPai;
            Content = borda;
        }
        private Border _BuildHeader()
        {
            // The top corners reuse the outer border's 12-unit radius so the header background
            // doesn't poke square corners past it.
            var border = new Border
            {
                Padding = new Thickness(20, 14, 14, 12),
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = "Biblioteca de materiais",
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                FontSize = 14, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Closes through the shared title bar helper without touching Selecionado, so the
            // caller sees no selection.
            var btnFechar = Artemis.FrontEnd.Shared.TitleBarButtons.CriarFechar(() => Close());
            Grid.SetColumn(btnFechar, 1);
            grid.Children.Add(btnFechar);
            border.Child = grid;
            // DragMove runs only for a single click with the left button still pressed, so a
            // double click doesn't start a move. The try/catch absorbs the
            // InvalidOperationException that DragMove throws when the button is already released.
            border.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && e.ClickCount == 1) { try { DragMove(); } catch { } } };
            return border;
        }
        private FrameworkElement _BuildBusca()
        {
            // Panel separado logo abaixo do título
            var panelBusca = new Border
            {
                Padding = new Thickness(20, 10, 20, 10),
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1),
            };
            _txtBusca = new TextBox
            {
                MinHeight = 32, Padding = new Thickness(10, 5, 10, 5),
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = "Buscar material...",
            };
            // Every keystroke rebuilds the list, and the category is kept, so search always
            // filters within the current category. The handler uses _stkItens, which is assigned
            // later in _BuildBody, so the box's text must not change before that point.
            _txtBusca.TextChanged += (s, e) =>
            {
                _filtroBusca = _txtBusca.Text ?? "";
                _PopularItens();
            };
            panelBusca.Child = _txtBusca;
            return panelBusca;
        }

        private FrameworkElement _BuildBody()
        {
            // A fixed 140-unit sidebar sits beside a list column that takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(140) },      // Sidebar categorias
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },  // Lista
                },
            };

            // Sidebar
            var scrollCat = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8, 12, 8, 12),
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
            };
            // Filled by _PopularCategorias with one button per library category.
            _stkCategorias = new StackPanel();
            scrollCat.Content = _stkCategorias;
            Grid.SetColumn(scrollCat, 0);
            grid.Children.Add(scrollCat);

            // Lista
            var scrollItens = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12, 10, 8, 12),
            };
            // Holds either the rows built by _PopularItens or the single empty-result message.
            _stkItens = new StackPanel();
            scrollItens.Content = _stkItens;
            Grid.SetColumn(scrollItens, 1);
            grid.Children.Add(scrollItens);

            // Popula
            _PopularCategorias();
            _PopularItens();

            return grid;
        }

        private void _PopularCategorias()
        {
            // The buttons are rebuilt from scratch on each call rather than updated, so the active
            // highlight is simply recomputed by the loop.
            _stkCategorias.Children.Clear();
            foreach (var cat in Artemis.Exportar.Sketchfab.MaterialBiblioteca.Categorias)
            {
                bool ativa = string.Equals(cat, _categoriaAtual, StringComparison.OrdinalIgnoreCase);
                var btn = new Button
                {
                    Content = cat,
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 2),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = ativa ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0x73, 0x55, 0xC8)) : System.Windows.Media.Brushes.Transparent,
                    Foreground = ativa ? Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioBrush : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                    BorderThickness = new Thickness(0),
                    FontSize = 11,
                    FontWeight = ativa ? FontWeights.SemiBold : FontWeights.Normal,
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // Copy of this iteration's category, captured by the click handler so each button
                // sets its own name.
                string capt = cat;
                btn.Click += (s, e) =>
                {
                    // Changing category keeps the current search text; both panels are rebuilt so
                    // the highlight moves and the list reflects the new category.
                    _categoriaAtual = capt;
                    _PopularCategorias();
                    _PopularItens();
                };
                _stkCategorias.Children.Add(btn);
            }
        }

        private void _PopularItens()
        {
            _stkItens.Children.Clear();
            // itens is a lazily evaluated sequence, so the filter and sort below only run when the
            // foreach enumerates it.
            var itens = Artemis.Exportar.Sketchfab.MaterialBiblioteca.ItensPorCategoria(_categoriaAtual);
            if (!string.IsNullOrEmpty(_filtroBusca))
            {
                // The match is a substring test on lowered text. For example, typing "MAD" becomes
                // "mad" and keeps an item named "Madeira Clara", because its lowered name contains
                // "mad".
                string filtro = _filtroBusca.ToLowerInvariant();
                // A null Nome counts as empty, so such an item never matches a non-empty filter
                // but still appears when there is no filter.
                itens = itens.Where(i => (i.Nome ?? "").ToLowerInvariant().Contains(filtro));
            }
            // Ordena alfabeticamente sempre
            itens = itens.OrderBy(i => i.Nome ?? "", StringComparer.OrdinalIgnoreCase);

            // Rows come out sorted by Nome ignoring case, with null names sorted as empty. Because
            // the sequence is lazy there is no cheap emptiness check up front, so counting during
            // the single pass decides whether to show the empty message.
            int count = 0;
            foreach (var item in itens)
            {
                // Each row is built fresh, with its own click handler bound to this item.
                _stkItens.Children.Add(_BuildLinhaItem(item));
                count++;
            }
            if (count == 0)
            {
                // Shown when the category has no items or the search removed them all; it is a
                // plain TextBlock with no click handling.
                _stkItens.Children.Add(new TextBlock
                {
                    Text = "Nenhum material encontrado.",
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                    FontSize = 11, FontStyle = FontStyles.Italic,
                    Margin = new Thickness(4, 4, 0, 0),
                });
            }
        }

        private FrameworkElement _BuildLinhaItem(Artemis.Exportar.Sketchfab.MaterialBibliotecaItem item)
        {
            // The swatch style depends on the selected category, not on the item. Every row under
            // "Texturas" gets a patterned block, and every other category, including the initial
            // one, gets a flat swatch from R, G and B.
            bool textura = string.Equals(_categoriaAtual, "Texturas", StringComparison.OrdinalIgnoreCase);

            var row = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            // The columns hold the swatch or block, the name text filling the leftover width, and
            // two auto-width columns, with the arrow placed in the last.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The texture block is a 56 by 36 rectangle filled by _CriarBrushTextura. Otherwise a
            // 28-unit swatch with corner radius 14 (half its size) renders as a circle.
            if (textura)
            {
                // Bloco com padrão de textura
                var bloco = new Border
                {
                    Width = 56, Height = 36,
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                    Background = _CriarBrushTextura(item),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(bloco, 0);
                grid.Children.Add(bloco);
            }
            else
            {
                // Swatch circular
                var swatch = new Border
                {
                    Width = 28, Height = 28,
                    CornerRadius = new CornerRadius(14),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(item.R, item.G, item.B)),
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(swatch, 0);
                grid.Children.Add(swatch);
            }

            // Texto (titulo + textura)
            var txtPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The name trims with an ellipsis because the star column limits its width; a null
            // Nome shows an empty line.
            txtPanel.Children.Add(new TextBlock
            {
                Text = item.Nome,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The second line appears only in the texture category and only when the item has
            // texture text.
            if (textura && !string.IsNullOrEmpty(item.Textura))
            {
                txtPanel.Children.Add(new TextBlock
                {
                    Text = "Textura: " + item.Textura,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                    FontSize = 10, Margin = new Thickness(0, 1, 0, 0),
                });
            }
            Grid.SetColumn(txtPanel, 1);
            grid.Children.Add(txtPanel);

            // Seta
            var arrow = new TextBlock
            {
                Text = "▸",
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0),
            };
            Grid.SetColumn(arrow, 3);
            grid.Children.Add(arrow);

            row.Child = grid;

            // Handling MouseLeftButtonUp on the Border makes the whole row, padding included, the
            // click target.
            row.MouseLeftButtonUp += (s, e) => _AoClicarItem(item);

            return row;
        }

        /// <summary>
        /// Cria brush com padrão de textura conforme o tipo de textura do item.
        /// </summary>
        private static System.Windows.Media.Brush _CriarBrushTextura(Artemis.Exportar.Sketchfab.MaterialBibliotecaItem item)
        {
            // Both derived colors work per channel. Clara adds 25, clamped at 255, and escura
            // multiplies by 0.78 and truncates. For R, G, B = 200, 120, 240, clara is 225, 145,
            // 255 and escura is 156, 93, 187.
            var baseCor = System.Windows.Media.Color.FromRgb(item.R, item.G, item.B);
            var clara = System.Windows.Media.Color.FromRgb(
                (byte)Math.Min(255, item.R + 25),
                (byte)Math.Min(255, item.G + 25),
                (byte)Math.Min(255, item.B + 25));
            var escura = System.Windows.Media.Color.FromRgb(
                (byte)(item.R * 0.78),
                (byte)(item.G * 0.78),
                (byte)(item.B * 0.78));

            // Keywords are tested in a fixed order and the first match wins, so text containing
            // both "veio" and "polid" gets veins. Stems such as "rugos" cover several word
            // endings. Text matching none of them, including null or empty text, falls back to the
            // polished gradient. Contains here is case-sensitive, hence the lowering first.
            string tex = (item.Textura ?? "").ToLowerInvariant();
            if (tex.Contains("veio"))      return _PatternVeios(baseCor, escura);
            if (tex.Contains("rugos") || tex.Contains("rustic"))  return _PatternRugoso(baseCor, escura, clara);
            if (tex.Contains("escovad"))   return _PatternEscovado(baseCor, clara);
            if (tex.Contains("polid") || tex.Contains("anodizad") || tex.Contains("galvaniz")) return _PatternPolido(baseCor, clara);
            if (tex.Contains("foca"))      return _PatternFosco(baseCor, escura);
            return _PatternPolido(baseCor, clara);
        }

        // ---- Padrões de textura ----

        // Veios: linhas horizontais simples (16x16)
        private static System.Windows.Media.Brush _PatternVeios(System.Windows.Media.Color baseC, System.Windows.Media.Color escura)
        {
            // A 16 by 16 tile with a base fill, then dark strips 0.6 tall at y = 1, 4, 7, 10 and
            // 13, since the loop steps by 3 while below 16.
            var group = new System.Windows.Media.DrawingGroup();
            group.Children.Add(new System.Windows.Media.GeometryDrawing
            {
                Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 16, 16)),
                Brush = new System.Windows.Media.SolidColorBrush(baseC),
            });
            // 5 veios horizontais espaçados
            for (int i = 1; i < 16; i += 3)
            {
                group.Children.Add(new System.Windows.Media.GeometryDrawing
                {
                    Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, i, 16, 0.6)),
                    Brush = new System.Windows.Media.SolidColorBrush(escura),
                });
            }
            // The absolute viewport of the same size makes each tile 16 device-independent units
            // whatever the block's size, and Stretch None keeps the drawing at its own scale
            // inside it.
            return new System.Windows.Media.DrawingBrush(group)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 16, 16),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.None,
            };
        }

        // Rugoso: pontos espalhados (12x12)
        private static System.Windows.Media.Brush _PatternRugoso(System.Windows.Media.Color baseC, System.Windows.Media.Color escura, System.Windows.Media.Color clara)
        {
            var group = new System.Windows.Media.DrawingGroup();
            group.Children.Add(new System.Windows.Media.GeometryDrawing
            {
                Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 12, 12)),
                Brush = new System.Windows.Media.SolidColorBrush(baseC),
            });
            // Pontos espalhados
            var pontos = new[,] { {1,2},{4,1},{7,3},{10,2},{2,5},{5,7},{9,6},{3,9},{7,10},{11,9},{6,4},{8,11} };
            // Twelve fixed dots of radius 0.8; even indices use the dark shade and odd ones the
            // light shade, so both variations are mixed across the tile.
            for (int i = 0; i < pontos.GetLength(0); i++)
            {
                var cor = (i % 2 == 0) ? escura : clara;
                group.Children.Add(new System.Windows.Media.GeometryDrawing
                {
                    Geometry = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(pontos[i,0], pontos[i,1]), 0.8, 0.8),
                    Brush = new System.Windows.Media.SolidColorBrush(cor),
                });
            }
            // The viewport matches the 12-unit base rectangle, so the dot layout repeats every 12
            // units in both directions.
            return new System.Windows.Media.DrawingBrush(group)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 12, 12),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.None,
            };
        }

        // Escovado: linha vertical fina (4x8)
        private static System.Windows.Media.Brush _PatternEscovado(System.Windows.Media.Color baseC, System.Windows.Media.Color clara)
        {
            // A 4 by 8 tile with a 0.4-wide light stripe at x = 1.5, giving one thin vertical line
            // every 4 units across the block.
            var brush = new System.Windows.Media.DrawingBrush(new System.Windows.Media.DrawingGroup
            {
                Children =
                {
                    new System.Windows.Media.GeometryDrawing
                    {
                        Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 4, 8)),
                        Brush = new System.Windows.Media.SolidColorBrush(baseC),
                    },
                    new System.Windows.Media.GeometryDrawing
                    {
                        Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(1.5, 0, 0.4, 8)),
                        Brush = new System.Windows.Media.SolidColorBrush(clara),
                    },
                },
            });
            // Uses the same tiling setup as the other patterns, applied after construction instead
            // of in an initializer.
            brush.TileMode = System.Windows.Media.TileMode.Tile;
            brush.Viewport = new System.Windows.Rect(0, 0, 4, 8);
            brush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
            brush.Stretch = System.Windows.Media.Stretch.None;
            return brush;
        }

        // Polido/Anodizado/Galvanizado: LinearGradient diagonal sutil (escurece embaixo)
        private static System.Windows.Media.Brush _PatternPolido(System.Windows.Media.Color baseC, System.Windows.Media.Color clara)
        {
            // StartPoint and EndPoint are relative to the block's bounding box. The gradient
            // therefore runs from the light color at the top-left corner to the base color at the
            // midpoint, then stays solid base toward the bottom-right, whatever the block's size.
            // There is no tiling.
            return new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops = new System.Windows.Media.GradientStopCollection
                {
                    new System.Windows.Media.GradientStop(clara, 0.0),
                    new System.Windows.Media.GradientStop(baseC, 0.5),
                    new System.Windows.Media.GradientStop(baseC, 1.0),
                },
            };
        }

        // Fosco: pontos pequenos esparsos
        private static System.Windows.Media.Brush _PatternFosco(System.Windows.Media.Color baseC, System.Windows.Media.Color escura)
        {
            // A 6 by 6 tile, the smallest of the patterns, with four dark dots of radius 0.3
            // spread over it.
            var group = new System.Windows.Media.DrawingGroup();
            group.Children.Add(new System.Windows.Media.GeometryDrawing
            {
                Geometry = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 6, 6)),
                Brush = new System.Windows.Media.SolidColorBrush(baseC),
            });
            var pontos = new[,] { {1,1},{4,2},{2,4},{5,5} };
            for (int i = 0; i < pontos.GetLength(0); i++)
            {
                group.Children.Add(new System.Windows.Media.GeometryDrawing
                {
                    Geometry = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(pontos[i,0], pontos[i,1]), 0.3, 0.3),
                    Brush = new System.Windows.Media.SolidColorBrush(escura),
                });
            }
            // The viewport equals the 6-unit base square, so the four dots repeat every 6 units.
            return new System.Windows.Media.DrawingBrush(group)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 6, 6),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.None,
            };
        }

        /// <summary>
        /// The detail window is modal and owned by this window, so the library stays open but
        /// blocked until the details are closed.
        /// </summary>
        private void _AoClicarItem(Artemis.Exportar.Sketchfab.MaterialBibliotecaItem item)
        {
            try
            {
                // Abre janelinha de detalhes pra ajustar antes de aplicar
                var janelaDetalhes = new DetalhesMaterialWindow(item) { Owner = this };
                janelaDetalhes.ShowDialog();
                // Only a confirmed use ends the selection; cancelling the details returns to the
                // list with Selecionado unchanged.
                if (janelaDetalhes.UsouMaterial)
                {
                    Selecionado = janelaDetalhes.MaterialFinal;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating or showing the dialog is reported in a Revit
                // TaskDialog, and the library stays open.
                Autodesk.Revit.UI.TaskDialog.Show("ArtemisX", "Erro: " + ex.Message);
            }
        }
    }
}
