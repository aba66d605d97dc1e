/*
 * Builds parts of the materials-list window in code. It makes a rounded button with hover, a
 * borderless modal that lets the user pick PDF or Excel, and clickable format cards. It also loads
 * and crops a building image, parses two control templates, and builds pill buttons, section
 * headers and sidebar section switching. The format picker checks the level checkboxes before it
 * calls _Gerar. The image and both templates are cached in fields after first use. _ExpandToFull
 * resizes the window once, while _isCompact is set, and then hands off to _TrocarSecao, which
 * rebuilds the content and the sidebar highlight.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace Artemis.FrontEnd.ListaMateriais
{
    /// <summary>
    /// Janela principal do ARTEMIS X - Hidráulico.
    /// </summary>
    public partial class MainWindowLM
    {
        #region Helpers de geometria

        /// <summary>
        /// Botão arredondado, com hover sutil.
        /// </summary>
        private Border _BotaoBorda(string texto, bool primario, string glyph)
        {
            // Both colors are parsed on every call: azul is the primary fill and glow color, and
            // roxoHover is the primary fill while hovered.
            var azul = (Color)ColorConverter.ConvertFromString("#3B82F6");
            var roxoHover = (Color)ColorConverter.ConvertFromString("#2563EB");

            // A primary button is solid blue with no border. A secondary one uses the theme card
            // background with a 1px theme input border.
            var borda = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = primario ? new SolidColorBrush(azul)
                    : Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = primario ? Brushes.Transparent
                    : Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaBrush,
                BorderThickness = new System.Windows.Thickness(primario ? 0 : 1),
                SnapsToDevicePixels = true,
            };

            // Only primary buttons glow. ShadowDepth 0 spreads the blur evenly around the edges,
            // and the dark theme gets the stronger opacity (0.50 against 0.30).
            if (primario)
            {
                borda.Effect = new DropShadowEffect
                {
                    Color = azul,
                    ShadowDepth = 0,
                    BlurRadius = 12,
                    Opacity = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? 0.50 : 0.30
                };
            }

            var conteudo = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // A null or empty glyph gives a text-only button, as the Cancelar button in the format
            // picker uses.
            if (!string.IsNullOrEmpty(glyph))
            {
                conteudo.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13,
                    Foreground = primario ? Brushes.White : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 7, 0)
                });
            }
            conteudo.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = primario ? Brushes.White : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            // The Border cannot be clicked itself. This transparent Button child receives clicks,
            // so callers reach it through borda.Child and attach Click there. The horizontal
            // padding is 22 for primary and 20 otherwise, so primary buttons come out slightly
            // wider.
            var overlay = new System.Windows.Controls.Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(primario ? 22 : 20, 9, primario ? 22 : 20, 9),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = conteudo
            };
            borda.Child = overlay;

            // Hover: escurece/clareia o fundo.
            Brush bgNormal = borda.Background;
            // bgNormal is captured before the handlers are attached, so MouseLeave restores the
            // original brush. Each MouseEnter on a primary button creates a new hover brush.
            overlay.MouseEnter += (s, e) =>
                borda.Background = primario ? new SolidColorBrush(roxoHover)
                    : Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush;
            overlay.MouseLeave += (s, e) => borda.Background = bgNormal;

            return borda;
        }

        #endregion

        #region Menu lateral (Niveis / Gerar Lista de Materiais / Configuracoes)

        /// <summary>
        /// If the level list has not been built yet (_lstNiveis is null), the user is told to open
        /// the Niveis section and nothing else happens.
        /// </summary>
        private void _AbrirSeletorFormato()
        {
            if (_lstNiveis == null)
            {
                MessageBox.Show(
                    "Navegue ate a secao Niveis e marque os pavimentos.",
                    "ArtemisX - Lista de Materiais",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int qtd = 0;
            // Every item is cast straight to CheckBox, so the list must hold only CheckBoxes or
            // the cast throws. IsChecked == true counts an indeterminate (null) state as
            // unchecked.
            foreach (object item in _lstNiveis.Items)
            {
                if (((CheckBox)item).IsChecked == true) qtd++;
            }
            if (qtd == 0)
            {
                MessageBox.Show(
                    "Marque a caixa de pelo menos um pavimento para gerar a Lista de Materiais.",
                    "ArtemisX - Lista de Materiais",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The window has no chrome and a transparent background. The visible frame is rootB,
            // whose 14px margin leaves room inside the 520x432 window for its drop shadow.
            var dlg = new Window
            {
                Title = "ArtemisX - Formato",
                Width = 520, Height = 432,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = _window,
                FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif")
            };

            // escolha holds the result: 0 means no choice, 1 means PDF and 2 means Excel. The card
            // click handlers set it through the closure before the dialog closes.
            int escolha = 0;

            var rootB = new Border
            {
                Margin = new System.Windows.Thickness(14),
                CornerRadius = new CornerRadius(14),
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Effect = new DropShadowEffect { Color = Color.FromRgb(0, 0, 0), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.32 }
            };
            var panel = new StackPanel { Margin = new System.Windows.Thickness(26, 22, 26, 22) };
            rootB.Child = panel;
            dlg.Content = rootB;

            // With no title bar, dragging anywhere moves the window. DragMove throws when the left
            // button is not actually pressed, and the empty catch discards that.
            dlg.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };

            var header = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 0, 0, 18)
            };
            // The tint alpha is 46 in the dark theme and 26 in the light theme, over RGB
            // 115,85,200. That is the same color as the #7355C8 glyph foreground, so the tile is a
            // faint version of the icon color.
            var icoBorder = new Border
            {
                Width = 38, Height = 38,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 115, 85, 200)),
                Margin = new System.Windows.Thickness(0, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            icoBorder.Child = new TextBlock
            {
                Text = char.ConvertFromUtf32(0xEDE1),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 17,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            header.Children.Add(icoBorder);
            var header2 = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            header2.Children.Add(new TextBlock
            {
                Text = "Gerar Lista de Materiais",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush
            });
            header2.Children.Add(new TextBlock
            {
                Text = "Escolha o formato de exportacao.",
                FontSize = 11,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            header.Children.Add(header2);
            panel.Children.Add(header);

            var cardsGrid = new Grid();
            // Two equal star columns give both cards the same width. The 7px inner margins on each
            // card add up to a 14px gap between them.
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cardPdf = _CardFormato("PDF", "PDF", "Documento pronto para imprimir", "#C0392B");
            var cardXls = _CardFormato("XLS", "Excel", "Planilha editavel (.xls)", "#1E8E47");

            Grid.SetColumn(cardPdf, 0);
            cardPdf.Margin = new System.Windows.Thickness(0, 0, 7, 0);
            Grid.SetColumn(cardXls, 1);
            cardXls.Margin = new System.Windows.Thickness(7, 0, 0, 0);

            // Setting DialogResult closes the modal. e.Handled stops the click from bubbling up to
            // the window's DragMove handler.
            cardPdf.MouseLeftButtonDown += (s, e) => { e.Handled = true; escolha = 1; dlg.DialogResult = true; };
            cardXls.MouseLeftButtonDown += (s, e) => { e.Handled = true; escolha = 2; dlg.DialogResult = true; };

            cardsGrid.Children.Add(cardPdf);
            cardsGrid.Children.Add(cardXls);
            panel.Children.Add(cardsGrid);

            var actionsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 20, 0, 0)
            };
            var btnCancel = _BotaoBorda("Cancelar", primario: false, glyph: null);
            // _BotaoBorda puts a Button as the Border's Child, so this pattern match finds the
            // overlay. Cancel closes the dialog with false.
            if (btnCancel.Child is System.Windows.Controls.Button btnCancelOverlay)
                btnCancelOverlay.Click += (s, e) => { dlg.DialogResult = false; };
            actionsPanel.Children.Add(btnCancel);
            panel.Children.Add(actionsPanel);

            // ShowDialog blocks until the dialog closes. The escolha == 0 check also covers a true
            // result that did not come from a card click.
            bool? res = dlg.ShowDialog();
            if (res != true || escolha == 0) return;

            // At most one flag is true, because a single card click chooses exactly one format.
            bool gerarPdf = escolha == 1;
            bool gerarXls = escolha == 2;

            _Gerar(gerarPdf, gerarXls);
        }

        /// <summary>Card clicavel (PDF/Excel) do seletor de formato.</summary>
        private Border _CardFormato(string sigla, string titulo, string desc, string hexAccent)
        {
            // hexAccent must be a color string that ColorConverter can parse, or this line throws.
            var accent = (Color)ColorConverter.ConvertFromString(hexAccent);
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(18, 22, 18, 22),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var inner = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            // The icon tile tints the accent at alpha 34 for the fill and 70 for the border. For
            // "#C0392B" that gives a fill of ARGB (34,192,57,43).
            var icoBorder = new Border
            {
                Width = 56, Height = 56,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(34, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(70, accent.R, accent.G, accent.B)),
                BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(0, 0, 0, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            icoBorder.Child = new TextBlock
            {
                Text = sigla,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            inner.Children.Add(icoBorder);

            inner.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            inner.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 10.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });
            card.Child = inner;

            // bg is captured so MouseLeave can restore it. Hover sets an accent border, a faint
            // accent fill (alpha 26 dark, 15 light) and a glow; leaving resets the theme border
            // and removes the effect.
            Brush bg = card.Background;
            card.MouseEnter += (s, e) =>
            {
                card.BorderBrush = new SolidColorBrush(accent);
                card.Background = new SolidColorBrush(Color.FromArgb(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)26 : (byte)15, accent.R, accent.G, accent.B));
                card.Effect = new DropShadowEffect { Color = accent, ShadowDepth = 0, BlurRadius = 16, Opacity = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? 0.4 : 0.22 };
            };
            card.MouseLeave += (s, e) =>
            {
                card.BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush;
                card.Background = bg;
                card.Effect = null;
            };
            return card;
        }


        /// <summary>
        /// _predioFull is static, so every window shares one loaded image. OnLoad reads the whole
        /// file at EndInit, and Freeze makes the bitmap immutable and usable across threads. A
        /// failed load stores null, so the next call tries again.
        /// </summary>
        private static BitmapSource _CarregarPredio()
        {
            if (_predioFull != null) return _predioFull;
            try
            {
                var uri = new Uri("pack://application:,,,/Hidráulico;component/Imagens/PredioElevacao.png", UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _predioFull = bmp;
            }
            catch { _predioFull = null; }
            return _predioFull;
        }

        /// <summary>Fatia horizontal (frações 0..1 de cima p/ baixo) da imagem do prédio.</summary>
        private static BitmapSource _Fatia(double y0, double y1)
        {
            // The fractions become pixel rows. With a height of 1000, y0 0.25 and y1 0.5, the
            // slice runs from row 250 to 500, 250 rows. Math.Round rounds midpoints to the even
            // number. The clamps keep yFrom in 0..h-1 and keep at least one row, so y0 = y1 = 1.0
            // gives rows 999..1000.
            var full = _CarregarPredio();
            if (full == null) return null;
            int h = full.PixelHeight, w = full.PixelWidth;
            int yFrom = (int)Math.Round(y0 * h);
            int yTo = (int)Math.Round(y1 * h);
            yFrom = Math.Max(0, Math.Min(h - 1, yFrom));
            yTo = Math.Max(yFrom + 1, Math.Min(h, yTo));
            try
            {
                // The crop always spans the full width. Both a missing image and a failed crop
                // return null, so callers must handle null.
                return new CroppedBitmap(full, new System.Windows.Int32Rect(0, yFrom, w, yTo - yFrom));
            }
            catch { return null; }
        }

        /// <summary>
        /// The parsed template is kept in _tplNivel. The theme hex values are read once, when the
        /// string is built on the first call, and later calls return the cached template with those
        /// same colors.
        /// </summary>
        private ControlTemplate _TemplateNivelCard()
        {
            if (_tplNivel != null) return _tplNivel;

            // The left strip binds to the CheckBox's Background, so each level can set its own
            // strip color. The custom box fills purple and shows the check path when IsChecked is
            // true. ContentPresenter shows the label, and the hover trigger changes only the card
            // border.
            string xaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>
<Border x:Name='card' Background='" + Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardHex + @"' BorderBrush='" + Artemis.FrontEnd.Shared.ArtemisTheme.BordaHex + @"' BorderThickness='1' CornerRadius='8' Padding='10,9,12,9' SnapsToDevicePixels='True'>
<Grid>
<Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
<Rectangle Grid.Column='0' Width='3' RadiusX='2' RadiusY='2' Fill='{TemplateBinding Background}' Margin='0,1,11,1'/>
<Border Grid.Column='1' x:Name='box' Width='18' Height='18' CornerRadius='4' BorderThickness='1.5' BorderBrush='#A097C5' Background='Transparent' VerticalAlignment='Center' Margin='0,0,11,0'>
<Path x:Name='chk' Stretch='Uniform' Margin='3' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Data='M 0,4 L 3.5,7.5 L 9,0' Visibility='Collapsed'/>
</Border>
<ContentPresenter Grid.Column='2' VerticalAlignment='Center'/>
<TextBlock Grid.Column='3' Text='&#x22EE;&#x22EE;' FontSize='13' Foreground='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + @"' VerticalAlignment='Center' Margin='10,0,0,0'/>
</Grid>
</Border>
<ControlTemplate.Triggers>
<Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='#7355C8'/><Setter TargetName='box' Property='BorderBrush' Value='#7355C8'/><Setter TargetName='chk' Property='Visibility' Value='Visible'/></Trigger>
<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='card' Property='BorderBrush' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioHex + @"'/></Trigger>
</ControlTemplate.Triggers>
</ControlTemplate>";
            // XamlReader.Parse throws if the string is not valid XAML, which includes a theme hex
            // value that is not a valid color literal.
            _tplNivel = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return _tplNivel;
        }

        /// <summary>
        /// The hover look comes from triggers, so pill buttons need no MouseEnter or MouseLeave
        /// handlers, unlike _BotaoBorda. Background, BorderBrush and Padding come through from the
        /// Button by TemplateBinding.
        /// </summary>
        private ControlTemplate _TemplatePill()
        {
            if (_tplPill != null) return _tplPill;

            string xaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
</Border>
<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoHex + @"'/><Setter TargetName='bd' Property='BorderBrush' Value='#3B82F6'/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>";
            _tplPill = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return _tplPill;
        }

        /// <summary>
        /// glyph is a Unicode code point passed to ConvertFromUtf32, which throws for values
        /// outside the valid range or in the surrogate range. The button is returned with no Click
        /// handler, so the caller wires the action.
        /// </summary>
        private Button _PillTool(int glyph, string label)
        {
            var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            inner.Children.Add(new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 7, 0)
            });
            inner.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            return new Button
            {
                Content = inner,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new System.Windows.Thickness(12, 7, 13, 7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#2E2E36" : "#D1D5DB")),
                Template = _TemplatePill()
            };
        }

        private StackPanel _HeaderSecao(int glyph, string texto)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // This uses the same tinted purple tile as the format dialog header, only smaller
            // (32px instead of 38px).
            var icoBorder = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 115, 85, 200)),
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            icoBorder.Child = new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            sp.Children.Add(icoBorder);
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            return sp;
        }

        /// <summary>
        /// If the window is already full-size, this only switches to the Niveis section. Otherwise
        /// it clears _isCompact first, so the resize below runs only once per compact period.
        /// </summary>
        private void _ExpandToFull()
        {
            if (!_isCompact)
            {
                _TrocarSecao("Niveis");
                return;
            }

            _isCompact = false;

            // The LED canvas is hidden and its children are removed, so nothing left over from
            // compact mode keeps drawing.
            if (_ledCanvas != null)
            {
                _ledCanvas.Visibility = System.Windows.Visibility.Collapsed;
                _ledCanvas.Children.Clear();
            }

            var area = System.Windows.SystemParameters.WorkArea;
            _window.Width = 1100;
            _window.Height = 700;
            // The window is centered in the work area. For a 1920x1040 work area, Left is 410 and
            // Top is 170.
            _window.Left = (area.Width - 1100) / 2;
            _window.Top = (area.Height - 700) / 2;

            // These are indexed lookups: _mainGrid needs at least one column and _rightGrid at
            // least three rows, or they throw. They set the sidebar to 96px, the top bar to 54px
            // and the bottom bar to 50px.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(96);
            _rightGrid.RowDefinitions[0].Height = new GridLength(54);
            _rightGrid.RowDefinitions[2].Height = new GridLength(50);

            _compactButtons.Visibility = System.Windows.Visibility.Collapsed;
            _rootBorder.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#F0F2F8"));

            // The section is built after the layout changes, and the sidebar logo animation starts
            // last.
            _TrocarSecao("Niveis");
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Only "Niveis" and "Config" add content, and the match is case-sensitive. Any other
        /// string leaves the content area empty and both sidebar tiles inactive.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            _secaoAtual = secao;
            _conteudoPrincipal.Children.Clear();
            _UpdateSidebarHighlight(secao);
            if (secao == "Niveis") _conteudoPrincipal.Children.Add(_BuildNiveis());
            else if (secao == "Config") _conteudoPrincipal.Children.Add(_BuildConfigNovo());
        }

        private void _UpdateSidebarHighlight(string secao)
        {
            _SetTileAtivo(_navNiveis, _icoNiveis, _lblNiveis, _accNiveis, secao == "Niveis");
            _SetTileAtivo(_navConfig, _icoConfig, _lblConfig, _accConfig, secao == "Config");
        }

        /// <summary>
        /// A null tile skips everything. The icon, label and accent bar are each null-checked
        /// separately. New brushes are built on every call, so theme hex values are read each time.
        /// </summary>
        private void _SetTileAtivo(Border tile, TextBlock ico, TextBlock lbl, Rectangle acc, bool ativo)
        {
            if (tile == null) return;
            SolidColorBrush azul = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.AccentHex));
            SolidColorBrush cinza = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.TextoSidebarHex));
            LinearGradientBrush grad = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#3B82F6"), 1)
                },
                new System.Windows.Point(0, 0),
                new System.Windows.Point(1, 1));

            // An active tile gets a diagonal gradient from #1E50A0 to #3B82F6, an accent-colored
            // bar and icon, and a white label. An inactive tile turns transparent and uses the
            // sidebar text color.
            tile.Background = ativo ? grad : Brushes.Transparent;
            if (acc != null) acc.Fill = ativo ? azul : Brushes.Transparent;
            if (ico != null) ico.Foreground = ativo ? azul : cinza;
            if (lbl != null) lbl.Foreground = ativo ? Brushes.White : cinza;
        }

        #endregion
    }
}
