/*
 * Builds and drives a modal WPF editor, loaded from an inline XAML string, in which the user lays
 * out a three-level tree for Revit view creation: main areas, their sub-areas, and cut or 3D
 * details under each sub-area. Areas, sub-areas and cuts get their extents by hiding the window
 * and letting the user drag a box in the active Revit view. That box is turned into a bounding box
 * at the given level's elevation. Selection state flows downward through _area, _sub and _det:
 * choosing an item in one column clears the levels below and rebuilds the later columns, scale
 * combos and preview text. Programmatic combo changes are wrapped in the _atualizando flag so the
 * scale handlers do not write back, and after the dialog closes the caller reads Criar and Areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Visibility = System.Windows.Visibility;

namespace CriarVistas;

/// <summary>
/// Wraps a Window object rather than deriving from one; every control comes from the parsed XAML
/// and is wired up in Initialize.
/// </summary>
public class MainWindow
{
    // ── campos ────────────────────────────────────────────────────────
    private Window _window;
    /// <summary>
    /// Revit document passed to ViewCreator.ContarPorLado when a cut direction is suggested.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Gives access to Selection.PickBox for every rectangle the user draws.
    /// </summary>
    private readonly UIDocument _uidoc;
    /// <summary>
    /// Its Elevation anchors every bounding box built from a picked rectangle, and its Name is
    /// shown in the header.
    /// </summary>
    private readonly Level _nivel;
    /// <summary>
    /// The view handed to ViewCreator.ContarPorLado when a cut direction is suggested.
    /// </summary>
    private readonly Autodesk.Revit.DB.View _viewAtiva;
    /// <summary>
    /// Backing list exposed through Areas; lstAreas is filled from it in order, so list index i
    /// maps to _areas[i].
    /// </summary>
    private readonly List<AreaPrincipal> _areas = new();
    /// <summary>
    /// Current selections, each expected to belong to the one above (_sub in _area.Subs, _det in
    /// _sub.Detalhes); handlers null the lower ones when a higher one changes.
    /// </summary>
    private AreaPrincipal? _area;
    private SubArea? _sub;
    private DetalheItem? _det;
    /// <summary>
    /// Set true while code itself changes a combo index, so the SelectionChanged handlers that
    /// check it return early instead of treating the change as user input.
    /// </summary>
    private bool _atualizando;

    /// <summary>
    /// Nullable because they are filled by FindName after the XAML is parsed; later code
    /// dereferences them with ! and relies on every name existing in the markup.
    /// </summary>
    private TextBlock? lblNivel;
    private TextBlock? lblHeaderSub;
    private TextBlock? lblSubVazio;
    private TextBlock? lblDetVazio;
    private TextBlock? lblPrevia;
    private ListBox? lstAreas;
    private ListBox? lstSubs;
    private ListBox? lstDets;
    private ComboBox? cmbEscalaArea;
    private ComboBox? cmbEscalaSub;
    private ComboBox? cmbEscalaDet;
    private Button? btnAddArea;
    private Button? btnDelArea;
    private Button? btnAddSub;
    private Button? btnDelSub;
    private Button? btnAddCorte;
    private Button? btnAdd3D;
    private Button? btnDelDet;
    private Button? btnCriar;

    /// <summary>
    /// Stays false unless the create button passes its check, so closing with Fechar or the title
    /// bar reports no creation.
    /// </summary>
    public bool Criar { get; private set; }
    /// <summary>
    /// Returns the live list, not a copy, so the caller sees every area, sub-area and detail as
    /// edited.
    /// </summary>
    public List<AreaPrincipal> Areas => _areas;

    // Constructor
    public MainWindow(Document doc, UIDocument uidoc, Level nivel, Autodesk.Revit.DB.View viewAtiva)
    {
        // The level and active view are fixed for the dialog's lifetime; every pick and direction
        // count uses them.
        _doc = doc; _uidoc = uidoc; _nivel = nivel; _viewAtiva = viewAtiva;
        Initialize();
    }
    private void Initialize()
    {
        // The markup holds only layout and styles and declares no handlers; every event is
        // attached in code below by element name.
        var xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Criar Vistas por área'
        Width='1000' Height='680'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='#F0F2F8'>

    <Window.Resources>
        <Style x:Key='Btn' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontSize'        Value='12'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='10,5'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}'
                                CornerRadius='4' Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.85'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Background' Value='#BBBBBB'/>
                                <Setter Property='Foreground' Value='#888'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style x:Key='BtnAzul'     TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#1E78C8'/></Style>
        <Style x:Key='BtnVerde'    TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#28A050'/></Style>
        <Style x:Key='BtnLaranja'  TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#D4700A'/></Style>
        <Style x:Key='BtnRoxo'     TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#7B3FC4'/></Style>
        <Style x:Key='BtnVermelho' TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#C83C3C'/></Style>
        <Style x:Key='BtnCinza'    TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#888888'/></Style>

        <Style TargetType='ListBox'>
            <Setter Property='BorderBrush'     Value='#C0C8DC'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Background'      Value='White'/>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontSize'        Value='12'/>
        </Style>
        <Style TargetType='ListBoxItem'>
            <Setter Property='Padding' Value='8,5'/>
            <Style.Triggers>
                <Trigger Property='IsSelected' Value='True'>
                    <Setter Property='Background' Value='#CCE4FF'/>
                    <Setter Property='Foreground' Value='#1E3A6A'/>
                </Trigger>
            </Style.Triggers>
        </Style>
        <Style TargetType='ComboBox'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontSize'   Value='11'/>
            <Setter Property='Height'     Value='24'/>
            <Setter Property='Padding'    Value='4,1'/>
        </Style>
        <Style TargetType='TextBlock'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
        </Style>
    </Window.Resources>

    <Grid>
        <Grid.RowDefinitions>
            <RowDefinition Height='54'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='70'/>
            <RowDefinition Height='50'/>
        </Grid.RowDefinitions>

        <!-- CABEÇALHO -->
        <Border Grid.Row='0' Background='#1E50A0'>
            <StackPanel Margin='16,6'>
                <TextBlock Text='  Criar Vistas por área' FontSize='16'
                           FontWeight='Bold' Foreground='White'/>
                <TextBlock Name='lblNivel' FontSize='10'
                           Foreground='#B0CCFF' Margin='2,1,0,0'/>
            </StackPanel>
        </Border>

        <!-- 3 COLUNAS -->
        <Grid Grid.Row='1' Margin='10,8,10,0'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='8'/>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='8'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- COLUNA 1: ÁREAS PRINCIPAIS -->
            <Border Grid.Column='0' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#1E50A0' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Text='áreas Principais' Foreground='White'
                                   FontWeight='SemiBold' FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <ListBox Name='lstAreas' Grid.Row='1' BorderThickness='0'/>

                    <Border Grid.Row='2' Background='#EEF2FF'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaArea' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <Button Name='btnAddArea' Content='＋  Nova área Principal'
                                    Style='{StaticResource BtnAzul}'
                                    HorizontalAlignment='Stretch' Margin='0,0,0,6'/>
                            <Button Name='btnDelArea' Content='🗑  Remover área'
                                    Style='{StaticResource BtnVermelho}'
                                    IsEnabled='False' HorizontalAlignment='Stretch'/>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>

            <!-- COLUNA 2: SUBÁREAS -->
            <Border Grid.Column='2' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#2A6090' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Name='lblHeaderSub' Text='Selecione uma área'
                                   Foreground='White' FontWeight='SemiBold'
                                   FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <TextBlock Name='lblSubVazio' Grid.Row='1'
                               Text='Selecione uma área à esquerda.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>

                    <ListBox Name='lstSubs' Grid.Row='1' BorderThickness='0'
                             Visibility='Collapsed'/>

                    <Border Grid.Row='2' Background='#EEF8FF'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala sub-áreas:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaSub' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <StackPanel Orientation='Horizontal'>
                                <Button Name='btnAddSub' Content='🏠  Planta'
                                        Style='{StaticResource BtnAzul}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnDelSub' Content='🗑  Remover'
                                        Style='{StaticResource BtnVermelho}'
                                        IsEnabled='False'/>
                            </StackPanel>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>

            <!-- COLUNA 3: DETALHES -->
            <Border Grid.Column='4' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#3A5A80' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Text='Criar Detalhes' Foreground='White'
                                   FontWeight='SemiBold' FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <TextBlock Name='lblDetVazio' Grid.Row='1'
                               Text='Selecione uma sub-área.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>

                    <ListBox Name='lstDets' Grid.Row='1' BorderThickness='0'
                             Visibility='Collapsed'/>

                    <Border Grid.Row='2' Background='#F0EEF8'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaDet' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <StackPanel Orientation='Horizontal'>
                                <Button Name='btnAddCorte' Content='✂  Corte'
                                        Style='{StaticResource BtnLaranja}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnAdd3D' Content='📦  Vista 3D'
                                        Style='{StaticResource BtnRoxo}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnDelDet' Content='🗑  Remover'
                                        Style='{StaticResource BtnVermelho}'
                                        IsEnabled='False'/>
                            </StackPanel>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>
        </Grid>

        <!-- PRÉVIA -->
        <Border Grid.Row='2' Margin='10,6,10,0' Background='White'
                BorderBrush='#C8D0E0' BorderThickness='1' CornerRadius='4' Padding='10,6'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>
                <TextBlock Text='Prévia das vistas que serão criadas'
                           FontSize='11' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,2'/>
                <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto'>
                    <TextBlock Name='lblPrevia' FontSize='11' Foreground='#444'
                               TextWrapping='Wrap' Text='Nenhuma área definida ainda.'/>
                </ScrollViewer>
            </Grid>
        </Border>

        <!-- RODAPÉ -->
        <Border Grid.Row='3' Background='#E8EAF0'
                BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
            <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'
                        VerticalAlignment='Center' Margin='0,0,14,0'>
                <Button Name='btnCriar' Content='✔  Criar Vistas'
                        Style='{StaticResource BtnAzul}'
                        FontSize='13' Padding='20,7' Margin='0,0,10,0'/>
                <Button Name='btnFechar' Content='Fechar' Style='{StaticResource BtnCinza}'
                        Padding='14,7'/>
            </StackPanel>
        </Border>
    </Grid>
</Window>";

        // XamlReader.Load parses the string at run time; FindName then resolves the Name
        // attributes within the loaded window's name scope.
        _window = (Window)System.Windows.Markup.XamlReader.Load(System.Xml.XmlReader.Create(new System.IO.StringReader(xaml)));
        // ── Referências aos controles ─────────────────────────────────────
        lblNivel      = _window.FindName("lblNivel")      as TextBlock;
        lblHeaderSub  = _window.FindName("lblHeaderSub")  as TextBlock;
        lblSubVazio   = _window.FindName("lblSubVazio")   as TextBlock;
        lblDetVazio   = _window.FindName("lblDetVazio")   as TextBlock;
        lblPrevia     = _window.FindName("lblPrevia")     as TextBlock;
        lstAreas      = _window.FindName("lstAreas")      as ListBox;
        lstSubs       = _window.FindName("lstSubs")       as ListBox;
        lstDets       = _window.FindName("lstDets")       as ListBox;
        cmbEscalaArea = _window.FindName("cmbEscalaArea") as ComboBox;
        cmbEscalaSub  = _window.FindName("cmbEscalaSub")  as ComboBox;
        cmbEscalaDet  = _window.FindName("cmbEscalaDet")  as ComboBox;
        btnAddArea    = _window.FindName("btnAddArea")    as Button;
        btnDelArea    = _window.FindName("btnDelArea")    as Button;
        btnAddSub     = _window.FindName("btnAddSub")     as Button;
        btnDelSub     = _window.FindName("btnDelSub")     as Button;
        btnAddCorte   = _window.FindName("btnAddCorte")   as Button;
        btnAdd3D      = _window.FindName("btnAdd3D")      as Button;
        btnDelDet     = _window.FindName("btnDelDet")     as Button;
        btnCriar      = _window.FindName("btnCriar")      as Button;
        // btnFechar only needs a local because nothing else touches it after its Click handler is
        // attached.
        var btnFechar = _window.FindName("btnFechar")     as Button;

        // ── Eventos ───────────────────────────────────────────────────────
        lstAreas!.SelectionChanged      += on_area_selected;
        // Selection handlers cascade state downward; combo handlers write a scale back into the
        // selected model object.
        lstSubs!.SelectionChanged       += on_sub_selected;
        lstDets!.SelectionChanged       += on_det_selected;
        cmbEscalaArea!.SelectionChanged += _on_esc_area;
        cmbEscalaSub!.SelectionChanged  += _on_esc_sub;
        cmbEscalaDet!.SelectionChanged  += _on_esc_det;
        btnAddArea!.Click  += on_add_area;
        btnDelArea!.Click  += on_del_area;
        btnAddSub!.Click   += on_add_sub;
        btnDelSub!.Click   += on_del_sub;
        btnAddCorte!.Click += on_add_corte;
        btnAdd3D!.Click    += on_add_3d;
        btnDelDet!.Click   += on_del_det;
        btnCriar!.Click    += on_criar;
        // Closing here leaves Criar false.
        btnFechar!.Click   += (_, _) => _window.Close();

        // Setup do nível
        lblNivel!.Text = "  Nível ativo: " + _nivel.Name;

        // Preenche combos
        foreach (var cmb in new[] { cmbEscalaArea, cmbEscalaSub, cmbEscalaDet })
            foreach (var val in Escalas)
                cmb!.Items.Add($"1 : {val}");

        // Combo items were added in Escalas order, so SelectedIndex is an index into Escalas;
        // these defaults (1:100, 1:50, 1:25) fire the scale handlers, which return early because
        // _area and _det are still null.
        SetEscala(cmbEscalaArea!, 100);
        SetEscala(cmbEscalaSub!,  50);
        SetEscala(cmbEscalaDet!,  25);
        // Initial sync: with no areas, the sub-area and detail columns show their placeholders and
        // the preview shows its empty text.
        _RefreshTudo();
    }

    /// <summary>
    /// Blocks until the window closes; the add handlers hide it and call ShowDialog again after
    /// each pick.
    /// </summary>
    public void ShowDialog() => _window.ShowDialog();
    // ── helpers ───────────────────────────────────────────────────────
    private int GetEscala(ComboBox cmb) =>
        cmb.SelectedIndex >= 0 && cmb.SelectedIndex < Escalas.Length
            ? Escalas[cmb.SelectedIndex] : 100;

    /// <summary>
    /// Inverse of GetEscala, which maps the selected index back to a scale and answers 100 when
    /// nothing valid is selected.
    /// </summary>
    private void SetEscala(ComboBox cmb, int val)
    {
        int i = Array.IndexOf(Escalas, val);
        // A value not in Escalas falls back to the 1:100 entry: SetEscala(cmb, 30) finds -1 and
        // selects index 4. Setting SelectedIndex raises SelectionChanged, so callers working on a
        // selected object wrap this in _atualizando.
        cmb.SelectedIndex = i >= 0 ? i : Array.IndexOf(Escalas, 100);
    }

    private void _RefreshTudo()
    {
        // Each later refresh reads the _area and _sub left by the earlier steps.
        _RefreshAreas(); _RefreshSubs(); _RefreshDets(); _RefreshPrevia();
    }

    private void _RefreshAreas()
    {
        // Remembers the selected index across the rebuild; clearing Items can raise
        // SelectionChanged, and since _atualizando is not set here, on_area_selected re-derives
        // _area, _sub and _det from whatever index ends up selected.
        int sel = lstAreas!.SelectedIndex;
        lstAreas.Items.Clear();
        foreach (var a in _areas) lstAreas.Items.Add(a.Label);
        // Restores the old index only if it still exists; after removing the last area, nothing is
        // selected.
        if (sel >= 0 && sel < _areas.Count) lstAreas.SelectedIndex = sel;
    }

    /// <summary>
    /// Shows the sub-area list only when an area is selected, toggling the placeholder, the header
    /// and the buttons and combos that need an area.
    /// </summary>
    private void _RefreshSubs()
    {
        lstSubs!.Items.Clear();
        bool ok = _area != null;
        lblHeaderSub!.Text        = ok ? $"Sub-Áreas de: {_area!.Nome}" : "Selecione uma área";
        lstSubs!.Visibility       = ok ? Visibility.Visible : Visibility.Collapsed;
        lblSubVazio!.Visibility   = ok ? Visibility.Collapsed : Visibility.Visible;
        btnAddSub!.IsEnabled      = ok;
        btnDelArea!.IsEnabled     = ok;
        cmbEscalaArea!.IsEnabled  = ok;
        cmbEscalaSub!.IsEnabled   = ok;
        if (ok)
        {
            // Loads the area's own scale into the combo under the flag so _on_esc_area does not
            // fire and store it again; cmbEscalaSub is not synced from the sub-areas here.
            _atualizando = true;
            SetEscala(cmbEscalaArea!, _area!.Escala);
            _atualizando = false;
            foreach (var s in _area.Subs) lstSubs.Items.Add(s.Label);
        }
        // The list was rebuilt with no selection, so delete stays off until on_sub_selected sees a
        // row.
        btnDelSub!.IsEnabled = false;
    }

    /// <summary>
    /// Same pattern for details; cmbEscalaDet is enabled whenever a sub-area is selected but only
    /// shows a detail's scale after on_det_selected.
    /// </summary>
    private void _RefreshDets()
    {
        lstDets!.Items.Clear();
        bool ok = _sub != null;
        lstDets!.Visibility     = ok ? Visibility.Visible : Visibility.Collapsed;
        lblDetVazio!.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        btnAddCorte!.IsEnabled  = ok; btnAdd3D!.IsEnabled    = ok;
        cmbEscalaDet!.IsEnabled = ok;
        // Rows follow _sub.Detalhes order, which on_det_selected relies on when it maps an index
        // back to a detail.
        if (ok) foreach (var d in _sub!.Detalhes) lstDets.Items.Add(d.Label);
        btnDelDet!.IsEnabled = false;
    }

    /// <summary>
    /// Text summary of the whole tree for the preview panel; each row pairs a sanitary and a
    /// hydraulic name and is display text only.
    /// </summary>
    private void _RefreshPrevia()
    {
        if (!_areas.Any()) { lblPrevia!.Text = "Nenhuma área definida ainda."; return; }
        var linhas = new List<string>();
        foreach (var area in _areas)
        {
            // One line per area, then a Detalhes header line only when the area has sub-areas, one
            // line per sub-area and one per detail.
            linhas.Add($"🗺 {area.Nome} Sanitário (1:{area.Escala})  |  🗺 {area.Nome} Hidráulico (1:{area.Escala})");
            if (!area.Subs.Any()) continue;
            linhas.Add($"   🗺 {area.Nome} Sanitário - Detalhes  |  🗺 {area.Nome} Hidráulico - Detalhes");
            foreach (var sub in area.Subs)
            {
                linhas.Add($"     📐 {area.Nome} - {sub.Nome} Sanitário (1:{sub.Escala})  |  📐 {sub.Nome} Hidráulico");
                foreach (var d in sub.Detalhes)
                {
                    // Any type other than Corte gets the 3D icon.
                    var ico = d.Tipo == TipoDetalhe.Corte ? "✂" : "📦";
                    linhas.Add($"       {ico} {area.Nome} - {sub.Nome} - {d.Nome} ESG (1:{d.Escala})  |  HID (1:{d.Escala})");
                }
            }
        }
        // Caps the preview at ten lines and counts the rest: one area with two sub-areas of three
        // details each gives 1 + 1 + 2 + 6 = 10 lines and no suffix; one more detail makes 11,
        // shown as ten lines plus "… e mais 1".
        var preview = linhas.Count > 10 ? linhas.Take(10).ToList() : linhas;
        var resto   = linhas.Count - preview.Count;
        if (resto > 0) preview.Add($"   … e mais {resto}");
        lblPrevia!.Text = string.Join("\n", preview);
    }

    // ── eventos ───────────────────────────────────────────────────────
    private void on_area_selected(object s, SelectionChangedEventArgs e)
    {
        // Skipped while code itself is changing selections.
        if (_atualizando) return;
        int i = lstAreas!.SelectedIndex;
        // Index -1 (nothing selected, or list just cleared) yields null, which hides the sub-area
        // column.
        _area = i >= 0 && i < _areas.Count ? _areas[i] : null;
        // A different area makes the old sub-area and detail selections meaningless.
        _sub = null; _det = null;
        _RefreshSubs(); _RefreshDets(); _RefreshPrevia();
    }

    private void on_sub_selected(object s, SelectionChangedEventArgs e)
    {
        // Also needs _area because the index is resolved against _area.Subs.
        if (_atualizando || _area == null) return;
        int i = lstSubs!.SelectedIndex;
        _sub = i >= 0 && i < _area.Subs.Count ? _area.Subs[i] : null;
        _det = null;
        // Delete is possible only with a resolved sub-area.
        btnDelSub!.IsEnabled = _sub != null;
        _RefreshDets(); _RefreshPrevia();
    }

    private void on_det_selected(object s, SelectionChangedEventArgs e)
    {
        // Unlike the other handlers it does not check _atualizando; it only copies model values
        // into the UI and writes nothing to the model.
        if (_sub == null) return;
        int i = lstDets!.SelectedIndex;
        _det = i >= 0 && i < _sub.Detalhes.Count ? _sub.Detalhes[i] : null;
        btnDelDet!.IsEnabled = _det != null;
        // Loads the detail's scale into the combo under the flag, so _on_esc_det does not
        // immediately store the same value back.
        if (_det != null) { _atualizando = true; SetEscala(cmbEscalaDet!, _det.Escala); _atualizando = false; }
    }

    private void _on_esc_area(object s, SelectionChangedEventArgs e)
    {
        if (_atualizando || _area == null) return;
        // Only the selected area's scale changes; its sub-areas keep their own.
        _area.Escala = GetEscala(cmbEscalaArea!);
        // Rebuilds the area rows and restores the same index, which runs on_area_selected again
        // and resets the lower columns.
        _RefreshAreas(); _RefreshPrevia();
    }

    private void _on_esc_sub(object s, SelectionChangedEventArgs e)
    {
        if (_atualizando || _area == null) return;
        int esc = GetEscala(cmbEscalaSub!);
        // One combo sets a single scale for every sub-area of the current area; there is no
        // per-sub-area scale control.
        foreach (var sub in _area.Subs) sub.Escala = esc;
        // _RefreshSubs rebuilds the list with nothing selected and disables delete.
        _RefreshSubs(); _RefreshPrevia();
    }

    private void _on_esc_det(object s, SelectionChangedEventArgs e)
    {
        if (_atualizando || _det == null) return;
        // Writes only the selected detail's scale.
        _det.Escala = GetEscala(cmbEscalaDet!);
        _RefreshDets(); _RefreshPrevia();
    }

    // ── ações dos botões ──────────────────────────────────────────────
    private void on_add_area(object s, RoutedEventArgs e)
    {
        // Hidden so the user can draw in the Revit view without the dialog in the way.
        _window.Hide();
        try
        {
            // Directional style accepts a drag in any direction; the resulting PickedBox carries
            // the two corners.
            var pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, "Defina a Área Principal");
            if (pb != null)
            {
                var nome = _InputDialog("Nome da Área Principal", "Ex: 0. Pavimento Térreo");
                if (!string.IsNullOrWhiteSpace(nome))
                {
                    // The corners, the level's elevation and the two fixed numbers shown are
                    // turned into the area's box; new areas start at 1:100.
                    var bb   = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, 0.5, 4.0);
                    var area = new AreaPrincipal { Nome = nome.Trim(), Escala = 100, BB = bb };
                    // Selects the new area in the model, though _RefreshTudo below rebuilds the
                    // lists from the previously selected index.
                    _areas.Add(area); _area = area;
                }
            }
        }
        catch { }
        // Any exception from the pick or the name prompt, including the one Revit raises when a
        // pick is cancelled, is discarded and the flow goes on to refresh and re-show the window.
        _RefreshTudo();
        // Shows the same Window object modally again.
        _window.ShowDialog();
    }

    private void on_del_area(object s, RoutedEventArgs e)
    {
        if (_area == null) return;
        // Removing an area drops its sub-areas and details with it, since they live in its Subs
        // list.
        _areas.Remove(_area); _area = null; _sub = null; _det = null;
        _RefreshTudo();
    }

    private void on_add_sub(object s, RoutedEventArgs e)
    {
        // Needs a selected area because the new sub-area goes into _area.Subs.
        if (_area == null) return;
        _window.Hide();
        try
        {
            // The prompt names the parent area so the user knows where the box will belong.
            var pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, "Defina a Sub-Área em: " + _area.Nome);
            if (pb != null)
            {
                var nome = _InputDialog("Nome da Sub-Área", "Ex: BWC Masculino");
                if (!string.IsNullOrWhiteSpace(nome))
                {
                    var bb  = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, 0.5, 4.0);
                    // New sub-areas start at 1:50 with their own picked box.
                    var sub = new SubArea { Nome = nome.Trim(), Escala = 50, BB = bb };
                    _area.Subs.Add(sub); _sub = sub;
                }
            }
        }
        catch { }
        // Rebuilds every column; the area list refresh re-derives the selections from the list
        // indexes.
        _RefreshTudo();
        _window.ShowDialog();
    }

    private void on_del_sub(object s, RoutedEventArgs e)
    {
        if (_area == null || _sub == null) return;
        // Refreshes only the sub-area and detail columns and the preview; the area list is
        // unchanged.
        _area.Subs.Remove(_sub); _sub = null; _det = null;
        _RefreshSubs(); _RefreshDets(); _RefreshPrevia();
    }

    private void on_add_corte(object s, RoutedEventArgs e)
    {
        // Cuts need a selected sub-area; the pick, suggestion and prompt all run while the main
        // window is hidden.
        if (_sub == null) return;
        _window.Hide();
        try
        {
            var pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, "Defina a área do Corte em: " + _sub.Nome);
            if (pb != null)
            {
                var bb       = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, 0.5, 4.0);
                // ContarPorLado returns key/value pairs for the picked box in the active view, and
                // the key with the highest value becomes the suggested direction. An empty result
                // makes First throw, which the catch below discards, so no cut is added.
                var lados    = ViewCreator.ContarPorLado(_doc, _viewAtiva, bb);
                var sugerida = lados.OrderByDescending(kv => kv.Value).First().Key;
                var dlg      = new DirecaoWindow(sugerida);
                // DirecaoWindow is shown modally with the suggestion, and its Resultado is stored
                // as the cut's direction without further checks.
                dlg.ShowDialog();
                // Numbers from the count of cuts already in this sub-area: with two present, the
                // new one is "Corte 03".
                int n = _sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Corte) + 1;
                // Cuts start at 1:25 and keep their own picked box.
                _sub.Detalhes.Add(new DetalheItem
                {
                    Tipo = TipoDetalhe.Corte, Nome = $"Corte {n:00}",
                    Escala = 25, Direcao = dlg.Resultado, BB = bb
                });
            }
        }
        catch { }
        // Only the detail column and preview are refreshed, so the area and sub-area selections
        // stay.
        _RefreshDets(); _RefreshPrevia();
        _window.ShowDialog();
    }

    private void on_add_3d(object s, RoutedEventArgs e)
    {
        if (_sub == null) return;
        // 3D details use the same count-plus-one numbering but count only other 3D details, so
        // cuts and 3D views are numbered independently.
        int n = _sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Tridimensional) + 1;
        // No pick is needed: the detail takes the sub-area's box, at 1:25.
        _sub.Detalhes.Add(new DetalheItem
        {
            Tipo = TipoDetalhe.Tridimensional, Nome = $"3D - Detalhe {n:00}",
            Escala = 25, BB = _sub.BB
        });
        _RefreshDets(); _RefreshPrevia();
    }

    private void on_del_det(object s, RoutedEventArgs e)
    {
        if (_sub == null || _det == null) return;
        // Removes the selected detail from the current sub-area and clears the detail selection.
        _sub.Detalhes.Remove(_det); _det = null;
        _RefreshDets(); _RefreshPrevia();
    }

    private void on_criar(object s, RoutedEventArgs e)
    {
        // At least one area is required; sub-areas and details are optional.
        if (!_areas.Any())
        {
            MessageBox.Show("Adicione pelo menos uma área.", "Aviso");
            return;
        }
        // The only place Criar becomes true; Close ends ShowDialog and the caller goes on to read
        // Areas.
        Criar = true;
        _window.Close();
    }

    // ── Dialog de input ──────────────────────────────────────────────
    private static string? _InputDialog(string titulo, string placeholder)
    {
        // Small modal prompt built in code; it returns the typed text only when OK is clicked and
        // null if the window is closed any other way, which the callers treat like blank input.
        var dlg = new Window
        {
            Title  = titulo, Width = 380, Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.WhiteSmoke
        };
        var sp = new StackPanel { Margin = new Thickness(16) };
        var tb = new TextBox { Text = "", Margin = new Thickness(0,0,0,10), FontSize = 13, Padding = new Thickness(4) };
        tb.Focus(); tb.SelectAll();
        var ok = new Button { Content = "OK", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.SteelBlue, Foreground = Brushes.White, Padding = new Thickness(8,4,8,4) };
        string? resultado = null;
        // The lambda captures resultado, so the value set on click is what the method returns
        // after ShowDialog.
        ok.Click += (_, _) => { resultado = tb.Text; dlg.Close(); };
        // The placeholder is shown as a gray hint line above the box, not inside it.
        sp.Children.Add(new TextBlock { Text = placeholder, Foreground = Brushes.Gray, FontSize = 11, Margin = new Thickness(0,0,0,4) });
        sp.Children.Add(tb);
        sp.Children.Add(ok);
        dlg.Content = sp;
        // Blocks until the prompt closes.
        dlg.ShowDialog();
        return resultado;
    }

    /// <summary>
    /// Allowed scales in combo order; all three combos are filled from this array and GetEscala and
    /// SetEscala translate between these values and SelectedIndex, so adding or reordering entries
    /// changes every combo in step.
    /// </summary>
    private static readonly int[] Escalas = { 20, 25, 50, 75, 100, 200, 500 };
}
