/*
 * Shows a borderless modal color picker that starts from a given RGB color and lets the user
 * change it through preset swatches, a saturation/value square with a hue bar, and HEX or R/G/B
 * text boxes. The current color is held twice, as bytes _r/_g/_b and as _h/_s/_v. Each edit path
 * updates one side, converts it to the other, then calls _SincronizarCampos to repaint text boxes,
 * thumbs and preview. The window is built once in code from the constructor, while _RenderAba
 * rebuilds only the swatch area when the tab or selection changes. Custom and recent colors live
 * in static lists shared by every instance in the process, and callers read Confirmado,
 * CorEscolhida and AplicarParaTodos after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Exportar
{
    // ==================================================================
    // Color picker visual próprio.
    //
    // Layout:
    //   ┌─ Header: "Paleta de cores" + close X ─────────────────┐
    //   │ Tabs:  [Padrao] [Personalizadas] [Recentes]           │
    //   │ Quadradinhos de cores (grid de 7 colunas)              │
    //   │ Personalizar cor:                                      │
    //   │   [quadrado SV] [coluna de matiz]                      │
    //   │ Linha de inputs HEX | R | G | B                        │
    //   └─ Footer: [Adicionar às personalizadas] [Cancelar] [Confirmar] ┘
    //
    // Personalizadas e recentes vivem em campos estáticos por sessão —
    // fecha e reabre mantém o que o usuário adicionou.
    // ==================================================================
    public class PaletaCoresWindow : Window
    {
        // Estado da cor atual (HSV + RGB)
        private double _h;   // 0..360
        private double _s;   // 0..1
        private double _v;   // 0..1
        /// <summary>
        /// The byte channels are what CorEscolhida reports. HSV keeps more precision than they do:
        /// dragging on the square recomputes only RGB, so the stored hue survives even when
        /// saturation or value reaches zero. Recomputing HSV from those bytes would reset the hue
        /// to 0.
        /// </summary>
        private byte _r;
        private byte _g;
        private byte _b;

        // Controles internos
        private bool _internalUpdate;
        private TextBox _txtHex;
        private TextBox _txtR;
        private TextBox _txtG;
        private TextBox _txtB;
        /// <summary>
        /// This is created only in _BuildFooter, which runs after _BuildCorpo. It is therefore
        /// still null during the first _SincronizarCampos call, which is why that method checks it
        /// before use.
        /// </summary>
        private Border _previewSwatch;
        private Canvas _svCanvas;
        private Ellipse _svThumb;
        private Rectangle _svOverlay;
        private Canvas _hueCanvas;
        private Border _hueThumb;
        private StackPanel _stkAbas;
        private StackPanel _stkConteudoAba;

        // Mostrar o botão "Usar para todos os demais"? (false por padrão)
        private readonly bool _mostrarUsarParaTodos;

        /// <summary>
        /// Set to true only by Confirmar and by the use-for-all button; the close X and Cancelar
        /// set it to false. CorEscolhida keeps the last edited color even after a cancel, so
        /// callers must check this first.
        /// </summary>
        public bool Confirmado { get; private set; }
        public (byte r, byte g, byte b) CorEscolhida => (_r, _g, _b);
        public bool AplicarParaTodos { get; private set; }

        /// <summary>
        /// HSV is derived before the UI is built because _BuildSvSquare and _BuildHueSlider read _h
        /// for the square's base color and the hue thumb's fill. The default gray 128,128,128 gives
        /// s = 0 and h = 0, so the hue thumb starts at the top of the bar.
        /// </summary>
        public PaletaCoresWindow(byte rInicial = 128, byte gInicial = 128, byte bInicial = 128, bool mostrarUsarParaTodos = false)
        {
            _r = rInicial;
            _g = gInicial;
            _b = bInicial;
            _mostrarUsarParaTodos = mostrarUsarParaTodos;
            _AtualizarHsvDeRgb();
            _MontarJanela();
        }

        /// <summary>
        /// Builds the whole visual tree in code: a rounded Border around a three-row grid holding
        /// header, body and footer. The body is built before the footer, so the body's closing sync
        /// runs while the footer's preview swatch does not exist yet.
        /// </summary>
        private void _MontarJanela()
        {
            Title = "Paleta de cores";
            Width = 400;
            Height = 620;
            MinWidth = 380;
            MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Janela customizada:
            //   ResizeMode=NoResize         → sem redimensionamento.
            //   WindowStyle=None            → remove a barra de título
            //                                  padrão do Windows inteira.
            //   AllowsTransparency=True     → permite bordas arredondadas
            //                                  no nível da janela nativa.
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // The transparent window background lets the rounded corners of the outer Border show
            // through. WPF accepts AllowsTransparency = true only together with WindowStyle.None,
            // which is set on the line above.
            Background = Brushes.Transparent;

            // Tipografia nítida.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

            // Carrega ArtemisStyles (MergedDictionary).
            try { Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + ArtemisStyles.ResourcesXaml + "</ResourceDictionary>")); } catch { }

            // Wrapper com cantos arredondados.
            var janela = new Border
            {
                Background = new SolidColorBrush(_CorBgJanela()),
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(_CorBordaSutil()),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            // The header and footer take their natural height, and the star row gives the body
            // whatever is left of the fixed 620 px window height.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // corpo
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // footer

            grid.Children.Add(_BuildHeader());
            var corpo = _BuildCorpo();
            Grid.SetRow(corpo, 1);
            grid.Children.Add(corpo);
            var footer = _BuildFooter();
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            janela.Child = grid;
            Content = janela;
        }

        private Border _BuildHeader()
        {
            var header = new Border { Padding = new Thickness(20, 16, 14, 8), CornerRadius = new CornerRadius(12, 12, 0, 0) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stk = new StackPanel();
            stk.Children.Add(new TextBlock
            {
                Text = "Paleta de cores",
                Foreground = new SolidColorBrush(_CorTextoTitulo()),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            stk.Children.Add(new TextBlock
            {
                Text = "Escolha uma cor rápida ou personalize.",
                Foreground = new SolidColorBrush(_CorTextoDica()),
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0)
            });
            grid.Children.Add(stk);

            // Título customizado: sem chrome do Windows, precisa de botões próprios.
            var closeBtn = TitleBarButtons.CriarFechar(() =>
            {
                // WPF throws when DialogResult is set on a window that was not opened with
                // ShowDialog. The try lets Close still run in that case.
                Confirmado = false;
                try { DialogResult = false; } catch { }
                Close();
            });
            Grid.SetColumn(closeBtn, 1);
            grid.Children.Add(closeBtn);

            header.Child = grid;
            // Janela sem chrome do Windows: precisa de drag-move manual no
            // header (qualquer ponto não-botão) pra usuário arrastar.
            header.MouseLeftButtonDown += (s2, e2) =>
            {
                // ClickCount == 1 limits dragging to single presses. DragMove is wrapped in a try
                // because WPF throws when it runs without the left button held down.
                if (e2.ButtonState == MouseButtonState.Pressed && e2.ClickCount == 1)
                {
                    try { DragMove(); } catch { }
                }
            };
            return header;
        }

        // ---- Corpo: abas + swatches + custom + linha de inputs ----
        private FrameworkElement _BuildCorpo()
        {
            // The body is a vertical stack. _stkConteudoAba must exist before _RenderAba fills it,
            // and the four text boxes must exist before the closing _SincronizarCampos writes into
            // them.
            var corpo = new StackPanel { Margin = new Thickness(20, 6, 20, 12) };

            // Tabs
            _stkAbas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // These three literal names are also the values stored in _abaAtiva and compared in
            // _RenderAba, so _RenderAbas must use exactly the same spellings.
            _stkAbas.Children.Add(_BuildTab("Padrao"));
            _stkAbas.Children.Add(_BuildTab("Personalizadas"));
            _stkAbas.Children.Add(_BuildTab("Recentes"));
            corpo.Children.Add(_stkAbas);

            // Conteúdo da aba atual (swatches)
            _stkConteudoAba = new StackPanel();
            corpo.Children.Add(_stkConteudoAba);
            _RenderAba();

            // Personalizar
            corpo.Children.Add(new TextBlock
            {
                Text = "Personalizar cor",
                Foreground = new SolidColorBrush(_CorTextoTitulo()),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 16, 0, 8)
            });

            // Toolbar de cor: quadrado S/V + hue
            var toolbar = new Grid { Height = 130, Margin = new Thickness(0, 0, 0, 10) };
            // Column 0 stretches for the saturation/value square, column 1 is a 20 px gap, and
            // column 2 holds the 20 px hue bar. The toolbar's fixed 130 px height sets the height
            // of both controls.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            // col 0: quadrado SV
            toolbar.Children.Add(_BuildSvSquare());
            // col 2: hue slider
            var hueCol = _BuildHueSlider();
            Grid.SetColumn(hueCol, 2);
            toolbar.Children.Add(hueCol);
            corpo.Children.Add(toolbar);

            // Linha dos 4 inputs: HEX, R, G, B.
            var linhaInputs = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Seven columns: the inputs sit in columns 0, 2, 4 and 6 with 8 px spacers between
            // them. HEX gets a 1.4-star width so a seven-character value like #7355C8 has more
            // room than the three numeric boxes.
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            linhaInputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _txtHex = _BuildInput("");
            // A value is applied only on focus loss or Enter. Typing alone changes nothing, so a
            // half-typed value is never parsed while it is being entered.
            _txtHex.LostFocus += (s, e) => _AplicarHex(_txtHex.Text);
            _txtHex.KeyDown += (s, e) => { if (e.Key == Key.Return) _AplicarHex(_txtHex.Text); };
            linhaInputs.Children.Add(_LabelInput("HEX", _txtHex, 0));

            _txtR = _BuildInput("");
            // Leaving or confirming any one of R, G or B re-reads all three boxes, so the three
            // channels are always applied together.
            _txtR.LostFocus += (s, e) => _AplicarRgbInput();
            _txtR.KeyDown += (s, e) => { if (e.Key == Key.Return) _AplicarRgbInput(); };
            linhaInputs.Children.Add(_LabelInput("R", _txtR, 2));

            _txtG = _BuildInput("");
            _txtG.LostFocus += (s, e) => _AplicarRgbInput();
            _txtG.KeyDown += (s, e) => { if (e.Key == Key.Return) _AplicarRgbInput(); };
            linhaInputs.Children.Add(_LabelInput("G", _txtG, 4));

            _txtB = _BuildInput("");
            _txtB.LostFocus += (s, e) => _AplicarRgbInput();
            _txtB.KeyDown += (s, e) => { if (e.Key == Key.Return) _AplicarRgbInput(); };
            linhaInputs.Children.Add(_LabelInput("B", _txtB, 6));
            corpo.Children.Add(linhaInputs);

            // Fills the text boxes with the starting color. Thumb placement does nothing at this
            // point because the canvases have no size yet; their SizeChanged handlers place the
            // thumbs once layout runs.
            _SincronizarCampos();
            return corpo;
        }

        /// <summary>
        /// Stacks a small caption above the wrapped text box and puts the stack into the given
        /// column of the input grid.
        /// </summary>
        private FrameworkElement _LabelInput(string label, TextBox tb, int col)
        {
            var stk = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            stk.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(_CorTextoDica()),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 0, 0, 3)
            });
            stk.Children.Add(_WrapTextBox(tb));
            Grid.SetColumn(stk, col);
            return stk;
        }

        // Envolve o TextBox num Border arredondado com fundo/borda do tema;
        // o próprio TextBox fica sem borda e com fundo transparente. Força a
        // cor de texto e do caret do tema atual.
        private Border _WrapTextBox(TextBox tb)
        {
            tb.BorderThickness = new Thickness(0);
            tb.Background = Brushes.Transparent;
            tb.Foreground = new SolidColorBrush(_CorTextoTitulo());
            tb.CaretBrush = new SolidColorBrush(_CorTextoTitulo());
            return new Border
            {
                Background = new SolidColorBrush(_CorBgInput()),
                BorderBrush = new SolidColorBrush(_CorBordaForte()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = tb
            };
        }

        private TextBox _BuildInput(string txt)
        {
            // The box starts with the given text, here always empty, and _SincronizarCampos writes
            // the real value afterwards. Consolas is listed first so digits and hex letters line
            // up at a fixed width.
            return new TextBox
            {
                Text = txt,
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 11,
                FontFamily = new FontFamily("Consolas, Inter, Segoe UI, sans-serif"),
                VerticalContentAlignment = VerticalAlignment.Center,
                MinHeight = 30,
                Foreground = new SolidColorBrush(_CorTextoTitulo())
            };
        }

        private FrameworkElement _BuildTab(string nome)
        {
            // The active state is read once, when the tab is built, so the styling never changes
            // afterwards. A click rebuilds every tab through _RenderAbas to move the highlight.
            // The initializer of _abaAtiva runs before the constructor, so the first build shows
            // Padrao as active.
            bool isAtiva = string.Equals(nome, _abaAtiva, StringComparison.OrdinalIgnoreCase);
            var panel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = nome,
                Foreground = isAtiva ? new SolidColorBrush(_CorRoxo()) : new SolidColorBrush(_CorTextoDica()),
                FontSize = 12,
                FontWeight = isAtiva ? FontWeights.SemiBold : FontWeights.Normal,
                Padding = new Thickness(0, 4, 0, 6),
                Cursor = Cursors.Hand
            });
            panel.Children.Add(new Border
            {
                Height = 2,
                Background = isAtiva ? new SolidColorBrush(_CorRoxo()) : Brushes.Transparent,
                CornerRadius = new CornerRadius(1)
            });
            // A click stores the tab name, rebuilds the tab strip so the underline and bold move,
            // then rebuilds the swatch area for that tab. Clicking the tab that is already active
            // just rebuilds the same content.
            panel.MouseLeftButtonUp += (s, e) =>
            {
                _abaAtiva = nome;
                _RenderAbas();
                _RenderAba();
            };
            return panel;
        }

        private void _RenderAbas()
        {
            // Rebuilds the tabs in the same order as _BuildCorpo, so the tab order stays fixed
            // across clicks.
            _stkAbas.Children.Clear();
            _stkAbas.Children.Add(_BuildTab("Padrao"));
            _stkAbas.Children.Add(_BuildTab("Personalizadas"));
            _stkAbas.Children.Add(_BuildTab("Recentes"));
        }

        /// <summary>
        /// Holds one of the three tab names. _RenderAba compares it with ordinal ==, while
        /// _BuildTab compares it ignoring case.
        /// </summary>
        private string _abaAtiva = "Padrao";

        // Padrão
        private static readonly string[] CORES_PADRAO = new[]
        {
            "#9CA3AF", "#4B5563", "#1F2937", "#374151", "#FFFFFF", "#F3F4F6", "#D1D5DB", "#3B82F6", "#0EA5E9",
            "#10B981", "#6366F1", "#A855F7", "#EC4899", "#F43F5E",
            "#EF4444", "#F97316", "#F59E0B", "#FACC15", "#A16207", "#92400E", "#D6A77A"
        };

        // Estado da sessão (lista de cores adicionadas / recentes).
        private static readonly List<string> _personalizadas = new List<string>();
        /// <summary>
        /// Both lists are static, so every window in the process shares them, newest first. The
        /// add, confirm and use-for-all handlers trim each list back to 21 entries, which is three
        /// full rows of seven swatches.
        /// </summary>
        private static readonly List<string> _recentes = new List<string>();

        /// <summary>
        /// Rebuilds the swatch area from scratch for _abaAtiva. The two lists are copied with
        /// ToArray, so the layout below works on a snapshot of them.
        /// </summary>
        private void _RenderAba()
        {
            _stkConteudoAba.Children.Clear();
            string titulo = "Cores padrão";
            string[] cores;
            // Any value other than Padrao or Personalizadas falls through to the Recentes branch.
            if (_abaAtiva == "Padrao")
            {
                titulo = "Cores padrão";
                cores = CORES_PADRAO;
            }
            else if (_abaAtiva == "Personalizadas")
            {
                titulo = "Cores personalizadas";
                cores = _personalizadas.Count > 0 ? _personalizadas.ToArray() : new string[0];
            }
            else
            {
                titulo = "Recentes";
                cores = _recentes.Count > 0 ? _recentes.ToArray() : new string[0];
            }

            _stkConteudoAba.Children.Add(new TextBlock
            {
                Text = titulo,
                Foreground = new SolidColorBrush(_CorTextoTitulo()),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // An empty list shows a hint instead of a grid. The Personalizadas hint points to the
            // add button in the footer.
            if (cores.Length == 0)
            {
                _stkConteudoAba.Children.Add(new TextBlock
                {
                    Text = _abaAtiva == "Personalizadas"
                        ? "Sem cores personalizadas. Use \"+ Adicionar\" abaixo."
                        : "Sem cores recentes ainda.",
                    Foreground = new SolidColorBrush(_CorTextoFraco()),
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                return;
            }

            var grid = new Grid();
            int colunas = 7;
            for (int c = 0; c < colunas; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            int linhaAtual = 0;
            // Only swatches on the custom tab can show a remove button.
            bool removivel = _abaAtiva == "Personalizadas";
            // Each swatch goes to row i / 7 and column i % 7, and a new auto-height row is added
            // whenever the column wraps to 0. For example, with 9 colors item 8 lands in row 1,
            // column 1, and 21 colors fill exactly three rows.
            for (int i = 0; i < cores.Length; i++)
            {
                int col = i % colunas;
                if (col == 0)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    linhaAtual = grid.RowDefinitions.Count - 1;
                }
                var swatch = _BuildSwatch(cores[i], removivel);
                Grid.SetRow(swatch, linhaAtual);
                Grid.SetColumn(swatch, col);
                grid.Children.Add(swatch);
            }
            _stkConteudoAba.Children.Add(grid);
        }

        private FrameworkElement _BuildSwatch(string hex, bool removivel)
        {
            // _HexC goes through ColorConverter. The channel bytes are captured once here and
            // reused by the click handler below. A swatch counts as selected only when its bytes
            // match the current color exactly, which gives it a 2 px purple border.
            var c = _HexC(hex);
            byte sr = c.R, sg = c.G, sb = c.B;
            bool selecionada = (sr == _r && sg == _g && sb == _b);

            // Outer Grid pra comportar o "X" como overlay sobreposto no canto
            // superior-direito. Sem overlay → swatch sem X
            // (caso "Padrão" e "Recentes").
            var outer = new Grid { Margin = new Thickness(2), Width = 34, Height = 34 };
            var sw = new Border
            {
                Background = new SolidColorBrush(c),
                BorderBrush = new SolidColorBrush(selecionada ? _CorRoxo() : _CorBordaSutil()),
                BorderThickness = new Thickness(selecionada ? 2 : 1),
                CornerRadius = new CornerRadius(6),
                Cursor = Cursors.Hand
            };
            // A click sets the color from the swatch, derives HSV from it, refreshes the inputs
            // and thumbs, and re-renders the tab so the selection border moves here. For a gray
            // swatch the derived hue is 0, so the hue thumb jumps to the top of the bar.
            sw.MouseLeftButtonUp += (s, e) =>
            {
                _r = sr; _g = sg; _b = sb;
                _AtualizarHsvDeRgb();
                _SincronizarCampos();
                _RenderAba();
            };
            outer.Children.Add(sw);

            // Botão X de remover — só na aba "Personalizadas" e só no
            // swatch da cor selecionada. Visual: círculo com "×" no centro,
            // alinhado no canto.
            if (removivel && selecionada)
            {
                // The remove button is shown only on the selected swatch of the custom tab, so a
                // color has to be clicked before it can be removed.
                var rmvBtn = new Button
                {
                    Width = 14, Height = 14,
                    Background = new SolidColorBrush(_HexC(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#E6E6F0" : "#1F2937")),
                    Foreground = new SolidColorBrush(_HexC(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#1F1F30" : "#FFFFFF")),
                    Content = new System.Windows.Shapes.Path
                    {
                        Data = System.Windows.Media.Geometry.Parse("M 0,0 L 6,6 M 6,0 L 0,6"),
                        Stroke = new SolidColorBrush(_HexC(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#1F1F30" : "#FFFFFF")),
                        StrokeThickness = 1.4,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Width = 6, Height = 6
                    },
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -4, -4, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = "Remover esta cor das personalizadas",
                    Effect = new DropShadowEffect
                    {
                        Color = Color.FromRgb(0, 0, 0),
                        BlurRadius = 4, ShadowDepth = 0, Opacity = 0.4
                    }
                };
                // Replaces the default button look with a plain 14 px circle; CornerRadius 7 is
                // half of that size. The circle's fill is bound to the Background set above.
                rmvBtn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                    "<Border Background='{TemplateBinding Background}'" +
                    "         CornerRadius='7' BorderThickness='0'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "</Border></ControlTemplate>");
                rmvBtn.Click += (s, e) =>
                {
                    // Removes the entry by its exact stored hex string. The current color is left
                    // as it was, and the re-render drops this swatch along with its button.
                    _personalizadas.Remove(hex);
                    _RenderAba();
                };
                outer.Children.Add(rmvBtn);
            }

            return outer;
        }

        // ==================================================================
        // QUADRADO SATURAÇÃO/VALOR + SLIDER DE MATIZ
        // Implementados em Canvas manualmente (sem ColorPicker nativo).
        // ==================================================================

        private FrameworkElement _BuildSvSquare()
        {
            // Canvas com a cor pura do matiz como fundo; o overlay por cima
            // aplica os gradientes de saturação e valor.
            _svCanvas = new Canvas
            {
                Background = new SolidColorBrush(_CorDoMatiz(_h)),
                ClipToBounds = true,
                Cursor = Cursors.Cross
            };

            // A Canvas does not stretch its children, so the overlay Rectangle is sized by hand in
            // the SizeChanged handler below.
            _svOverlay = new Rectangle();
            _svOverlay.Fill = _CriarSvOverlay();
            // Every resize, including the first layout pass, resizes the overlay to cover the
            // canvas and re-places the thumb from _s and _v.
            _svCanvas.SizeChanged += (s, e) =>
            {
                _svOverlay.Width = _svCanvas.ActualWidth;
                _svOverlay.Height = _svCanvas.ActualHeight;
                _PosicionarSvThumb();
            };
            _svCanvas.Children.Add(_svOverlay);

            // IsHitTestVisible = false lets clicks on the thumb reach the canvas underneath, so
            // dragging can start right on the thumb.
            _svThumb = new Ellipse
            {
                Width = 14, Height = 14,
                Stroke = Brushes.White, StrokeThickness = 2,
                Fill = Brushes.Transparent,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0), BlurRadius = 4, ShadowDepth = 1, Opacity = 0.5
                },
                IsHitTestVisible = false
            };
            _svCanvas.Children.Add(_svThumb);

            // Capturing the mouse keeps MouseMove events arriving while the drag leaves the
            // square. _SvMouse clamps the point to the edges, so dragging past the border pins s
            // or v at 0 or 1.
            _svCanvas.MouseDown += (s, e) => { _svCanvas.CaptureMouse(); _SvMouse(s, e); };
            _svCanvas.MouseMove += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) _SvMouse(s, e); };
            _svCanvas.MouseUp += (s, e) => { if (_svCanvas.IsMouseCaptured) _svCanvas.ReleaseMouseCapture(); };
            _svCanvas.LostMouseCapture += (s, e) => { if (_svCanvas.IsMouseCaptured) _svCanvas.ReleaseMouseCapture(); };

            // Border wrapper com borda sutil e cantos arredondados.
            var borderWrapper = new Border
            {
                BorderBrush = new SolidColorBrush(_CorBordaSutil()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = _svCanvas,
                ClipToBounds = true
            };

            return borderWrapper;
        }

        /// <summary>
        /// Layer order matters. The white-to-transparent layer from left to right gives saturation
        /// 0 at the left edge. The transparent-to-black layer from top to bottom then darkens the
        /// lower part. Together they match _s = x / w and _v = 1 - y / h, and the bottom edge is
        /// black at every x.
        /// </summary>
        private System.Windows.Media.Brush _CriarSvOverlay()
        {
            // DrawingBrush de 2 camadas:
            //   1) GeometryDrawing do gradiente horizontal (branco → transparente)
            //   2) GeometryDrawing do gradiente vertical   (transparente → preto)
            var group = new DrawingGroup();
            var hGeom = new RectangleGeometry(new Rect(0, 0, 1, 1));
            var hLgb = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                }
            };
            var hDrawing = new GeometryDrawing { Geometry = hGeom, Brush = hLgb };
            group.Children.Add(hDrawing);

            var vGeom = new RectangleGeometry(new Rect(0, 0, 1, 1));
            var vLgb = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0),
                    new GradientStop(Color.FromRgb(0, 0, 0), 1.0)
                }
            };
            var vDrawing = new GeometryDrawing { Geometry = vGeom, Brush = vLgb };
            group.Children.Add(vDrawing);

            // Both layers are drawn in a unit rectangle, and Stretch.Fill scales them to whatever
            // size the overlay Rectangle has.
            return new DrawingBrush(group)
            {
                Viewport = new Rect(0, 0, 1, 1),
                Stretch = System.Windows.Media.Stretch.Fill
            };
        }

        /// <summary>
        /// The background gradient runs from hue 0 at the top to 360 at the bottom, with a stop
        /// every sixth of the height. Hue 360 converts to the same red as 0, so the bar starts and
        /// ends with red. The bar's only state is _h; clicking or dragging sets it through
        /// _HueMouse.
        /// </summary>
        private FrameworkElement _BuildHueSlider()
        {
            // Gradiente vertical: 0-360 mapeado em cima→baixo, um stop a cada 60°.
            var stops = new GradientStopCollection
            {
                new GradientStop(_CorDoMatiz(0), 0.0),
                new GradientStop(_CorDoMatiz(60), 0.166),
                new GradientStop(_CorDoMatiz(120), 0.333),
                new GradientStop(_CorDoMatiz(180), 0.5),
                new GradientStop(_CorDoMatiz(240), 0.666),
                new GradientStop(_CorDoMatiz(300), 0.833),
                new GradientStop(_CorDoMatiz(360), 1.0)
            };

            _hueCanvas = new Canvas
            {
                Width = 20,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = stops
                },
                Cursor = Cursors.SizeNS,
                // ClipToBounds não. Permite o thumb ficar visível
                // vazando pelas bordas. O valor lógico não passa do canvas
                // (clamp em _HueMouse).
                ClipToBounds = false
            };

            // The thumb is 12 px tall and is centered on the hue position. Its inner Border shows
            // the pure hue that is currently selected.
            _hueThumb = new Border
            {
                Width = 20, Height = 12, CornerRadius = new CornerRadius(3),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0), BlurRadius = 5, ShadowDepth = 0, Opacity = 0.3
                }
            };
            var hInner = new Border
            {
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(2),
                Background = new SolidColorBrush(_CorDoMatiz(_h))
            };
            _hueThumb.Child = hInner;
            // Tag keeps a reference to the inner Border, so _PosicionarHueThumb can recolor it
            // without walking the visual tree.
            _hueThumb.Tag = hInner;
            // The left position stays at 0; only Top changes with the hue.
            Canvas.SetLeft(_hueThumb, 0);
            _hueCanvas.Children.Add(_hueThumb);

            _hueCanvas.SizeChanged += (s, e) => _PosicionarHueThumb();
            // Uses the same capture pattern as the square, so a drag that leaves the bar keeps
            // updating, with the hue clamped to 0..360.
            _hueCanvas.MouseDown += (s, e) => { _hueCanvas.CaptureMouse(); _HueMouse(s, e); };
            _hueCanvas.MouseMove += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) _HueMouse(s, e); };
            _hueCanvas.MouseUp += (s, e) => { if (_hueCanvas.IsMouseCaptured) _hueCanvas.ReleaseMouseCapture(); };
            _hueCanvas.LostMouseCapture += (s, e) => { if (_hueCanvas.IsMouseCaptured) _hueCanvas.ReleaseMouseCapture(); };

            return new Border
            {
                BorderBrush = new SolidColorBrush(_CorBordaSutil()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = _hueCanvas,
                ClipToBounds = true
            };
        }

        /// <summary>
        /// Maps the pointer to saturation and value. On a 200 × 128 canvas, a point at (50, 32)
        /// gives s = 0.25 and v = 0.75, and a point at (-10, 200) clamps to (0, 128), giving s = 0
        /// and v = 0. Math.Max(1, …) keeps the division defined before layout. Only RGB is
        /// recomputed from this, and the hue stays as stored.
        /// </summary>
        private void _SvMouse(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(_svCanvas);
            double w = Math.Max(1, _svCanvas.ActualWidth);
            double h = Math.Max(1, _svCanvas.ActualHeight);
            double x = Math.Max(0, Math.Min(w, p.X));
            double y = Math.Max(0, Math.Min(h, p.Y));
            _s = x / w;
            _v = 1.0 - y / h;
            _AtualizarRgbDeHsv();
            _SincronizarCampos();
            _PosicionarSvThumb();
        }

        /// <summary>
        /// Maps y linearly onto 0..360. On a 120 px bar, y = 30 gives hue 90, which converts to
        /// 128, 255, 0, and the bottom edge gives 360, which converts like 0. The square's base
        /// color is refreshed because it depends on _h.
        /// </summary>
        private void _HueMouse(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(_hueCanvas);
            double h = Math.Max(1, _hueCanvas.ActualHeight);
            double y = Math.Max(0, Math.Min(h, p.Y));
            _h = (y / h) * 360;
            _AtualizarRgbDeHsv();
            _AtualizarBackgroundSv();
            _SincronizarCampos();
            _PosicionarHueThumb();
        }

        /// <summary>
        /// Converts _s and _v back to pixels, shifted by half of the 14 px thumb so its center sits
        /// on the point. For example, s = 0.5 and v = 0.25 on a 200 × 128 canvas put Left at 93 and
        /// Top at 89. Returns early while the canvas has no size.
        /// </summary>
        private void _PosicionarSvThumb()
        {
            if (_svCanvas == null || _svThumb == null) return;
            double w = _svCanvas.ActualWidth;
            double h = _svCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            Canvas.SetLeft(_svThumb, _s * w - _svThumb.Width / 2);
            Canvas.SetTop(_svThumb, (1.0 - _v) * h - _svThumb.Height / 2);
        }

        private void _PosicionarHueThumb()
        {
            if (_hueCanvas == null || _hueThumb == null) return;
            double h = _hueCanvas.ActualHeight;
            if (h <= 0) return;
            // Centraliza o `_hueThumb` na posição do hue. Sem clamp: o
            // Canvas tem ClipToBounds=false, então o pedaço fora das
            // bordas aparece como transbordo.
            Canvas.SetTop(_hueThumb, (_h / 360) * h - _hueThumb.Height / 2);

            // Atualiza a cor do miolo do thumb pro hue selecionado.
            if (_hueThumb.Tag is Border innerBorder)
                innerBorder.Background = new SolidColorBrush(_CorDoMatiz(_h));
        }

        /// <summary>
        /// Sets the square's base to the pure hue, with s = 1 and v = 1; the overlay on top
        /// supplies the white and black gradients.
        /// </summary>
        private void _AtualizarBackgroundSv()
        {
            if (_svCanvas != null)
                _svCanvas.Background = new SolidColorBrush(_CorDoMatiz(_h));
        }

        // ---- Conversões de cor ----
        private static Color _CorDoMatiz(double h)
        {
            return _HsvParaRgb(h, 1, 1);
        }

        private static Color _HsvParaRgb(double h, double s, double v)
        {
            // Wraps the hue into 0..360 and clamps s and v to 0..1. For example, -30 becomes 330,
            // 360 becomes 0 and 450 becomes 90.
            h = ((h % 360) + 360) % 360;
            s = Math.Max(0, Math.Min(1, s));
            v = Math.Max(0, Math.Min(1, v));
            // Standard sector conversion. For h = 200, s = 0.5, v = 0.8: c = 0.4, x = 0.4 × (1 -
            // |3.33 % 2 - 1|) ≈ 0.267, mm = 0.4, and the 180..240 branch gives 0, x, c. After
            // adding mm and scaling by 255, the bytes are 102, 170, 204, which is #66AACC.
            double c = v * s;
            double x = c * (1 - Math.Abs(((h / 60) % 2) - 1));
            double mm = v - c;
            double r1, g1, b1;
            if (h < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }
            // Because s and v are clamped, each rounded channel stays within 0..255 before the
            // byte cast.
            return Color.FromRgb((byte)Math.Round((r1 + mm) * 255), (byte)Math.Round((g1 + mm) * 255), (byte)Math.Round((b1 + mm) * 255));
        }

        private static (double h, double s, double v) _RgbParaHsv(byte r, byte g, byte b)
        {
            double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
            double max = Math.Max(rn, Math.Max(gn, bn));
            double min = Math.Min(rn, Math.Min(gn, bn));
            double d = max - min;
            double h = 0;
            // Grays have no defined hue, so when max equals min (d ≤ 1e-6) the hue stays 0. A pure
            // black also gets s = 0, because max is 0.
            if (d > 1e-6)
            {
                // The % operator in C# keeps the sign. For 255, 0, 128 this gives 60 × (-0.502) ≈
                // -30.1, and the next check adds 360 to give ≈ 329.9. For 255, 128, 0 it gives ≈
                // 30.1 directly.
                if (max == rn) h = 60 * (((gn - bn) / d) % 6);
                else if (max == gn) h = 60 * ((bn - rn) / d + 2);
                else h = 60 * ((rn - gn) / d + 4);
            }
            if (h < 0) h += 360;
            double s = max < 1e-6 ? 0 : d / max;
            double v = max;
            return (h, s, v);
        }

        /// <summary>
        /// Called after edits on the square or the hue bar. It overwrites all three bytes with the
        /// rounded result of the conversion.
        /// </summary>
        private void _AtualizarRgbDeHsv()
        {
            var c = _HsvParaRgb(_h, _s, _v);
            _r = c.R; _g = c.G; _b = c.B;
        }

        /// <summary>
        /// Called after byte-level edits: the constructor, a swatch click, HEX input and RGB input.
        /// RGB is not recomputed afterwards, so the bytes the user chose or typed stay exact.
        /// </summary>
        private void _AtualizarHsvDeRgb()
        {
            var (h, s, v) = _RgbParaHsv(_r, _g, _b);
            _h = h; _s = s; _v = v;
        }

        private void _SincronizarCampos()
        {
            // _internalUpdate is true while this method writes the boxes. _AplicarHex and
            // _AplicarRgbInput return early while it is set, and a nested call to this method
            // returns immediately. The finally block clears the flag even if an update throws.
            if (_internalUpdate) return;
            _internalUpdate = true;
            try
            {
                // Writes uppercase two-digit channels; for example, 115, 85, 200 becomes #7355C8.
                // The custom and recent lists store the same format and compare entries by exact
                // string.
                if (_txtHex != null) _txtHex.Text = $"#{_r:X2}{_g:X2}{_b:X2}";
                if (_txtR != null) _txtR.Text = _r.ToString(CultureInfo.InvariantCulture);
                if (_txtG != null) _txtG.Text = _g.ToString(CultureInfo.InvariantCulture);
                if (_txtB != null) _txtB.Text = _b.ToString(CultureInfo.InvariantCulture);
                if (_previewSwatch != null) _previewSwatch.Background = new SolidColorBrush(Color.FromRgb(_r, _g, _b));
                _PosicionarSvThumb();
                _PosicionarHueThumb();
                _AtualizarBackgroundSv();
            }
            finally
            {
                _internalUpdate = false;
            }
        }

        /// <summary>
        /// Accepts six hex digits with or without a leading # and surrounding spaces; for example,
        /// " #ff8000 " gives 255, 128, 0. Blank text and shorter forms such as #fff return without
        /// change. The catch swallows parse errors, which also skips the HSV and field refresh.
        /// </summary>
        private void _AplicarHex(string hex)
        {
            if (_internalUpdate) return;
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return;
                hex = hex.Trim().TrimStart('#');
                if (hex.Length != 6) return;
                _r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                _g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                _b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                _AtualizarHsvDeRgb();
                _SincronizarCampos();
            }
            catch { }
        }

        /// <summary>
        /// Each box falls back to its current channel when its text is not a whole number from 0 to
        /// 255. For example, R = 300 keeps the old red, and the sync that follows rewrites the box
        /// with the value that was kept.
        /// </summary>
        private void _AplicarRgbInput()
        {
            if (_internalUpdate) return;
            try
            {
                byte nr = byte.TryParse(_txtR.Text, out var br) ? br : _r;
                byte ng = byte.TryParse(_txtG.Text, out var bg) ? bg : _g;
                byte nb = byte.TryParse(_txtB.Text, out var bb) ? bb : _b;
                _r = nr; _g = ng; _b = nb;
                _AtualizarHsvDeRgb();
                _SincronizarCampos();
            }
            catch { }
        }

        // ---- Rodapé ----
        private Border _BuildFooter()
        {
            var footer = new Border
            {
                Background = new SolidColorBrush(_CorBgFooter()),
                BorderThickness = new Thickness(0),  // sem divisor horizontal
                Padding = new Thickness(20, 10, 20, 16),
                CornerRadius = new CornerRadius(0, 0, 12, 12)
            };
            // Stacks the add button, then the optional use-for-all button, then the row with the
            // preview, Cancelar and Confirmar.
            var grid = new StackPanel();

            // Botão "Adicionar às cores personalizadas" (full width, roxo outline).
            // Sempre visível — adiciona a cor atual ao grid personalizado.
            var btnAdicionar = _BuildBotaoOutlineRoxoComEstrela("Adicionar às cores personalizadas");
            btnAdicionar.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnAdicionar.Margin = new Thickness(0, 0, 0, 8);
            btnAdicionar.Click += (s, e) =>
            {
                string hex = $"#{_r:X2}{_g:X2}{_b:X2}";
                // Adds the current color at the front unless that exact hex is already present; an
                // existing entry is not moved. With 21 entries, a new color makes 22 and the last,
                // oldest one is dropped. The view then switches to the custom tab, where the new
                // swatch is already selected and shows its remove button.
                if (!_personalizadas.Contains(hex)) _personalizadas.Insert(0, hex);
                if (_personalizadas.Count > 21) _personalizadas.RemoveAt(_personalizadas.Count - 1);
                _abaAtiva = "Personalizadas";
                _RenderAbas();
                _RenderAba();
            };
            grid.Children.Add(btnAdicionar);

            // Botão "Usar para todos os demais" — full width outline roxo.
            // Aparece só quando pedido no construtor, entre o botão de
            // adicionar (acima) e a linha Cancelar/Confirmar (abaixo).
            if (_mostrarUsarParaTodos)
            {
                var btnTodos = _BuildBotaoCascadeRoxoComIcone("Usar para todos os demais");
                btnTodos.HorizontalAlignment = HorizontalAlignment.Stretch;
                btnTodos.Margin = new Thickness(0, 0, 0, 8);
                // Confirms and also sets AplicarParaTodos. The color goes into the recent list
                // with the same front insert and 21-entry cap that Confirmar uses.
                btnTodos.Click += (s, e) =>
                {
                    Confirmado = true;
                    AplicarParaTodos = true;
                    string hexTodos = $"#{_r:X2}{_g:X2}{_b:X2}";
                    if (!_recentes.Contains(hexTodos)) _recentes.Insert(0, hexTodos);
                    if (_recentes.Count > 21) _recentes.RemoveAt(_recentes.Count - 1);
                    DialogResult = true;
                    Close();
                };
                grid.Children.Add(btnTodos);
            }

            // Linha: preview swatch + [Cancelar] [Confirmar]
            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The preview starts from the current color here because the body's sync ran before
            // this Border existed. Later syncs update its Background.
            _previewSwatch = new Border
            {
                Width = 30, Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(_r, _g, _b)),
                CornerRadius = new CornerRadius(6),
                BorderBrush = new SolidColorBrush(_CorBordaSutil()),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_previewSwatch, 0);
            linha.Children.Add(_previewSwatch);

            var cancelar = _BuildBotaoFooterSimples("Cancelar", false);
            cancelar.Margin = new Thickness(0, 0, 8, 0);
            // Cancelar leaves _r, _g and _b as they were last edited and does not touch the recent
            // list.
            cancelar.Click += (s, e) => { Confirmado = false; DialogResult = false; Close(); };
            Grid.SetColumn(cancelar, 1);
            linha.Children.Add(cancelar);

            var confirmar = _BuildBotaoFooterSimples("Confirmar", true);
            // Only a confirmed color is recorded in the recent list: at the front, without
            // duplicates, trimmed to 21 entries.
            confirmar.Click += (s, e) =>
            {
                Confirmado = true;
                string hex = $"#{_r:X2}{_g:X2}{_b:X2}";
                if (!_recentes.Contains(hex)) _recentes.Insert(0, hex);
                if (_recentes.Count > 21) _recentes.RemoveAt(_recentes.Count - 1);
                DialogResult = true;
                Close();
            };
            Grid.SetColumn(confirmar, 2);
            linha.Children.Add(confirmar);

            grid.Children.Add(linha);

            footer.Child = grid;
            return footer;
        }

        private Button _BuildBotaoOutlineRoxoComEstrela(string texto)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            painel.Children.Add(new Path
            {
                Data = Geometry.Parse("M 6,1 L 7.5,4.5 L 11,4.8 L 8.3,7.2 L 9,11 L 6,9 L 3,11 L 3.7,7.2 L 1,4.8 L 4.5,4.5 Z"),
                Stroke = new SolidColorBrush(_CorRoxo()), StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent, Width = 13, Height = 12,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            painel.Children.Add(new TextBlock { Text = texto, Foreground = new SolidColorBrush(_CorRoxo()), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var btn = new Button
            {
                Content = painel,
                Padding = new Thickness(14, 10, 14, 10),
                Background = new SolidColorBrush(_CorBgJanela()),
                BorderBrush = new SolidColorBrush(_CorRoxo()),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null
            };
            btn.Template = _RoundedTemplate(8);
            var bgNormal = new SolidColorBrush(_CorBgJanela());
            var bgHover = new SolidColorBrush(_CorHoverRoxoLight());
            // Hover swaps Background between two prebuilt brushes. The template binds its Border's
            // Background to the button's, so the change shows without any triggers.
            btn.MouseEnter += (s, e) => btn.Background = bgHover;
            btn.MouseLeave += (s, e) => btn.Background = bgNormal;
            return btn;
        }

        // Botão full-width com ícone de camadas empilhadas. Usado pra aplicar
        // a escolha em todos os itens de uma vez.
        private Button _BuildBotaoCascadeRoxoComIcone(string texto)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Draws three stacked diamond outlines, each shifted 4 units down from the previous
            // one, inside a 13 × 14 box.
            painel.Children.Add(new Path
            {
                Data = Geometry.Parse("M 1,3 L 6,1 L 11,3 L 6,5 Z M 1,7 L 6,5 L 11,7 L 6,9 Z M 1,11 L 6,9 L 11,11 L 6,13 Z"),
                Stroke = new SolidColorBrush(_CorRoxo()), StrokeThickness = 1.2, StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent, Width = 13, Height = 14,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            painel.Children.Add(new TextBlock { Text = texto, Foreground = new SolidColorBrush(_CorRoxo()), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var btn = new Button
            {
                Content = painel,
                Padding = new Thickness(14, 10, 14, 10),
                Background = new SolidColorBrush(_CorBgJanela()),
                BorderBrush = new SolidColorBrush(_CorRoxo()),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null
            };
            btn.Template = _RoundedTemplate(8);
            var bgNormal = new SolidColorBrush(_CorBgJanela());
            var bgHover = new SolidColorBrush(_CorHoverRoxoLight());
            btn.MouseEnter += (s, e) => btn.Background = bgHover;
            btn.MouseLeave += (s, e) => btn.Background = bgNormal;
            return btn;
        }

        /// <summary>
        /// primario selects a purple fill with white text and a darker purple hover. Otherwise the
        /// button uses the window background and a gray hover.
        /// </summary>
        private Button _BuildBotaoFooterSimples(string texto, bool primario)
        {
            var btn = new Button
            {
                Content = texto,
                Padding = new Thickness(20, 8, 20, 8),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Background = primario ? new SolidColorBrush(_CorRoxo()) : new SolidColorBrush(_CorBgJanela()),
                Foreground = primario ? Brushes.White : new SolidColorBrush(_CorTextoBotao()),
                BorderBrush = primario ? new SolidColorBrush(_CorRoxo()) : new SolidColorBrush(_CorBordaForte()),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                MinWidth = 88,
                FocusVisualStyle = null
            };
            btn.Template = _RoundedTemplate(8);
            Brush bgNormal = primario ? new SolidColorBrush(_CorRoxo()) : new SolidColorBrush(_CorBgJanela());
            Brush bgHover = primario ? new SolidColorBrush(_CorRoxoHover()) : new SolidColorBrush(_CorHoverCinza());
            btn.MouseEnter += (s, e) => btn.Background = bgHover;
            btn.MouseLeave += (s, e) => btn.Background = bgNormal;
            return btn;
        }

        /// <summary>
        /// Substitutes the radius into the XAML with the invariant culture, so 8.5 is written as
        /// "8.5" even where the current culture writes "8,5". Each call parses a new template.
        /// </summary>
        private ControlTemplate _RoundedTemplate(double raio)
        {
            // Template inline pra dar borda arredondada aos botões.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"
<ControlTemplate TargetType='Button'
                 xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
    <Border Background='{TemplateBinding Background}'
            BorderBrush='{TemplateBinding BorderBrush}'
            BorderThickness='{TemplateBinding BorderThickness}'
            CornerRadius='__R__' SnapsToDevicePixels='True'
            Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
</ControlTemplate>".Replace("__R__", raio.ToString(CultureInfo.InvariantCulture)));
        }

        // Converte hex para Color
        private static Color _HexC(string hex) =>
            (Color)ColorConverter.ConvertFromString(hex);

        // ==================================================================
        // PALETAS DE COR — variam conforme o tema (claro/escuro).
        // ==================================================================
        private static Color _CorBgJanela()    => _HexC(ArtemisTheme.IsEscuro ? "#0F0F17" : "#FFFFFF");
        /// <summary>
        /// Each helper reads ArtemisTheme.IsEscuro on every call. The brushes built from these
        /// colors keep the value chosen at build time, so switching themes while the window is open
        /// does not recolor it.
        /// </summary>
        private static Color _CorBgInput()     => _HexC(ArtemisTheme.IsEscuro ? "#1F1F30" : "#FFFFFF");
        private static Color _CorBgFooter()    => _HexC(ArtemisTheme.IsEscuro ? "#13131F" : "#FFFFFF");
        private static Color _CorBordaSutil()  => _HexC(ArtemisTheme.IsEscuro ? "#26262C" : "#E5E7EB");
        private static Color _CorBordaForte()  => _HexC(ArtemisTheme.IsEscuro ? "#2E2E44" : "#D1D5DB");
        private static Color _CorTextoTitulo() => _HexC(ArtemisTheme.IsEscuro ? "#E6E6F0" : "#1F2937");
        private static Color _CorTextoDica()   => _HexC(ArtemisTheme.IsEscuro ? "#A0A0B5" : "#6B7280");
        private static Color _CorTextoFraco()  => _HexC(ArtemisTheme.IsEscuro ? "#6B6B80" : "#9CA3AF");
        private static Color _CorTextoBotao()  => _HexC(ArtemisTheme.IsEscuro ? "#E6E6F0" : "#374151");
        private static Color _CorHoverCinza()  => _HexC(ArtemisTheme.IsEscuro ? "#24243A" : "#F3F4F6");
        private static Color _CorHoverRoxoLight() => _HexC(ArtemisTheme.IsEscuro ? "#2A2235" : "#F5F3FA");
        private static Color _CorRoxo()        => _HexC("#7355C8");  // fixo em ambos os modos
        private static Color _CorRoxoHover()   => _HexC("#6244B5");  // fixo em ambos os modos
    }
}
