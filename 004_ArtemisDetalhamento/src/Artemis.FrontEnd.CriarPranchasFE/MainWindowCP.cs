/*
 * Builds the sheet-creation window for a Revit add-in. The constructor creates the Revit external
 * event and its handler, collects placeable views through the engine and loads custom layout
 * templates. _Initialize then parses the XAML into a Window, looks up named elements, builds the
 * four pages and wires the sidebar, window and compact buttons. One instance runs either as a
 * floating window shown by Show, or as embedded content whose root border a host takes from
 * GetEmbeddedContent. The starting section is "Splash" when floating and "Vistas" when embedded.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.CriarPranchas.Splash;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using CriarPranchasEngine;
using System.Windows.Shapes;
using FontFamily = System.Windows.Media.FontFamily;
using System.Windows.Controls.Primitives;
using Brush = System.Windows.Media.Brush;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Artemis – Criar Pranchas
    /// </summary>
    public partial class MainWindowCP
    {
        /// <summary>
        /// Always created by _Initialize, even in embedded mode, where only its root border is
        /// handed out and the window's content is cleared.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        /// <summary>
        /// Set once in the constructor; it picks the dispatcher, turns Show into a no-op and
        /// selects the layout branch in _Initialize.
        /// </summary>
        private bool _embedded;
        private UIElement _embeddedContent;
        private Border _navVistas, _navAgrupar, _navLayout, _navGerar, _navLogo;
        private TextBlock _lblTituloHeader;
        private Grid _sidebarLogoGrid;
        private Image _sidebarLogoGlow;
        private Button _btnProximoFooter, _btnGerarFooter;

        // Engine
        private ViewCollector _viewCollector;
        private LayoutManager _layoutManager;
        private SheetGenerator _sheetGenerator;
        private List<PlaceableItem> _allItems;

        private CPRequestHandler _handler;
        private ExternalEvent _externalEvent;

        private Grid _mainGrid;
        private Grid _rightGrid;
        private Border _rootBorder;
        private StackPanel _compactButtons;
        private Canvas _ledCanvas;
        private SplashPageCP _splashPage;
        private Grid _conteudoPrincipal;
        private Grid _pageVistas;
        private Grid _pageAgrupar;
        private Grid _pageEditor;
        private Grid _pageGerar;
        private StackPanel _vistaListPanel;
        private TextBox _txtSearchVistas;
        private ComboBox _cmbFilterType;
        private TextBlock _lblContadorVistas;
        private Border _previewBorder;
        private Image _previewImage;
        private TextBlock _previewNome;
        private TextBlock _previewTipo;
        private TextBlock _previewEscala;
        private TextBlock _previewDisciplina;
        private TextBlock _previewStatus;
        private StackPanel _ungroupedListPanel;
        private StackPanel _groupsListPanel;
        private Canvas _previewCanvas;
        private ComboBox _cmbLayoutTemplateAgrupar;
        private ComboBox _cmbSheetSizeAgrupar;
        private ComboBox _cmbTitleBlockAgrupar;
        private Image _imgLogoPreview;
        private Button _btnRemoverLogo;
        private TextBlock _lblLogoStatus;
        private TextBlock _lblPreviewGrupoNome;
        private StackPanel _gerarResumoPanel;
        private Canvas _editorCanvas;
        private bool _editorEditMode;
        private double _editorPanX;
        private double _editorPanY;
        private bool _editorPanning;
        private MediaPoint _editorPanStart;
        private Border _editorEditBorder;
        private StackPanel _editorRegionsPanel;
        private TextBox _txtTemplateName;
        private ComboBox _cmbEditorSheetSize;
        private LayoutTemplate _editingTemplate;
        private Button _btnSentidoRetrato;
        private Button _btnSentidoPaisagem;
        private TextBox _txtFolhaLargura;
        private TextBox _txtFolhaAltura;
        private TextBox _txtMargemSup;
        private TextBox _txtMargemInf;
        private TextBox _txtMargemEsq;
        private TextBox _txtMargemDir;
        private Button _btnCarimboToggle;
        private bool _suppressFolhaEvents;
        private double _sheetOffsetX;
        private double _sheetOffsetY;
        private double _sheetMarginLeftPx;
        private double _sheetMarginTopPx;
        private double _usableWidthPx;
        private double _usableHeightPx;
        private SheetSize _currentSheetSize;
        private CanvasInteractionMode _canvasMode;
        private MediaPoint _selectionStartPoint;
        private Rectangle _selectionRect;
        private MediaPoint _dragStartMouse;
        private double _dragStartXPct;
        private double _dragStartYPct;
        private MediaPoint _resizeStartMouse;
        private double _resizeStartXPct;
        private double _resizeStartYPct;
        private double _resizeStartWPct;
        private double _resizeStartHPct;

        /// <summary>
        /// Starts true for the floating window; embedded mode forces it to false.
        /// </summary>
        private bool _isCompact = true;
        private string _secaoAtual = "Splash";
        private List<SheetGroup> _groups = new List<SheetGroup>();
        private int _nextGroupId = 1;
        private HashSet<long> _selectedItemIds = new HashSet<long>();
        private long _previewingItemId = -1L;
        /// <summary>
        /// Index fields start at -1, which is not a valid list index, so nothing is active,
        /// previewed, edited, dragged or resized until one of them is assigned.
        /// </summary>
        private int _activeGroupIndex = -1;
        private int _selectedGroupForPreview = -1;
        private double _editorZoom = 1d;
        private int _editingGroupIndex = -1;
        private int _selectedRegionIndex = -1;
        private int _draggingRegionIndex = -1;
        private int _resizingRegionIndex = -1;
        private string _resizeHandle = "";

        public bool ExecutouGeracao { get; private set; }

        /// <summary>
        /// In embedded mode there is no shown window, so the dispatcher comes from the embedded
        /// element, falling back to the application dispatcher; this can still be null if both are
        /// missing.
        /// </summary>
        private Dispatcher _Dispatcher =>
            _embedded ? (_embeddedContent?.Dispatcher ?? Application.Current?.Dispatcher)
                      : _window.Dispatcher;

        /// <summary>
        /// Convenience overload for the floating, non-embedded window.
        /// </summary>
        public MainWindowCP(Document doc, UIDocument uidoc) : this(doc, uidoc, false) { }

        // ════════════════════════════════════════════════════════════
        //  CONSTRUTOR
        // ════════════════════════════════════════════════════════════

        public MainWindowCP(Document doc, UIDocument uidoc, bool embedded)
        {
            _doc      = doc;
            _uidoc    = uidoc;
            _embedded = embedded;

            // ExternalEvent lets this modeless UI ask Revit to run the handler later in a valid
            // API context, and Create is called here, at construction, for that reason.
            _handler       = new CPRequestHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            _viewCollector = new ViewCollector(doc);
            _layoutManager = new LayoutManager();
            // Custom templates are loaded before _Initialize builds the pages.
            _layoutManager.LoadCustomTemplates(_CaminhoLayouts);
            _sheetGenerator= new SheetGenerator(doc);
            // Views are collected once here; _allItems is not refreshed anywhere in this
            // constructor.
            _allItems      = _viewCollector.CollectAll();

            // Runs last, after every engine field has been assigned.
            _Initialize();
        }

        public void Show()
        {
            // Embedded instances are displayed by their host, so Show does nothing for them.
            if (_embedded || _window == null) return;
            var helper = new System.Windows.Interop.WindowInteropHelper(_window);
            // Owning the window by the current process's main window handle keeps it above the
            // Revit window and lets it minimize together with it.
            helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            _window.Show();
        }

        public UIElement GetEmbeddedContent() => _embeddedContent;

        public void IrParaSecaoEmbedded(string secao)
        {
            // Only three section names are passed through directly. "Layout" is redirected to
            // "Agrupar", and any other name, including "Splash", is ignored.
            if (secao is "Vistas" or "Agrupar" or "Gerar")
            {
                _TrocarSecao(secao);
                return;
            }
            if (secao == "Layout")
                _TrocarSecao("Agrupar");
        }
        public string GetSecaoAtiva() => _secaoAtual;

        // ════════════════════════════════════════════════════════════
        //  INICIALIZAÇÃO
        // ════════════════════════════════════════════════════════════

        private void _Initialize()
        {
            // The XAML is produced as a string and read through an XmlReader. The cast requires
            // its root element to be a Window.
            var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(_BuildRootXaml()));
            _window = (Window)XamlReader.Load(reader);

            // FindName with "as" yields null for a missing name; the embedded branch below
            // null-checks each element it touches.
            _rootBorder   = _window.FindName("rootBorder") as Border;
            _mainGrid     = _window.FindName("mainGrid") as Grid;
            _rightGrid    = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons = _window.FindName("compactButtons") as StackPanel;
            _ledCanvas     = _window.FindName("ledCanvas") as Canvas;

            _navVistas     = _window.FindName("navVistas") as Border;
            _navAgrupar    = _window.FindName("navAgrupar") as Border;
            _navLayout     = _window.FindName("navLayout") as Border;
            _navGerar      = _window.FindName("navGerar") as Border;
            _navLogo       = _window.FindName("navLogo") as Border;

            _lblTituloHeader = _window.FindName("lblTituloHeader") as TextBlock;
            _sidebarLogoGrid = _window.FindName("sidebarLogoGrid") as Grid;
            _sidebarLogoGlow = _window.FindName("sidebarLogoGlow") as Image;
            _btnProximoFooter= _window.FindName("btnProximo") as Button;
            _btnGerarFooter  = _window.FindName("btnGerarPranchas") as Button;

            // Pages are built before the sidebar is wired.
            _pageVistas  = _BuildPaginaVistas();
            _pageAgrupar = _BuildPaginaAgrupar();
            _pageEditor  = _BuildPaginaEditor();
            _pageGerar   = _BuildPaginaGerar();

            _ConectarSidebar();
            _ConectarBotoesJanela();
            _ConectarBotoesCompacto();

            if (_embedded)
            {
                // A WPF element can have only one parent, so the root border is detached from the
                // window before being exposed as embedded content.
                _window.Content = null;
                _embeddedContent = _rootBorder;
                _isCompact = false;
                // Collapses the first grid column to zero width.
                if (_mainGrid != null && _mainGrid.ColumnDefinitions.Count > 0)
                    _mainGrid.ColumnDefinitions[0].Width = new GridLength(0);
                if (_rightGrid != null && _rightGrid.RowDefinitions.Count >= 3)
                {
                    // Hides the first row and fixes the third row at 52 device-independent pixels.
                    _rightGrid.RowDefinitions[0].Height = new GridLength(0);
                    _rightGrid.RowDefinitions[2].Height = new GridLength(52);
                }
                if (_compactButtons != null) _compactButtons.Visibility = Visibility.Collapsed;
                // The LED border animation has no use when embedded, so the canvas is hidden and
                // emptied.
                if (_ledCanvas != null)
                {
                    _ledCanvas.Visibility = Visibility.Collapsed;
                    _ledCanvas.Children.Clear();
                }
                if (_rootBorder != null)
                {
                    // Square corners and no clipping let the content fill the host's area.
                    _rootBorder.CornerRadius = new CornerRadius(0);
                    _rootBorder.ClipToBounds = false;
                }
                // Embedded mode skips the splash and returns early, so none of the drag, clip or
                // LED handlers below are attached.
                _TrocarSecao("Vistas");
                return;
            }

            // DragMove throws when the left button is no longer pressed, so any exception is
            // swallowed to keep a click from failing.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };
            // The rounded-corner clip has to be recomputed whenever the border's size changes.
            _rootBorder.SizeChanged += (s, e) => _UpdateClip();
            _TrocarSecao("Splash");
            // The LED animation starts on Loaded, once the window has been laid out and has real
            // sizes.
            _window.Loaded += (s, e) => _StartBorderLED();
        }
    }
}
