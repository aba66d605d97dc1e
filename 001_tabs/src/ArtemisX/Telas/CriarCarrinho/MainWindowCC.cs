/*
 * Builds a borderless WPF window from an inline XAML string and uses it to pick levels of the open
 * Revit document and generate reports for three element categories. The window starts in a compact
 * layout that shows a splash page. The splash callback calls _ExpandToFull, which resizes the
 * window, reveals the sidebar, header and footer, and switches to the Niveis section. _TrocarSecao
 * rebuilds the content area for each section. The level list box holds CheckBox items tagged with
 * NivelNode objects, and the grouping, offset, diagram and generation code all read and rewrite
 * those nodes. Model work is deferred: a delegate is stored in the shared request handler and the
 * external event is raised, so the backend runs when the host processes that event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.CriarCarrinho.Splash;
using ComprasDoMeuJeito;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    /// <summary>
    /// Composes a Window created at runtime instead of deriving from one, and keeps references to
    /// the named elements inside it. The constructor builds the whole window, so Show can be called
    /// right after construction.
    /// </summary>
    public class MainWindowCC
    {
        /// <summary>
        /// Assigned once in _Initialize from the parsed XAML; every handler, dialog owner and
        /// animation in this class targets this window.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly List<Level> _levels;
        /// <summary>
        /// _handler and _exEvent work as a pair: code assigns _handler.ActionToExecute and then
        /// raises _exEvent. The backend call runs when the host dispatches that event, not inside
        /// the click handler that raised it.
        /// </summary>
        private readonly ArtemisRequestHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly UIApplication _uiApp;

        /// <summary>
        /// Starts true for the splash layout and is set to false once by _ExpandToFull. Nothing
        /// sets it back, so the expanded layout stays for the life of this window.
        /// </summary>
        private bool _isCompact = true;
        private Grid _conteudoPrincipal;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private StackPanel _compactButtons;
        private Border _rootBorder;
        /// <summary>
        /// Created on the first Splash visit and reused after that, so its expand callback is wired
        /// only once.
        /// </summary>
        private SplashPageCC _splashPage;
        private Canvas _ledCanvas;
        /// <summary>
        /// Holds one vertical band per level, built in the constructor. The list nodes reference
        /// these bounds, and grouping and separating only move them between nodes.
        /// </summary>
        private List<NativeBound> _nativeBounds;
        /// <summary>
        /// The same three categories are used to extract parameter names, to isolate elements in 3D
        /// and to generate the list.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = new BuiltInCategory[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationPipework
        };
        /// <summary>
        /// These controls exist only after their section has been built, so code that reads them
        /// checks for null. _lstNiveis survives section switches, but the Config controls are
        /// recreated, and so reset, every time Config is shown.
        /// </summary>
        private ListBox _lstNiveis;
        private Canvas _canvasDiagrama;
        private TextBlock _lblStatus;
        private RadioButton _rbHidraulico;
        private RadioButton _rbSanitario;
        private CheckBox _chkHtml;
        private CheckBox _chkExcel;
        private CheckBox _chkTotalGeral;
        private TextBox _txtMargem;
        private Border _navNiveis;
        private Border _navConfig;
        private Border _navGerar;
        /// <summary>
        /// Records the section name last passed to _TrocarSecao.
        /// </summary>
        private string _secaoAtual = "Splash";
        /// <summary>
        /// Maps each category's enum name, taken from ToString, to the parameter names extracted
        /// from the document. It is filled once in the constructor and passed to the parameter
        /// window.
        /// </summary>
        private Dictionary<string, List<string>> _parametrosPorCat = new Dictionary<string, List<string>>();

        /// <summary>
        /// Stores the document, level list, handler and external event first, because _Initialize
        /// and the section builders depend on them.
        /// </summary>
        public MainWindowCC(Document doc, UIDocument uidoc, List<Level> levels, ArtemisRequestHandler handler, ExternalEvent exEvent, UIApplication uiApp)
        {
            _doc = doc;
            _uidoc = uidoc;
            _levels = levels;
            _handler = handler;
            _exEvent = exEvent;
            _uiApp = uiApp;

            _nativeBounds = new List<NativeBound>();
            // Each level's band runs from its own elevation up to the next level's elevation. The
            // last level has no successor, so its band ends at its elevation plus the fixed
            // 9.84252. For elevations 0, 10 and 20 the bands are 0–10, 10–20 and 20–29.84252. The
            // bands only line up end to end when the caller passes the levels in ascending
            // elevation order.
            for (int i = 0; i < levels.Count; i++)
            {
                double z = levels[i].Elevation;
                double ztop = (i + 1 < levels.Count) ? levels[i + 1].Elevation : z + 9.84252;
                _nativeBounds.Add(new NativeBound { Level = levels[i], ZMin = z, ZMax = ztop });
            }

            foreach (var cat in CATS)
            {
                // Parameter names are read once, at construction, so later model changes are not
                // reflected while this window is open.
                _parametrosPorCat[cat.ToString()] = CarrinhoBackend.ExtrairParametrosDaCategoria(doc, cat);
            }

            // Runs last so that the fields above are ready when the Splash section is built.
            _Initialize();
        }

        /// <summary>
        /// Sets the current process's main window handle as the owner, which ties this window to
        /// the host's main window before it appears. Show is modeless, so the host stays usable
        /// while the window is open.
        /// </summary>
        public void Show()
        {
            var helper = new WindowInteropHelper(_window);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            _window.Show();
        }

        private void _Initialize()
        {
            // Column 0 (the sidebar) and rows 0 and 2 (the header and footer) start at zero size;
            // that is the compact splash layout. _ExpandToFull later sets them to 80, 54 and 50 by
            // index, so the order of these column and row definitions must not change. The style
            // resources are spliced in because the footer buttons use BtnVerde and BtnCinza as
            // static resources, and those must resolve at load time.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Artemis — Criar Carrinho'
        Width='380' Height='540'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'>

    <Window.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='0'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- SIDEBAR -->
            <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True'>
                <StackPanel>
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand' ClipToBounds='False'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Opacity='1.0'/>
                            <Image Name='sidebarLogoGlow'
                                   Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='60' Height='60'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>

                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>

                    <StackPanel VerticalAlignment='Center'>

                        <!-- Botao: NIVEIS -->
                        <Border Name='navNiveis' Cursor='Hand' Background='#3A5A80' Padding='0,12' Margin='0,30,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2261;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Niveis' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>

                        <!-- Botao: CONFIG -->
                        <Border Name='navConfig' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2699;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Config' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>

                        <!-- Botao: GERAR -->
                        <Border Name='navGerar' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x25B6;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Gerar' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>

                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- CONTEUDO PRINCIPAL -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- CABECALHO -->
                <Border Grid.Row='0' Background='#1E50A0'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='16,6' HorizontalAlignment='Center'>
                            <TextBlock Text='Criar Carrinho de Compras'
                                       FontSize='15' FontWeight='Bold' Foreground='White'
                                       HorizontalAlignment='Center'/>
                            <TextBlock Text='Organize seu orcamento por pavimento'
                                       FontSize='10' Foreground='#B0CCFF' Margin='2,1,0,0'
                                       HorizontalAlignment='Center'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    VerticalAlignment='Center' Margin='0,0,14,0'>
                            <Button Name='btnMinimizar' Content='&#x2500;'
                                    Width='32' Height='32' FontSize='16' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                            <Button Name='btnFecharJanela' Content='X'
                                    Width='32' Height='32' FontSize='16' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <!-- AREA DE CONTEUDO -->
                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <!-- RODAPE -->
                <Border Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
                    <Grid Margin='14,0'>
                        <TextBlock Name='lblStatus' Text='' Foreground='#28A050'
                                   FontWeight='SemiBold' VerticalAlignment='Center'
                                   HorizontalAlignment='Left'/>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center'>
                            <Button Name='btnGerarLista' Content='GERAR LISTA'
                                    Style='{StaticResource BtnVerde}'
                                    FontSize='13' FontWeight='Bold' Padding='20,7' Margin='0,0,8,0'/>
                            <Button Name='btnFechar' Content='Fechar'
                                    Style='{StaticResource BtnCinza}'
                                    Padding='14,7'/>
                        </StackPanel>
                    </Grid>
                </Border>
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
</Window>";

            // Parses the XAML through an XmlReader into a live Window. A parse error or an
            // unresolved resource key throws here, and so from the constructor.
            System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xaml));
            _window = (Window)System.Windows.Markup.XamlReader.Load(reader);

            // FindName returns null for a missing name, and the as-casts return null for a wrong
            // type. The nav, button and logo lookups are null-checked. _rootBorder, the grids and
            // _compactButtons are dereferenced later without checks, so those names must exist in
            // the XAML.
            _rootBorder = _window.FindName("rootBorder") as Border;
            _mainGrid = _window.FindName("mainGrid") as Grid;
            _rightGrid = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons = _window.FindName("compactButtons") as StackPanel;
            _ledCanvas = _window.FindName("ledCanvas") as Canvas;

            _navNiveis = _window.FindName("navNiveis") as Border;
            _navConfig = _window.FindName("navConfig") as Border;
            _navGerar = _window.FindName("navGerar") as Border;

            var navLogo = _window.FindName("navLogo") as Border;
            // The logo becomes a shortcut to Niveis only after expansion. The event is not marked
            // handled, so the press also reaches the window's drag handler.
            if (navLogo != null) navLogo.MouseLeftButtonDown += (s, e) => 
            { 
                if (!_isCompact) _TrocarSecao("Niveis"); 
            };

            // Each nav border rebuilds its section on click; clicking the active one rebuilds it
            // again.
            if (_navNiveis != null) _navNiveis.MouseLeftButtonDown += (s, e) => _TrocarSecao("Niveis");
            if (_navConfig != null) _navConfig.MouseLeftButtonDown += (s, e) => _TrocarSecao("Config");
            if (_navGerar != null) _navGerar.MouseLeftButtonDown += (s, e) => _TrocarSecao("Gerar");

            var btnMin = _window.FindName("btnMinimizar") as Button;
            var btnCls = _window.FindName("btnFecharJanela") as Button;
            // The header pair of buttons is visible only once the header row has height. The
            // compact pair below does the same job and is collapsed on expansion.
            if (btnMin != null) btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            if (btnCls != null) btnCls.Click += (s, e) => _window.Close();

            var btnMinC = _window.FindName("btnMinCompact") as Button;
            var btnClsC = _window.FindName("btnCloseCompact") as Button;
            if (btnMinC != null) btnMinC.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            if (btnClsC != null) btnClsC.Click += (s, e) => _window.Close();

            var btnGerar = _window.FindName("btnGerarLista") as Button;
            var btnFech = _window.FindName("btnFechar") as Button;
            // Generation is wired to the footer button, which only shows after expansion; the
            // Gerar section itself has no action.
            if (btnGerar != null) btnGerar.Click += BtnGerarLista_Click;
            if (btnFech != null) btnFech.Click += (s, e) => _window.Close();

            _lblStatus = _window.FindName("lblStatus") as TextBlock;

            // Any left press that bubbles up to the window starts a drag of the borderless window.
            // DragMove can throw when the button is no longer down, and the empty catch ignores
            // that.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };

            // Keeps a rounded clip with the border's corner radius of 16 matched to the actual
            // size, so edge content such as the LED dots is cut to the rounded shape. The clip is
            // rebuilt on every resize, including the jump to 1100 by 700.
            _rootBorder.SizeChanged += (s, e) => {
                if (_rootBorder == null) return;
                _rootBorder.Clip = new RectangleGeometry(new Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
            };

            // Starting in Splash creates the splash page, whose callback is the only caller of
            // _ExpandToFull.
            _TrocarSecao("Splash");

            // The LED dots need the window's actual size, so they start on Loaded rather than
            // during setup. The canvas is cleared first so that a repeated Loaded does not stack a
            // second set of animated dots.
            _window.Loaded += (s, e) => {
                if (_isCompact && _ledCanvas != null)
                {
                    _ledCanvas.Children.Clear();
                    _StartBorderLED();
                }
            };
        }

        /// <summary>
        /// A second call after expansion just returns to Niveis. Otherwise it hides and empties the
        /// LED canvas, resizes the window to 1100 by 700 centered in the work area, opens the
        /// sidebar, header and footer, and swaps the dark background for a light one. For example,
        /// a 1920 by 1040 work area gives Left 410 and Top 170.
        /// </summary>
        private void _ExpandToFull()
        {
            if (!_isCompact) { _TrocarSecao("Niveis"); return; }
            _isCompact = false;
            if (_ledCanvas != null) {
                _ledCanvas.Visibility = Visibility.Collapsed;
                _ledCanvas.Children.Clear();
            }

            _window.Width = 1100;
            _window.Height = 700;
            _window.Left = (SystemParameters.WorkArea.Width - 1100) / 2;
            _window.Top = (SystemParameters.WorkArea.Height - 700) / 2;

            // Sizes are set by index into the definitions declared in the XAML: sidebar column 80,
            // header row 54, footer row 50.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(80);
            _rightGrid.RowDefinitions[0].Height = new GridLength(54);
            _rightGrid.RowDefinitions[2].Height = new GridLength(50);

            _compactButtons.Visibility = Visibility.Collapsed;
            _rootBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F2F8"));

            // Switching to Niveis after the layout change builds the list and diagram inside the
            // full-size content area.
            _TrocarSecao("Niveis");
            // Started only on the first expansion, because the early return at the top handles
            // every later call.
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Clears the content grid and adds a freshly built element for the chosen section, so
        /// every visit rebuilds that section's UI. Only the splash page and _lstNiveis are reused
        /// across visits. An unknown name leaves the area empty but still updates the highlight.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            _secaoAtual = secao;
            _conteudoPrincipal.Children.Clear();
            _UpdateSidebarHighlight(secao);

            switch (secao)
            {
                case "Splash":
                    // The lambda defers the expand until the splash page invokes it.
                    if (_splashPage == null)
                        _splashPage = new SplashPageCC(() => _ExpandToFull());
                    _conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    break;
                case "Niveis":  _conteudoPrincipal.Children.Add(_BuildNiveis());  break;
                case "Config":  _conteudoPrincipal.Children.Add(_BuildConfig());  break;
                case "Gerar":   _conteudoPrincipal.Children.Add(_BuildGerar());   break;
            }
        }

        /// <summary>
        /// Gives the active section's nav border the highlight color and white labels, and makes
        /// the others transparent with grey labels. For Splash no name matches, so all three appear
        /// inactive. The method returns early when _navNiveis was not found.
        /// </summary>
        private void _UpdateSidebarHighlight(string secao)
        {
            if (_navNiveis == null) return;
            var bNiveis  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A5A80"));
            var bInativo = new SolidColorBrush(Colors.Transparent);
            _navNiveis.Background = secao == "Niveis" ? bNiveis  : bInativo;
            _navConfig.Background = secao == "Config" ? bNiveis  : bInativo;
            _navGerar.Background  = secao == "Gerar"  ? bNiveis  : bInativo;

            var brancoA = new SolidColorBrush(Colors.White);
            var cinza   = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8BADC"));
            // Recolors only TextBlocks with FontSize below 20. That selects the 11-point labels
            // and leaves the 28-point cyan icon glyphs untouched.
            void SetNavTextColor(Border nav, bool isActive)
            {
                if (nav == null) return;
                var panel = nav.Child as StackPanel;
                if (panel == null) return;
                foreach (var child in panel.Children)
                {
                    var tb = child as TextBlock;
                    if (tb != null && tb.FontSize < 20)
                        tb.Foreground = isActive ? brancoA : cinza;
                }
            }
            SetNavTextColor(_navNiveis, secao == "Niveis");
            SetNavTextColor(_navConfig, secao == "Config");
            SetNavTextColor(_navGerar,  secao == "Gerar");
        }

        /// <summary>
        /// Builds two columns. The left one is 260 wide and holds the toolbar and the level list;
        /// the right one holds the capture diagram canvas. _lstNiveis is kept across visits, so
        /// ticks, groups and offsets survive leaving and returning, while the canvas is recreated
        /// each time.
        /// </summary>
        private UIElement _BuildNiveis()
        {
            var grid = new Grid { Margin = new Thickness(16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            leftPanel.Children.Add(new TextBlock {
                Text = "Pavimentos:", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // ── Toolbar: Agrupar + Separar + Isolar 3D ──
            var toolbarRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // Plain buttons from _MakeMiniButton, so Click is attached to them directly.
            var btnAgrupar   = _MakeMiniButton("Agrupar",  "#3A5A80");
            var btnSeparar   = _MakeMiniButton("Separar",  "#8B99A8");
            var btnIsolar3D  = _MakeMiniButton("Isolar 3D","#E67E22");

            toolbarRow.Children.Add(btnAgrupar);
            toolbarRow.Children.Add(btnSeparar);
            toolbarRow.Children.Add(btnIsolar3D);
            leftPanel.Children.Add(toolbarRow);

            var listBorder = new Border {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Colors.White), Height = double.NaN
            };
            // A WPF element can have only one parent. On a return visit the existing list box is
            // therefore detached from the Border of the previous visit before it goes into the new
            // one.
            bool novaLista = _lstNiveis == null;
            if (novaLista)
                _lstNiveis = new ListBox { BorderThickness = new Thickness(0), Margin = new Thickness(4), SelectionMode = SelectionMode.Single };
            else if (_lstNiveis.Parent is Border bordaAnterior)
                bordaAnterior.Child = null;
            listBorder.Child = _lstNiveis;

            // Populates the list only when it was just created; when it is reused, the loop starts
            // at -1 and does not run. Iterating from the last bound to the first puts the last
            // level at the top. With levels A, B and C in that order, the list reads C, B, A, each
            // a single-bound node named after its level.
            for (int i = novaLista ? _nativeBounds.Count - 1 : -1; i >= 0; i--)
            {
                var nb = _nativeBounds[i];
                var node = new NivelNode { Name = nb.Level.Name, Bounds = new List<NativeBound> { nb } };
                _AddNodeToList(node);
            }
            leftPanel.Children.Add(listBorder);

            btnAgrupar.Click += BtnAgrupar_Click;
            btnSeparar.Click += BtnDesagrupar_Click;
            // Needs a selected (clicked) item, which is separate from the item being ticked. The
            // backend receives the list box and the window's dispatcher, and the completion text
            // is set through that Dispatcher.
            btnIsolar3D.Click += (s, e) => {
                if (_lstNiveis.SelectedItem == null)
                {
                    MessageBox.Show("Clique no nome de um pavimento na lista antes de clicar em Isolar 3D.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                _lblStatus.Text = "Isolando no 3D...";
                _handler.ActionToExecute = (app) =>
                {
                    CarrinhoBackend.IsolarNoRevit(app, _lstNiveis, CATS, _window.Dispatcher);
                    _window.Dispatcher.Invoke(() => _lblStatus.Text = "Isolamento concluido!");
                };
                // Raising only queues the request; the stored delegate runs when the host
                // processes the event.
                _exEvent.Raise();
            };

            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            var rightPanel = new Border {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10)
            };
            var gridRight = new Grid();
            gridRight.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            gridRight.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            gridRight.Children.Add(new TextBlock {
                Text = "Diagrama de Captura", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9BA8C0")),
                FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            });
            _canvasDiagrama = new Canvas { ClipToBounds = true };
            Grid.SetRow(_canvasDiagrama, 1);
            gridRight.Children.Add(_canvasDiagrama);
            rightPanel.Child = gridRight;
            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);

            // The canvas has no size before layout, and _AtualizarDiagrama returns early while
            // ActualHeight is zero. The first drawing therefore waits for Loaded.
            grid.Loaded += (s, e) => _AtualizarDiagrama();
            return grid;
        }


        /// <summary>
        /// Recreates every Config control on each visit, so the radio buttons, the margin text of
        /// 10 and the three output checkboxes return to their defaults whenever this section is
        /// shown. Node offsets are stored on the NivelNode objects and are not reset by this
        /// rebuild.
        /// </summary>
        private UIElement _BuildConfig()
        {
            var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
            panel.Children.Add(new TextBlock {
                Text = "Captura e Offsets:", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var captureRow = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            captureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var radioPanel = new StackPanel();
            // IsChecked is set here, before the Checked handlers are attached below, so building
            // the section does not reapply a zero offset to all nodes.
            _rbHidraulico = new RadioButton { Content = "Hidráulico (0m)", IsChecked = true, Margin = new Thickness(0, 0, 0, 6), Foreground = new SolidColorBrush(Colors.DarkSlateGray) };
            _rbSanitario = new RadioButton { Content = "Sanitario (-1m)", Foreground = new SolidColorBrush(Colors.DarkSlateGray) };
            radioPanel.Children.Add(_rbHidraulico);
            radioPanel.Children.Add(_rbSanitario);
            Grid.SetColumn(radioPanel, 0);
            captureRow.Children.Add(radioPanel);

            // _MakeButton returns the rounded Border, so the inner Button is taken from Child to
            // attach Click.
            var btnOffsets = _MakeButton("Config Offsets", "#3A5A80");
            var innerBtnOffsets = btnOffsets.Child as Button;
            Grid.SetColumn(btnOffsets, 1);
            captureRow.Children.Add(btnOffsets);
            panel.Children.Add(captureRow);

            // Checking either radio button writes 0.0 or -1.0 into both offsets of every node.
            // Unchecking does nothing, because only Checked is handled.
            _rbHidraulico.Checked += (s, e) => _AplicarOffsetGlobal(0.0);
            _rbSanitario.Checked += (s, e) => _AplicarOffsetGlobal(-1.0);

            // Passes the nodes from the list, or an empty list if Niveis was never built, to the
            // dialog. When the dialog returns true, both radio buttons are cleared, which fires no
            // handler, and the diagram is redrawn from the nodes' current offsets. Any exception
            // is reported in a message box.
            if (innerBtnOffsets != null) innerBtnOffsets.Click += (s, e) => {
                try {
                    var nodos = new List<NivelNode>();
                    if (_lstNiveis != null) {
                        // Every list item is a CheckBox tagged with a NivelNode, as _AddNodeToList
                        // creates them. The typed foreach casts each item.
                        foreach (CheckBox cb in _lstNiveis.Items) nodos.Add((NivelNode)cb.Tag);
                    }
                    var win = new ConfigOffsetsWindow(nodos) { Owner = _window };
                    if (win.ShowDialog() == true) {
                        _rbHidraulico.IsChecked = false;
                        _rbSanitario.IsChecked = false;
                        _AtualizarDiagrama();
                    }
                } catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX"); }
            };

            panel.Children.Add(new TextBlock {
                Text = "Nomenclatura:", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var nomenRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            var btnDic = _MakeButton("Dicionario", "#1E50A0");
            var btnParams = _MakeButton("Parametros Nomes", "#6B4FA0");
            var innerBtnDic = btnDic.Child as Button;
            var innerBtnParams = btnParams.Child as Button;
            nomenRow.Children.Add(btnDic);
            nomenRow.Children.Add(new UIElement());
            nomenRow.Children.Add(btnParams);
            (nomenRow.Children[0] as Border).Margin = new Thickness(0,0,8,0);
            panel.Children.Add(nomenRow);

            if (innerBtnDic != null) innerBtnDic.Click += (s, e) => {
                try { new DicionarioWindow { Owner = _window }.ShowDialog(); } catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX"); }
            };
            if (innerBtnParams != null) innerBtnParams.Click += (s, e) => {
                try { 
                    // Hands over the category-to-parameter map built in the constructor.
                    new ParametrosWindow(_parametrosPorCat) { Owner = _window }.ShowDialog(); 
                } catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX"); }
            };

            panel.Children.Add(new TextBlock {
                Text = "Margem de Seguranca:", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 6)
            });
            var margemRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            // The margin is kept as raw text and read only when a list is generated.
            _txtMargem = new TextBox { Text = "10", Width = 55, TextAlignment = TextAlignment.Center, Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            margemRow.Children.Add(_txtMargem);
            margemRow.Children.Add(new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6,0,0,0), Foreground = new SolidColorBrush(Colors.DarkSlateGray) });
            panel.Children.Add(margemRow);

            panel.Children.Add(new TextBlock {
                Text = "Formato de Saida:", FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                Margin = new Thickness(0, 0, 0, 8)
            });
            // All three output options default to checked each time Config is rebuilt.
            _chkHtml = new CheckBox { Content = "HTML (Navegador)", IsChecked = true, Margin = new Thickness(0, 0, 0, 4), Foreground = new SolidColorBrush(Colors.DarkSlateGray) };
            _chkExcel = new CheckBox { Content = "Excel com Abas (.XLS)", IsChecked = true, Margin = new Thickness(0, 0, 0, 4), Foreground = new SolidColorBrush(Colors.DarkSlateGray) };
            _chkTotalGeral = new CheckBox { Content = "Incluir Total Geral", IsChecked = true, Foreground = new SolidColorBrush(Colors.DarkSlateGray), FontWeight = FontWeights.SemiBold };
            panel.Children.Add(_chkHtml);
            panel.Children.Add(_chkExcel);
            panel.Children.Add(_chkTotalGeral);

            // The scroller lets the stack scroll when it is taller than the content area.
            var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return scroller;
        }

        /// <summary>
        /// Shows only static text; generation itself is started from the footer button.
        /// </summary>
        private UIElement _BuildGerar()
        {
            var panel = new StackPanel { Margin = new Thickness(30), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock {
                Text = "Pronto para gerar!", FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,12),
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#00D9FF"), ShadowDepth = 0, BlurRadius = 14, Opacity = 0.6 }
            });
            panel.Children.Add(new TextBlock {
                Text = "Clique em GERAR LISTA no rodape para processar os pavimentos selecionados e exportar os relatorios.",
                FontSize = 13, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 480
            });
            return panel;
        }

        /// <summary>
        /// Collects the ticked nodes in list order, reads the export options on the UI thread, then
        /// defers the backend call through the external event. If Config was never opened, its
        /// controls are null: the HTML, Excel and total flags are then all false and the margin
        /// string defaults to 10. The status label and window are passed so the backend can report
        /// progress.
        /// </summary>
        private void BtnGerarLista_Click(object sender, RoutedEventArgs e)
        {
            // _lstNiveis is null only if Niveis was never built.
            if (_lstNiveis == null) { MessageBox.Show("Navegue ate a secao Niveis e marque os pavimentos.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            var nodesAtivos = new List<NivelNode>();
            foreach (CheckBox item in _lstNiveis.Items)
                if (item.IsChecked == true) nodesAtivos.Add((NivelNode)item.Tag);

            // Ticking decides what gets generated; the list selection plays no part here.
            if (nodesAtivos.Count == 0) { MessageBox.Show("Marque a caixa de pelo menos um pavimento para gerar relatorios.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            bool exportarHtml = _chkHtml != null && _chkHtml.IsChecked == true;
            bool exportarExcel = _chkExcel != null && _chkExcel.IsChecked == true;
            bool totalGeral = _chkTotalGeral != null && _chkTotalGeral.IsChecked == true;
            // Passed on unparsed; interpreting the text is left to the backend.
            string margemStr = _txtMargem != null ? _txtMargem.Text : "10";

            if (_lblStatus != null) _lblStatus.Text = "Processando...";

            // The lambda captures the values read above, so UI changes made before the event runs
            // do not affect this request.
            _handler.ActionToExecute = (app) =>
            {
                CarrinhoBackend.GerarLista(app, nodesAtivos, CATS, exportarHtml, exportarExcel, totalGeral, margemStr, _window, _lblStatus);
            };
            _exEvent.Raise();
        }

        /// <summary>
        /// Wraps a node in a ticked CheckBox whose Tag is the node; all other code gets nodes back
        /// from Tag. Grouped nodes, those with more than one bound, are shown in bold. Toggling the
        /// tick redraws the diagram.
        /// </summary>
        private void _AddNodeToList(NivelNode node, int insertIndex = -1)
        {
            var chk = new CheckBox {
                Content = node.Name, Tag = node, IsChecked = true,
                Margin = new Thickness(0, 2, 0, 2), Foreground = new SolidColorBrush(Colors.DarkSlateGray)
            };
            if (node.Bounds.Count > 1) chk.FontWeight = FontWeights.Bold;
            chk.Checked += (s, e) => _AtualizarDiagrama();
            chk.Unchecked += (s, e) => _AtualizarDiagrama();
            // An index from 0 to Items.Count inserts at that position, with Count meaning the end.
            // The default of -1, or any out-of-range value, appends.
            if (insertIndex >= 0 && insertIndex <= _lstNiveis.Items.Count)
                _lstNiveis.Items.Insert(insertIndex, chk);
            else
                _lstNiveis.Items.Add(chk);
        }

        /// <summary>
        /// Sets both offsets of every node to the same value and redraws the diagram. Nodes whose
        /// offsets were edited one by one are overwritten too.
        /// </summary>
        private void _AplicarOffsetGlobal(double valorMeters)
        {
            if (_lstNiveis == null) return;
            foreach (CheckBox chk in _lstNiveis.Items)
            {
                NivelNode node = (NivelNode)chk.Tag;
                node.OffsetBase = valorMeters;
                node.OffsetTopo = valorMeters;
            }
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Draws one horizontal slot per list item, with the first item at the top. The height is
        /// split into count + 1 slots, and item i's base line sits at height − slotH·(count − i)
        /// with its top one slot above. For example, height 300 with two items gives slotH 100:
        /// item 0 spans y 0–100 and item 1 spans 100–200, and the bottom slot stays empty.
        /// </summary>
        private void _AtualizarDiagrama()
        {
            // Skips drawing before layout (zero height) and when there is no canvas or no item.
            // The canvas is cleared only after these checks pass.
            if (_canvasDiagrama == null || _lstNiveis == null || _lstNiveis.Items.Count == 0 || _canvasDiagrama.ActualHeight == 0) return;
            _canvasDiagrama.Children.Clear();

            double width  = _canvasDiagrama.ActualWidth;
            double height = _canvasDiagrama.ActualHeight;
            int count     = _lstNiveis.Items.Count;
            double slotH  = height / (count + 1);

            for (int i = 0; i < count; i++)
            {
                var chk  = (CheckBox)_lstNiveis.Items[i];
                var node = (NivelNode)chk.Tag;
                int revIdx = (count - 1) - i;
                double yLineBase = height - slotH * (revIdx + 1);
                double yLineTop  = yLineBase - slotH;

                // Ticked items get a dashed rectangle whose edges are shifted by the offsets; one
                // unit of offset moves an edge by a third of a slot. Positive values move an edge
                // up and negative values move it down. With slotH 100 and both offsets at -1, each
                // edge drops 33.3 pixels and the height stays the same. Any non-zero offset
                // changes the colors from cyan to orange.
                if (chk.IsChecked == true)
                {
                    double pxTopo = (node.OffsetTopo / 3.0) * slotH;
                    double pxBase = (node.OffsetBase / 3.0) * slotH;
                    double rectTop = yLineTop - pxTopo;
                    double rectBottom = yLineBase - pxBase;
                    bool temOffset = (node.OffsetBase != 0.0 || node.OffsetTopo != 0.0);
                    var rect = new Rectangle {
                        Width = width - 40, Height = rectBottom - rectTop,
                        Fill = temOffset
                            ? new SolidColorBrush(Color.FromArgb(50, 255, 165, 0))
                            : new SolidColorBrush(Color.FromArgb(50, 0, 217, 255)),
                        Stroke = temOffset ? Brushes.Orange : Brushes.DeepSkyBlue,
                        StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 }
                    };
                    Canvas.SetLeft(rect, 20); Canvas.SetTop(rect, rectTop);
                    _canvasDiagrama.Children.Add(rect);
                }

                // The base line and label are drawn for every item, ticked or not. The label sits
                // 15 pixels above the line, gains "(Agrupado)" for grouped nodes, and is bold when
                // ticked.
                var line2 = new Line { X1 = 10, X2 = width - 10, Y1 = yLineBase, Y2 = yLineBase, Stroke = Brushes.LightGray, StrokeThickness = 1 };
                _canvasDiagrama.Children.Add(line2);

                var lbl = new TextBlock {
                    Text = node.Name + (node.Bounds.Count > 1 ? " (Agrupado)" : ""), FontSize = 10,
                    Foreground = new SolidColorBrush(Colors.DarkSlateGray),
                    FontWeight = (chk.IsChecked == true) ? FontWeights.Bold : FontWeights.Normal
                };
                Canvas.SetLeft(lbl, 15); Canvas.SetTop(lbl, yLineBase - 15);
                _canvasDiagrama.Children.Add(lbl);
            }
        }

        /// <summary>
        /// Opens a selection dialog over all nodes and merges the chosen ones into a single node,
        /// but only if they are adjacent in the list. A cancelled dialog, or fewer than two
        /// selected nodes, changes nothing.
        /// </summary>
        private void BtnAgrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null) return;
            var all = new List<NivelNode>();
            foreach (CheckBox chk in _lstNiveis.Items) all.Add((NivelNode)chk.Tag);

            var win = new AgruparWindow(all) { Owner = _window };
            if (win.ShowDialog() != true) return;
            var selecionados = win.NodosSelecionados;
            if (selecionados.Count < 2) return;

            var indices = new List<int>();
            // Maps the selected nodes to list positions, sorts them and checks for gaps. Positions
            // 2, 3 and 4 pass; positions 1 and 3 differ by 2, so the merge is rejected with a
            // warning.
            foreach (var node in selecionados) { int indexOf = all.IndexOf(node); if (indexOf != -1) indices.Add(indexOf); }
            indices.Sort();
            bool isContiguous = true;
            for (int k = 1; k < indices.Count; k++) if (indices[k] - indices[k - 1] > 1) { isContiguous = false; break; }
            if (!isContiguous) { MessageBox.Show("Voce so pode agrupar pavimentos que estejam exatamente lado a lado na lista.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The merged node takes the place of the topmost selected item. Every removed item is
            // at or after that position, so the index is still valid after removal. The name joins
            // the members in the order the dialog returned them; the top offset comes from the
            // first selected node and the base offset from the last.
            int insertPos = indices.First();
            string joinedName = string.Join(" + ", selecionados.Select(n => n.Name));
            var newNode = new NivelNode {
                Name = joinedName, Bounds = new List<NativeBound>(),
                OffsetTopo = selecionados.First().OffsetTopo, OffsetBase = selecionados.Last().OffsetBase
            };
            var itemsToRemove = new List<CheckBox>();
            foreach (var n in selecionados) {
                foreach (CheckBox chkAtual in _lstNiveis.Items) {
                    if (((NivelNode)chkAtual.Tag) == n) {
                        // Matches by reference against each item's Tag and appends that member's
                        // bounds to the new node.
                        newNode.Bounds.AddRange(((NivelNode)chkAtual.Tag).Bounds);
                        itemsToRemove.Add(chkAtual);
                    }
                }
            }
            // Items are removed after the scan, so the Items collection is not changed while the
            // loop above enumerates it.
            foreach (var itemR in itemsToRemove) _lstNiveis.Items.Remove(itemR);
            // Sorts the bounds by ZMin so the merged node holds them bottom-up, whatever order
            // they were selected in.
            newNode.Bounds = newNode.Bounds.OrderBy(b => b.ZMin).ToList();
            _AddNodeToList(newNode, insertPos);
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Splits the selected grouped node back into one node per bound, placed where the group
        /// was. Each new node takes its level's name and the group's base and top offsets. A node
        /// with a single bound is left as it is.
        /// </summary>
        private void BtnDesagrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null || _lstNiveis.SelectedItem == null) { MessageBox.Show("Selecione (clique sobre o nome) o pavimento agrupado na lista para separa-lo.", "Artemis", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var chk = (CheckBox)_lstNiveis.SelectedItem;
            var node = (NivelNode)chk.Tag;
            if (node.Bounds.Count <= 1) return;
            int index = _lstNiveis.Items.IndexOf(chk);
            _lstNiveis.Items.Remove(chk);
            // Pops do topo para a base na lista
            foreach (var nb in node.Bounds.OrderByDescending(b => b.ZMax))
            {
                // Bounds are taken in descending ZMax and inserted at increasing positions, so the
                // highest band comes first, matching the list's top-to-bottom order. A group of
                // bands 0–10 and 10–20 at index 3 becomes 10–20 at index 3 and 0–10 at index 4.
                _AddNodeToList(new NivelNode { Name = nb.Level.Name, Bounds = new List<NativeBound> { nb }, OffsetBase = node.OffsetBase, OffsetTopo = node.OffsetTopo }, index);
                index++;
            }
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Sends six glowing dots clockwise around the window edge, each on its own 9-second loop.
        /// The dots start 0.3 s apart and get smaller, softer and fainter, so they read as a trail.
        /// The size comes from the actual size once laid out, otherwise from Width and Height, and
        /// any side under 10 skips the effect.
        /// </summary>
        private void _StartBorderLED()
        {
            if (_ledCanvas == null || _window == null) return;
            double W = _window.ActualWidth  > 0 ? _window.ActualWidth  : _window.Width;
            double H = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;
            if (W < 10 || H < 10) return;
            // t1, t2 and t3 are the fractions of the loop at which a dot reaches the top-right,
            // bottom-right and bottom-left corners. They are proportional to the edge lengths, so
            // the speed is constant. For 380 by 540: perimeter 1840, t1 ≈ 0.207, t2 = 0.5, t3 ≈
            // 0.707.
            double perim = 2.0 * (W + H);
            double t1 = W / perim;
            double t2 = (W + H) / perim;
            double t3 = (W + H + W) / perim;
            var trails = new[] {
                (size: 6.0,  blur: 16.0, delay: 0.0, opacity: 1.00),
                (size: 4.5,  blur: 12.0, delay: 0.3, opacity: 0.80),
                (size: 3.5,  blur: 10.0, delay: 0.6, opacity: 0.60),
                (size: 2.8,  blur:  8.0, delay: 0.9, opacity: 0.42),
                (size: 2.2,  blur:  6.0, delay: 1.2, opacity: 0.28),
                (size: 1.8,  blur:  5.0, delay: 1.5, opacity: 0.16)
            };
            foreach (var t in trails)
            {
                var dot = _CreateLedDot(t.size, t.blur);
                _ledCanvas.Children.Add(dot);
                // Passing half the dot size lets the animation center each dot on the edge line
                // instead of placing its top-left corner there.
                _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, t.size / 2.0, t.delay, t.opacity);
            }
        }

        /// <summary>
        /// Fills the dot with a white center that turns cyan at 40% of the radius and fades to
        /// transparent at the rim, and adds a cyan blur with no offset for the glow.
        /// </summary>
        private static Ellipse _CreateLedDot(double size, double blur)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
            var dot = new Ellipse { Width = size, Height = size, Fill = brush,
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#00D9FF"), ShadowDepth = 0, BlurRadius = blur, Opacity = 1.0 }
            };
            return dot;
        }

        /// <summary>
        /// Animates Canvas.Left and Canvas.Top with linear key frames at the corner fractions. Left
        /// moves out during 0–t1 and back during t2–t3 while Top holds; Top moves down during t1–t2
        /// and back during t3–1 while Left holds. Each loop ends where it began, so repeats
        /// continue without a jump.
        /// </summary>
        private static void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3, double dur, double half, double beginSec, double fullOpacity)
        {
            var begin = TimeSpan.FromSeconds(beginSec);
            var durTs  = TimeSpan.FromSeconds(dur);

            var animL = new DoubleAnimationUsingKeyFrames { Duration = durTs, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(0.0)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,  KeyTime.FromPercent(t1)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,  KeyTime.FromPercent(t2)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(t3)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, animL);

            var animT = new DoubleAnimationUsingKeyFrames { Duration = durTs, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(0.0)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(t1)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,  KeyTime.FromPercent(t2)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,  KeyTime.FromPercent(t3)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, animT);

            // Opacity stays at 0 for the whole top edge, fades in to fullOpacity over the next 3%
            // of the loop, holds until 97%, and fades out over the last 3% as the dot returns to
            // the top-left corner. Each dot is therefore hidden while it travels the top edge.
            double edge = t1 + 0.03;
            double exit = 0.97;
            var animO = new DoubleAnimationUsingKeyFrames { Duration = durTs, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            animO.KeyFrames.Add(new DiscreteDoubleKeyFrame  (0.0,        KeyTime.FromPercent(0.0)));
            animO.KeyFrames.Add(new DiscreteDoubleKeyFrame  (0.0,        KeyTime.FromPercent(t1)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame    (fullOpacity, KeyTime.FromPercent(edge)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame    (fullOpacity, KeyTime.FromPercent(exit)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame    (0.0,        KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, animO);
        }

        /// <summary>
        /// Attaches a transform group to the logo grid and loops four animations on it, plus a
        /// separate glow pulse. The PropertyPath indices [0] to [3] address the group's children by
        /// position, so the Add order here must match them. The transform centers of 30,30 are the
        /// middle of the 60 by 60 logo images.
        /// </summary>
        private void _StartSidebarLogoAnimation()
        {
            var logoGrid = _window.FindName("sidebarLogoGrid") as Grid;
            if (logoGrid == null) return;

            var scale     = new ScaleTransform(1.0, 1.0, 30, 30);
            var skew      = new SkewTransform(0, 0, 30, 30);
            var translate = new TranslateTransform(0, 0);
            var rotate    = new RotateTransform(0, 30, 30);
            var group     = new TransformGroup();
            group.Children.Add(scale);     // [0] Scale
            group.Children.Add(skew);      // [1] Skew
            group.Children.Add(translate); // [2] Translate
            group.Children.Add(rotate);    // [3] Rotate
            logoGrid.RenderTransform       = group;
            logoGrid.RenderTransformOrigin = new Point(0.5, 0.5);

            // A storyboard lasts as long as its longest child, here the 7 s scale. Each repeat
            // therefore takes 7 s, and the shorter skew, bounce and rotate animations hold their
            // final values, which equal their starting values, until the storyboard restarts.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            // Dança — Scale: balanço suave (Sine InOut) 1.0 ↔ 0.82
            var animScale = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7) };
            // Only ScaleX is animated, so the logo narrows to 82% of its width and back while its
            // height stays the same.
            animScale.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(0.0),  new KeySpline(0.4,0,0.6,1)));
            animScale.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.5),  new KeySpline(0.4,0,0.6,1)));
            animScale.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(1.0),  new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(animScale, logoGrid);
            Storyboard.SetTargetProperty(animScale, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(animScale);

            // Dança — Skew: bamboleio ±3°
            var animSkew = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            animSkew.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(0.0),  new KeySpline(0.4,0,0.6,1)));
            animSkew.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), new KeySpline(0.4,0,0.6,1)));
            animSkew.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(0.50), new KeySpline(0.4,0,0.6,1)));
            animSkew.KeyFrames.Add(new SplineDoubleKeyFrame( 3, KeyTime.FromPercent(0.75), new KeySpline(0.4,0,0.6,1)));
            animSkew.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(1.0),  new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(animSkew, logoGrid);
            Storyboard.SetTargetProperty(animSkew, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(animSkew);

            // Dança — Translate Y: pulo vertical até -6
            var animBounce = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            animBounce.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0), new KeySpline(0.4,0,0.6,1)));
            animBounce.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5), new KeySpline(0.4,0,0.6,1)));
            animBounce.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(animBounce, logoGrid);
            Storyboard.SetTargetProperty(animBounce, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(animBounce);

            // Dança — Rotate: oscilação ±2°
            var animRot = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            animRot.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(0.0),  new KeySpline(0.4,0,0.6,1)));
            animRot.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25), new KeySpline(0.4,0,0.6,1)));
            animRot.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(0.50), new KeySpline(0.4,0,0.6,1)));
            animRot.KeyFrames.Add(new SplineDoubleKeyFrame( 2, KeyTime.FromPercent(0.75), new KeySpline(0.4,0,0.6,1)));
            animRot.KeyFrames.Add(new SplineDoubleKeyFrame( 0, KeyTime.FromPercent(1.0),  new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(animRot, logoGrid);
            Storyboard.SetTargetProperty(animRot, new System.Windows.PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(animRot);

            // One Begin starts all four children together; they share the storyboard's repeat.
            sb.Begin();

            // Pulso do glow cyan (independente da dança)
            var glowImg = _window.FindName("sidebarLogoGlow") as Image;
            // The blur radius pulses from 12 to 28 over 4 s and back, an eased 8 s cycle that runs
            // on the effect itself, outside the storyboard. If the glow image or its
            // DropShadowEffect is not found, the pulse is skipped.
            var shadow  = glowImg?.Effect as DropShadowEffect;
            if (shadow != null)
            {
                var pulse = new DoubleAnimation { From = 12.0, To = 28.0, Duration = TimeSpan.FromSeconds(4), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, pulse);
            }
        }

        /// <summary>
        /// Returns a bare Button with the given background color, so callers attach Click to the
        /// returned value directly.
        /// </summary>
        private Button _MakeMiniButton(string label, string hexColor)
        {
            var btn = new Button { Content = label,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor)),
                Foreground = new SolidColorBrush(Colors.White), Padding = new Thickness(6,3,6,3), BorderThickness = new Thickness(0), FontSize = 10,
                Margin = new Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            return btn;
        }

        /// <summary>
        /// Returns the rounded Border rather than the Button, because the color and corner radius
        /// are on the Border and the Button is transparent. Callers take Child as a Button to
        /// attach Click.
        /// </summary>
        private Border _MakeButton(string label, string hexColor)
        {
            var border = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor)), CornerRadius = new CornerRadius(4) };
            var btn = new Button { Content = label, Background = Brushes.Transparent, Foreground = new SolidColorBrush(Colors.White),
                FontWeight = FontWeights.SemiBold, Padding = new Thickness(10,6,10,6), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
            };
            border.Child = btn;
            return border;
        }
    }
}
