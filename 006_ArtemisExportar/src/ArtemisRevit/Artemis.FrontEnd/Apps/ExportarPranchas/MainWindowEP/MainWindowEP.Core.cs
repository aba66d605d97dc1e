/*
 * Builds and runs a borderless WPF dialog, parsed from XAML strings at run time, where the user
 * picks Revit sheets and exports them as PDF, DWG or both. The window opens in a small compact
 * state that shows a splash page, with a chain of glowing dots running round its edge. The splash
 * callback expands it into a full layout with sidebar, header and footer, where an export page and
 * a settings page take turns in one content grid. Right after each XAML fragment is parsed, its
 * controls are found with FindName and kept in fields, which the event handlers and the export
 * routine read later. On export, the chosen options are copied into one settings object and
 * passed, with the selected sheets, to separate PDF and DWG exporters while a progress window
 * tracks each step.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Artemis.FrontEnd.Apps;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.FrontEnd.ExportarPranchas.Splash;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>
    /// Owns the window and every control reference. It must be built and shown from the WPF UI
    /// thread, since the constructor already creates the Window and all its pages.
    /// </summary>
    public class MainWindowEP
    {
        // ─── Fields ────────────────────────────────────────────────────────────
        private System.Windows.Window _window;
        /// <summary>
        /// Revit document the sheets belong to. The filename preview uses it to resolve names, and
        /// both exporters receive it.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// One entry per sheet given to the constructor, in the same order. IsSelected on these
        /// entries is the selection state: the list checkboxes write it, and the counter, the
        /// preview and the export read it.
        /// </summary>
        private readonly List<global::ExportarPranchas.SheetItem> _items;

        // ─── Shell controls (resolved after window load) ────────────────────────
        private System.Windows.Controls.Grid _mainGrid;
        /// <summary>
        /// Grid whose rows 0 and 2 (header and footer) are declared with height 0. _ExpandToFull
        /// opens them by index.
        /// </summary>
        private System.Windows.Controls.Grid _rightGrid;
        /// <summary>
        /// Outer rounded border. Its clip is rebuilt from its actual size on every resize, and
        /// _ExpandToFull resets its background.
        /// </summary>
        private System.Windows.Controls.Border _rootBorder;
        /// <summary>
        /// Minimise and close overlay used only in compact mode. _ExpandToFull collapses it.
        /// </summary>
        private System.Windows.Controls.StackPanel _compactButtons;
        /// <summary>
        /// Canvas that hosts the moving LED dots. It is not hit-test visible, so clicks pass
        /// through it to the window.
        /// </summary>
        private System.Windows.Controls.Canvas _ledCanvas;

        // ─── Pages ──────────────────────────────────────────────────────────────
        private SplashPageEP _splashPage;
        /// <summary>
        /// Host grid that holds exactly one page at a time. _TrocarSecao clears it and adds the
        /// chosen page.
        /// </summary>
        private System.Windows.Controls.Grid _conteudoPrincipal;
        /// <summary>
        /// Pages are built once and then reused on every switch, so whatever the user typed or
        /// ticked survives moving between sections.
        /// </summary>
        private System.Windows.Controls.Grid _exportPage;
        private System.Windows.Controls.Grid _configPage;

        // ─── Export page controls ───────────────────────────────────────────────
        private System.Windows.Controls.StackPanel _sheetListPanel;
        /// <summary>
        /// Rebuilt from scratch by _UpdatePreview whenever the pattern or the selection changes.
        /// </summary>
        private System.Windows.Controls.StackPanel _previewPanel;
        private System.Windows.Controls.CheckBox _chkPdf;
        private System.Windows.Controls.CheckBox _chkDwg;
        /// <summary>
        /// Only the PDF exporter receives this flag. The DWG exporter is called without it.
        /// </summary>
        private System.Windows.Controls.CheckBox _chkPdfSeparados;
        private System.Windows.Controls.TextBox _txtPdfFolder;
        private System.Windows.Controls.TextBox _txtDwgFolder;
        /// <summary>
        /// Read-only in the XAML, so its text changes only from code: the default set in
        /// _BuildExportPage or the result of the pattern builder window.
        /// </summary>
        private System.Windows.Controls.TextBox _txtPattern;
        private System.Windows.Controls.Border _pdfOptionsPanel;
        private System.Windows.Controls.Border _dwgOptionsPanel;
        /// <summary>
        /// Shows the "n of total" selection count. Only _UpdateContador writes to it.
        /// </summary>
        private System.Windows.Controls.TextBlock _txtContador;

        // ─── Config page controls ───────────────────────────────────────────────
        private System.Windows.Controls.ComboBox _cmbPdfProcessamento;
        /// <summary>
        /// These combo boxes are read only through SelectedIndex. Their item order in the config
        /// XAML is therefore what decides the Revit enum value chosen in _ExecutarExportacao.
        /// </summary>
        private System.Windows.Controls.ComboBox _cmbPdfQualidade;
        private System.Windows.Controls.ComboBox _cmbPdfCor;
        private System.Windows.Controls.ComboBox _cmbPdfZoom;
        private System.Windows.Controls.ComboBox _cmbDwgVersao;
        private System.Windows.Controls.ComboBox _cmbDwgUnidade;
        private System.Windows.Controls.ComboBox _cmbDwgCor;
        private System.Windows.Controls.ComboBox _cmbDwgSolido;
        /// <summary>
        /// The six view clean-up checkboxes are copied one to one into boolean fields of the shared
        /// settings object at export time.
        /// </summary>
        private System.Windows.Controls.CheckBox _chkHideScope;
        private System.Windows.Controls.CheckBox _chkHideRef;
        private System.Windows.Controls.CheckBox _chkHideCrop;
        private System.Windows.Controls.CheckBox _chkHideTags;
        private System.Windows.Controls.CheckBox _chkReplaceHalf;
        private System.Windows.Controls.CheckBox _chkMaskLines;

        // ─── State ──────────────────────────────────────────────────────────────
        public bool ExecutouExportacao { get; private set; }
        /// <summary>
        /// True until the splash callback first expands the window. _ExpandToFull uses it to resize
        /// only once, and the sidebar logo click does nothing while it is true.
        /// </summary>
        private bool _isCompact = true;

        // ─── Settings ───────────────────────────────────────────────────────────
        private readonly global::ExportarPranchas.ExportSettings _settings = new global::ExportarPranchas.ExportSettings();

        // ─── Constructor ────────────────────────────────────────────────────────
        public MainWindowEP(Document doc, List<ViewSheet> pranchas)
        {
            // Stored before _Initialize runs, because building the export page already resolves
            // preview names through the document.
            _doc   = doc;
            // Every sheet starts selected. A null list makes Select throw. An empty list gives no
            // items, and the export then stops at the "select at least one sheet" warning.
            _items = pranchas
                .Select(p => new global::ExportarPranchas.SheetItem { Sheet = p, IsSelected = true })
                .ToList();
            // Builds the whole window at once: parses the XAML, builds both pages, wires the
            // handlers and shows the splash.
            _Initialize();
        }

        /// <summary>
        /// Blocks until the window closes through the X, Cancel or compact close buttons.
        /// Afterwards ExecutouExportacao tells the caller whether an export passed validation and
        /// ran.
        /// </summary>
        public void ShowDialog()
        {
            // Modal display. The pattern builder later uses this window as its owner.
            _window.ShowDialog();
        }

        // ─── Initialization ─────────────────────────────────────────────────────
        private void _Initialize()
        {
            // The root XAML comes from a string, not a compiled resource, so its names are only
            // checked at run time. A misspelled name makes FindName below return null.
            var reader = XmlReader.Create(new StringReader(_BuildRootXaml()));
            // Parsing fails at this point if a StaticResource used in the template is missing from
            // the shared resource XAML spliced into it.
            _window = (System.Windows.Window)XamlReader.Load(reader);

            // These lookups must run before the page builders and _TrocarSecao. _TrocarSecao
            // returns early when _conteudoPrincipal is null, and _ExpandToFull indexes into
            // _mainGrid and _rightGrid.
            _rootBorder        = _window.FindName("rootBorder") as System.Windows.Controls.Border;
            _mainGrid          = _window.FindName("mainGrid") as System.Windows.Controls.Grid;
            _rightGrid         = _window.FindName("rightGrid") as System.Windows.Controls.Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as System.Windows.Controls.Grid;
            _compactButtons    = _window.FindName("compactButtons") as System.Windows.Controls.StackPanel;
            _ledCanvas         = _window.FindName("ledCanvas") as System.Windows.Controls.Canvas;

            // Both pages are built up front even though only the splash shows at first. The
            // settings controls therefore already hold their XAML defaults when export reads them,
            // even if the user never opens that page.
            _exportPage  = _BuildExportPage();
            _configPage  = _BuildConfigPage();

            // Each wiring step looks its elements up in the root window with FindName and skips
            // any element it cannot find.
            _ConectarSidebar();
            _ConectarBotoesJanela();
            _ConectarBotoesCompacto();

            // Any left press that reaches the window starts a drag. DragMove throws when the left
            // button is no longer down, and that exception is swallowed here.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };

            // The rounded clip depends on the actual size, so it is recomputed on every size
            // change, including the jump from 380×540 to 1050×720.
            _rootBorder.SizeChanged += (s, e) => _UpdateClip();

            // The window always starts on the splash. The full layout appears only through the
            // splash callback.
            _TrocarSecao("Splash");

            // The LED dots are created only once the window has loaded, using the compact size
            // that _StartBorderLED hard-codes.
            _window.Loaded += (s, e) => _StartBorderLED();
        }

        // ─── Root XAML template ─────────────────────────────────────────────────
        private string _BuildRootXaml()
        {
            // Column 0 of mainGrid and rows 0 and 2 of rightGrid are declared with size 0, which
            // hides the sidebar, header and footer while compact. _ExpandToFull opens them by
            // index, so adding or reordering these definitions breaks it. The 380×540 window size
            // is repeated in _StartBorderLED as the path for the dots. The compact buttons and the
            // LED canvas span both columns so they sit over the whole window.
            return @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Artemis — Exportar Pranchas'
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

            <!-- ══════════════════════════════════════════════════════
                 SIDEBAR — visivel apenas no modo completo
            ══════════════════════════════════════════════════════ -->
            <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True'>
                <StackPanel>
                    <!-- Logo com animacao Euler Disk -->
                    <Border Name='navLogo' Padding='0,14,0,16' Cursor='Hand' ClipToBounds='False'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='56' Height='56' Opacity='1.0'/>
                            <Image Name='sidebarLogoGlow'
                                   Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='56' Height='56'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>

                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>

                    <StackPanel VerticalAlignment='Center'>

                        <!-- Botao: Exportar -->
                        <Border Name='navExportar' Cursor='Hand' Background='#00839E' Padding='0,12' Margin='0,30,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='📤' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Exportar' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>

                        <!-- Botao: Configuracao -->
                        <Border Name='navConfiguracao' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='⚙' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Configurar' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ══════════════════════════════════════════════════════
                 CONTEUDO PRINCIPAL
            ══════════════════════════════════════════════════════ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- Cabecalho azul -->
                <Border Grid.Row='0' Background='#1E50A0'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='16,6' HorizontalAlignment='Center'>
                            <TextBlock Name='lblTituloHeader'
                                       Text='Exportar Pranchas'
                                       FontSize='15' FontWeight='Bold' Foreground='White'
                                       FontFamily='Segoe UI' HorizontalAlignment='Center'/>
                            <TextBlock Text='Selecione as pranchas e configure a exportacao'
                                       FontSize='10' Foreground='#B0CCFF' Margin='2,1,0,0'
                                       HorizontalAlignment='Center' FontFamily='Segoe UI'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    VerticalAlignment='Center' Margin='0,0,12,0'>
                            <Button Name='btnMinimizar' Content='─'
                                    Width='30' Height='30' FontSize='14' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                            <Button Name='btnFecharJanela' Content='X'
                                    Width='30' Height='30' FontSize='14' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <!-- Area de conteudo (paginas injetadas via codigo) -->
                <Grid Grid.Row='1' Name='conteudoPrincipal' Background='#F0F2F8'/>

                <!-- Rodape -->
                <Border Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
                    <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'
                                VerticalAlignment='Center' Margin='0,0,14,0'>
                        <Button Name='btnExportar' Content='EXPORTAR'
                                Style='{StaticResource BtnVerde}'
                                FontSize='13' Padding='22,8' Margin='0,0,10,0'/>
                        <Button Name='btnCancelar' Content='Cancelar'
                                Style='{StaticResource BtnCinza}'
                                FontSize='13' Padding='14,8'/>
                    </StackPanel>
                </Border>
            </Grid>

            <!-- Botoes modo compacto (overlay canto superior direito) -->
            <StackPanel Grid.Column='0' Grid.ColumnSpan='2' Name='compactButtons'
                        Orientation='Horizontal'
                        HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,10,12,0'>
                <Button Name='btnMinCompact' Content='─'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand' Margin='0,0,2,0'/>
                <Button Name='btnCloseCompact' Content='X'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand'/>
            </StackPanel>

            <!-- LED border (modo compacto) -->
            <Canvas Grid.Column='0' Grid.ColumnSpan='2' Name='ledCanvas' IsHitTestVisible='False'/>
        </Grid>
    </Border>
</Window>";
        }

        // ─── Export page ────────────────────────────────────────────────────────
        private System.Windows.Controls.Grid _BuildExportPage()
        {
            // Initial states must match the handlers wired below. chkPdf starts checked with its
            // panel visible, and chkDwg starts unchecked with its panel collapsed, because the
            // visibility handlers only react to later changes.
            var xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='18,16,18,0'>
    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='290'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ── COLUNA ESQUERDA: Lista de Pranchas ── -->
    <StackPanel Grid.Column='0' Margin='0,0,14,0'>
        <TextBlock Text='Pranchas' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,6'/>
        <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
            <Button Name='btnSelectAll' Content='Todas'
                    Background='#D0D8EC' Foreground='#1E3A6A'
                    BorderThickness='0' Padding='10,3' FontSize='10'
                    FontWeight='SemiBold' Cursor='Hand' Margin='0,0,6,0'/>
            <Button Name='btnDeselectAll' Content='Nenhuma'
                    Background='#D0D8EC' Foreground='#1E3A6A'
                    BorderThickness='0' Padding='10,3' FontSize='10'
                    FontWeight='SemiBold' Cursor='Hand'/>
        </StackPanel>
        <Border BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='5'
                Background='White' Height='460'>
            <ScrollViewer VerticalScrollBarVisibility='Auto'>
                <StackPanel Name='sheetListPanel' Margin='4'/>
            </ScrollViewer>
        </Border>
        <TextBlock Name='txtContador' Text='0 selecionadas'
                   FontSize='10' Foreground='#6680AA' Margin='0,5,0,0'
                   HorizontalAlignment='Right' FontFamily='Segoe UI'/>
    </StackPanel>

    <!-- ── COLUNA DIREITA: Opcoes + Nomenclatura + Preview ── -->
    <StackPanel Grid.Column='1' Margin='4,0,0,0'>
        <TextBlock Text='Formato de Exportação' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,8'/>

        <StackPanel Orientation='Horizontal' Margin='0,0,0,10'>
            <CheckBox Name='chkPdf' Content='Exportar PDF' IsChecked='True'
                      Margin='0,0,16,0' FontFamily='Segoe UI' FontWeight='SemiBold'
                      Foreground='#222' FontSize='12'/>
            <CheckBox Name='chkDwg' Content='Exportar DWG'
                      FontFamily='Segoe UI' FontWeight='SemiBold'
                      Foreground='#222' FontSize='12'/>
        </StackPanel>

        <!-- Painel PDF -->
        <Border Name='pdfOptionsPanel' Background='White' BorderBrush='#C0C8DC'
                BorderThickness='1' CornerRadius='6' Padding='12,10' Margin='0,0,0,8'>
            <StackPanel>
                <TextBlock Text='Pasta de Destino (PDF):' FontSize='11'
                           Foreground='#666' FontFamily='Segoe UI' Margin='0,0,0,4'/>
                <Grid Margin='0,0,0,6'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='38'/>
                    </Grid.ColumnDefinitions>
                    <TextBox Name='txtPdfFolder' Grid.Column='0' Height='27'
                             Padding='6,0' VerticalContentAlignment='Center'
                             BorderBrush='#C0C8DC' FontFamily='Segoe UI' FontSize='11'/>
                    <Button Name='btnBrowsePdf' Grid.Column='1' Content='...' Margin='5,0,0,0'
                            Background='#1E50A0' Foreground='White' BorderThickness='0'
                            Cursor='Hand' FontWeight='SemiBold'/>
                </Grid>
                <CheckBox Name='chkPdfSeparados'
                          Content='Gerar PDFs separados (um arquivo por prancha)'
                          FontFamily='Segoe UI' FontSize='11' Foreground='#333'/>
            </StackPanel>
        </Border>

        <!-- Painel DWG -->
        <Border Name='dwgOptionsPanel' Background='White' BorderBrush='#C0C8DC'
                BorderThickness='1' CornerRadius='6' Padding='12,10' Margin='0,0,0,8'
                Visibility='Collapsed'>
            <StackPanel>
                <TextBlock Text='Pasta de Destino (DWG):' FontSize='11'
                           Foreground='#666' FontFamily='Segoe UI' Margin='0,0,0,4'/>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='38'/>
                    </Grid.ColumnDefinitions>
                    <TextBox Name='txtDwgFolder' Grid.Column='0' Height='27'
                             Padding='6,0' VerticalContentAlignment='Center'
                             BorderBrush='#C0C8DC' FontFamily='Segoe UI' FontSize='11'/>
                    <Button Name='btnBrowseDwg' Grid.Column='1' Content='...' Margin='5,0,0,0'
                            Background='#1E50A0' Foreground='White' BorderThickness='0'
                            Cursor='Hand' FontWeight='SemiBold'/>
                </Grid>
            </StackPanel>
        </Border>

        <TextBlock Text='Nomenclatura dos Arquivos' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,4,0,6'/>
        <Grid Margin='0,0,0,10'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='Auto'/>
            </Grid.ColumnDefinitions>
            <TextBox Name='txtPattern' Grid.Column='0' Height='28' Padding='6,0'
                     VerticalContentAlignment='Center' BorderBrush='#C0C8DC'
                     IsReadOnly='True' Background='#F9FAFC'
                     FontFamily='Segoe UI' FontSize='11'/>
            <Button Name='btnBuildPattern' Grid.Column='1' Content='Construir Padrão'
                    Margin='6,0,0,0' Padding='10,0'
                    Background='#2A4A7A' Foreground='White' FontWeight='SemiBold'
                    BorderThickness='0' Cursor='Hand' FontSize='11' FontFamily='Segoe UI'/>
        </Grid>

        <TextBlock Text='Preview dos nomes gerados:' FontSize='11' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,4'/>
        <Border Background='#F4F6FC' BorderBrush='#D8DFF0' BorderThickness='1'
                CornerRadius='5' Padding='8' Height='152'>
            <ScrollViewer VerticalScrollBarVisibility='Auto'>
                <StackPanel Name='previewPanel'/>
            </ScrollViewer>
        </Border>
    </StackPanel>
</Grid>";

            // A separate XAML fragment with its own name scope, so its names are found through the
            // page itself, not through the window.
            var page = (System.Windows.Controls.Grid)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            // Kept in fields because the handlers, the preview and the export read them after this
            // method returns.
            _sheetListPanel    = page.FindName("sheetListPanel") as System.Windows.Controls.StackPanel;
            _previewPanel      = page.FindName("previewPanel") as System.Windows.Controls.StackPanel;
            _chkPdf            = page.FindName("chkPdf") as System.Windows.Controls.CheckBox;
            _chkDwg            = page.FindName("chkDwg") as System.Windows.Controls.CheckBox;
            _chkPdfSeparados   = page.FindName("chkPdfSeparados") as System.Windows.Controls.CheckBox;
            _txtPdfFolder      = page.FindName("txtPdfFolder") as System.Windows.Controls.TextBox;
            _txtDwgFolder      = page.FindName("txtDwgFolder") as System.Windows.Controls.TextBox;
            _txtPattern        = page.FindName("txtPattern") as System.Windows.Controls.TextBox;
            _pdfOptionsPanel   = page.FindName("pdfOptionsPanel") as System.Windows.Controls.Border;
            _dwgOptionsPanel   = page.FindName("dwgOptionsPanel") as System.Windows.Controls.Border;
            _txtContador       = page.FindName("txtContador") as System.Windows.Controls.TextBlock;

            // Buttons are only wired here, so they stay local variables rather than fields.
            var btnSelectAll     = page.FindName("btnSelectAll") as System.Windows.Controls.Button;
            var btnDeselectAll   = page.FindName("btnDeselectAll") as System.Windows.Controls.Button;
            var btnBrowsePdf     = page.FindName("btnBrowsePdf") as System.Windows.Controls.Button;
            var btnBrowseDwg     = page.FindName("btnBrowseDwg") as System.Windows.Controls.Button;
            var btnBuildPattern  = page.FindName("btnBuildPattern") as System.Windows.Controls.Button;

            // Set before the TextChanged handler is attached, so no preview refresh fires here.
            // The explicit _UpdatePreview call at the end covers it.
            _txtPattern.Text = "{numero} - {nome_folha}";

            // These go through the checkboxes rather than the items, so each change flows through
            // the same Checked/Unchecked handlers that update the items.
            btnSelectAll.Click   += (s, e) => _ToggleAll(select: true);
            btnDeselectAll.Click += (s, e) => _ToggleAll(select: false);

            // Both browse buttons share one helper, which writes the chosen path back into the
            // given text box.
            btnBrowsePdf.Click += (s, e) =>
                _BrowseFolder(_txtPdfFolder, "Escolha a pasta para PDF");
            btnBrowseDwg.Click += (s, e) =>
                _BrowseFolder(_txtDwgFolder, "Escolha a pasta para DWG");

            // Each format's options panel follows its checkbox. Validation in _ExecutarExportacao
            // reads the checkboxes, not the panel visibility.
            _chkPdf.Checked   += (s, e) => _pdfOptionsPanel.Visibility = System.Windows.Visibility.Visible;
            _chkPdf.Unchecked += (s, e) => _pdfOptionsPanel.Visibility = System.Windows.Visibility.Collapsed;
            _chkDwg.Checked   += (s, e) => _dwgOptionsPanel.Visibility = System.Windows.Visibility.Visible;
            _chkDwg.Unchecked += (s, e) => _dwgOptionsPanel.Visibility = System.Windows.Visibility.Collapsed;

            // Any change to the pattern rebuilds the whole preview list.
            _txtPattern.TextChanged += (s, e) => _UpdatePreview();

            // A true dialog result replaces the pattern, which refreshes the preview through
            // TextChanged. Cancelling leaves the text unchanged.
            btnBuildPattern.Click += (s, e) =>
            {
                var nw = new NamingPatternWindow(_doc, _txtPattern.Text);
                nw.Owner = _window;
                if (nw.ShowDialog() == true)
                    _txtPattern.Text = nw.FinalPattern;
            };

            // Checkboxes are added first, then the counter and preview are drawn from the same
            // IsSelected values the boxes were created from.
            _PopulateSheets();
            _UpdateContador();
            _UpdatePreview();

            return page;
        }

        // ─── Config page ────────────────────────────────────────────────────────
        private System.Windows.Controls.Grid _BuildConfigPage()
        {
            // _ExecutarExportacao maps each ComboBox by item index. For example, cmbPdfQualidade
            // index 3 is Presentation and cmbDwgUnidade index 2 is Meter. The IsSelected items and
            // IsChecked values here are the defaults used when this page is never visited.
            var xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='18,16,18,0'>
    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ── COLUNA ESQUERDA ── -->
    <StackPanel Grid.Column='0' Margin='0,0,12,0'>
        <!-- Visibilidade (compartilhado PDF+DWG) -->
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12' Margin='0,0,0,14'>
            <StackPanel>
                <TextBlock Text='Limpeza de Vistas (PDF e DWG)'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,12'/>
                <CheckBox Name='chkHideScope'
                          Content='Ocultar caixas de escopo (Scope Boxes)'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideRef'
                          Content='Ocultar planos de referencia/trabalho'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideCrop'
                          Content='Ocultar limites de recorte (Crop Boundaries)'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideTags'
                          Content='Ocultar identificadores de vista nao referenciados'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkReplaceHalf'
                          Content='Substituir meio-tom por linhas finas'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkMaskLines'
                          Content='Arestas da regiao mascaram linhas coincidentes'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333'/>
            </StackPanel>
        </Border>

        <!-- Opcoes DWG -->
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12'>
            <StackPanel>
                <TextBlock Text='Opções DWG'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,10'/>
                <TextBlock Text='Versao do AutoCAD:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgVersao' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='AutoCAD 2018' IsSelected='True'/>
                    <ComboBoxItem Content='AutoCAD 2013'/>
                    <ComboBoxItem Content='AutoCAD 2010'/>
                </ComboBox>
                <TextBlock Text='Unidade de Exportação:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgUnidade' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Milimetros'/>
                    <ComboBoxItem Content='Centimetros'/>
                    <ComboBoxItem Content='Metros' IsSelected='True'/>
                </ComboBox>
                <TextBlock Text='Sistema de Cores:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgCor' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Cores de Indice (255 Cores)'/>
                    <ComboBoxItem Content='True Color (RGB)' IsSelected='True'/>
                </ComboBox>
                <TextBlock Text='Exportação de Solidos (3D):' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgSolido' Height='26' FontSize='11'>
                    <ComboBoxItem Content='Solidos ACIS' IsSelected='True'/>
                    <ComboBoxItem Content='Malha Poligonal (Polymesh)'/>
                </ComboBox>
            </StackPanel>
        </Border>
    </StackPanel>

    <!-- ── COLUNA DIREITA: Opcoes PDF ── -->
    <StackPanel Grid.Column='1'>
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12' Margin='0,0,0,14'>
            <StackPanel>
                <TextBlock Text='Opções PDF'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,10'/>

                <Border Background='#FFF8E1' BorderBrush='#F39C12' BorderThickness='1'
                        CornerRadius='4' Padding='8' Margin='0,0,0,12'>
                    <TextBlock Text='Dica: Para evitar linhas brancas no PDF, mantenha modo Raster com Zoom 100% e desative Suavizar Imagens no leitor PDF.'
                               FontSize='10' Foreground='#D35400' TextWrapping='Wrap'
                               FontFamily='Segoe UI'/>
                </Border>

                <TextBlock Text='Processamento Grafico:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfProcessamento' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Vetor (Pode perder texturas/transparencias)'/>
                    <ComboBoxItem Content='Raster (Forcado como Imagem - Recomendado)' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Qualidade Raster:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfQualidade' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Baixa (Rascunho)'/>
                    <ComboBoxItem Content='Media'/>
                    <ComboBoxItem Content='Alta'/>
                    <ComboBoxItem Content='Apresentacao (Maxima)' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Configuração de Cores:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfCor' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Preto e Branco'/>
                    <ComboBoxItem Content='Escala de Cinza'/>
                    <ComboBoxItem Content='Colorido' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Nivel de Zoom:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfZoom' Height='26' FontSize='11'>
                    <ComboBoxItem Content='Ajustar a Pagina (Fit to Page)'/>
                    <ComboBoxItem Content='Zoom 100% (Evita distorcao)' IsSelected='True'/>
                </ComboBox>
            </StackPanel>
        </Border>
    </StackPanel>
</Grid>";

            // Parsed right away although it may never be shown, so the controls exist for export
            // reads.
            var page = (System.Windows.Controls.Grid)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            // A control missing from the XAML leaves its field null. The export then skips that
            // setting through its null checks.
            _cmbPdfProcessamento = page.FindName("cmbPdfProcessamento") as System.Windows.Controls.ComboBox;
            _cmbPdfQualidade     = page.FindName("cmbPdfQualidade") as System.Windows.Controls.ComboBox;
            _cmbPdfCor           = page.FindName("cmbPdfCor") as System.Windows.Controls.ComboBox;
            _cmbPdfZoom          = page.FindName("cmbPdfZoom") as System.Windows.Controls.ComboBox;
            _cmbDwgVersao        = page.FindName("cmbDwgVersao") as System.Windows.Controls.ComboBox;
            _cmbDwgUnidade       = page.FindName("cmbDwgUnidade") as System.Windows.Controls.ComboBox;
            _cmbDwgCor           = page.FindName("cmbDwgCor") as System.Windows.Controls.ComboBox;
            _cmbDwgSolido        = page.FindName("cmbDwgSolido") as System.Windows.Controls.ComboBox;
            _chkHideScope        = page.FindName("chkHideScope") as System.Windows.Controls.CheckBox;
            _chkHideRef          = page.FindName("chkHideRef") as System.Windows.Controls.CheckBox;
            _chkHideCrop         = page.FindName("chkHideCrop") as System.Windows.Controls.CheckBox;
            _chkHideTags         = page.FindName("chkHideTags") as System.Windows.Controls.CheckBox;
            _chkReplaceHalf      = page.FindName("chkReplaceHalf") as System.Windows.Controls.CheckBox;
            _chkMaskLines        = page.FindName("chkMaskLines") as System.Windows.Controls.CheckBox;

            return page;
        }

        // ─── Navigation ─────────────────────────────────────────────────────────
        private void _TrocarSecao(string secao)
        {
            // Does nothing if the content host could not be found in the root XAML.
            if (this._conteudoPrincipal == null) return;
            // Clearing detaches the current page. The page objects themselves stay in their fields
            // and keep their state.
            this._conteudoPrincipal.Children.Clear();

            // The sidebar items are looked up again on each switch rather than cached in fields.
            var btnEx  = _window.FindName("navExportar") as System.Windows.Controls.Border;
            var btnCfg = _window.FindName("navConfiguracao") as System.Windows.Controls.Border;
            var lbl    = _window.FindName("lblTituloHeader") as System.Windows.Controls.TextBlock;

            // Both items are reset first, and only the chosen one is then highlighted. The splash
            // case highlights neither.
            _ResetNavItem(btnEx, "#1F2D4E");
            _ResetNavItem(btnCfg, "#1F2D4E");

            // Any name other than these three leaves the host empty with both sidebar items reset.
            switch (secao)
            {
                case "Exportar":
                    this._conteudoPrincipal.Children.Add(this._exportPage);
                    _SetNavItemAtivo(btnEx);
                    if (lbl != null) lbl.Text = "Exportar Pranchas";
                    break;
                case "Configuracao":
                    this._conteudoPrincipal.Children.Add(this._configPage);
                    _SetNavItemAtivo(btnCfg);
                    if (lbl != null) lbl.Text = "Configurações de Exportação";
                    break;
                case "Splash":
                    // The splash is created on first use only. Its callback is what moves the
                    // window from compact to full mode.
                    if (_splashPage == null)
                        _splashPage = new SplashPageEP(() => _ExpandToFull());
                    this._conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    break;
            }
        }

        /// <summary>
        /// Removes the highlight. The first TextBlock found (the icon) keeps the accent colour, and
        /// every later one gets the muted label colour.
        /// </summary>
        private void _ResetNavItem(System.Windows.Controls.Border b, string bg)
        {
            if (b == null) return;
            b.Background = System.Windows.Media.Brushes.Transparent;
            // Materialised so the first element can be treated apart from the rest.
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1)
                texts[0].Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"));
            for (int i = 1; i < texts.Count; i++)
                texts[i].Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C8BADC"));
        }

        /// <summary>
        /// Highlights an item with a teal background. The first TextBlock keeps the accent colour,
        /// and the remaining labels turn white.
        /// </summary>
        private void _SetNavItemAtivo(System.Windows.Controls.Border b)
        {
            if (b == null) return;
            b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 131, 158));
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1)
                texts[0].Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"));
            for (int i = 1; i < texts.Count; i++)
                texts[i].Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each TextBlock before those nested inside
        /// it. A null parent yields nothing.
        /// </summary>
        private IEnumerable<System.Windows.Controls.TextBlock> _FindTextBlocks(System.Windows.DependencyObject parent)
        {
            if (parent == null) yield break;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is System.Windows.Controls.TextBlock tb) yield return tb;
                // Recursing into every child, including TextBlocks, lets it find text nested at
                // any depth under the sidebar border.
                foreach (var inner in _FindTextBlocks(child))
                    yield return inner;
            }
        }

        // ─── Expand / Collapse ───────────────────────────────────────────────────
        private void _ExpandToFull()
        {
            // A second call, once already expanded, only switches to the export page.
            if (!_isCompact) { _TrocarSecao("Exportar"); return; }
            _isCompact = false;
            // Centres the new size in the desktop work area. For a 1920×1040 work area, Left =
            // (1920 − 1050) / 2 = 435 and Top = (1040 − 720) / 2 = 160.
            _window.Width  = 1050;
            _window.Height = 720;
            _window.Left   = (System.Windows.SystemParameters.WorkArea.Width  - 1050) / 2;
            _window.Top    = (System.Windows.SystemParameters.WorkArea.Height - 720) / 2;
            // Opens the sidebar column and the header and footer rows that the root XAML declared
            // with size 0.
            _mainGrid.ColumnDefinitions[0].Width      = new System.Windows.GridLength(80);
            _rightGrid.RowDefinitions[0].Height       = new System.Windows.GridLength(54);
            _rightGrid.RowDefinitions[2].Height       = new System.Windows.GridLength(52);
            _compactButtons.Visibility                = System.Windows.Visibility.Collapsed;
            // Removes the LED dots as well as hiding the canvas, so their endless animations no
            // longer draw anything.
            if (_ledCanvas != null) { _ledCanvas.Visibility = System.Windows.Visibility.Collapsed; _ledCanvas.Children.Clear(); }
            _rootBorder.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0D1B3E"));
            _TrocarSecao("Exportar");
            // Runs only on this first expansion, because _isCompact is now false and the guard
            // above returns early on later calls.
            _StartSidebarLogoAnimation();
        }

        // ─── Export execution ────────────────────────────────────────────────────
        private void _ExecutarExportacao()
        {
            // The list is captured once here, so every later step uses the same set and count.
            var pranchasSelecionadas = _items
                .Where(i => i.IsSelected)
                .Select(i => i.Sheet)
                .ToList();

            // Validation stops at the first failed check, showing one warning and leaving the
            // window open.
            if (!pranchasSelecionadas.Any())
            {
                MessageBox.Show(
                    "Selecione pelo menos uma prancha na lista.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The ?. together with == true turns a missing control or an unchecked or
            // indeterminate box into false.
            bool exportarPdf = this._chkPdf?.IsChecked == true;
            bool exportarDwg = this._chkDwg?.IsChecked == true;

            if (!exportarPdf && !exportarDwg)
            {
                MessageBox.Show(
                    "Selecione pelo menos o formato PDF ou DWG.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing text box gives an empty folder, which the checks below reject for any
            // chosen format. The default pattern is used only when the pattern box itself is null,
            // so an empty box passes an empty pattern on.
            string pastaPdf  = this._txtPdfFolder?.Text?.Trim() ?? "";
            string pastaDwg  = this._txtDwgFolder?.Text?.Trim() ?? "";
            string pattern   = this._txtPattern?.Text?.Trim() ?? "{numero} - {nome_folha}";
            bool   pdfSep    = this._chkPdfSeparados?.IsChecked == true;

            // A folder is required only for the formats that are ticked. Whether the path exists
            // is not checked here.
            if (exportarPdf && string.IsNullOrWhiteSpace(pastaPdf))
            {
                MessageBox.Show(
                    "Informe a pasta de destino para salvar os PDFs.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (exportarDwg && string.IsNullOrWhiteSpace(pastaDwg))
            {
                MessageBox.Show(
                    "Informe a pasta de destino para salvar os DWGs.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // _settings is one instance reused across export clicks. Any index outside the cases
            // below, such as −1 for no selection, leaves the value from the ExportSettings
            // initializer or from the previous run.
            if (this._cmbPdfProcessamento != null)
                _settings.PdfAlwaysRaster = this._cmbPdfProcessamento.SelectedIndex == 1;

            // Indices 0–3 follow the item order in the quality ComboBox, from low up to
            // presentation.
            if (this._cmbPdfQualidade != null)
            {
                switch (this._cmbPdfQualidade.SelectedIndex)
                {
                    case 0: _settings.PdfRasterQuality = global::Autodesk.Revit.DB.RasterQualityType.Low; break;
                    case 1: _settings.PdfRasterQuality = global::Autodesk.Revit.DB.RasterQualityType.Medium; break;
                    case 2: _settings.PdfRasterQuality = global::Autodesk.Revit.DB.RasterQualityType.High; break;
                    case 3: _settings.PdfRasterQuality = global::Autodesk.Revit.DB.RasterQualityType.Presentation; break;
                }
            }

            if (this._cmbPdfCor != null)
            {
                switch (this._cmbPdfCor.SelectedIndex)
                {
                    case 0: _settings.PdfColorDepth = global::Autodesk.Revit.DB.ColorDepthType.BlackLine; break;
                    case 1: _settings.PdfColorDepth = global::Autodesk.Revit.DB.ColorDepthType.GrayScale; break;
                    case 2: _settings.PdfColorDepth = global::Autodesk.Revit.DB.ColorDepthType.Color; break;
                }
            }

            // Index 0 gives fit to page. Any other index, including −1, gives Zoom.
            if (this._cmbPdfZoom != null)
                _settings.PdfZoom = this._cmbPdfZoom.SelectedIndex == 0
                    ? global::Autodesk.Revit.DB.ZoomType.FitToPage
                    : global::Autodesk.Revit.DB.ZoomType.Zoom;

            // Indices 0, 1 and 2 map to the versions listed top to bottom in the config XAML,
            // newest first.
            if (this._cmbDwgVersao != null)
            {
                switch (this._cmbDwgVersao.SelectedIndex)
                {
                    case 0: _settings.DwgVersion = global::Autodesk.Revit.DB.ACADVersion.R2018; break;
                    case 1: _settings.DwgVersion = global::Autodesk.Revit.DB.ACADVersion.R2013; break;
                    case 2: _settings.DwgVersion = global::Autodesk.Revit.DB.ACADVersion.R2010; break;
                }
            }

            if (this._cmbDwgUnidade != null)
            {
                switch (this._cmbDwgUnidade.SelectedIndex)
                {
                    case 0: _settings.DwgUnit = global::Autodesk.Revit.DB.ExportUnit.Millimeter; break;
                    case 1: _settings.DwgUnit = global::Autodesk.Revit.DB.ExportUnit.Centimeter; break;
                    case 2: _settings.DwgUnit = global::Autodesk.Revit.DB.ExportUnit.Meter; break;
                }
            }

            // Index 0 gives index colours. Any other index, including −1, gives true colour per
            // view.
            if (this._cmbDwgCor != null)
                _settings.DwgColorMode = this._cmbDwgCor.SelectedIndex == 0
                    ? global::Autodesk.Revit.DB.ExportColorMode.IndexColors
                    : global::Autodesk.Revit.DB.ExportColorMode.TrueColorPerView;

            // Index 0 gives ACIS solids. Any other index gives polymesh.
            if (this._cmbDwgSolido != null)
                _settings.DwgSolids = this._cmbDwgSolido.SelectedIndex == 0
                    ? global::Autodesk.Revit.DB.SolidGeometry.ACIS
                    : global::Autodesk.Revit.DB.SolidGeometry.Polymesh;

            // Unlike the combo boxes, these are always overwritten, and a missing checkbox counts
            // as false.
            _settings.HideScopeBoxes    = this._chkHideScope?.IsChecked == true;
            _settings.HideRefPlanes     = this._chkHideRef?.IsChecked == true;
            _settings.HideCropBoundaries = this._chkHideCrop?.IsChecked == true;
            _settings.HideUnrefTags     = this._chkHideTags?.IsChecked == true;
            _settings.ReplaceHalftone   = this._chkReplaceHalf?.IsChecked == true;
            _settings.MaskCoincidentLines = this._chkMaskLines?.IsChecked == true;

            // Calcula total de etapas para a barra de progresso
            // Cada formato exportado = 1 etapa
            // + finalização = 1 etapa
            int totalEtapas = (exportarPdf ? 1 : 0) + (exportarDwg ? 1 : 0) + 1;

            // Step labels registered with the progress window. The PDF and DWG labels are rebuilt
            // below with exactly the same text when each step starts.
            var vistas = new List<string>();
            if (exportarPdf) vistas.Add("Exportar " + pranchasSelecionadas.Count + " PDF(s)");
            if (exportarDwg) vistas.Add("Exportar " + pranchasSelecionadas.Count + " DWG(s)");
            vistas.Add("Finalizar");

            // Tempo estimado: ~2 segundos por prancha por formato (minimo 10s)
            int segundosEstimados = Math.Max(10, pranchasSelecionadas.Count * (exportarPdf && exportarDwg ? 4 : 2));
            // Worked example: 40 sheets with both formats give 40 × 4 = 160 s, shown as "2 min
            // 40s". Three sheets with PDF only give 6 s, raised to the 10 s minimum and shown as
            // "10s".
            string tempoEstimado = segundosEstimados >= 60
                ? $"{segundosEstimados / 60} min {segundosEstimados % 60}s"
                : $"{segundosEstimados}s";

            // ─── Abrir janela de progresso ────────────────────────────────────
            TelaCarregamentoPage telaCarregamento = null;
            // If opening the progress window fails at any point, both references are cleared,
            // every later ?. call is skipped, and the export runs without progress display.
            System.Windows.Window janelaCarregamento = null;
            try
            {
                // The total is set and the labels are registered right after opening, before any
                // step starts.
                telaCarregamento = new TelaCarregamentoPage(
                    "Exportando " + pranchasSelecionadas.Count + " prancha(s)",
                    "Tempo estimado: " + tempoEstimado,
                    null);
                janelaCarregamento = telaCarregamento.AbrirComoJanela();
                telaCarregamento.DefinirTotal(totalEtapas);
                telaCarregamento.RegistrarVistas(vistas);
            }
            catch { telaCarregamento = null; janelaCarregamento = null; }

            // Collects one line per attempted format, either a success or an error, for the final
            // message.
            var resultados = new List<string>();

            // ── PDF ──────────────────────────────────────────────────────────
            if (exportarPdf)
            {
                // Starting and ending the step are each guarded, so a progress-window error never
                // stops the export itself.
                string statusTexto = "Exportar " + pranchasSelecionadas.Count + " PDF(s)";
                try { telaCarregamento?.IniciarVista(statusTexto); } catch { }
                // PDF errors are caught and recorded, so a PDF failure still lets the DWG export
                // run.
                try
                {
                    global::ExportarPranchas.PdfExporter.Export(
                        this._doc, pranchasSelecionadas, pastaPdf, pattern, pdfSep, _settings);
                    resultados.Add("OK: " + pranchasSelecionadas.Count +
                                   " PDF(s) exportado(s) com sucesso!");
                }
                catch (Exception ex)
                {
                    resultados.Add("ERRO PDF: " + ex.Message);
                }
                try
                {
                    // The step is marked done and the bar advances even when the export recorded
                    // an error.
                    telaCarregamento?.ConcluirVista(statusTexto, 0, false);
                    telaCarregamento?.Avancar(statusTexto);
                }
                catch { }
            }

            // ── DWG ──────────────────────────────────────────────────────────
            if (exportarDwg)
            {
                string statusTexto = "Exportar " + pranchasSelecionadas.Count + " DWG(s)";
                try { telaCarregamento?.IniciarVista(statusTexto); } catch { }
                try
                {
                    // The same sheet list and pattern go to the DWG exporter, without the
                    // separate-files flag.
                    global::ExportarPranchas.DwgExporter.Export(
                        this._doc, pranchasSelecionadas, pastaDwg, pattern, _settings);
                    resultados.Add("OK: " + pranchasSelecionadas.Count +
                                   " DWG(s) exportado(s) com sucesso!");
                }
                catch (Exception ex)
                {
                    resultados.Add("ERRO DWG: " + ex.Message);
                }
                try
                {
                    telaCarregamento?.ConcluirVista(statusTexto, 0, false);
                    telaCarregamento?.Avancar(statusTexto);
                }
                catch { }
            }

            // ── Finalizar ─────────────────────────────────────────────────────
            try
            {
                // The final step is started, completed and advanced in one go, purely to fill the
                // last slot of the bar.
                telaCarregamento?.IniciarVista("Finalizar");
                telaCarregamento?.ConcluirVista("Finalizar", 0.1, false);
                telaCarregamento?.Avancar("Finalizar");
            }
            catch { }

            // Closing is split into two guarded calls, so a failure to close the page still lets
            // the window close.
            try { telaCarregamento?.Encerrar(); } catch { }
            try { janelaCarregamento?.Close(); } catch { }

            // Set after any export attempt that passed validation, even when one or both exporters
            // recorded an error.
            ExecutouExportacao = true;
            // Results are joined with blank lines. With both formats and a DWG failure, the
            // message shows an OK line for PDF and an ERRO DWG line with the exception message.
            MessageBox.Show(
                string.Join("\n\n", resultados),
                "Artemis - Exportação",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ─── Connect: Sidebar ────────────────────────────────────────────────────
        private void _ConectarSidebar()
        {
            // Elements missing from the XAML are skipped rather than causing an error.
            var btnEx  = _window.FindName("navExportar") as System.Windows.Controls.Border;
            var btnCfg = _window.FindName("navConfiguracao") as System.Windows.Controls.Border;
            var logo   = _window.FindName("navLogo") as System.Windows.Controls.Border;

            if (btnEx != null)
                btnEx.MouseLeftButtonDown += (s, e) => _TrocarSecao("Exportar");

            if (btnCfg != null)
                btnCfg.MouseLeftButtonDown += (s, e) => _TrocarSecao("Configuracao");

            // The logo returns to the export page only in full mode. While compact it does
            // nothing.
            if (logo != null)
                logo.MouseLeftButtonDown += (s, e) => { if (!_isCompact) _TrocarSecao("Exportar"); };
        }

        // ─── Connect: Window buttons ─────────────────────────────────────────────
        private void _ConectarBotoesJanela()
        {
            // Header buttons, which are visible only after the header row is opened in full mode.
            var btnMin    = _window.FindName("btnMinimizar") as System.Windows.Controls.Button;
            var btnFechar = _window.FindName("btnFecharJanela") as System.Windows.Controls.Button;
            var btnExp    = _window.FindName("btnExportar") as System.Windows.Controls.Button;
            var btnCan    = _window.FindName("btnCancelar") as System.Windows.Controls.Button;

            if (btnMin != null)
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;

            if (btnFechar != null)
                btnFechar.Click += (s, e) => _window.Close();

            // Export runs while the window stays open, so the user can export again with other
            // options.
            if (btnExp != null)
                btnExp.Click += (s, e) => _ExecutarExportacao();

            // Cancel and X both close without exporting, so ExecutouExportacao keeps whatever
            // value a previous export gave it.
            if (btnCan != null)
                btnCan.Click += (s, e) => _window.Close();
        }

        // ─── Connect: Compact buttons ────────────────────────────────────────────
        private void _ConectarBotoesCompacto()
        {
            // Overlay buttons used in compact mode, where the header row with the normal buttons
            // has height 0.
            var btnMin   = _window.FindName("btnMinCompact") as System.Windows.Controls.Button;
            var btnClose = _window.FindName("btnCloseCompact") as System.Windows.Controls.Button;

            if (btnMin != null)
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;

            if (btnClose != null)
                btnClose.Click += (s, e) => _window.Close();
        }

        // ─── Export page helpers ─────────────────────────────────────────────────
        private void _PopulateSheets()
        {
            // Adds one checkbox per item, in _items order.
            if (_sheetListPanel == null) return;

            foreach (var item in _items)
            {
                // IsChecked is set in the initializer before the handlers are attached, so
                // building the list raises no Checked events. Tag keeps the item the box stands
                // for.
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content    = item.Display,
                    IsChecked  = item.IsSelected,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E3A6A")),
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize   = 11.5,
                    Margin     = new System.Windows.Thickness(6, 3, 6, 3),
                    Padding    = new System.Windows.Thickness(4, 0, 0, 0),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Tag        = item
                };
                // Each closure captures its own item. A change writes IsSelected first, then
                // refreshes the counter and the preview, both of which read _items.
                cb.Checked   += (s, e) => { item.IsSelected = true;  _UpdateContador(); _UpdatePreview(); };
                cb.Unchecked += (s, e) => { item.IsSelected = false; _UpdateContador(); _UpdatePreview(); };

                _sheetListPanel.Children.Add(cb);
            }
        }

        /// <summary>
        /// Setting IsChecked raises Checked or Unchecked only when the value actually changes, so
        /// boxes already in the target state add no work. The other boxes each trigger a full
        /// preview rebuild.
        /// </summary>
        private void _ToggleAll(bool select)
        {
            if (_sheetListPanel == null) return;
            foreach (var child in _sheetListPanel.Children)
                if (child is System.Windows.Controls.CheckBox cb)
                    cb.IsChecked = select;
        }

        /// <summary>
        /// Counts straight from the items. For example, 3 of 10 selected shows "3 de 10
        /// selecionada(s)".
        /// </summary>
        private void _UpdateContador()
        {
            if (_txtContador == null) return;
            int n = _items.Count(i => i.IsSelected);
            _txtContador.Text = n + " de " + _items.Count + " selecionada(s)";
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog. Cancelling leaves the text box as it was.
        /// </summary>
        private void _BrowseFolder(System.Windows.Controls.TextBox target, string descricao)
        {
            System.Windows.Forms.FolderBrowserDialog dlg;
            dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = descricao;
            dlg.ShowNewFolderButton = true;

            // The dialog starts at the current text only when that path is a folder that exists.
            if (!string.IsNullOrWhiteSpace(target?.Text) && System.IO.Directory.Exists(target.Text))
                dlg.SelectedPath = target.Text;

            // The chosen path is written back only on OK. The target is null-checked before
            // writing.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && target != null)
                target.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Rebuilds the whole preview. It shows a placeholder when nothing is selected, and
        /// otherwise one line per selected sheet in list order.
        /// </summary>
        private void _UpdatePreview()
        {
            if (_previewPanel == null) return;
            _previewPanel.Children.Clear();

            // A missing pattern box previews with an empty pattern.
            string pattern  = this._txtPattern?.Text ?? "";
            var    selected = _items.Where(i => i.IsSelected).ToList();

            if (!selected.Any())
            {
                _previewPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text      = "Nenhuma prancha selecionada.",
                    FontSize  = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#888888")),
                    FontFamily = new FontFamily("Segoe UI")
                });
                return;
            }

            foreach (var item in selected)
            {
                // Every character Windows forbids in file names is replaced with an underscore, so
                // a name resolving to "A/B" shows as "A_B".
                string nome = global::ExportarPranchas.ExportUtils.ResolvePattern(_doc, pattern, item.Sheet);
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    nome = nome.Replace(c, '_');

                var linha = new System.Windows.Controls.TextBlock
                {
                    FontSize   = 10.5,
                    Margin     = new System.Windows.Thickness(0, 1, 0, 1),
                    FontFamily = new FontFamily("Segoe UI")
                };
                // Each line has three coloured runs: the sheet's display text in grey, an orange
                // arrow, and the resolved file name in bold.
                linha.Inlines.Add(new System.Windows.Documents.Run(item.Display + "  ")
                {
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#888888"))
                });
                linha.Inlines.Add(new System.Windows.Documents.Run("-> ")
                {
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E67E22"))
                });
                linha.Inlines.Add(new System.Windows.Documents.Run(nome)
                {
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E3A6A")),
                    FontWeight = FontWeights.Bold
                });

                _previewPanel.Children.Add(linha);
            }
        }

        // ─── Animations ──────────────────────────────────────────────────────────
        private void _UpdateClip()
        {
            // SizeChanged may fire before the border is resolved, so it returns without a border.
            if (_rootBorder == null) return;
            // The 16-pixel corner radii match the border's CornerRadius, so content is cut to the
            // same rounded shape as the window.
            _rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
        }

        private void _StartSidebarLogoAnimation()
        {
            // Returns without animating when the logo grid cannot be found.
            var logoGrid = _window.FindName("sidebarLogoGrid") as System.Windows.Controls.Grid;
            if (logoGrid == null) return;

            // A centre of 28,28 is half of the 56-pixel logo image, so scaling, skewing and
            // rotating are about its middle.
            var scale = new ScaleTransform(1.0, 1.0, 28, 28);
            var skew  = new SkewTransform(0, 0, 28, 28);
            var trans = new TranslateTransform(0, 0);
            var rot   = new RotateTransform(0, 28, 28);

            // The property paths below address these transforms by index (0 scale, 1 skew, 2
            // translate, 3 rotate), so the order of these Add calls must not change.
            var tg = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(skew);
            tg.Children.Add(trans);
            tg.Children.Add(rot);
            logoGrid.RenderTransform = tg;
            logoGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            // The storyboard lasts as long as its longest track, 11 s. Shorter tracks end early
            // and hold their last value, which equals their first, until the whole storyboard
            // repeats.
            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;

            // One easing curve shared by all inner keyframes, giving slow-in, slow-out motion
            // between poses.
            var spline = new KeySpline(0.4, 0, 0.6, 1);
            // Worked example: over 7 s, ScaleX reaches 0.88 at 1.75 s and 5.25 s and returns to
            // 1.0 at 3.5 s and 7 s.
            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)", 7,
                new[] { (0.0, 1.0), (0.25, 0.88), (0.5, 1.0), (0.75, 0.88), (1.0, 1.0) });

            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)", 5,
                new[] { (0.0, 1.0), (0.5, 0.92), (1.0, 1.0) });

            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)", 7,
                new[] { (0.0, 0.0), (0.25, -3.0), (0.5, 0.0), (0.75, 3.0), (1.0, 0.0) });

            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleX)", 5,
                new[] { (0.0, 0.0), (0.5, 2.0), (1.0, 0.0) });

            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)", 7,
                new[] { (0.0, 0.0), (0.25, -2.0), (0.5, 0.0), (0.75, 2.0), (1.0, 0.0) });

            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)", 5,
                new[] { (0.0, 0.0), (0.5, -3.0), (1.0, 0.0) });

            // The rotation uses the longest period, 11 s, and swings ±1.5 degrees, which is what
            // sets the storyboard length.
            _AddLogoKeyFrameAnim(storyboard, logoGrid,
                spline, "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)", 11,
                new[] { (0.0, 0.0), (0.25, -1.5), (0.5, 0.0), (0.75, 1.5), (1.0, 0.0) });

            // The true argument makes the storyboard controllable on the logo grid.
            storyboard.Begin(logoGrid, true);

            var glowImg = _window.FindName("sidebarLogoGlow") as System.Windows.Controls.Image;
            // Pattern matching skips the glow if the image or its DropShadowEffect is missing.
            if (glowImg?.Effect is DropShadowEffect ds)
            {
                // The blur runs from 12 to 28 over 4 s and back over another 4 s, an 8 s pulse
                // that repeats forever with sine easing.
                var blurAnim = new DoubleAnimation
                {
                    From            = 12,
                    To              = 28,
                    Duration        = TimeSpan.FromSeconds(4),
                    AutoReverse     = true,
                    RepeatBehavior  = RepeatBehavior.Forever,
                    EasingFunction  = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                ds.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);
            }
        }

        /// <summary>
        /// Adds one keyframe track to the storyboard. Each pair in frames gives a fraction of the
        /// duration and the value to reach at that point.
        /// </summary>
        private void _AddLogoKeyFrameAnim(Storyboard sb, System.Windows.Controls.Grid target, KeySpline ease,
            string propertyPath, double seconds, (double pct, double val)[] frames)
        {
            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(seconds)
            };
            foreach (var (pct, val) in frames)
            {
                // Keyframes at 0 and 1 get no easing curve and so interpolate linearly. Only the
                // inner keyframes use the shared spline.
                if (pct == 0 || pct == 1)
                    anim.KeyFrames.Add(new SplineDoubleKeyFrame(val, KeyTime.FromPercent(pct)));
                else
                    anim.KeyFrames.Add(new SplineDoubleKeyFrame(val, KeyTime.FromPercent(pct), ease));
            }
            // The target and the property path are attached to the track itself, so the storyboard
            // needs no name scope to find the transform.
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, new PropertyPath(propertyPath));
            sb.Children.Add(anim);
        }

        /// <summary>
        /// Starts the dot chain on the canvas. It clears any earlier dots first, so running it
        /// again does not stack chains.
        /// </summary>
        private void _StartBorderLED()
        {
            if (_ledCanvas == null) return;
            _ledCanvas.Children.Clear();

            // 1840 is the window's perimeter, 2 × (380 + 540). t1, t2 and t3 are the fractions of
            // a lap at which a dot finishes the top, right and bottom edges: about 0.207, 0.5 and
            // 0.707. Over 8 s, the top edge therefore takes about 1.65 s.
            const double W = 1840.0;
            double t1 = 380.0 / W;
            double t2 = 920.0 / W;
            double t3 = 1300.0 / W;

            // Six dots that shrink, dim and blur less as they go, each starting 0.35 s after the
            // one before, so together they look like a fading tail following the lead dot.
            foreach (var cfg in new[]
            {
                (size: 5.5, maxOpacity: 1.0, beginSec: 0.0,  blurRadius: 16.0),
                (size: 4.5, maxOpacity: 0.8, beginSec: 0.35, blurRadius: 12.0),
                (size: 3.5, maxOpacity: 0.55,beginSec: 0.7,  blurRadius: 9.0),
                (size: 2.8, maxOpacity: 0.35,beginSec: 1.05, blurRadius: 7.0),
                (size: 2.2, maxOpacity: 0.2, beginSec: 1.4,  blurRadius: 5.0),
                (size: 1.8, maxOpacity: 0.1, beginSec: 1.75, blurRadius: 4.0),
            })
            {
                var dot = _CreateLedDot(cfg.size, cfg.blurRadius);
                _ledCanvas.Children.Add(dot);
                // Every dot follows the same 8 s lap of the 380×540 edge. Only its start delay,
                // size, opacity and blur differ.
                _AnimateLedDot(dot, 380, 540, t1, t2, t3,
                    duration: 8, halfSize: cfg.size / 2, beginSec: cfg.beginSec,
                    fullOpacity: cfg.maxOpacity);
            }
        }

        /// <summary>
        /// Builds one dot: a radial gradient from white through the accent colour to transparent,
        /// with a glow in the same accent.
        /// </summary>
        private System.Windows.Shapes.Ellipse _CreateLedDot(double size, double blur)
        {
            // It starts at opacity 0, so a dot stays invisible while waiting out its start delay.
            return new System.Windows.Shapes.Ellipse
            {
                Width   = size,
                Height  = size,
                Opacity = 0,
                Fill = new RadialGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(System.Windows.Media.Colors.White, 0.0),
                        new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                        new GradientStop(System.Windows.Media.Colors.Transparent, 1.0)
                    }),
                Effect = new DropShadowEffect
                {
                    Color       = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0,
                    BlurRadius  = blur,
                    Opacity     = 1.0
                }
            };
        }

        /// <summary>
        /// Animates Canvas.Left, Canvas.Top and Opacity with three tracks of the same length and
        /// delay, so position and fade stay in step on every lap.
        /// </summary>
        private void _AnimateLedDot(System.Windows.Shapes.Ellipse dot, double W, double H,
            double t1, double t2, double t3,
            double duration, double halfSize, double beginSec, double fullOpacity)
        {
            // BeginTime delays only the first lap. Later laps follow directly, so the delay
            // between dots stays fixed.
            var begin = TimeSpan.FromSeconds(beginSec);
            var loop  = RepeatBehavior.Forever;

            var animX = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = loop,
                BeginTime      = begin
            };
            animX.Duration = new Duration(TimeSpan.FromSeconds(duration));
            // X moves right across the top edge by t1, stays at the right edge until t2, returns
            // left along the bottom edge by t3, then stays at the left edge. Subtracting halfSize
            // keeps the dot centred on the edge line: for size 5.5 that is −2.75.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(0.0)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize,    KeyTime.FromPercent(t1)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize,    KeyTime.FromPercent(t2)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(t3)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, animX);

            var animY = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = loop,
                BeginTime      = begin
            };
            animY.Duration = new Duration(TimeSpan.FromSeconds(duration));
            // Y stays at the top until t1, goes down the right edge by t2, stays at the bottom
            // until t3, then climbs the left edge back to the start by the end of the lap.
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(0.0)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(t1)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize,    KeyTime.FromPercent(t2)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize,    KeyTime.FromPercent(t3)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize,       KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, animY);

            var animOp = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = loop,
                BeginTime      = begin
            };
            animOp.Duration = new Duration(TimeSpan.FromSeconds(duration));
            // Over 8 s the dot fades in during the first 0.24 s (3 %) and out during the last 0.4
            // s (5 %), which hides the jump when a lap restarts.
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0.0,         KeyTime.FromPercent(0.00)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.03)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.95)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0.0,         KeyTime.FromPercent(1.00)));
            dot.BeginAnimation(UIElement.OpacityProperty, animOp);
        }
    }
}
