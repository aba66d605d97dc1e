/*
 * Builds and shows a borderless WPF window for the materials list, running inside Revit. The
 * constructor turns the level list into elevation ranges and per-level nodes, and reads parameter
 * names for each category in CATS. It then calls _Initialize, which loads the window from a XAML
 * string with theme colours substituted in, looks up the named elements, and fills the header,
 * sidebar and footer from code. Show must be called only after construction, because it uses the
 * _window that _Initialize creates. Clicks on tiles, the logo and the window buttons are marked
 * handled, so the window-wide drag handler does not also run for them.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarCarrinhoFE;
using Artemis.FrontEnd.Shared;
using ComprasDoMeuJeito;
using ListaMateriaisCore;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Created by _Initialize from the XAML string. Stays null until the constructor has
        /// finished, and Show depends on it.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Revit document passed in by the caller. The constructor uses it only to extract
        /// parameter names per category.
        /// </summary>
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Level list as received. The constructor reads Elevation from each item in list order, so
        /// the ranges in _nativeBounds follow that order.
        /// </summary>
        private readonly List<Level> _levels;
        private readonly ListaMateriaisHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly UIApplication _uiApp;

        private Grid _conteudoPrincipal;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private StackPanel _compactButtons;
        private Border _rootBorder;
        private Splash.SplashPageLM _splashPage;
        /// <summary>
        /// Starts as true but is set to false by _Initialize, so the window always opens expanded.
        /// </summary>
        private bool _isCompact = true;
        private Canvas _ledCanvas;
        /// <summary>
        /// One entry per level, in the same order as _levels. ZMax is the next entry's Elevation,
        /// or a fixed offset above ZMin for the last entry.
        /// </summary>
        private List<NativeBound> _nativeBounds;
        private List<NivelNode> _listaNodes;           // topo -> base
        private string _secaoAtual = "Splash";

        /// <summary>
        /// All 27 categories are read once in the constructor. The parameter list for each one is
        /// stored in _parametrosPorCat under its enum name.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_FireProtection, BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet, BuiltInCategory.OST_DuctHangers,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_Levels,
        };

        // Parametros resolvidos por categoria, indexados por str(BuiltInCategory).
        private Dictionary<string, List<string>> _parametrosPorCat = new Dictionary<string, List<string>>();
        /// <summary>
        /// Fields up to _accConfig are not set by the constructor. The sidebar ones are filled
        /// through the out parameters of _NavTile, and _lblStatus by _BuildFooterLM.
        /// </summary>
        private ListBox _lstNiveis;
        private Canvas _canvasDiagrama;
        private TextBlock _lblStatus;
        private RadioButton _rbHidraulico, _rbSanitario;

        private DicionarioWindow _dicioAberto;

        /// <summary>
        /// Tiles returned by _NavTile. Each tile's icon, label and accent bar are kept in the
        /// matching _ico, _lbl and _acc fields for later restyling.
        /// </summary>
        private Border _navNiveis, _navConfig;
        private TextBlock _icoNiveis, _lblNiveis, _icoConfig, _lblConfig;
        private Rectangle _accNiveis, _accConfig;

        private Grid _previaHost;

        private static BitmapSource _predioFull;
        private static readonly string[] _CORES_NIVEL;
        private const double COB_Y1 = 0.362;
        private const double TIPO_Y0 = 0.362;
        private const double TIPO_Y1 = 0.694;
        private const double TERREO_Y0 = 0.694;
        private static ControlTemplate _tplNivel;
        private static ControlTemplate _tplPill;

        public MainWindowLM(Document doc, UIDocument uidoc, List<Level> levels,
            ListaMateriaisHandler handler, ExternalEvent exEvent,
            Autodesk.Revit.UI.UIApplication uiApp)
        {
            // The references are stored as received, and none are checked for null. A null levels
            // list fails in the loop below.
            _doc = doc; _uidoc = uidoc; _levels = levels;
            _handler = handler; _exEvent = exEvent; _uiApp = uiApp;

            // Faixas nativas do pavimento (Elevation até o próximo Elevation), lista topo→base.
            _nativeBounds = new List<NativeBound>();
            // Example with elevations 0 and 12: the first range is [0, 12], and the last range is
            // [12, 12 + 9.84252 = 21.84252], because it has no next level. An empty list produces
            // no bounds and no nodes.
            for (int i = 0; i < levels.Count; i++)
            {
                double zmin = levels[i].Elevation;
                double zmax = (i + 1 < levels.Count)
                    ? levels[i + 1].Elevation
                    : zmin + 9.84252;
                _nativeBounds.Add(new NativeBound { Level = levels[i], ZMin = zmin, ZMax = zmax });
            }
            _listaNodes = new List<NivelNode>();
            // Walks _nativeBounds from last to first, so _listaNodes holds one single-bound node
            // per level in reverse order.
            for (int i = _nativeBounds.Count - 1; i >= 0; i--)
            {
                var nb = _nativeBounds[i];
                _listaNodes.Add(new NivelNode
                {
                    Name = nb.Level.Name,
                    Bounds = new List<NativeBound> { nb },
                });
            }

            // Each key is the enum's ToString text, for example "OST_PipeCurves". The extraction
            // runs synchronously here, so its cost for every category is paid before the window
            // exists.
            foreach (var cat in CATS)
                _parametrosPorCat[cat.ToString()] = CarrinhoBackend.ExtrairParametrosDaCategoria(doc, cat);

            // Must run after the fields above are set, because the XAML is only loaded and the UI
            // only built here.
            _Initialize();
        }

        public void Show()
        {
            // Making the host process's main window the owner keeps this window on top of it and
            // minimizes the two together. This is set before Show, while the window has no handle
            // of its own yet.
            var helper = new WindowInteropHelper(_window);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            _window.Show();
        }

        /// <summary>
        /// Order matters. The window is loaded first, then the named elements are resolved, then
        /// the header, sidebar and footer are built. _TrocarSecao runs last, so every field those
        /// builders assign already exists when it runs.
        /// </summary>
        private void _Initialize()
        {
            // Colour literals written as '#RRGGBB' are swapped for theme values by the Replace
            // chain at the end. Each match includes the quotes, so only exact quoted attribute
            // values change, including any inside ArtemisStyles.ResourcesXaml.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Artemis — Lista de Materiais'
        Width='1320' Height='848'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'
        FontFamily='Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif'>

    <Window.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='96'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- SIDEBAR (tiles construidos em C# por _BuildSidebarTiles) -->
            <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True'>
                <StackPanel>
                    <Border Name='navLogo' Padding='0,18,0,14' Cursor='Hand' ClipToBounds='False'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center' Width='54' Height='54'/>
                    </Border>
                    <Border Height='2' Background='#00D9FF' Margin='16,0,16,8' Opacity='0.85' CornerRadius='1'/>
                    <StackPanel Name='navHost' VerticalAlignment='Center' Margin='0,12,0,0'/>
                </StackPanel>
            </Border>

            <!-- CONTEUDO PRINCIPAL -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='54'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='56'/>
                </Grid.RowDefinitions>

                <!-- CABECALHO — construido em C# (_BuildHeaderLM): estilo das
                     janelas de exportacao (fundo tema-aware + icone roxo +
                     titulo/subtitulo a esquerda + botoes de janela). -->
                <Border Grid.Row='0' Name='headerHost'/>

                <!-- AREA DE CONTEUDO -->
                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <!-- RODAPE — construido em C# (_BuildFooterLM): status + Gerar Lista + Cancelar -->
                <Border Grid.Row='2' Name='footerHost'/>
            </Grid>

            <!-- BOTOES MODO COMPACTO -->
            <StackPanel Grid.Column='0' Grid.ColumnSpan='2' Name='compactButtons'
                        Orientation='Horizontal'
                        HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,10,12,0'>
                <Button Name='btnMinCompact' Content='&#x2500;'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand' Margin='0,0,2,0'/>
                <Button Name='btnCloseCompact' Content='X'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand'/>
            </StackPanel>
            <Canvas Grid.Column='0' Grid.ColumnSpan='2' Name='ledCanvas' IsHitTestVisible='False'/>
        </Grid>
    </Border>
</Window>"
                .Replace("'#494949'", "'" + ArtemisTheme.SidebarHex + "'")
                .Replace("'#1E50A0'", "'" + ArtemisTheme.BotaoPrimarioHex + "'")
                .Replace("'#E8EAF0'", "'" + ArtemisTheme.FundoRodapeHex + "'")
                .Replace("'#C8D0E0'", "'" + ArtemisTheme.BordaRodapeHex + "'")
                .Replace("'#C8BADC'", "'" + ArtemisTheme.TextoSidebarHex + "'")
                .Replace("'#00D9FF'", "'" + ArtemisTheme.AccentHex + "'");

            // XamlReader.Load parses the whole string at once. A malformed substitution or
            // resource string throws here and leaves _window unset.
            var reader = XmlReader.Create(new StringReader(xaml));
            _window = (Window)System.Windows.Markup.XamlReader.Load(reader);
            var workArea = SystemParameters.WorkArea;
            // Example: with a 800-pixel-high work area, maxHeight is 784, so the 848-pixel design
            // height is cut to 784. On taller screens the height is left alone.
            double maxHeight = workArea.Height - 16;  // pequena margem
            if (_window.Height > maxHeight) _window.Height = maxHeight;
            // The as casts yield null when a name is missing. Later code checks some of these
            // fields, but _rootBorder is used without a check.
            _rootBorder = _window.FindName("rootBorder") as Border;
            _mainGrid = _window.FindName("mainGrid") as Grid;
            _rightGrid = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons = _window.FindName("compactButtons") as StackPanel;
            _ledCanvas = _window.FindName("ledCanvas") as Canvas;
            // Cabeçalho (ícone, título e botões da janela).
            if (_window.FindName("headerHost") is Border _hBorder)
                _hBorder.Child = _BuildHeaderLM();

            // Sidebar — tiles construidos dinamicamente em C#.
            _CarregarLogoSidebar();
            // Runs before _TrocarSecao, so the tile fields it assigns are set before the section
            // is first switched.
            _BuildSidebarTiles();

            // Click da logo (sidebarLogoGrid) navega para Niveis, como o botao.
            if (_window.FindName("navLogo") is Border navLogo)
                navLogo.MouseLeftButtonDown += (s, e) => { e.Handled = true; _TrocarSecao("Niveis"); };

            // Rodapé (status + ações).
            if (_window.FindName("footerHost") is Border _fBorder)
                _BuildFooterLM(_fBorder);

            // DragMove throws if the left button is no longer down when it runs. The empty catch
            // swallows that. Child elements that mark the press handled never reach this handler.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };

            // Rebuilds the clip on every resize with a 16-pixel corner radius, matching the
            // border's CornerRadius. Without it, children would draw square corners over the
            // rounded outline.
            _rootBorder.SizeChanged += (s, e) =>
            {
                if (_rootBorder == null) return;
                _rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
            };

            // A janela inicia no estado expandido: sem botoes compactos nem LEDs.
            _isCompact = false;
            // Both the compact buttons and the LED canvas are hidden because the window opens in
            // expanded mode. The null checks allow for either name missing from the XAML.
            if (_compactButtons != null) _compactButtons.Visibility = Visibility.Collapsed;
            if (_ledCanvas != null) _ledCanvas.Visibility = Visibility.Collapsed;
            _rootBorder.Background = ArtemisTheme.FundoJanelaBrush;
            _TrocarSecao("Niveis");   // pinta a sidebar (Niveis) imediatamente ao abrir
        }

        // =============================================================
        //  CABECALHO / RODAPE — mesmo estilo das janelas de exportacao.
        //  Fundo e barras sao tema-aware.
        // =============================================================
        private Border _BuildHeaderLM()
        {
            // A 1-pixel bottom border separates the header from the content row beneath it.
            var border = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 0, 12, 0)
            };

            // Three columns: the auto-sized icon, the title filling the rest, and the auto-sized
            // window buttons, so the buttons stay right-aligned at any width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // icone
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // titulo
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // janela

            // Icone: quadrado roxo com glifo.
            var icone = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            icone.Child = new TextBlock
            {
                Text = "≡",
                FontSize = 18,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icone, 0);
            grid.Children.Add(icone);

            // Titulo + subtitulo (esquerda).
            var titulos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titulos.Children.Add(new TextBlock
            {
                Text = "Lista de Materiais",
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            titulos.Children.Add(new TextBlock
            {
                Text = "Gere a lista de materiais por pavimento",
                FontSize = 12,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(titulos, 1);
            grid.Children.Add(titulos);

            // Botoes minimizar/fechar (direita), no mesmo idioma visual.
            var janela = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each button only changes _window, so the header must be built after _window exists,
            // as _Initialize does.
            janela.Children.Add(_BotaoJanelaLM("—", () => _window.WindowState = WindowState.Minimized));
            janela.Children.Add(_BotaoJanelaLM("✕", () => _window.Close(), fechar: true));
            Grid.SetColumn(janela, 2);
            grid.Children.Add(janela);

            border.Child = grid;
            return border;
        }

        private Border _BotaoJanelaLM(string glifo, Action acao, bool fechar = false)
        {
            // The transparent background keeps the whole 32 by 26 area hit-testable. With a null
            // background, only the glyph would receive mouse events.
            var bd = new Border
            {
                Width = 32,
                Height = 26,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            var tb = new TextBlock
            {
                Text = glifo,
                FontSize = 13,
                Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            bd.Child = tb;
            // The close button turns red with white text on hover. The other button uses the theme
            // border and title colours. MouseLeave restores both to the resting look.
            bd.MouseEnter += (s, e) =>
            {
                bd.Background = fechar ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E81123"))
                                       : ArtemisTheme.BordaBrush;
                tb.Foreground = fechar ? Brushes.White : ArtemisTheme.TextoTituloBrush;
            };
            bd.MouseLeave += (s, e) => { bd.Background = Brushes.Transparent; tb.Foreground = ArtemisTheme.TextoDicaBrush; };
            // Marking the press handled keeps the window's DragMove handler from also running. Any
            // exception thrown by the action is swallowed.
            bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { acao?.Invoke(); } catch { } };
            return bd;
        }

        // =============================================================
        //  SIDEBAR — logo + 2 tiles ("Niveis", "Config").
        // =============================================================
        private void _CarregarLogoSidebar()
        {
            // Returns quietly if the XAML lacks the logo grid. Clear lets the method be called
            // again without stacking images.
            if (!(_window.FindName("sidebarLogoGrid") is Grid gridLogo)) return;
            gridLogo.Children.Clear();

            // A null result from the loader selects the drawn fallback below instead of the image.
            var bmp = _CarregarBitmapEmbarcado("Imagens/00.%20Logotipo/IconLightBlue.png");
            if (bmp != null)
            {
                // Brilho suave vindo de dentro (glow por baixo da imagem).
                gridLogo.Children.Add(new Image
                {
                    Name = "sidebarLogoGlow",
                    Source = bmp,
                    Width = 52, Height = 52,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = 0.55,
                    Effect = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentHex),
                        ShadowDepth = 0,
                        BlurRadius = 18,
                        Opacity = 0.9
                    }
                });
                // The same bitmap is added a second time without an effect. Because later children
                // draw on top, this sharp copy covers the 0.55-opacity glowing copy, leaving only
                // the blur visible around the edges.
                gridLogo.Children.Add(new Image
                {
                    Source = bmp,
                    Width = 52, Height = 52,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // Returning here skips the fallback. The animation starts on both paths, so it
                // runs whether or not the image loaded.
                _StartSidebarLogoAnimation();
                return;
            }

            // Fallback: tile roxo com gota
            var fundo = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A single path drawn in a 24-unit box and scaled uniformly to 22 by 22 inside the
            // 52-pixel rounded square.
            var gota = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M12 3 C12 3 5 10.5 5 15 A7 7 0 0 0 19 15 C19 10.5 12 3 12 3 Z"),
                Stretch = Stretch.Uniform,
                Width = 22,
                Height = 22,
                Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            fundo.Child = gota;
            gridLogo.Children.Add(fundo);
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Static and stateless. It builds a pack URI into a component assembly and returns null on
        /// any exception, which the caller treats as "no image".
        /// </summary>
        private static BitmapSource _CarregarBitmapEmbarcado(string relPath)
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Hidráulico;component/" + relPath, UriKind.Absolute);
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = uri;
                // OnLoad decodes the image during EndInit instead of on first render, so loading
                // errors surface inside this try.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the bitmap read-only. It can then be shared by both Image
                // elements and used from any thread.
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        private void _BuildSidebarTiles()
        {
            // Clearing the host first means a repeated call replaces the two tiles instead of
            // adding more.
            var sp = _window.FindName("navHost") as StackPanel;
            if (sp == null) return;
            sp.Children.Clear();

            _navNiveis = _NavTile("Niveis", "\uE81E", "Niveis", out _icoNiveis, out _lblNiveis, out _accNiveis);
            _navConfig = _NavTile("Config", "\uE713", "Config", out _icoConfig, out _lblConfig, out _accConfig);

            sp.Children.Add(_navNiveis);
            sp.Children.Add(_navConfig);

            // Highlights whatever section _secaoAtual names at this point. During the first build
            // that is the initial "Splash" value, before _Initialize switches to "Niveis".
            _UpdateSidebarHighlight(_secaoAtual);
        }

        private Border _NavTile(string secao, string glyph, string label,
            out TextBlock ico, out TextBlock lbl, out System.Windows.Shapes.Rectangle acc)
        {
            // The transparent background keeps the whole tile clickable, not just its text and
            // icon.
            var tile = new Border
            {
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(10, 3, 10, 3),
                Padding = new Thickness(0, 11, 0, 11),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            var layers = new Grid();
            // The 3-pixel bar on the left edge starts transparent. Only later restyling through
            // the acc out value gives it a colour.
            var accent = new Rectangle
            {
                Width = 3,
                RadiusX = 2, RadiusY = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(1, 7, 0, 7),
                Fill = Brushes.Transparent
            };
            layers.Children.Add(accent);

            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var iconText = new TextBlock
            {
                Text = string.IsNullOrEmpty(glyph) ? (secao == "Niveis" ? "\uE81E" : "\uE713") : glyph,
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 21,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.TextoSidebarHex)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // Overwrites the text set just above. The final glyph depends only on secao: "Niveis"
            // gets one code point and any other section gets the other.
            iconText.Text = char.ConvertFromUtf32(secao == "Niveis" ? 0xE81E : 0xE713);
            content.Children.Add(iconText);

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.TextoSidebarHex)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            content.Children.Add(labelText);

            layers.Children.Add(content);
            tile.Child = layers;

            // Hover paints white at alpha 0x14 (20 of 255, about 8%). Both handlers skip the
            // active section, so hovering never erases its highlight.
            tile.MouseEnter += (s, e) =>
            {
                if (_secaoAtual != secao)
                    tile.Background = new SolidColorBrush(Color.FromArgb(0x14, 255, 255, 255));
            };
            tile.MouseLeave += (s, e) =>
            {
                if (_secaoAtual != secao)
                    tile.Background = Brushes.Transparent;
            };
            // The section name is captured per tile, so each tile switches to its own section.
            // Handled stops the press from starting a window drag.
            tile.MouseLeftButtonDown += (s, e) => { e.Handled = true; _TrocarSecao(secao); };

            // The out values hand these elements back to the caller, which stores them in fields
            // for later highlighting.
            ico = iconText;
            lbl = labelText;
            acc = accent;
            return tile;
        }

        // Rodapé — status + Cancelar + Gerar Lista.
        private void _BuildFooterLM(Border host)
        {
            host.Background = ArtemisTheme.FundoRodapeBrush;
            host.BorderBrush = ArtemisTheme.BordaRodapeBrush;
            host.BorderThickness = new Thickness(0, 1, 0, 0);
            host.Padding = new Thickness(18, 0, 18, 0);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Starts empty. The field is assigned here, so any code that writes status text must
            // run after the footer is built.
            _lblStatus = new TextBlock
            {
                Text = "",
                Foreground = ArtemisTheme.StatusOkTextoBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_lblStatus, 0);
            grid.Children.Add(_lblStatus);

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Click handlers are attached only when the returned border's Child is a Button.
            // Otherwise the button renders but does nothing.
            var btnCancelar = _BotaoBorda("Cancelar", false, null);
            btnCancelar.Margin = new Thickness(0, 0, 8, 0);
            if (btnCancelar.Child is Button cancelarBtn) cancelarBtn.Click += (s, e) => _window.Close();
            botoes.Children.Add(btnCancelar);

            var btnGerar = _BotaoBorda("Gerar Lista", true, null);
            // Gerar Lista leaves the window open and calls _AbrirSeletorFormato. Cancelar simply
            // closes the window.
            if (btnGerar.Child is Button gerarBtn) gerarBtn.Click += (s, e) => _AbrirSeletorFormato();
            botoes.Children.Add(btnGerar);

            Grid.SetColumn(botoes, 1);
            grid.Children.Add(botoes);
            host.Child = grid;
        }
    }
}
