/*
 * Builds a borderless, rounded dialog for editing one library material and reports whether the
 * user accepted it. The constructor copies the incoming item into a separate working instance.
 * Every control then writes straight into that copy: sliders through callbacks, the texture box on
 * each keystroke, and the color through a modal palette. Closing with the X button leaves
 * UsouMaterial false. The "Usar material" button applies the texture checkbox, sets the flag and
 * closes, so callers read MaterialFinal only after the dialog returns and the flag is true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IOPath = System.IO.Path;
using Artemis.Exportar.Sketchfab;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Exportar;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de detalhes/edição de um material da biblioteca do Sketchfab.
    /// Layout em tabs (Aparência | Propriedades), cor base, brilho, metalicidade,
    /// textura e botões Fechar / Usar material.
    /// </summary>
    public class DetalhesMaterialWindow : Window
    {
        private readonly MaterialBibliotecaItem _original;
        private readonly MaterialBibliotecaItem _edit;
        private Border _swatchCor;
        private TextBlock _txtCorHex;
        private Slider _sliderBrilho;
        private TextBlock _txtBrilho;
        private Slider _sliderMetal;
        private TextBlock _txtMetal;
        private TextBox _txtTextura;
        private CheckBox _chkUsarTextura;

        /// <summary>True se o usuário confirmou "usar material".</summary>
        public bool UsouMaterial { get; private set; }

        /// <summary>Material editado; só vale se <see cref="UsouMaterial"/> for true.</summary>
        public MaterialBibliotecaItem MaterialFinal => _edit;

        public DetalhesMaterialWindow(MaterialBibliotecaItem item)
        {
            _original = item;
            // Field-by-field copy, so edits made in the dialog stay out of the caller's item. If
            // the user cancels, the caller's object is unchanged. Any property of
            // MaterialBibliotecaItem not listed here starts at its default in the copy.
            _edit = new MaterialBibliotecaItem
            {
                Categoria = item.Categoria, Nome = item.Nome,
                R = item.R, G = item.G, B = item.B,
                Brilho = item.Brilho, Metalicidade = item.Metalicidade,
                Textura = item.Textura,
            };
            // All controls are built inside the constructor, before the window is shown.
            // AllowsTransparency can only be changed before the window appears, so this order is
            // required.
            _MontarJanela();
        }

        private void _MontarJanela()
        {
            Title = "Detalhes do material";
            Width = 480; Height = 480;
            MinWidth = 380; MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // WPF accepts AllowsTransparency = true only together with WindowStyle.None. The
            // transparent background lets the rounded corners of the outer Border show instead of
            // a rectangular frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanResize;

            // Tipografia ship-ready.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            FontFamily = new FontFamily(
                "Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            // The shared style XAML is wrapped in a ResourceDictionary root and parsed at runtime.
            // Any parse or cast failure is swallowed, so the window still opens, just without the
            // merged styles.
            try
            {
                var dict = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
                    + ArtemisStyles.ResourcesXaml + "</ResourceDictionary>");
                Resources.MergedDictionaries.Add(dict);
            }
            catch { }

            var outer = new Border
            {
                Background = ArtemisTheme.FundoJanelaBrush,
                CornerRadius = new CornerRadius(12),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
            };

            // Three rows: header and footer size to their content, and the body takes what
            // remains. When the window is shrunk toward MinHeight, only the body shrinks and its
            // ScrollViewer takes over.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // conteúdo
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

            root.Children.Add(_BuildHeader());

            var corpo = _BuildCorpo();
            Grid.SetRow(corpo, 1);
            root.Children.Add(corpo);

            var footer = _BuildFooter();
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            outer.Child = root;
            Content = outer;
        }

        private Border _BuildHeader()
        {
            // Only the top corners are rounded, matching the outer border's radius of 12 so the
            // header does not poke past it. The footer mirrors this with its bottom corners.
            var h = new Border
            {
                Padding = new Thickness(20, 14, 14, 12),
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Swatch usando a cor do material.
            var swatch = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromRgb(_edit.R, _edit.G, _edit.B)),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var title = new TextBlock
            {
                Text = _edit.Nome,
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            var btnX = TitleBarButtons.CriarFechar(Close);
            Grid.SetColumn(btnX, 2);
            grid.Children.Add(btnX);

            h.Child = grid;
            // The header acts as the title bar, since WindowStyle.None removes the system one.
            // DragMove throws if the left button is no longer down, so the pressed check and the
            // catch guard that. Requiring ClickCount == 1 keeps double-clicks from starting a
            // drag.
            h.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed && e.ClickCount == 1)
                    try { DragMove(); } catch { }
            };
            return h;
        }

        private FrameworkElement _BuildCorpo()
        {
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 14, 20, 14),
            };
            var stack = new StackPanel();

            // ── Tabs (apenas visual). ──
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            tabs.Children.Add(_BuildTabLabel("Aparencia", true));
            tabs.Children.Add(_BuildTabLabel("Propriedades", false));
            stack.Children.Add(tabs);

            // ── Cor base ──
            stack.Children.Add(_LinhaCor());

            // ── Brilho ──
            stack.Children.Add(_LinhaSlider("Brilho", _edit.Brilho, out _sliderBrilho,
                out _txtBrilho, v => _edit.Brilho = v));

            // ── Metalicidade ──
            stack.Children.Add(_LinhaSlider("Metalicidade", _edit.Metalicidade, out _sliderMetal,
                out _txtMetal, v => _edit.Metalicidade = v));

            // ── Textura ──
            stack.Children.Add(_LinhaTextura());

            // The initial checked state comes from whether the copied texture path is non-empty.
            // Typing in the texture box does not change it. It only matters when "Usar material"
            // is clicked.
            _chkUsarTextura = new CheckBox
            {
                Content = "Usar textura",
                IsChecked = !string.IsNullOrEmpty(_edit.Textura),
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
            };
            stack.Children.Add(_chkUsarTextura);

            scroll.Content = stack;
            return scroll;
        }

        private TextBlock _BuildTabLabel(string txt, bool ativo)
        {
            return new TextBlock
            {
                Text = txt,
                Foreground = ativo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.TextoDicaBrush,
                FontSize = 12,
                FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 18, 0),
                Padding = new Thickness(0, 0, 0, 4),
            };
        }

        private FrameworkElement _LinhaCor()
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The fixed 110-pixel label column is shared with the slider and texture rows so their
            // labels line up. In this row the star column holds the right-aligned swatch and the
            // auto column holds the hex text.
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            linha.Children.Add(new TextBlock
            {
                Text = "Cor base",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });

            _swatchCor = new Border
            {
                Width = 28, Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromRgb(_edit.R, _edit.G, _edit.B)),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Clicking the swatch is the only way to change the base color. _AbrirColorPicker
            // updates both this swatch and the hex label.
            _swatchCor.MouseLeftButtonUp += (s, e) => _AbrirColorPicker();
            Grid.SetColumn(_swatchCor, 1);
            linha.Children.Add(_swatchCor);

            _txtCorHex = new TextBlock
            {
                Text = _edit.Hex,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(_txtCorHex, 2);
            linha.Children.Add(_txtCorHex);

            return linha;
        }

        private FrameworkElement _LinhaSlider(string label, double valor,
            out Slider slider, out TextBlock txtValor, Action<double> onChange)
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

            linha.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The range is 0 to 1 with snapping off, so values are continuous. TickFrequency has
            // no effect on the value here. Because the ValueChanged handler is attached later,
            // setting Value here does not call onChange.
            slider = new Slider
            {
                Minimum = 0, Maximum = 1, Value = valor,
                TickFrequency = 0.05, IsSnapToTickEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            txtValor = new TextBlock
            {
                Text = valor.ToString("0.00"),
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = new FontFamily("Consolas"),
            };
            // A lambda cannot use out parameters, so the slider and TextBlock are copied into
            // locals and the handler captures those.
            var captSlider = slider;
            var captTxt = txtValor;
            slider.ValueChanged += (s, e) =>
            {
                // The model is updated before the label, on every change, including intermediate
                // values while dragging.
                onChange?.Invoke(captSlider.Value);
                captTxt.Text = captSlider.Value.ToString("0.00");
            };
            Grid.SetColumn(slider, 1);
            linha.Children.Add(slider);
            Grid.SetColumn(txtValor, 2);
            linha.Children.Add(txtValor);

            return linha;
        }

        private FrameworkElement _LinhaTextura()
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            linha.Children.Add(new TextBlock
            {
                Text = "Textura",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });

            _txtTextura = new TextBox
            {
                Text = _edit.Textura ?? "",
                MinHeight = 30,
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The path is written on every keystroke. Clearing the box leaves an empty string
            // rather than null, and the texture is dropped only by the checkbox when confirming.
            _txtTextura.TextChanged += (s, e) => _edit.Textura = _txtTextura.Text;
            Grid.SetColumn(_txtTextura, 1);
            linha.Children.Add(_txtTextura);

            return linha;
        }

        private void _AbrirColorPicker()
        {
            // The palette opens modally, owned by this window and seeded with the current working
            // color.
            var win = new PaletaCoresWindow(_edit.R, _edit.G, _edit.B, false)
            {
                Owner = this,
            };
            // ShowDialog returns a nullable bool. GetValueOrDefault turns null into false, so
            // anything other than an explicit true counts as cancel and leaves the color
            // untouched.
            if (!win.ShowDialog().GetValueOrDefault()) return;
            // CorEscolhida is deconstructed into its three channels. They are written to the copy
            // first, and both the swatch and the hex text are then rebuilt from that copy so they
            // stay consistent.
            var (r, g, b) = win.CorEscolhida;
            _edit.R = r; _edit.G = g; _edit.B = b;
            _swatchCor.Background = new SolidColorBrush(Color.FromRgb(_edit.R, _edit.G, _edit.B));
            _txtCorHex.Text = _edit.Hex;
        }

        private Border _BuildFooter()
        {
            var footer = new Border
            {
                Background = ArtemisTheme.FundoRodapeBrush,
                BorderBrush = ArtemisTheme.BordaRodapeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(18, 10, 18, 10),
                CornerRadius = new CornerRadius(0, 0, 12, 12),
            };
            var grid = new Grid();
            // The empty star column pushes the single button to the right edge of the footer.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var btnUsar = new Button
            {
                Content = "Usar material",
                Padding = new Thickness(20, 7, 20, 7),
                Background = new SolidColorBrush(
                    (Color)System.Windows.Media.ColorConverter.ConvertFromString("#7355C8")),
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            btnUsar.Click += (s, e) =>
            {
                // An unchecked or indeterminate box clears the texture, even if the text box still
                // holds a path. A checked box keeps whatever was typed, including an empty string.
                if (_chkUsarTextura.IsChecked != true) _edit.Textura = null;
                // The flag is set before Close, so a caller reading it after ShowDialog or Show
                // returns sees true only for this path.
                UsouMaterial = true;
                Close();
            };
            Grid.SetColumn(btnUsar, 1);
            grid.Children.Add(btnUsar);

            footer.Child = grid;
            return footer;
        }
    }
}
