/*
 * Builds, in code, the WPF body and footer of an abstract export window, plus small factories for
 * labels, section headers, separators and buttons. `_BuildBody` lays out three columns: a
 * scrollable list host, the panel from `_BuildPainelVinculos`, and a scrollable column of color
 * and export options. The controls that later code must reach (combo, path box, toggle, status and
 * source labels, footer buttons) are stored in fields. User actions are forwarded through lambdas
 * to handler methods of the class. The footer's Cancel and the optional IFC button both consult
 * the shared `_exportando` flag. Brushes come from `ArtemisTheme`, with some choices branching on
 * `IsEscuro`.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using WpfFont      = System.Windows.Media.FontFamily;
using WpfColor     = System.Windows.Media.Color;
using WpfColors    = System.Windows.Media.Colors;
using WpfMouse     = System.Windows.Input.Mouse;
using WpfCursors   = System.Windows.Input.Cursors;
using WpfOrient    = System.Windows.Controls.Orientation;
using WpfListBox   = System.Windows.Controls.ListBox;
using WpfMsgBox    = System.Windows.MessageBox;
using WpfMsgBtn    = System.Windows.MessageBoxButton;
using WpfMsgIcon   = System.Windows.MessageBoxImage;
using WpfMsgRes    = System.Windows.MessageBoxResult;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase
    {
        // ==================================================================
        // body — 3 PAINÉIS FULL WIDTH
        //   [lista vínculos]  |  [painel vínculos]  |  [opções export + cores]
        // ==================================================================

        private Grid _BuildBody()
        {
            // Root of the body; the three panels are placed in it by column index rather than by
            // the order they are added.
            var body = new Grid
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush,
                Margin     = new Thickness(0)
            };
            // The first column is star-sized, so it takes whatever width is left after the two
            // fixed 340 columns. For example, a 1100-wide body gives it 1100 - 680 = 420.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

            // === COL 0: lista de vínculos ===
            var col0 = new Grid { Margin = new Thickness(18, 18, 9, 18) };
            // A single star row makes the card fill the column's full height, so the inner
            // ScrollViewer gets a bounded height and can actually scroll.
            col0.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // With horizontal scrolling disabled, the content is measured to the viewport width,
            // so rows must fit or wrap instead of scrolling sideways. The right padding of 6 keeps
            // rows clear of the vertical scrollbar.
            var scrollLista = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding                       = new Thickness(0, 0, 6, 0)
            };
            // The host is kept in a field so the class can add or replace list rows after this
            // method returns; here it starts empty.
            _listaHost = new StackPanel();
            scrollLista.Content = _listaHost;
            // The outer margins are 18 and the inner side is 9, so this card's edge facing the
            // middle panel is half the outer gap.
            var cardVinc = new Border
            {
                Background      = ArtemisTheme.FundoConteudoBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(14, 12, 8, 12),
                Child           = scrollLista
            };
            // The card is the only child of `col0` and fills its one row.
            col0.Children.Add(cardVinc);
            Grid.SetColumn(col0, 0);
            body.Children.Add(col0);

            // === COL 1: Painel de vínculos ===
            var panelVinc = _BuildPainelVinculos();
            // Column 1 has a fixed 340 width, whatever size the built panel asks for.
            Grid.SetColumn(panelVinc, 1);
            body.Children.Add(panelVinc);

            // === COL 2: Opções + Cores ===
            var col2Scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin     = new Thickness(9, 18, 18, 18),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            // The right column is a plain vertical StackPanel; its height grows with content, and
            // `col2Scroll` provides scrolling when it exceeds the window.
            var col2 = new StackPanel();

            // ---- Seção Cores ----
            col2.Children.Add(_SectionHeader("Cores", null));

            // The caption sits 4 units above the combo it labels.
            col2.Children.Add(new TextBlock
            {
                Text       = "Template de cores",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize   = 12,
                FontWeight = FontWeights.Normal,
                Margin     = new Thickness(0, 0, 0, 4)
            });
            // The combo is created empty; its items and selection are not set in this method.
            _cboFonteCores = new ComboBox
            {
                FontSize  = 12,
                Margin    = new Thickness(0),
                MinHeight = 36,
                Background      = ArtemisTheme.InputFundoBrush,
                Foreground      = ArtemisTheme.InputTextoBrush,
                BorderBrush     = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1)
            };
            // SelectionChanged fires for any selection change, including ones made in code when
            // items are filled or selected, not only for user picks.
            _cboFonteCores.SelectionChanged += (s, e) => _AoTrocarFonteCores();
            col2.Children.Add(_cboFonteCores);

            // The import button is stretched to the column width, unlike the icon button in the
            // path row, which has a fixed size.
            _btnImportarPerfil = _BuildBotaoOutlineRoxoComIcone("Importar perfil", _BuildUploadIconGeometry());
            _btnImportarPerfil.Margin = new Thickness(0, 10, 0, 0);
            _btnImportarPerfil.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnImportarPerfil.Click += (s, e) => _ImportarPerfilCores();
            col2.Children.Add(_btnImportarPerfil);

            // An empty Border of fixed height serves as a vertical spacer between sections; the
            // same trick is used with 18 and 14 below.
            col2.Children.Add(new Border { Height = 18 });

            // ---- Seção Exportação ----
            col2.Children.Add(_SectionHeader("Exportação", null));

            // Caption for the path row; same style as the color template caption.
            col2.Children.Add(new TextBlock
            {
                Text       = "Destino do arquivo",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize   = 12,
                FontWeight = FontWeights.Normal,
                Margin     = new Thickness(0, 0, 0, 4)
            });

            // Two columns: the path box takes the remaining width and the browse button takes its
            // own size.
            var pathRow = new Grid { Margin = new Thickness(0) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Input "glass" com padding proprio.
            _txtCaminho = new TextBox
            {
                MinHeight = 36,
                Padding   = new Thickness(10, 6, 10, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text      = _CaminhoSugeridoInicial(),
                FontSize  = 11,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush
            };
            // The TextBox has no border and a transparent background. This Border supplies the
            // visible frame and rounded corners, with `CornerRadius` 8 matching the radius passed
            // for the browse button template.
            var inputWrapper = new Border
            {
                Background      = ArtemisTheme.InputFundoBrush,
                BorderBrush     = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Child           = _txtCaminho
            };
            // Its MinHeight of 36 matches the browse button's fixed height of 36, so the row lines
            // up.
            Grid.SetColumn(inputWrapper, 0);
            pathRow.Children.Add(inputWrapper);

            // The browse button only opens the save dialog. Any path chosen there is expected to
            // come back through `_AbrirSaveDialog`, which is not done in this lambda.
            _btnBrowse = _BuildIconButton(_BuildFolderIconGeometry(), "Escolher destino...");
            _btnBrowse.Margin  = new Thickness(6, 0, 0, 0);
            _btnBrowse.Click  += (s, e) => _AbrirSaveDialog();
            Grid.SetColumn(_btnBrowse, 1);
            pathRow.Children.Add(_btnBrowse);

            col2.Children.Add(pathRow);

            // Defaults to checked, so the folder-opening option is on unless the user turns it
            // off.
            _chkAbrirPasta = new CheckBox { IsChecked = true };
            // Label on the left (star) and switch on the right (auto); the top margin of 14
            // separates it from the path row.
            var abrirRow = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            abrirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            abrirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            abrirRow.Children.Add(new TextBlock
            {
                Text              = "Abrir pasta ao terminar",
                Foreground        = ArtemisTheme.TextoCorpoBrush,
                FontSize          = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The CheckBox itself is not added to the tree here. It is handed to
            // `ToggleSwitchHelper.BuildToggleSwitch`, and the element that call returns is what
            // gets placed in column 1.
            UIElement toggle = ToggleSwitchHelper.BuildToggleSwitch(_chkAbrirPasta);
            Grid.SetColumn(toggle, 1);
            abrirRow.Children.Add(toggle);

            col2.Children.Add(abrirRow);

            // Spacer before the color summary section.
            col2.Children.Add(new Border { Height = 18 });

            // ---- Seção Sobre as cores (resumo genérico) ----
            col2.Children.Add(_SectionHeader("Sobre as cores",
                "As cores sao resolvidas a partir da fonte escolhida acima. Clique num " +
                "swatch para personalizar uma cor individual. Subtipos herdam a cor do sistema-pai " +
                "por padrao."));
            // This hint is always shown; the header above carries a longer explanation in its
            // tooltip circle, since a non-empty tooltip is passed.
            col2.Children.Add(new TextBlock
            {
                Text         = "Clique num swatch para trocar a cor. Subtipos herdam a cor do sistema ate voce editar.",
                Foreground   = ArtemisTheme.TextoDicaBrush,
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0),
                FontStyle    = FontStyles.Italic
            });

            // Caption for the chip that shows which color source was last applied.
            col2.Children.Add(new TextBlock
            {
                Text       = "Cores reaplicadas a partir de:",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize   = 11,
                Margin     = new Thickness(0, 14, 0, 6)
            });
            // `HorizontalAlignment` Left lets the chip size to its content instead of stretching
            // across the column. In the dark theme the background is transparent and only the
            // border and text colors carry the accent.
            _chipFonteAtual = new Border
            {
                Background      = ArtemisTheme.IsEscuro ? System.Windows.Media.Brushes.Transparent : new SolidColorBrush(_Hex("#ECFDF5")),
                BorderBrush     = new SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#A7F3D0")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(10, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Horizontal row inside the chip: the check glyph, then the source name.
            var chipInner = new StackPanel { Orientation = WpfOrient.Horizontal };
            // The path is a three-point open polyline drawn with a stroke only, with no Fill.
            // `Stretch.Uniform` scales its 8 by 6 point extent into the 12 by 10 box while keeping
            // the aspect ratio.
            chipInner.Children.Add(new Path
            {
                Data             = Geometry.Parse("M 1,4 L 4,7 L 9,1"),
                Stroke           = new SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#047857")),
                StrokeThickness  = 1.6,
                Width            = 12,
                Height           = 10,
                Stretch          = Stretch.Uniform,
                VerticalAlignment= VerticalAlignment.Center,
                Margin           = new Thickness(0, 0, 6, 0)
            });
            // The label starts as "(nenhuma)" and is kept in a field so the class can change it
            // when a color source is applied. It uses the same theme-dependent color as the check
            // glyph.
            _lblFonteAtual = new TextBlock
            {
                Text              = "(nenhuma)",
                Foreground        = new SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#047857")),
                FontSize          = 10,
                FontWeight        = FontWeights.SemiBold,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            chipInner.Children.Add(_lblFonteAtual);
            _chipFonteAtual.Child = chipInner;
            col2.Children.Add(_chipFonteAtual);

            col2.Children.Add(new Border { Height = 14 });
            // The status line starts as "Pronto." and wraps, so longer messages grow the column
            // downward rather than being cut off.
            _lblStatus = new TextBlock
            {
                Text         = "Pronto.",
                Foreground   = ArtemisTheme.TextoCorpoBrush,
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 8)
            };
            col2.Children.Add(_lblStatus);

            // This label starts Collapsed, so it takes no space in the column until its Visibility
            // is changed.
            _txtEmDesenvolvimento = new TextBlock
            {
                Text              = "em desenvolvimento",
                Foreground        = new SolidColorBrush(_Hex("#7355C8")),
                FontSize          = 10.5,
                FontStyle         = FontStyles.Italic,
                FontWeight        = FontWeights.SemiBold,
                Margin            = new Thickness(0, 2, 0, 0),
                Visibility        = Visibility.Collapsed
            };
            col2.Children.Add(_txtEmDesenvolvimento);

            // The column's content is assigned only after all children are added; the ScrollViewer
            // then goes in body column 2.
            col2Scroll.Content = col2;
            Grid.SetColumn(col2Scroll, 2);
            body.Children.Add(col2Scroll);

            // The returned Grid has all three columns filled. The fields set along the way are
            // valid only after this method has run.
            return body;
        }

        // ==================================================================
        // footer
        // ==================================================================

        private Border _BuildFooter()
        {
            // `CornerRadius` (0,0,12,12) rounds only the bottom corners, so the footer closes off
            // the bottom of the window shape.
            var footer = new Border
            {
                Background      = ArtemisTheme.CabecalhoBrush,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(18, 12, 18, 12),
                CornerRadius    = new CornerRadius(0, 0, 12, 12)
            };

            // One star column for the count label, then three auto columns for the optional IFC
            // button, Cancel and Export. When the IFC button is not added, column 1 has no
            // children and sizes to zero.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftStack = new StackPanel
            {
                Orientation       = WpfOrient.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var layersIcon = new Path
            {
                Data              = _BuildLayersIconGeometry(),
                Stretch           = Stretch.Uniform,
                Width             = 16,
                Height            = 16,
                Fill              = ArtemisTheme.TextoDicaBrush,
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            leftStack.Children.Add(layersIcon);
            // `_lblContagem` gets no Text here; it is kept in a field so its text can be filled in
            // after the footer is built.
            _lblContagem = new TextBlock
            {
                Foreground        = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize          = 11
            };
            leftStack.Children.Add(_lblContagem);

            Grid.SetColumn(leftStack, 0);
            row.Children.Add(leftStack);

            // Botao "Configurações IFC" — so aparece se a subclasse optar.
            if (MostrarBotaoConfigIFC)
            {
                // The IFC button is built with the secondary look, `primario` false, and so takes
                // its colors from the theme branch in `_BuildPillButton`.
                var btnConfigIFC = _BuildPillButton(
                    "Configurações IFC",
                    _BuildGearIconGeometry(),
                    primario: false);
                btnConfigIFC.Margin = new Thickness(0, 0, 8, 0);
                // Clicks are ignored while `_exportando` is true, so the IFC settings cannot be
                // opened during an export.
                btnConfigIFC.Click += (s, e) => { if (!_exportando) OnAbrirConfigIFC(); };
                Grid.SetColumn(btnConfigIFC, 1);
                row.Children.Add(btnConfigIFC);
            }

            _btnCancelar = _BuildFooterButton("Cancelar", primario: false);
            // Cancel first clears `_exportando`, then sets DialogResult and closes. WPF allows
            // DialogResult to be set only on a window opened with ShowDialog; otherwise the setter
            // throws InvalidOperationException.
            _btnCancelar.Click += (s, e) =>
            {
                _exportando       = false;
                DialogResult      = false;
                Close();
            };
            Grid.SetColumn(_btnCancelar, 2);
            row.Children.Add(_btnCancelar);

            // Export is the primary button and sits last, with a left margin of 10 separating it
            // from Cancel.
            _btnExportar = _BuildFooterButton("Exportar", primario: true);
            _btnExportar.Margin = new Thickness(10, 0, 0, 0);
            _btnExportar.Click += (s, e) => _OnExportarClick();
            Grid.SetColumn(_btnExportar, 3);
            row.Children.Add(_btnExportar);

            footer.Child = row;
            return footer;
        }

        /// <summary>Label + circulo "i" com tooltip + hover de destaque.</summary>
        private UIElement _LabelComInfo(string texto, string tooltip)
        {
            // Horizontal row holding the label text followed by the info circle.
            var sp = new StackPanel
            {
                Orientation = WpfOrient.Horizontal,
                Margin      = new Thickness(0)
            };

            sp.Children.Add(new TextBlock
            {
                Text              = texto,
                Foreground        = ArtemisTheme.TextoTituloBrush,
                FontSize          = 12,
                FontWeight        = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Width and height of 16 with a corner radius of 8, which is half the side, render the
            // Border as a circle. The Help cursor and the ToolTip show the explanation on hover.
            var circ = new Border
            {
                Width           = 16,
                Height          = 16,
                CornerRadius    = new CornerRadius(8),
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderBrush     = ArtemisTheme.TextoDicaBrush,
                BorderThickness = new Thickness(1),
                Margin          = new Thickness(6, 0, 0, 0),
                ToolTip         = tooltip,
                Cursor          = WpfCursors.Help,
                VerticalAlignment = VerticalAlignment.Center
            };
            circ.Child = new TextBlock
            {
                Text              = "i",
                Foreground        = ArtemisTheme.TextoDicaBrush,
                FontSize          = 10,
                FontStyle         = FontStyles.Italic,
                FontWeight        = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // On hover the circle's border and its "i" take the accent brush, and leaving restores
            // the hint brush. The cast is valid because Child was set to a TextBlock just above.
            circ.MouseEnter += (s, e) =>
            {
                circ.BorderBrush            = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)circ.Child).Foreground = ArtemisTheme.AccentSecundarioBrush;
            };
            circ.MouseLeave += (s, e) =>
            {
                circ.BorderBrush            = ArtemisTheme.TextoDicaBrush;
                ((TextBlock)circ.Child).Foreground = ArtemisTheme.TextoDicaBrush;
            };

            sp.Children.Add(circ);
            return sp;
        }

        /// <summary>
        /// Same title style as the `_LabelComInfo` text, without the info circle or any hover
        /// behaviour.
        /// </summary>
        private UIElement _LabelSimples(string texto)
        {
            return new TextBlock
            {
                Text       = texto,
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold
            };
        }

        /// <summary>
        /// Cabecalho padrao de secao com linha divisoria a direita, label em
        /// uppercase bold fonte pequena e opcional tooltip 'i' discreto.
        /// </summary>
        private UIElement _SectionHeader(string texto, string tooltip = null)
        {
            // Auto column for the label and star column for the divider, so the line fills
            // whatever width the label leaves.
            var dock = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dock.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelStack = new StackPanel
            {
                Orientation       = WpfOrient.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // `ToUpper` uses the current culture, and a null `texto` throws NullReferenceException
            // here. The header text therefore must not be null, while the tooltip may be.
            labelStack.Children.Add(new TextBlock
            {
                Text              = texto.ToUpper(),
                Foreground        = ArtemisTheme.TextoTituloBrush,
                FontSize          = 12,
                FontWeight        = FontWeights.Bold,
                LineHeight        = 14,
                VerticalAlignment = VerticalAlignment.Center
            });

            // A null or empty tooltip skips the circle entirely. The "Cores" and "Exportação"
            // headers pass null and get only the text and line.
            if (!string.IsNullOrEmpty(tooltip))
            {
                // A smaller version of the `_LabelComInfo` circle: 14 with radius 7, so still a
                // circle. It has no hover handlers.
                var circ = new Border
                {
                    Width           = 14,
                    Height          = 14,
                    CornerRadius    = new CornerRadius(7),
                    Background      = System.Windows.Media.Brushes.Transparent,
                    BorderBrush     = ArtemisTheme.TextoDicaBrush,
                    BorderThickness = new Thickness(1),
                    Margin          = new Thickness(6, 0, 0, 0),
                    ToolTip         = tooltip,
                    Cursor          = WpfCursors.Help,
                    VerticalAlignment = VerticalAlignment.Center
                };
                circ.Child = new TextBlock
                {
                    Text              = "i",
                    Foreground        = ArtemisTheme.TextoDicaBrush,
                    FontSize          = 9,
                    FontStyle         = FontStyles.Italic,
                    FontWeight        = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                labelStack.Children.Add(circ);
            }

            Grid.SetColumn(labelStack, 0);
            dock.Children.Add(labelStack);

            // A 1-high Border centered vertically acts as the divider. The left margin of 10 keeps
            // it off the label, and opacity 0.5 softens it.
            var linha = new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.5
            };
            Grid.SetColumn(linha, 1);
            dock.Children.Add(linha);

            // The outer margin adds 6 above and 8 below, on top of the inner grid's 6 below, so
            // each header has 14 below it in total.
            return new Border
            {
                Child  = dock,
                Margin = new Thickness(0, 6, 0, 8)
            };
        }

        /// <summary>
        /// A full-width horizontal rule with 16 above and 12 below, at opacity 0.6.
        /// </summary>
        private Border _Separador()
        {
            return new Border
            {
                Height     = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin     = new Thickness(0, 16, 0, 12),
                Opacity    = 0.6
            };
        }

        // ==================================================================
        // botoes — primarios retangulares (estilo igual aos secundarios, mudam so a cor)
        // ==================================================================

        private Button _BuildPillButton(string texto, Geometry icone, bool primario)
        {
            // A primary button uses `HexCorBotaoExportar` with white text. A secondary one picks
            // its background by theme and its text from `ArtemisTheme.TextoCorpoHex`.
            string bgHex  = primario ? HexCorBotaoExportar : (ArtemisTheme.IsEscuro ? "#2A3050" : "#E8ECF8");
            string fgHex  = primario ? "#FFFFFF" : ArtemisTheme.TextoCorpoHex;

            // The icon and text sit in a horizontal stack; both use the same foreground hex so
            // they match.
            var stack = new StackPanel { Orientation = WpfOrient.Horizontal };
            var pi = new Path
            {
                Data   = icone,
                Stretch= Stretch.Uniform,
                Width  = 14,
                Height = 14,
                Fill   = new SolidColorBrush(_Hex(fgHex)),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(pi);
            stack.Children.Add(new TextBlock
            {
                Text       = texto,
                Foreground = new SolidColorBrush(_Hex(fgHex)),
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Both brushes are created once per button and captured by the handlers below. Primary
            // buttons lighten by 0.12 and secondary by 0.25, so the hover change is smaller on the
            // strong primary color.
            var baseBrush  = new SolidColorBrush(_Hex(bgHex));
            var hoverBrush = new SolidColorBrush(_LightenColor(_Hex(bgHex), primario ? 0.12 : 0.25));

            // Cantos arredondados (8px) em vez de pill.
            var btn = new Button
            {
                Content             = stack,
                Padding             = new Thickness(12, 8, 14, 8),
                Background          = baseBrush,
                Foreground          = new SolidColorBrush(_Hex(fgHex)),
                BorderThickness     = new Thickness(0),
                Cursor              = WpfCursors.Hand,
                FontSize            = 11,
                FontWeight          = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The template is replaced with one built by `_BotaoRoundedTemplate(8)`. The hover
            // handlers then set Background directly as a local value rather than through template
            // triggers.
            btn.Template = _BotaoRoundedTemplate(8);
            // Enter and leave just swap between the two captured brushes, so repeated hovering
            // never allocates new brushes.
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = baseBrush;

            return btn;
        }

        /// <summary>
        /// A square-ish icon-only button that uses the same secondary background as the non-primary
        /// pill buttons, chosen by `IsEscuro`.
        /// </summary>
        private Button _BuildIconButton(Geometry icone, string tooltip)
        {
            string bgHex   = ArtemisTheme.IsEscuro ? "#2A3050" : "#E8ECF8";
            var baseBrush  = new SolidColorBrush(_Hex(bgHex));
            var hoverBrush = new SolidColorBrush(_LightenColor(_Hex(bgHex), 0.25));

            var ip = new Path
            {
                Data = icone,
                Stretch = Stretch.Uniform,
                Width = 16,
                Height = 16,
                Fill = ArtemisTheme.TextoCorpoBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The fixed 40 by 36 size keeps the button aligned with the 36 MinHeight text box it
            // sits beside. The tooltip gives the only text description, since the content is just
            // the icon.
            var btn = new Button
            {
                Content = ip,
                Width = 40,
                Height = 36,
                Background = baseBrush,
                BorderThickness = new Thickness(0),
                Cursor = WpfCursors.Hand,
                ToolTip = tooltip
            };
            // Same rounded template and the same hover brush swap as `_BuildPillButton`, with a
            // lighten amount of 0.25.
            btn.Template = _BotaoRoundedTemplate(8);
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = baseBrush;

            return btn;
        }
    }
}
