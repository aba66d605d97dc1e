/*
 * Builds a borderless, rounded, resizable WPF export window for a Revit document and 3D view, laid
 * out as header, tab bar, body and footer rows. Subclasses supply the texts, file extension,
 * dialog filter and export button colour, plus the two export routines: one takes a list of
 * systems and the other a list of pipe types. The constructor builds the whole visual tree at
 * once, including a splash overlay on top. Once the window has loaded, it queues colour-source
 * setup, data loading, list rendering, the count update and splash hiding. Switching tabs sets
 * _abaAtiva, restyles both tabs and re-renders the list; tab switching is blocked while
 * _exportando is true.
 */
using Artemis.Acesso;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;
using Artemis.Produtividade;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {
        /// <summary>
        /// The constructor rejects a null document, but a null 3D view is accepted and stored as
        /// given.
        /// </summary>
        protected readonly Document _doc;
        protected readonly View3D _view3D;

        /// <summary>
        /// These lists start empty rather than null, so rendering and counting before data is
        /// loaded see zero items.
        /// </summary>
        protected List<SistemaInfo> _sistemas = new List<SistemaInfo>();
        protected List<TipoTuboInfo> _tipos = new List<TipoTuboInfo>();

        /// <summary>
        /// Tab index: 0 is the per-system tab and 1 is the per-family tab. The default of 0 matches
        /// the system tab, which is created already active.
        /// </summary>
        private int _abaAtiva;
        private Button _tabSistema;
        private Button _tabFamilia;
        private Border _tabSistemaUnderline;
        private Border _tabFamiliaUnderline;

        private StackPanel _listaHost;
        private TextBox _txtCaminho;
        private CheckBox _chkAbrirPasta;
        private StackPanel _stkVinculos;
        /// <summary>
        /// Holds one checkbox per link, keyed by a long id, and is read by IncluirVinculos.
        /// </summary>
        private readonly Dictionary<long, CheckBox> _chkPorLink = new Dictionary<long, CheckBox>();

        private TextBlock _lblContagem;
        private TextBlock _lblStatus;
        private Border _chipFonteAtual;
        private TextBlock _lblFonteAtual;
        private ProgressBar _progressBar;
        private TextBlock _txtEmDesenvolvimento;
        private ComboBox _cboFonteCores;

        private Button _btnImportarPerfil;
        private Button _btnExportar;
        private Button _btnCancelar;
        private Button _btnBrowse;

        /// <summary>
        /// While true, _TrocarAba ignores tab clicks. The close button resets it to false before
        /// closing.
        /// </summary>
        private bool _exportando;

        /// <summary>
        /// These styles are static, so every instance of the window shares the same cached objects.
        /// </summary>
        private static Style _menuStyleCache;
        private static Style _menuItemStyleCache;
        private static Style _menuItemDestrutivoStyleCache;
        private static Style _styleCheckboxModerno;

        private Border _splashOverlay;

        private List<FonteCoresItem> _fontesCores = new List<FonteCoresItem>();

        /// <summary>
        /// Subclass-provided texts and settings. They are read while the base constructor builds
        /// the window, so overrides must not depend on fields that the subclass constructor
        /// assigns.
        /// </summary>
        protected abstract string TituloJanela { get; }
        protected abstract string SubtituloJanela { get; }
        protected abstract string ExtensaoArquivo { get; }
        protected abstract string FiltroSaveDialog { get; }
        protected abstract string HexCorBotaoExportar { get; }

        /// <summary>
        /// Each export routine receives the document, view, selected items, target path and a log
        /// callback, and reports success as a bool.
        /// </summary>
        protected abstract bool ExecutarPorSistema(
            Document doc,
            View3D view,
            List<SistemaInfo> sistemas,
            string caminho,
            Action<string> onLog);

        protected abstract bool ExecutarPorFamilia(
            Document doc,
            View3D view,
            List<TipoTuboInfo> tipos,
            string caminho,
            Action<string> onLog);

        /// <summary>
        /// True only when at least one link checkbox is checked. An empty dictionary yields false,
        /// and null entries are skipped because null?.IsChecked is not equal to true.
        /// </summary>
        protected bool IncluirVinculos =>
            _chkPorLink != null &&
            _chkPorLink.Count > 0 &&
            _chkPorLink.Values.Any(c => c?.IsChecked == true);

        /// <summary>
        /// Overridable switches: the IFC config button is hidden by default, while the QR code
        /// button and the per-family tab are shown.
        /// </summary>
        protected virtual bool MostrarBotaoConfigIFC => false;
        protected virtual void OnAbrirConfigIFC() { }

        protected virtual bool MostrarBotaoQrCode => true;

        /// <summary>
        /// When this returns false, _tabFamilia and _tabFamiliaUnderline stay null, which
        /// _AtualizarEstiloAba tolerates through its null check.
        /// </summary>
        protected virtual bool MostrarAbaPorFamilia => true;

        protected ExportColoridoWindowBase(Document doc, View3D view3D)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _view3D = view3D;

            // This runs inside the base constructor and calls the abstract title properties, so
            // subclass overrides execute before the subclass constructor body.
            _MontarJanela();

            Loaded += (s, e) =>
            {
                // Posting at Background priority lets the window and splash render first, and the
                // loading steps run afterwards. They run in a fixed order: colour sources, then
                // data, then the list, then the count, then hiding the splash.
                Dispatcher.BeginInvoke(new Action(() =>
                {

                    _PopularFontesCores();
                    _CarregarDados();
                    _RenderizarLista();
                    _AtualizarContagem();

                    _EsconderSplash();

                }), System.Windows.Threading.DispatcherPriority.Background);
            };
        }

        private void _MontarJanela()
        {
            Title = TituloJanela;
            Width = 1320;
            Height = 800;
            MinWidth = 1100;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.Manual;

            // WPF only accepts AllowsTransparency = true together with WindowStyle.None. With a
            // transparent background, only the rounded chrome Border is visible as the window
            // shape.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            AllowsTransparency = true;
            Background = Brushes.Transparent;

            // Display formatting with ClearType, plus layout rounding and pixel snapping, keeps
            // small text and one-pixel borders sharp.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            FontFamily = new FontFamily(
                "Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

            _AplicarResources();

            var chrome = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = ArtemisTheme.FundoJanelaBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };

            // The header, tabs and footer size to their content, and the body row takes all
            // remaining height.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // tabs
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

            // The header needs no SetRow here because _BuildHeader already places it in row 0.
            root.Children.Add(_BuildHeader());

            var tabs = _BuildTabBar();
            Grid.SetRow(tabs, 1);
            root.Children.Add(tabs);

            var body = _BuildBody();
            Grid.SetRow(body, 2);
            root.Children.Add(body);

            var footer = _BuildFooter();
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            chrome.Child = root;
            Content = chrome;

            // Mantém os cantos arredondados mesmo ao maximizar/redimensionar.
            root.SizeChanged += (s, e) =>
            {
                // The clip radius of 12 matches the chrome CornerRadius of 12. Rebuilding it on
                // every resize keeps children from painting over the corners at any size.
                root.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, root.ActualWidth, root.ActualHeight), 12, 12);
            };

            // Splash é criado por último para ficar por cima de tudo.
            _MontarSplash();
        }

        /// <summary>
        /// The header is 72 pixels high with three columns: icon, title text stretching across the
        /// middle, and window controls on the right.
        /// </summary>
        private Border _BuildHeader()
        {
            var header = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                Padding = new Thickness(20, 0, 0, 0),
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                ClipToBounds = true,
                Height = 72,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Ícone — quadrado de marca com pilha de cubos.
            var iconBox = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(_Hex("#7355C8")),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            iconBox.Child = _BuildCuboStackIcon(Brushes.White, 22);
            Grid.SetColumn(iconBox, 0);
            grid.Children.Add(iconBox);

            // Título e subtítulo
            var txtStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txtStack.Children.Add(new TextBlock
            {
                Text = TituloJanela,
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            });
            txtStack.Children.Add(new TextBlock
            {
                Text = SubtituloJanela,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            // Controles de janela — área da direita ocupa toda a altura da faixa para o
            // hover neutro preencher do topo ao fundo, sem sobrar espaço.
            var btnsStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top
            };

            // The QR button sits in a 56-pixel grid, the same height as the title-bar buttons. Its
            // top and bottom margins of 12 centre it within that strip.
            if (MostrarBotaoQrCode)
            {
                var btnQr = _BuildBotaoQrCode();
                btnQr.Margin = new Thickness(0, 12, 12, 12);
                btnQr.VerticalAlignment = VerticalAlignment.Center;
                btnQr.Click += (s, e) => _AbrirGerarQrCode();

                var wrapQr = new Grid { Height = 56, VerticalAlignment = VerticalAlignment.Top };
                wrapQr.Children.Add(btnQr);
                btnsStack.Children.Add(wrapQr);
            }

            // Minimizar / Maximizar / Fechar (minimalistas, ícones vetoriais).
            var btnMin = _CriarBotaoTitleBarVetor(_GeomMinimizar(), false);
            btnMin.Height = 56;
            // Each title-bar button is fixed at 56 pixels high so its hover fill covers the strip
            // evenly.
            btnMin.Click += (s, e) => WindowState = WindowState.Minimized;
            btnsStack.Children.Add(btnMin);

            var btnMax = _CriarBotaoTitleBarVetor(_GeomMaximizar(), false);
            btnMax.Height = 56;
            btnMax.Click += (s, e) => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
            btnsStack.Children.Add(btnMax);

            var btnClose = _CriarBotaoTitleBarVetor(_GeomFechar(), true);
            btnClose.Height = 56;
            // Clears the export flag before closing the window.
            btnClose.Click += (s, e) =>
            {
                _exportando = false;
                Close();
            };
            btnsStack.Children.Add(btnClose);

            Grid.SetColumn(btnsStack, 2);
            grid.Children.Add(btnsStack);

            header.Child = grid;

            // Arrastar janela sem borda (mover, e duplo clique alterna maximizar).
            header.MouseLeftButtonDown += (s, e) =>
            {
                // A single press starts a drag. DragMove throws InvalidOperationException when the
                // left button is no longer pressed, hence the empty catch. The second click of a
                // double click has ClickCount 2, so it toggles maximize instead of dragging.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && e.ClickCount == 1)
                {
                    try { DragMove(); } catch { }
                }
                else if (e.ClickCount == 2)
                {
                    WindowState = WindowState == WindowState.Maximized
                        ? WindowState.Normal
                        : WindowState.Maximized;
                }
            };

            Grid.SetRow(header, 0);
            return header;
        }

        /// <summary>
        /// The system tab is always created, and it is created active. The family tab is optional,
        /// and the two tabs pass indices 0 and 1 to _TrocarAba.
        /// </summary>
        private Border _BuildTabBar()
        {
            var outer = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 0, 18, 0)
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal };

            _tabSistema = _CriarTabModerna("Por sistema MEP", out _tabSistemaUnderline, ativo: true);
            _tabSistema.Click += (s, e) => _TrocarAba(0);
            inner.Children.Add(_WrapTab(_tabSistema, _tabSistemaUnderline));

            if (MostrarAbaPorFamilia)
            {
                _tabFamilia = _CriarTabModerna("Por família de tubo", out _tabFamiliaUnderline, ativo: false);
                _tabFamilia.Click += (s, e) => _TrocarAba(1);
                inner.Children.Add(_WrapTab(_tabFamilia, _tabFamiliaUnderline));
            }

            outer.Child = inner;
            return outer;
        }

        /// <summary>
        /// Stacks the button above its underline stripe, with 4 pixels of spacing before the next
        /// tab.
        /// </summary>
        private FrameworkElement _WrapTab(Button btn, Border underline)
            => new StackPanel
            {
                Margin = new Thickness(0, 0, 4, 0),
                Children = { btn, underline }
            };

        /// <summary>
        /// Returns the tab button and, through the out parameter, its 3-pixel underline stripe.
        /// Active tabs get title colour, semibold text and the accent stripe, while inactive ones
        /// get hint colour and a transparent stripe.
        /// </summary>
        private Button _CriarTabModerna(string texto, out Border underline, bool ativo)
        {
            var btn = new Button
            {
                Content = texto,
                Padding = new Thickness(14, 11, 14, 9),
                Background = Brushes.Transparent,
                Foreground = ativo ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = _TemplateBotaoFlat()
            };

            // The stripe's initial look must stay consistent with _AtualizarEstiloAba, which
            // re-applies the same colours and glow when tabs switch.
            var stripe = new Border
            {
                Height = 3,
                Background = ativo ? ArtemisTheme.AccentSecundarioBrush : System.Windows.Media.Brushes.Transparent,
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Margin = new Thickness(6, 0, 6, 0),
                // Glow lilás discreto na aba ativa, apenas no tema escuro.
                Effect = (ativo && ArtemisTheme.IsEscuro)
                    ? new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = ArtemisTheme.AccentGlowColor,
                        BlurRadius = 8,
                        ShadowDepth = 0,
                        Opacity = 0.7
                    }
                    : null
            };
            underline = stripe;
            return btn;
        }

        /// <summary>
        /// Ignored during an export. Both tabs are restyled from idx, so for idx 1 the system tab
        /// turns dim and the family tab turns active, then the list and count are rebuilt for the
        /// new tab.
        /// </summary>
        private void _TrocarAba(int idx)
        {
            if (_exportando) return;
            _abaAtiva = idx;
            _AtualizarEstiloAba(_tabSistema, _tabSistemaUnderline, idx == 0);
            _AtualizarEstiloAba(_tabFamilia, _tabFamiliaUnderline, idx == 1);
            _RenderizarLista();
            _AtualizarContagem();
        }

        private void _AtualizarEstiloAba(Button btn, Border underline, bool ativo)
        {
            // Returns early for a tab that was never created, such as the family tab when
            // MostrarAbaPorFamilia is false.
            if (btn == null || underline == null) return;

            btn.Foreground = ativo ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush;
            btn.FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal;

            underline.Background = ativo ? ArtemisTheme.AccentSecundarioBrush : System.Windows.Media.Brushes.Transparent;
            // A new glow effect is created on each activation. It is cleared to null on inactive
            // tabs and in the light theme.
            underline.Effect = (ativo && ArtemisTheme.IsEscuro)
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = ArtemisTheme.AccentGlowColor,
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.7
                }
                : null;
        }
    }
}
