/*
 * Builds and runs a WPF page, hosted in Revit, for choosing pipe-tag families. It loads its layout
 * from a XAML string, recolors it for the current theme, and wires up named controls that it finds
 * in the logical tree. Picking a family in the list rebuilds a set of rows, one per piping system
 * (or per pipe type) used in the model: a family combo, three direction combos and a prefix box,
 * each restored from _selsTodas or guessed by keyword. A separate panel toggles layout methods for
 * each kind of view. Open family documents and preview bitmaps are cached by family name and
 * closed when the window closes, and choices are saved to a shared preferences file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

// Tag de Coluna — familias de tag, mapeamento por sistema/sentido,
// nomenclatura e metodo de detalhamento.
namespace Artemis.FrontEnd.Familias.TagColuna
{
    /// <summary>
    /// Implements ITagPage. The fields declared at the bottom of the class have initializers, and
    /// those run before the constructor body, so the dictionaries that CarregarMetodos and
    /// CarregarDisciplinas fill already exist when the constructor calls them.
    /// </summary>
    public class TagColunaPage : ITagPage
    {
        private readonly Document _doc;
        private readonly Window _window;
        private UIElement _root;
        private List<FamiliaInfo> _familias;
        private FamiliaInfo _famSelecionada;
        /// <summary>
        /// Holds the family document tied to the selected family, with _viewPreviewAberta as its
        /// view. Both are passed by ref to EditarFamiliaAction and GerarPreviewAction, which may
        /// replace them. On every list selection change they are swapped in from _familyDocCache,
        /// or reset to null.
        /// </summary>
        private Document _familyDocAberto;
        private View _viewPreviewAberta;

        /// <summary>
        /// Passed to the import, copy, rename and delete actions. The list and combo filters in
        /// this class compare against OST_PipeTags directly, which is the same value.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PipeTags;
        /// <summary>
        /// Base for the persisted keys: _famKey turns it into "selfam_coluna" and _discKey into
        /// "seldisc_coluna". SalvarMetodos and CarregarMetodos write the literal "metodo_coluna_"
        /// instead of reading this field.
        /// </summary>
        private const string _cfgPrefix = "metodo_coluna";

        /// <summary>
        /// Keyed by family name. Each value pairs an opened family document with the view chosen
        /// from it. Entries are closed without saving either by _InvalidarCacheFamilia or, once the
        /// window closes, by _LimparCacheDocs.
        /// </summary>
        private readonly Dictionary<string, System.Tuple<Document, View>> _familyDocCache = new();
        /// <summary>
        /// Keyed by "family name|symbol id number", so a family named "Tag A" with symbol id 4321
        /// is stored under "Tag A|4321". This key shape lets _InvalidarCacheFamilia drop every
        /// bitmap of one family by prefix.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _previewCache = new();

        // ═══════════════════════════════════════════════════════
        // CONTROLES
        // ═══════════════════════════════════════════════════════
        private ListBox _lstFamilias;
        private TextBlock _lblInfo;
        private TextBlock _lblPreviewVazio;
        private Border _panelPreviewTag;
        private Image _imgPreview;
        private TextBlock _lblTagNome;
        private TextBlock _lblTagTipo;
        private ComboBox _cmbPreviewTipo;
        private TextBlock _lblMapeamentoVazio;
        private TextBlock _lblMapeamentoHeader;
        private ScrollViewer _panelMapeamento;
        /// <summary>
        /// Set to true while combos are filled in code, so that their SelectionChanged handlers
        /// return early instead of cascading into _RepopularCombosSentido and _RefreshPrevia once
        /// per programmatic change.
        /// </summary>
        private bool _suprimirEventosCombo = false;

        // Organizacao
        private Border _btnOrgSistema;
        private Border _btnOrgFamilia;
        private StackPanel _stackMapeamento;

        // Metodo de detalhamento
        private StackPanel _stackPlantaBaixa;
        private StackPanel _stackCorte;
        private StackPanel _stackElevacao;
        private StackPanel _stackVista3D;
        private Border _btnPlantaBaixa;
        private Border _btnCorte;
        private Border _btnElevacao;
        private Border _btnVista3D;

        // ═══════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════
        public string FamiliaSelecionada { get; private set; }
        /// <summary>
        /// Output for the host: maps each "item|Sentido" combo key to whatever
        /// ColetarMapeamentoAction returns. It is set on list selection (null when nothing is
        /// selected) and refreshed by _RefreshPrevia after combo changes.
        /// </summary>
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        /// <summary>
        /// The order here matters. CarregarMetodos must fill _metodosSelecionados before _Build
        /// renders the method cards. CarregarDisciplinas must load _selsTodas and _famSalvaCfg
        /// before _Build restores them. _ColetarSistemasEFamilias must fill the system and
        /// pipe-type lists before _Build creates one mapping row per entry.
        /// </summary>
        public TagColunaPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            CarregarFamiliasPadraoAction.Execute(doc);
            _familias = ColetarFamiliasAction.Execute(doc);
            CarregarMetodos();
            CarregarDisciplinas();
            _ColetarSistemasEFamilias();
            _Build();
            // With no window, the cached family documents are never closed through this path.
            if (_window != null)
                _window.Closed += (s, e) => _LimparCacheDocs();
        }

        /// <summary>
        /// Returns the tree built once in the constructor; calling this again does not rebuild it.
        /// </summary>
        public UIElement GetContent() => _root;

        // ═══════════════════════════════════════════════════════
        // BUILD (XAML)
        // ═══════════════════════════════════════════════════════
        private void _Build()
        {
            // Five grid columns: a 300-pixel family list, a spacer, the preview-plus-mapping
            // column, a spacer, and the detailing-method column. ArtemisStyles.ResourcesXaml is
            // spliced into Grid.Resources so that StaticResource names such as BtnPillPrimary
            // resolve while loading. Every Name attribute here is looked up later by _FindName, so
            // renaming one in the XAML silently leaves the matching field null.
            var xamlText = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='300'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 0 — FAMILIAS DE ANOTACAO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid Margin='14,14,14,14'>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='34'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='2' Background='#F5F7FB' BorderBrush='#E5E8F0'
                    BorderThickness='1' CornerRadius='8' Padding='10,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='6'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column='0' Text='&#x1F50D;' FontSize='12'
                               Foreground='#8B92A3' VerticalAlignment='Center'/>
                    <Grid Grid.Column='2'>
                        <TextBlock Name='txtBuscaPlaceholder' Text='Buscar família...'
                                   FontFamily='Segoe UI' FontSize='12'
                                   Foreground='#9CA3AF' VerticalAlignment='Center'
                                   IsHitTestVisible='False' Padding='2,4,0,4'/>
                        <TextBox Name='txtBuscaFamilia'
                                 BorderThickness='0' Background='Transparent'
                                 FontFamily='Segoe UI' FontSize='12' Foreground='#0F1B3D'
                                 VerticalAlignment='Center' Padding='0,4'/>
                    </Grid>
                </Grid>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='4' BorderThickness='0'
                     Background='Transparent'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='5' Background='Transparent' Margin='0,10,0,0' Padding='0'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='4'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{StaticResource BtnPillPrimary}'
                            FontSize='12' Padding='10,10' HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#x2B06;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2398;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x270E;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5D1;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <Border Grid.Row='6' Background='#F5F7FB'
                    BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'
                    Margin='0,8,0,0' Padding='10,8'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontFamily='Segoe UI' FontSize='11' Foreground='#6B7280'
                           TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW + MAPEAMENTO
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG -->
        <Border Grid.Row='0' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='10'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed'
                            Background='Transparent'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#666' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,8'/>
                                <StackPanel Orientation='Horizontal' HorizontalAlignment='Left'>
                                    <Button Name='btnEditarFamilia'
                                            Style='{StaticResource BtnPillPrimary}' FontSize='11.5'
                                            Padding='12,7' Margin='0,0,8,0'>
                                        <StackPanel Orientation='Horizontal'>
                                            <TextBlock Text='&#x270F;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                                            <TextBlock Text='Editar Família' VerticalAlignment='Center'/>
                                        </StackPanel>
                                    </Button>
                                    <Button Name='btnAplicarATodos'
                                            Style='{StaticResource BtnPillOutline}' FontSize='11.5'
                                            Padding='12,7'
                                            ToolTip='Define esta família como família de tag de todos os sistemas listados abaixo.'>
                                        <StackPanel Orientation='Horizontal'>
                                            <TextBlock Text='&#x2714;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                                            <TextBlock Text='Aplicar a Todos' VerticalAlignment='Center'/>
                                        </StackPanel>
                                    </Button>
                                </StackPanel>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- MAPEAMENTO DE DISCIPLINAS -->
        <Border Grid.Row='2' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <StackPanel Grid.Row='2'>
                    <TextBlock Text='Sistema de Organização' FontFamily='Segoe UI' FontSize='11'
                               Foreground='#6B7280' Margin='0,0,0,6'/>
                    <Border Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'
                            CornerRadius='12' Padding='4'>
                        <Grid Name='gridToggleOrganizacao'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Name='btnOrgSistema' Grid.Column='0'
                                    Background='#1E50A0' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Tipo de Sistema' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                            <Border Name='btnOrgFamilia' Grid.Column='1'
                                    Background='Transparent' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Família de Tubulação' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='#6B7280'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>
                    </Border>
                </StackPanel>

                <Grid Grid.Row='4'>
                    <TextBlock Name='lblMapeamentoVazio'
                               Text='Selecione uma família para mapear os tipos por disciplina.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackMapeamento'/>
                    </ScrollViewer>
                </Grid>
            </Grid>
        </Border>
    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 2 — METODO DE DETALHAMENTO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='4' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <!-- Header branco -->
            <Border Grid.Row='0' Background='White'
                    CornerRadius='10,10,0,0' Padding='18,14'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Método de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <!-- Sub-tabs (Planta / Corte / Elevacao / Vista 3D) -->
            <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'
                    BorderThickness='0,0,0,1' Padding='14,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>
            </Border>

            <!-- Conteudo dos metodos -->
            <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'
                          HorizontalScrollBarVisibility='Disabled' Padding='14,14'>
                <Grid>
                    <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                    <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                    <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                    <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                </Grid>
            </ScrollViewer>
        </Grid>
    </Border>
</Grid>";

            // Aplica o tema no XAML cru para que os controles ja sejam
            // construidos com a paleta certa.
            bool escuro = ArtemisTheme.IsEscuro;
            string fundoCard = ArtemisTheme.FundoCardHex;
            string borda = ArtemisTheme.BordaHex;
            string textoTitulo = ArtemisTheme.TextoTituloHex;
            string textoDica = ArtemisTheme.TextoDicaHex;
            // These four colors are picked from the dark flag directly, not taken from
            // ArtemisTheme; chrome falls back to a fixed gray in light mode.
            string fundoSecundario = escuro ? "#0E1220" : "#F5F7FB";
            string accent = escuro ? "#6FB3FF" : "#1E50A0";
            string bordaFraca = escuro ? "#2A3050" : "#D8DEEC";
            string chrome = escuro ? ArtemisTheme.NavTextoHex : "#6B7280";
            // Plain text replacement, so it only works on attributes written exactly as in the
            // string above, with single quotes and uppercase hex. The "#1E50A0" step runs last and
            // has no attribute prefix, so it recolors every occurrence: icon foregrounds, the
            // selected toggle background and the first tab's border.
            xamlText = xamlText
                .Replace("Background='White'", $"Background='{fundoCard}'")
                .Replace("BorderBrush='#E5E8F0'", $"BorderBrush='{borda}'")
                .Replace("BorderBrush='#D8DEEC'", $"BorderBrush='{bordaFraca}'")
                .Replace("Background='#F5F7FB'", $"Background='{fundoSecundario}'")
                .Replace("Foreground='#0F1B3D'", $"Foreground='{textoTitulo}'")
                .Replace("Foreground='#6B7280'", $"Foreground='{chrome}'")
                .Replace("Foreground='#9CA3AF'", $"Foreground='{textoDica}'")
                .Replace("Foreground='#8B92A3'", $"Foreground='{textoDica}'")
                .Replace("Foreground='#374151'", $"Foreground='{ArtemisTheme.TextoCorpoHex}'")
                .Replace("#1E50A0", accent);
            // The themed text is passed through ArtemisStyles.AplicarTema once more and then
            // parsed. A XAML error here throws out of the constructor, because nothing catches it.
            var reader = XmlReader.Create(new System.IO.StringReader(
                ArtemisStyles.AplicarTema(xamlText)));
            _root = (UIElement)XamlReader.Load(reader);

            // The cast depends on the root element of the XAML being a Grid. If it were not, grid
            // would be null and every _FindName call would return null.
            var grid = _root as Grid;
            _lstFamilias = _FindName<ListBox>(grid, "lstFamilias");

            // Busca na lista de familias
            var txtBusca = _FindName<TextBox>(grid, "txtBuscaFamilia");
            var txtPlaceholder = _FindName<TextBlock>(grid, "txtBuscaPlaceholder");
            if (txtBusca != null && _lstFamilias != null)
            {
                // Filters the list in place through its collection view rather than rebuilding
                // Items. A family hidden by the filter keeps its place in _lstFamilias.Items.
                txtBusca.TextChanged += (s, e) =>
                {
                    // The search term is trimmed and lowercased, but the placeholder check uses
                    // the raw text. Typing only spaces therefore hides the placeholder while
                    // clearing the filter.
                    string termo = (txtBusca.Text ?? "").Trim().ToLowerInvariant();
                    if (txtPlaceholder != null)
                        txtPlaceholder.Visibility = string.IsNullOrEmpty(txtBusca.Text)
                            ? Visibility.Visible : Visibility.Collapsed;

                    var view = CollectionViewSource.GetDefaultView(_lstFamilias.Items);
                    if (view == null) return;
                    // A null filter shows everything. Otherwise each item's ToString is lowercased
                    // and searched for the term, so "esg" matches "Tag Esgoto".
                    view.Filter = string.IsNullOrEmpty(termo)
                        ? null
                        : (o => ((o?.ToString() ?? "").ToLowerInvariant()).Contains(termo));
                };
            }
            _lblInfo = _FindName<TextBlock>(grid, "lblInfo");
            _lblPreviewVazio = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag = _FindName<Border>(grid, "panelPreviewTag");
            _imgPreview = _FindName<Image>(grid, "imgPreview");
            _lblTagNome = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo = _FindName<TextBlock>(grid, "lblTagTipo");
            _cmbPreviewTipo = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            _lblMapeamentoVazio = _FindName<TextBlock>(grid, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(grid, "lblMapeamentoHeader");
            _panelMapeamento = _FindName<ScrollViewer>(grid, "panelMapeamento");

            // Organizacao toggle
            _btnOrgSistema = _FindName<Border>(grid, "btnOrgSistema");
            _btnOrgFamilia = _FindName<Border>(grid, "btnOrgFamilia");
            // Cantos arredondados nos botoes de toggle
            if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new CornerRadius(8);
            if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new CornerRadius(8);
            // Each toggle passes only the target mode. _SetOrganizacao itself skips capturing when
            // the mode is already active.
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) => _SetOrganizacao(true);
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) => _SetOrganizacao(false);

            // Metodo de detalhamento
            _btnPlantaBaixa = _FindName<Border>(grid, "btnPlantaBaixa");
            _btnCorte = _FindName<Border>(grid, "btnCorte");
            _btnElevacao = _FindName<Border>(grid, "btnElevacao");
            _btnVista3D = _FindName<Border>(grid, "btnVista3D");
            _stackPlantaBaixa = _FindName<StackPanel>(grid, "stackPlantaBaixa");
            _stackCorte = _FindName<StackPanel>(grid, "stackCorte");
            _stackElevacao = _FindName<StackPanel>(grid, "stackElevacao");
            _stackVista3D = _FindName<StackPanel>(grid, "stackVista3D");
            // The cards are filled from _metodosSelecionados loaded earlier. The four prefixes
            // "Planta", "Corte", "Elevacao" and "Vista3D" are the keys that SalvarMetodos
            // persists, and they differ from the tab names passed to _TrocarMetodo below.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // Tab clicks only change which card stack is visible; they never change the selected
            // methods.
            if (_btnPlantaBaixa != null)
                _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null)
                _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null)
                _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null)
                _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            // Botoes de familia
            var btnImportar = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiar = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditar = _FindName<Button>(grid, "btnEditarFamilia");

            // _familias is passed by ref, so the action may replace the list object. The list box
            // is passed so the action can update it too.
            if (btnImportar != null)
                btnImportar.Click += (s, e) => ImportarFamiliaAction.Execute(
                    _doc, _window, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            if (btnCopiar != null)
                btnCopiar.Click += (s, e) => CopiarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            if (btnRenomear != null)
                btnRenomear.Click += (s, e) =>
                {
                    // The name is read before the action runs, so the cached document and bitmaps
                    // stored under the old name can be dropped afterwards.
                    string nomeAnt = _famSelecionada?.Nome;
                    RenomearFamiliaAction.Execute(
                        _doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                    _InvalidarCacheFamilia(nomeAnt);
                };

            if (btnExcluir != null)
                btnExcluir.Click += (s, e) =>
                {
                    // After deletion the selection is cleared by hand. _RefreshMapeamento then
                    // sees no family and switches the preview and mapping panels back to their
                    // empty-state labels.
                    string nomeAnt = _famSelecionada?.Nome;
                    ExcluirFamiliaAction.Execute(
                        _doc, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                    _InvalidarCacheFamilia(nomeAnt);
                    _famSelecionada = null;
                    _RefreshMapeamento();
                    _RefreshPrevia();
                };

            if (btnEditar != null)
                btnEditar.Click += (s, e) =>
                {
                    // The cached document for this family is closed before editing. The first
                    // callback asks AtualizarDadosFamiliaAction to refresh the preview type combo
                    // and the type count label. The second recomputes the mapping output and
                    // stores whatever document the action left open under the pre-edit name.
                    string nomeAnt = _famSelecionada?.Nome;
                    _InvalidarCacheFamilia(nomeAnt);
                    EditarFamiliaAction.Execute(
                        _doc, _window, _famSelecionada,
                        ref _familyDocAberto, ref _viewPreviewAberta,
                        () =>
                        {
                            AtualizarDadosFamiliaAction.Execute(
                                _doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo);
                        },
                        () =>
                        {
                            _RefreshPrevia();
                            if (nomeAnt != null && _familyDocAberto != null)
                                _familyDocCache[nomeAnt] = Tuple.Create(
                                    _familyDocAberto, _viewPreviewAberta);
                        });
                };

            // Sets the selected family in every row's family combo; see
            // _AplicarFamiliaPrincipalATodos.
            var btnAplicarTodos = _FindName<Button>(grid, "btnAplicarATodos");
            if (btnAplicarTodos != null)
                btnAplicarTodos.Click += (s, e) => _AplicarFamiliaPrincipalATodos();

            // This handler also fires when _RefreshMapeamento resets the combo to index 0. The
            // preview is therefore regenerated each time a family is selected.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            _stackMapeamento = _FindName<StackPanel>(grid, "stackMapeamento");
            // The mapping rows are built before the list is filled and before the selection
            // handler is attached, so _cmbDisc and _cmbFamiliaPorItem exist when the first
            // selection arrives.
            _ConstruirCombosMapeamento();

            _PreencherListaFamilias();
            // Runs in this order: save what is on screen, park the current document, switch the
            // family, restore or clear the document, rebuild, then publish the results. Reordering
            // these steps would store the old family's combo values under the new family's rows,
            // or cache a document under the wrong name.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Saves the visible combo and prefix values into _selsTodas before the rebuild
                // overwrites them. The keys depend only on the row item, not on the family, so the
                // next family starts from the same picks.
                if (_cmbFamiliaPorItem.Count > 0 && _famSelecionada != null)
                    _CapturarSelsAtuais();

                string nomeAnt = _famSelecionada?.Nome;
                // Parks the document of the family being left, so it can be reused without
                // reopening.
                if (!string.IsNullOrEmpty(nomeAnt) && _familyDocAberto != null)
                    _familyDocCache[nomeAnt] = Tuple.Create(_familyDocAberto, _viewPreviewAberta);

                // The family is found again by name in _familias. If two entries share a name, the
                // first one wins; if nothing matches, the selection is treated as empty.
                string nomeSel = _lstFamilias.SelectedIndex >= 0
                    ? _lstFamilias.SelectedItem?.ToString() : null;
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel) : null;

                // A cached document is reused. Otherwise both references are cleared, and
                // _RefreshMapeamento opens a new one.
                if (_famSelecionada != null
                    && _familyDocCache.TryGetValue(_famSelecionada.Nome, out var cached))
                {
                    _familyDocAberto = cached.Item1;
                    _viewPreviewAberta = cached.Item2;
                }
                else
                {
                    _familyDocAberto = null;
                    _viewPreviewAberta = null;
                }

                _RefreshMapeamento();
                _RefreshPrevia();

                // Caches the document that _RefreshMapeamento may have just opened, without
                // replacing an entry that already exists.
                if (_famSelecionada != null && _familyDocAberto != null
                    && !_familyDocCache.ContainsKey(_famSelecionada.Nome))
                    _familyDocCache[_famSelecionada.Nome]
                        = Tuple.Create(_familyDocAberto, _viewPreviewAberta);

                // Published for the host. TiposPorDisciplina is built from every sentido combo
                // key, or set to null when no family is selected.
                FamiliaSelecionada = _famSelecionada?.Nome;
                TiposPorDisciplina = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(_cmbDisc.Keys.ToArray(), _cmbDisc)
                    : null;
            };

            // Selecting the saved family raises the SelectionChanged handler attached just above,
            // so the restore goes through the full selection path.
            _AplicarFamiliaSalva();
            // Deferred to the dispatcher so it runs after the current build work. It then rebuilds
            // the rows in the saved organization mode without capturing first, which keeps the
            // values loaded into _selsTodas from being overwritten by empty combos.
            _lstFamilias.Dispatcher.BeginInvoke(new Action(() => _AplicarDisciplinasSalvas()));
        }

        // ═══════════════════════════════════════════════════════
        // MAPEAMENTO DE DISCIPLINAS
        // ═══════════════════════════════════════════════════════
        private void _PreencherListaFamilias()
        {
            // Adds names rather than FamiliaInfo objects, so selection, search and restore all
            // work by string. A family is skipped when it has no first symbol id, when that id
            // does not resolve to a FamilySymbol, or when the symbol's category is not
            // OST_PipeTags.
            if (_lstFamilias == null) return;
            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                if (!(_doc.GetElement(fam.PrimeiroSimboloId) is FamilySymbol sym)) continue;
                if (sym.Category?.Id?.ValorId() != (long)BuiltInCategory.OST_PipeTags) continue;
                _lstFamilias.Items.Add(fam.Nome);
            }
        }

        /// <summary>
        /// Makes one pass over all placed pipes and records two sets of type ids: the pipe's own
        /// type, and the type of its piping system. Only the system types and pipe types actually
        /// in use then become row items.
        /// </summary>
        private void _ColetarSistemasEFamilias()
        {
            var sistemasUsados = new HashSet<long>();
            var pipeTypesUsados = new HashSet<long>();

            // Unica passada por tubos — alimenta os dois conjuntos ao mesmo tempo.
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType()
                    .Cast<Element>()
                    .ToList();
                foreach (var elem in pipes)
                {
                    try
                    {
                        // Each lookup has its own try block, so an element that throws skips only
                        // that lookup instead of ending the whole pass.
                        var ptyp = elem.GetTypeId();
                        if (ptyp != ElementId.InvalidElementId)
                            pipeTypesUsados.Add(ptyp.ValorId());
                    }
                    catch { }
                    try
                    {
                        // Only pipes whose MEPSystem is a PipingSystem add a system type. Pipes
                        // with no system still add their pipe type.
                        if (elem is Autodesk.Revit.DB.Plumbing.Pipe p
                            && p.MEPSystem is Autodesk.Revit.DB.Plumbing.PipingSystem ps)
                        {
                            var psty = ps.GetTypeId();
                            if (psty != ElementId.InvalidElementId)
                                sistemasUsados.Add(psty.ValorId());
                        }
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                // Names are sorted with the default string comparer. If the query throws, the list
                // becomes empty, and the mapping panel shows the "no system" message.
                _sistemasProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipingSystemType>()
                    .Where(s => sistemasUsados.Contains(s.Id.ValorId()))
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _sistemasProjeto = new List<string>(); }

            try
            {
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipeType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipeType>()
                    .Where(t => pipeTypesUsados.Contains(t.Id.ValorId()))
                    .Select(t => t.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _familiasTuboProjeto = new List<string>(); }
        }

        /// <summary>
        /// Rebuilds every mapping row from scratch for the current mode and clears all three
        /// control dictionaries first. Values survive a rebuild only if they were captured into
        /// _selsTodas beforehand.
        /// </summary>
        private void _ConstruirCombosMapeamento()
        {
            if (_stackMapeamento == null) return;
            _stackMapeamento.Children.Clear();
            _cmbDisc.Clear();
            _cmbFamiliaPorItem.Clear();
            _txtNomenclaturaPorItem.Clear();

            // In "system" mode the rows are piping system type names; in "family" mode they are
            // pipe type names. Either way, the row name is the first part of every key.
            var listaPrincipal = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            string headerSecao = _orgModoSistema
                ? "Mapeamento: Sistema -> Tipo da Familia"
                : "Mapeamento: Familia de Tubo -> Tipo da Familia";

            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(headerSecao));

            // With no items, the method returns before adding the closing hint, and the
            // dictionaries stay empty. _RefreshMapeamento then has nothing to fill.
            if (listaPrincipal.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = _orgModoSistema
                        ? "Nenhum sistema de tubulacao encontrado no projeto."
                        : "Nenhuma familia de tubulacao encontrada no projeto.",
                    FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = FontStyles.Italic, Margin = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            // For each item this adds a title, a rule, a family row, one row per sentido and a
            // prefix row.
            foreach (var item in listaPrincipal)
            {
                string itemLocal = item;

                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = item, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 10, 0, 2)
                });
                _stackMapeamento.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaBrush, Margin = new Thickness(0, 0, 0, 4) });

                // Combo de FAMILIA
                var rowFamilia = new Grid { Margin = new Thickness(16, 3, 16, 3) };
                rowFamilia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                rowFamilia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                rowFamilia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lblFamilia = new TextBlock
                {
                    Text = "Família", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lblFamilia, 0);
                rowFamilia.Children.Add(lblFamilia);

                // Starts disabled and empty. _RefreshMapeamento fills it with FamiliaInfo objects
                // and enables it. A user change repopulates only this item's sentido combos.
                var cmbFamilia = new ComboBox { IsEnabled = false, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetColumn(cmbFamilia, 2);
                cmbFamilia.SelectionChanged += (s, e) =>
                {
                    if (_suprimirEventosCombo) return;
                    _RepopularCombosSentido(itemLocal);
                    _RefreshPrevia();
                };
                _cmbFamiliaPorItem[itemLocal] = cmbFamilia;
                rowFamilia.Children.Add(cmbFamilia);
                _stackMapeamento.Children.Add(rowFamilia);

                // Combos de SENTIDO (Sobe / Passa / Desce)
                foreach (var sentido in SENTIDOS)
                {
                    // For item "Esgoto" this produces the keys "Esgoto|Sobe", "Esgoto|Passa" and
                    // "Esgoto|Desce". These are the same keys used in _selsTodas and in the saved
                    // file.
                    string key = item + "|" + sentido;
                    var row = new Grid { Margin = new Thickness(16, 3, 16, 0) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var lblSent = new TextBlock
                    {
                        Text = sentido, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(lblSent, 0);
                    row.Children.Add(lblSent);

                    var cmb = new ComboBox { IsEnabled = false, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch };
                    Grid.SetColumn(cmb, 2);
                    _cmbDisc[key] = cmb;
                    cmb.SelectionChanged += (s, e) =>
                    {
                        if (_suprimirEventosCombo) return;
                        _RefreshPrevia();
                    };
                    row.Children.Add(cmb);
                    _stackMapeamento.Children.Add(row);
                }

                // Campo NOMENCLATURA (prefixo para renumerar colunas)
                var rowNom = new Grid { Margin = new Thickness(16, 3, 16, 0) };
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lblNom = new TextBlock
                {
                    Text = "Nomenclatura", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lblNom, 0);
                rowNom.Children.Add(lblNom);

                // Stored per item and read by _CapturarSelsAtuais. The brushes are built from the
                // theme hex strings with BrushConverter rather than taken from ArtemisTheme brush
                // properties.
                var txtNom = new TextBox
                {
                    FontSize = 11,
                    Padding = new Thickness(6,3,6,3),
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex),
                    CaretBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloHex),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "Prefixo usado ao renumerar as colunas. Ex: 'ESG' gera ESG01, ESG02..."
                };
                _txtNomenclaturaPorItem[itemLocal] = txtNom;
                var nomBorder = new Border {
                    BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.BordaHex),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoHex),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Width = 120
                };
                nomBorder.Child = txtNom;
                Grid.SetColumn(nomBorder, 2);
                rowNom.Children.Add(nomBorder);
                _stackMapeamento.Children.Add(rowNom);
            }

            // Added only when at least one item exists.
            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Cada sistema/familia pode usar uma familia de tag diferente.\n"
                + "Selecione 'Nenhum' para ignorar um sentido."));
        }

        /// <summary>
        /// Finds, in each row's family combo, the entry whose name equals the selected family. Rows
        /// without such an entry are left alone. Since _ColetarFamiliasTagColuna lists the selected
        /// family first, the match is normally at index 0.
        /// </summary>
        private void _AplicarFamiliaPrincipalATodos()
        {
            if (_famSelecionada == null || _cmbFamiliaPorItem.Count == 0) return;

            foreach (var kv in _cmbFamiliaPorItem)
            {
                var cmb = kv.Value;
                int targetIdx = -1;
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (cmb.Items[i] is FamiliaInfo f && f.Nome == _famSelecionada.Nome)
                    {
                        targetIdx = i;
                        break;
                    }
                }
                if (targetIdx < 0) continue;

                // Se ja esta selecionado, o evento nao dispara — repopula diretamente.
                if (cmb.SelectedIndex == targetIdx)
                    _RepopularCombosSentido(kv.Key);
                else
                    cmb.SelectedIndex = targetIdx; // dispara _RepopularCombosSentido via evento
            }
            // Recomputes TiposPorDisciplina once, after all rows have changed.
            _RefreshPrevia();
        }

        /// <summary>
        /// Rebuilds the three sentido combos of one item from the Tipos of the FamiliaInfo selected
        /// in that item's family combo. With no family selected, each combo holds only "-- Nenhum
        /// --" but is still enabled.
        /// </summary>
        private void _RepopularCombosSentido(string item)
        {
            if (!_cmbFamiliaPorItem.TryGetValue(item, out var cmbFam))
                return;

            var sel = cmbFam.SelectedItem as FamiliaInfo;
            var tipos = sel?.Tipos ?? new List<string>();

            // Suppression stops each Items.Clear and SelectedIndex change from calling
            // _RefreshPrevia. The finally block resets the flag even if a combo throws.
            _suprimirEventosCombo = true;
            try
            {
                foreach (var sentido in SENTIDOS)
                {
                    string key = item + "|" + sentido;
                    if (!_cmbDisc.TryGetValue(key, out var cmb)) continue;
                    cmb.Items.Clear();
                    cmb.Items.Add("-- Nenhum --");
                    foreach (var t in tipos) cmb.Items.Add(t);
                    // Index 0 is always the placeholder, which is why _AplicarSelsEm starts its
                    // searches at index 1.
                    _AplicarSelsEm(cmb, key);
                    cmb.IsEnabled = true;
                }
            }
            finally
            {
                _suprimirEventosCombo = false;
            }
        }

        // ═══════════════════════════════════════════════════════
        // METODO DE DETALHAMENTO (multi-select por sub-aba)
        // ═══════════════════════════════════════════════════════
        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // A click toggles the method name in the prefix's set and then rebuilds the whole
            // stack, so the border, shadow and check mark are recomputed from the set. The change
            // stays in memory until SalvarMetodos writes it.
            if (stack == null) return;
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new HashSet<string>();

            // Nome is the value stored in _metodosSelecionados and in the preferences file, so it
            // must match the defaults list in CarregarMetodos.
            var metodos = new[]
            {
                new { Nome = "Coluna", Icone = "⇓", Desc = "Tags uma abaixo da outra em ordem vertical.", CorAcento = "#3A6FCC" },
                new { Nome = "Linha",  Icone = "⇒", Desc = "Tags uma ao lado da outra, alinhadas acima.", CorAcento = "#2A8A50" },
                new { Nome = "Split",  Icone = "⇌", Desc = "Duas colunas, uma em cada lado do grupo.", CorAcento = "#C07010" },
                new { Nome = "Cascata",  Icone = "⇣⇣", Desc = "Compacta, alternando altura e distancia.", CorAcento = "#8040A0" },
                new { Nome = "Escalonado", Icone = "↗",  Desc = "Escada diagonal compacta.", CorAcento = "#5A8A50" }
            };

            stack.Children.Clear();

            foreach (var m in metodos)
            {
                bool selecionado = _metodosSelecionados[prefixo].Contains(m.Nome);
                var corAcento = new SolidColorBrush((WpfColor)ColorConverter.ConvertFromString(m.CorAcento));
                var captNome = m.Nome;
                var captPrefixo = prefixo;
                var captStack = stack;

                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = selecionado ? corAcento : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Effect = new DropShadowEffect
                    {
                        Color = WpfColor.FromRgb(0x20, 0x2A, 0x3A), ShadowDepth = 0,
                        BlurRadius = 8, Opacity = selecionado ? 0.08 : 0.04
                    }
                };

                var grid = new Grid { Margin = new Thickness(16, 14, 14, 14) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var watermark = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(8),
                    Background = corAcento, VerticalAlignment = VerticalAlignment.Center
                };
                watermark.Child = new TextBlock
                {
                    Text = m.Icone, FontSize = 20, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = WpfBrushes.White
                };
                Grid.SetColumn(watermark, 0);
                grid.Children.Add(watermark);

                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock
                {
                    Text = m.Nome, FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = corAcento
                });
                textos.Children.Add(new TextBlock
                {
                    Text = m.Desc, FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
                });
                Grid.SetColumn(textos, 2);
                grid.Children.Add(textos);

                var checkBorder = new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(6),
                    Background = selecionado ? corAcento : WpfBrushes.Transparent,
                    BorderBrush = selecionado ? corAcento : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1.5),
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock
                    {
                        Text = "✓", FontSize = 14, FontWeight = FontWeights.Bold,
                        Foreground = WpfBrushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = selecionado ? Visibility.Visible : Visibility.Hidden
                    }
                };
                Grid.SetColumn(checkBorder, 3);
                grid.Children.Add(checkBorder);

                card.Child = grid;

                // The handler uses the captured copies, so it always toggles this card's own
                // method and prefix.
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    var set = _metodosSelecionados[captPrefixo];
                    if (set.Contains(captNome))
                        set.Remove(captNome);
                    else
                        set.Add(captNome);

                    _PreencherCardsMetodo(captStack, captPrefixo);
                };

                stack.Children.Add(card);
            }
        }

        /// <summary>
        /// Returns the live set held by the page, so changes made by the caller affect the cards.
        /// An unknown prefix yields a new empty set that is not stored.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            return _metodosSelecionados.ContainsKey(prefixo)
                ? _metodosSelecionados[prefixo]
                : new HashSet<string>();
        }

        // ═══════════════════════════════════════════════════════
        // CONTROLE: Organizacao
        // ═══════════════════════════════════════════════════════
        private void _SetOrganizacao(bool porSistema, bool capturarAntes = true)
        {
            // If either toggle is missing, nothing happens: the mode stays as it was and the rows
            // are not rebuilt.
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;

            // Captures only when the mode actually changes. Keys are built from item names, so
            // values from the mode being left stay in _selsTodas and come back when the user
            // switches again.
            if (capturarAntes && _orgModoSistema != porSistema)
                _CapturarSelsAtuais();

            _orgModoSistema = porSistema;

            // The active toggle gets the primary button brush and white text; the other gets a
            // transparent background and the nav text color. The casts assume each toggle's Child
            // is a TextBlock, as in the XAML.
            var verde = ArtemisTheme.BotaoPrimarioBrush;
            var cinza = (SolidColorBrush)ArtemisTheme.NavTextoBrush;

            if (porSistema)
            {
                _btnOrgSistema.Background = verde;
                ((TextBlock)_btnOrgSistema.Child).Foreground = WpfBrushes.White;
                _btnOrgFamilia.Background = WpfBrushes.Transparent;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = cinza;
            }
            else
            {
                _btnOrgFamilia.Background = verde;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = WpfBrushes.White;
                _btnOrgSistema.Background = WpfBrushes.Transparent;
                ((TextBlock)_btnOrgSistema.Child).Foreground = cinza;
            }

            // The rows are rebuilt for the new item list, then refilled from _selsTodas for the
            // selected family.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }

        /// <summary>
        /// Copies the on-screen values into _selsTodas under three kinds of key. For item "AF"
        /// these are "AF|Sobe" (a type name), "AF|__familia__" (a family name) and
        /// "AF|__nomenclatura__" (the prefix). Only keys for the rows currently built are
        /// overwritten.
        /// </summary>
        private void _CapturarSelsAtuais()
        {
            foreach (var kv in _cmbDisc)
            {
                var sel = kv.Value.SelectedItem?.ToString();
                // Both an empty selection and the placeholder are stored as "".
                _selsTodas[kv.Key] = string.IsNullOrEmpty(sel) || sel == "-- Nenhum --" ? "" : sel;
            }
            foreach (var kv in _cmbFamiliaPorItem)
            {
                var key = kv.Key + "|__familia__";
                _selsTodas[key] = (kv.Value.SelectedItem as FamiliaInfo)?.Nome ?? "";
            }
            foreach (var kv in _txtNomenclaturaPorItem)
            {
                var key = kv.Key + "|__nomenclatura__";
                _selsTodas[key] = kv.Value.Text?.Trim() ?? "";
            }
        }

        /// <summary>
        /// Picks a combo entry in three steps: the saved type name, then a keyword guess, then the
        /// placeholder. A saved "" does not pin "-- Nenhum --"; it falls through to the guess.
        /// </summary>
        private void _AplicarSelsEm(ComboBox cmb, string key)
        {
            _selsTodas.TryGetValue(key, out string savedTipo);

            if (!string.IsNullOrEmpty(savedTipo))
            {
                for (int i = 1; i < cmb.Items.Count; i++)
                {
                    if (cmb.Items[i]?.ToString() == savedTipo)
                    {
                        cmb.SelectedIndex = i;
                        return;
                    }
                }
            }

            // The guess only runs when the key splits into exactly two parts. An item name that
            // itself contains "|" skips the guess and ends on the placeholder.
            var parts = (key ?? "").Split('|');
            if (parts.Length == 2)
            {
                var listaTipos = new List<string>();
                for (int i = 1; i < cmb.Items.Count; i++)
                {
                    string t = cmb.Items[i]?.ToString();
                    if (!string.IsNullOrEmpty(t)) listaTipos.Add(t);
                }
                var autoTipo = _AutoMapearTipo(parts[0], parts[1], listaTipos);
                if (!string.IsNullOrEmpty(autoTipo))
                {
                    for (int i = 1; i < cmb.Items.Count; i++)
                    {
                        if (cmb.Items[i]?.ToString() == autoTipo)
                        {
                            cmb.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }

            // Falls back to the placeholder when neither the saved value nor the guess matched an
            // entry.
            cmb.SelectedIndex = 0;
        }

        // ═══════════════════════════════════════════════════════
        // HELPERS DE FAMILIA
        // ═══════════════════════════════════════════════════════
        private List<FamiliaInfo> _ColetarFamiliasTagColuna(string familiaPrincipal)
        {
            // Applies the same symbol and category filter as the family list. It then puts the
            // family whose name matches familiaPrincipal exactly (ordinal) first, followed by the
            // others in their _familias order.
            var lista = new List<FamiliaInfo>();
            var outras = new List<FamiliaInfo>();

            if (_familias != null)
            {
                foreach (var fam in _familias)
                {
                    if (fam.PrimeiroSimboloId == null) continue;
                    if (!(_doc.GetElement(fam.PrimeiroSimboloId) is FamilySymbol sym)) continue;
                    if (sym.Category?.Id?.ValorId() != (long)BuiltInCategory.OST_PipeTags) continue;

                    if (string.Equals(fam.Nome, familiaPrincipal, StringComparison.Ordinal))
                        lista.Add(fam);
                    else
                        outras.Add(fam);
                }
            }
            lista.AddRange(outras);
            return lista;
        }

        /// <summary>
        /// Returns the code of the first table entry that has a keyword found in the lowercased
        /// text, so table order decides ties. "Agua Quente Recirculacao" yields "RE" because
        /// "recirc" is checked before "quente". Unmatched text yields "C".
        /// </summary>
        private static string _SugerirNomenclatura(string textoItem)
        {
            string t = (textoItem ?? "").ToLowerInvariant();
            foreach (var par in _sugestaoNomenclatura)
            {
                var codigo = par.Item1;
                foreach (var kw in par.Item2)
                    if (t.Contains(kw)) return codigo;
            }
            return "C";
        }

        /// <summary>
        /// Same first-match scan over _classificadorItem, falling back to "Agua Fria".
        /// "Recirculacao" gives "Agua Quente" through "recirc". Keywords are matched as substrings,
        /// so short ones such as "af" and "aq" also match inside longer words.
        /// </summary>
        private static string _InferirDisciplinaDoItem(string texto)
        {
            string t = (texto ?? "").ToLowerInvariant();
            foreach (var par in _classificadorItem)
            {
                var disciplina = par.Item1;
                foreach (var kw in par.Item2)
                    if (t.Contains(kw)) return disciplina;
            }
            return "Agua Fria";
        }

        /// <summary>
        /// Returns the first type, in list order, whose lowercased name contains both the direction
        /// label and any keyword of the discipline. For tipos ["AF Sobe", "Esgoto Sobe"],
        /// discipline "Esgoto" and label "sobe", the result is "Esgoto Sobe". A discipline missing
        /// from _keywordsNoTipo gives null.
        /// </summary>
        private static string _BuscarTipoPorDisciplinaESentido(
            IReadOnlyList<string> tipos, string disciplina, string labelLow)
        {
            if (tipos == null || !_keywordsNoTipo.TryGetValue(disciplina, out var keywords))
                return null;

            foreach (var tipo in tipos)
            {
                string tipoLow = (tipo ?? "").ToLowerInvariant();
                if (!tipoLow.Contains(labelLow)) continue;
                foreach (var kw in keywords)
                    if (tipoLow.Contains(kw)) return tipo;
            }
            return null;
        }

        /// <summary>
        /// Tries the item's inferred discipline first, then "Generica", then "Agua Fria". Failing
        /// those, it takes any type containing the label, and for "passa" it finally takes the
        /// first type. Example: item "Agua Fria", label "Passa", types ["AF Sobe", "AF Desce"]. No
        /// type contains "passa", so the "desce" retry returns "AF Desce".
        /// </summary>
        private string _AutoMapearTipo(string chaveItem, string label, IReadOnlyList<string> tipos)
        {
            if (tipos == null || tipos.Count == 0) return null;

            string discItem = _InferirDisciplinaDoItem(chaveItem);
            string labelLow = (label ?? "").ToLowerInvariant();

            // Tenta: disciplina detectada com sentido exato
            string TentarDisc(string disc)
            {
                // For "passa" only, a type for the same discipline is tried with "desce" and then
                // with "sobe" before the discipline is given up.
                var r = _BuscarTipoPorDisciplinaESentido(tipos, disc, labelLow);
                if (r != null) return r;
                if (labelLow == "passa")
                {
                    var rd = _BuscarTipoPorDisciplinaESentido(tipos, disc, "desce");
                    if (rd != null) return rd;
                    var rs = _BuscarTipoPorDisciplinaESentido(tipos, disc, "sobe");
                    if (rs != null) return rs;
                }
                return null;
            }

            string match = TentarDisc(discItem);
            if (match != null) return match;

            // The extra tries skip the discipline already attempted, so no discipline is searched
            // twice.
            if (discItem != "Generica")
            {
                match = TentarDisc("Generica");
                if (match != null) return match;
            }
            if (discItem != "Agua Fria")
            {
                match = TentarDisc("Agua Fria");
                if (match != null) return match;
            }

            // Last resort, ignoring discipline: for "passa" this still gives null when no type
            // names the label, which is why the next step exists.
            foreach (var tipo in tipos)
            {
                string tl = (tipo ?? "").ToLowerInvariant();
                if (tl.Contains(labelLow)) return tipo;
            }

            if (labelLow == "passa")
                return tipos.FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Resets all four tabs to the nav text color with no border, and hides all four card
        /// stacks. Only then is the tab matching the name highlighted with the theme's active-tab
        /// brushes. An unknown name leaves every stack hidden.
        /// </summary>
        private void _TrocarMetodo(string metodo)
        {
            // Reset all sub-abas
            foreach (var btn in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                if (btn != null)
                {
                    btn.Background = WpfBrushes.Transparent;
                    btn.BorderBrush = WpfBrushes.Transparent;
                    if (btn.Child is TextBlock tb)
                        tb.Foreground = ArtemisTheme.NavTextoBrush;
                }
            }

            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte != null) _stackCorte.Visibility = Visibility.Collapsed;
            if (_stackElevacao != null) _stackElevacao.Visibility = Visibility.Collapsed;
            if (_stackVista3D != null) _stackVista3D.Visibility = Visibility.Collapsed;

            // Ativa a sub-aba selecionada
            Border btnAtivo = null;
            StackPanel stackAtivo = null;
            // These names are tab names; "PlantaBaixa" shows the stack filled under the prefix
            // "Planta".
            switch (metodo)
            {
                case "PlantaBaixa": btnAtivo = _btnPlantaBaixa; stackAtivo = _stackPlantaBaixa; break;
                case "Corte": btnAtivo = _btnCorte; stackAtivo = _stackCorte; break;
                case "Elevacao": btnAtivo = _btnElevacao; stackAtivo = _stackElevacao; break;
                case "Vista3D": btnAtivo = _btnVista3D; stackAtivo = _stackVista3D; break;
            }

            if (btnAtivo != null)
            {
                btnAtivo.Background = ArtemisTheme.TabAtivoFundoBrush;
                btnAtivo.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (btnAtivo.Child is TextBlock tb)
                    tb.Foreground = ArtemisTheme.TextoTituloBrush;
            }

            if (stackAtivo != null) stackAtivo.Visibility = Visibility.Visible;
        }

        // ═══════════════════════════════════════════════════════
        // PREVIEW DA TAG
        // ═══════════════════════════════════════════════════════
        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the preview bitmap for the type chosen in the preview combo. Each exit returns
            // quietly and leaves the current image in place.
            if (_famSelecionada == null) return;

            var nomeTipo = _cmbPreviewTipo?.SelectedItem?.ToString();
            if (nomeTipo == null) return;
            if (_imgPreview == null) return;

            // The placeholder resolves to the family's first symbol, so resetting the combo to
            // index 0 previews that symbol.
            var symbolId = _ResolverSymbolId(_famSelecionada, nomeTipo);
            if (symbolId == null) return;

            // A cache hit skips opening the family. The key matches the prefix that
            // _InvalidarCacheFamilia removes.
            string cacheKey = _famSelecionada.Nome + "|" + symbolId.ValorId().ToString();
            if (_previewCache.TryGetValue(cacheKey, out var cached))
            {
                _imgPreview.Source = cached;
                return;
            }

            try
            {
                // The open document and view are passed by ref so the action can reuse or replace
                // them. A null bitmap is not cached, and any exception is swallowed.
                var bmp = GerarPreviewAction.Execute(
                    _doc, _famSelecionada, ref _familyDocAberto,
                    ref _viewPreviewAberta, symbolId);
                if (bmp != null)
                {
                    _previewCache[cacheKey] = bmp;
                    _imgPreview.Source = bmp;
                    if (_familyDocAberto != null && !_familyDocCache.ContainsKey(_famSelecionada.Nome))
                        _familyDocCache[_famSelecionada.Nome]
                            = Tuple.Create(_familyDocAberto, _viewPreviewAberta);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds a symbol by comparing each sibling symbol's SYMBOL_NAME_PARAM string with the type
        /// name. Returns null when the base symbol or its family is missing, when no name matches,
        /// or when the lookup throws.
        /// </summary>
        private ElementId _ResolverSymbolId(FamiliaInfo fam, string nomeTipo)
        {
            if (fam == null) return null;
            if (string.IsNullOrEmpty(nomeTipo) || nomeTipo == "-- Nenhum --")
                return fam.PrimeiroSimboloId;
            try
            {
                var baseSym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                if (baseSym?.Family == null) return null;
                foreach (var sid in baseSym.Family.GetFamilySymbolIds())
                {
                    if (_doc.GetElement(sid) is FamilySymbol sym
                        && sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() == nomeTipo)
                        return sid;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Despite its name, this refreshes the whole page for the selected family: empty-state
        /// visibility, preview labels and combo, the mapping header and info text, every row's
        /// combos and prefix, and the open family document.
        /// </summary>
        private void _RefreshMapeamento()
        {
            bool temFam = _famSelecionada != null;

            if (_lblPreviewVazio != null)
                _lblPreviewVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null)
                _panelPreviewTag.Visibility = temFam ? Visibility.Visible : Visibility.Collapsed;
            if (_lblMapeamentoVazio != null)
                _lblMapeamentoVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento != null)
                _panelMapeamento.Visibility = temFam ? Visibility.Visible : Visibility.Collapsed;

            // With no family selected, only labels are reset; the mapping combos keep their items
            // but their panel is hidden.
            if (!temFam)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                if (_lblMapeamentoHeader != null)
                    _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
                return;
            }

            // Preview da tag
            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                // The image is cleared first. Setting the preview combo to index 0 just below
                // raises _OnPreviewTipoChanged, which loads the first symbol's bitmap.
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada.Nome;
                _lblTagTipo.Text = $"Tipos disponiveis: {_famSelecionada.Tipos.Count}";
                if (_cmbPreviewTipo != null)
                {
                    _cmbPreviewTipo.Items.Clear();
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (var t in _famSelecionada.Tipos)
                        _cmbPreviewTipo.Items.Add(t);
                    _cmbPreviewTipo.SelectedIndex = 0;
                }
            }

            if (_lblMapeamentoHeader != null)
                _lblMapeamentoHeader.Text = $"Mapeamento: {_famSelecionada.Nome}";
            if (_lblInfo != null)
                _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponivel(is).";

            // Repopular itens dos combos
            var famsTag = _ColetarFamiliasTagColuna(_famSelecionada.Nome);
            _suprimirEventosCombo = true;
            try
            {
                foreach (var kv in _cmbFamiliaPorItem)
                {
                    string item = kv.Key;
                    var cmbFam = kv.Value;
                    cmbFam.Items.Clear();
                    foreach (var f in famsTag) cmbFam.Items.Add(f);

                    // The saved family name is restored when it is still listed. Otherwise index 0
                    // is used, which is the selected family because of the ordering in
                    // _ColetarFamiliasTagColuna.
                    string famKey = item + "|__familia__";
                    _selsTodas.TryGetValue(famKey, out string savedFamNome);
                    int idx = 0;
                    if (!string.IsNullOrEmpty(savedFamNome))
                    {
                        for (int i = 0; i < cmbFam.Items.Count; i++)
                        {
                            if ((cmbFam.Items[i] as FamiliaInfo)?.Nome == savedFamNome)
                            {
                                idx = i;
                                break;
                            }
                        }
                    }
                    cmbFam.SelectedIndex = idx;
                    cmbFam.IsEnabled = cmbFam.Items.Count > 0;
                }
            }
            finally
            {
                _suprimirEventosCombo = false;
            }

            // Runs outside the suppression block because _RepopularCombosSentido sets and clears
            // the flag itself. ToList copies the keys before the loop.
            foreach (var item in _cmbFamiliaPorItem.Keys.ToList())
                _RepopularCombosSentido(item);

            _suprimirEventosCombo = true;
            try
            {
                foreach (var kv in _txtNomenclaturaPorItem)
                {
                    string itemKey = kv.Key;
                    var txtNom = kv.Value;
                    string nomKey = itemKey + "|__nomenclatura__";
                    _selsTodas.TryGetValue(nomKey, out string savedNom);
                    // A saved prefix that is empty or only whitespace is replaced by the
                    // suggestion, so "Esgoto" shows "ESG" until the user types something else.
                    txtNom.Text = !string.IsNullOrWhiteSpace(savedNom)
                        ? savedNom
                        : _SugerirNomenclatura(itemKey);
                }
            }
            finally
            {
                _suprimirEventosCombo = false;
            }

            // Preview
            if (temFam && _famSelecionada.PrimeiroSimboloId != null)
            {
                try
                {
                    if (_doc.GetElement(_famSelecionada.PrimeiroSimboloId) is FamilySymbol fs)
                    {
                        // Opens the family with EditFamily only when no document came from the
                        // cache. It keeps the first non-template view that can be printed, and
                        // swallows any error, leaving the references as they were.
                        if (_familyDocAberto == null)
                        {
                            _familyDocAberto = _doc.EditFamily(fs.Family);
                            if (_familyDocAberto != null)
                                _viewPreviewAberta = new FilteredElementCollector(_familyDocAberto)
                                    .OfClass(typeof(View)).Cast<View>()
                                    .FirstOrDefault(v => !v.IsTemplate && v.CanBePrinted);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Only recomputes the mapping output. When no family is selected, the previous value is
        /// left as it is.
        /// </summary>
        private void _RefreshPrevia()
        {
            if (_famSelecionada != null)
            {
                var disciplinas = _cmbDisc.Keys.ToArray();
                TiposPorDisciplina = ColetarMapeamentoAction.Execute(disciplinas, _cmbDisc);
            }
        }

        /// <summary>
        /// Closes the cached document without saving and forgets it, then removes that family's
        /// bitmaps. The "|" in the prefix keeps "Tag A" from also removing "Tag AB|4321".
        /// </summary>
        private void _InvalidarCacheFamilia(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return;
            if (_familyDocCache.TryGetValue(nome, out var cached))
            {
                try { cached.Item1?.Close(false); }
                catch { }
                _familyDocCache.Remove(nome);
            }
            // The keys are copied with ToList before removing, because changing the dictionary
            // while enumerating its Keys would throw.
            string prefix = nome + "|";
            foreach (var k in _previewCache.Keys.Where(k => k.StartsWith(prefix)).ToList())
                _previewCache.Remove(k);
        }

        /// <summary>
        /// Called when the window closes. Every cached document is closed without saving, and a
        /// failure on one does not stop the rest.
        /// </summary>
        private void _LimparCacheDocs()
        {
            foreach (var kv in _familyDocCache)
                try { kv.Value.Item1?.Close(false); } catch { }
            _familyDocCache.Clear();
            _previewCache.Clear();
            _familyDocAberto = null;
            _viewPreviewAberta = null;
        }

        /// <summary>
        /// Searches depth-first through the logical tree and returns the first element of type T
        /// with that Name, or null.
        /// </summary>
        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
            => _FindInTree<T>(parent, name);

        private static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                // GetChildren can yield plain objects such as strings, so only DependencyObject
                // children are searched further.
                if (child is T fe && fe.Name == name) return fe;
                if (child is DependencyObject dep)
                {
                    var found = _FindInTree<T>(dep, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        // ═══════════════════════════════════════════════════════
        // PERSISTENCIA
        // ═══════════════════════════════════════════════════════
        public void SalvarMetodos()
        {
            // Rewrites the preferences file: every line except those starting with
            // "metodo_coluna_" is kept, then one line per prefix is added, such as
            // "metodo_coluna_Planta=Coluna,Linha". Lines written by SalvarDisciplinas are
            // preserved.
            string caminho = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            var linhas = new List<string>();
            if (System.IO.File.Exists(caminho))
            {
                foreach (var l in System.IO.File.ReadAllLines(caminho))
                    if (!l.StartsWith("metodo_coluna_"))
                        linhas.Add(l);
            }
            // An empty set is written as "metodo_coluna_Planta=". CarregarMetodos reads that back
            // as empty and replaces it with all five defaults.
            foreach (var kvp in _metodosSelecionados)
            {
                string chave = "metodo_coluna_" + kvp.Key;
                string valor = string.Join(",", kvp.Value);
                linhas.Add(chave + "=" + valor);
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(caminho));
            System.IO.File.WriteAllLines(caminho, linhas);
        }

        /// <summary>
        /// Fills _metodosSelecionados from "metodo_coluna_" lines. A later line for the same prefix
        /// replaces an earlier one, because the set is cleared first.
        /// </summary>
        public void CarregarMetodos()
        {
            string caminho = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

            if (System.IO.File.Exists(caminho))
            {
                foreach (var linha in System.IO.File.ReadAllLines(caminho))
                {
                    // The prefix is the text between "metodo_coluna_" and the first "=". The value
                    // is split on commas, trimmed, and blank names are dropped.
                    if (linha.StartsWith("metodo_coluna_") && linha.Contains("="))
                    {
                        int idx = linha.IndexOf('=');
                        string chave = linha.Substring(0, idx);
                        string valor = linha.Substring(idx + 1);
                        string prefixo = chave.Substring("metodo_coluna_".Length);

                        if (!_metodosSelecionados.ContainsKey(prefixo))
                            _metodosSelecionados[prefixo] = new HashSet<string>();
                        else
                            _metodosSelecionados[prefixo].Clear();

                        if (!string.IsNullOrEmpty(valor))
                        {
                            foreach (var nome in valor.Split(','))
                                if (!string.IsNullOrEmpty(nome.Trim()))
                                    _metodosSelecionados[prefixo].Add(nome.Trim());
                        }
                    }
                }
            }

            // Defaults como multi-select em cada sub-aba
            var defaults = new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            // Any of the four prefixes that is missing or empty gets all five methods, so a tab
            // never opens with nothing selected.
            foreach (var prefixo in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
            {
                if (!_metodosSelecionados.ContainsKey(prefixo) || _metodosSelecionados[prefixo].Count == 0)
                    _metodosSelecionados[prefixo] = new HashSet<string>(defaults);
            }
        }

        // ─── Persistencia de familia + disciplinas ─────────────
        private static string _CfgPath
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

        /// <summary>
        /// "selfam_coluna" holds the selected family name; "seldisc_coluna_" starts the mode line
        /// and one line per _selsTodas key.
        /// </summary>
        private string _famKey => _cfgPrefix.Replace("metodo_", "selfam_");
        private string _discKey => _cfgPrefix.Replace("metodo_", "seldisc_");

        /// <summary>
        /// Rewrites the shared preferences file. It keeps all lines except the family line and
        /// those starting with the "seldisc_coluna_" prefix, then adds the family, the mode and
        /// every entry in _selsTodas. A trace of the call and its outcome is appended to
        /// debug_salvar.txt in the same folder.
        /// </summary>
        public void SalvarDisciplinas()
        {
            string debugPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "debug_salvar.txt");
            try
            {
                string cfgPath = _CfgPath;
                System.IO.File.AppendAllText(debugPath,
                    $"SalvarDisc: famKey={_famKey} discKey={_discKey} famSel={_famSelecionada?.Nome ?? "NULL"} path={cfgPath}\n");
                var linhas = new List<string>();
                if (System.IO.File.Exists(cfgPath))
                {
                    // The "=" in the family check keeps, for example, a line for a similar longer
                    // key from being dropped by the prefix test.
                    foreach (var l in System.IO.File.ReadAllLines(cfgPath))
                        if (!l.StartsWith(_famKey + "=") && !l.StartsWith(_discKey + "_"))
                            linhas.Add(l);
                }
                if (_famSelecionada != null)
                    linhas.Add(_famKey + "=" + _famSelecionada.Nome);
                linhas.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));
                // Captures first so the values on screen are included. Every key in _selsTodas is
                // then written, including rows of the mode not currently shown, giving lines such
                // as "seldisc_coluna_AF|Sobe=Tag AF Sobe".
                _CapturarSelsAtuais();
                foreach (var kv in _selsTodas)
                    linhas.Add(_discKey + "_" + kv.Key + "=" + kv.Value);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
                System.IO.File.WriteAllLines(cfgPath, linhas);
                System.IO.File.AppendAllText(debugPath, $"SalvarDisc: escreveu {linhas.Count} linhas OK\n");
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(debugPath, "SalvarDisc ERRO: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Reads back what SalvarDisciplinas wrote. If the file is missing, the method returns
        /// before clearing anything. The key is the text between "seldisc_coluna_" and the first
        /// "=".
        /// </summary>
        public void CarregarDisciplinas()
        {
            string path = _CfgPath;
            if (!System.IO.File.Exists(path)) return;
            _famSalvaCfg = null;
            _discSalvasCfg.Clear();
            _selsTodas.Clear();
            foreach (var l in System.IO.File.ReadAllLines(path))
            {
                if (l.StartsWith(_famKey + "="))
                    _famSalvaCfg = l.Substring((_famKey + "=").Length);
                else if (l.StartsWith(_discKey + "_") && l.Contains("="))
                {
                    int idx = l.IndexOf('=');
                    string key = l.Substring((_discKey + "_").Length, idx - (_discKey + "_").Length);
                    string val = l.Substring(idx + 1);
                    // "modo" goes to _discSalvasCfg under "__modo__"; every other key goes
                    // straight into _selsTodas, ready for _AplicarSelsEm and _RefreshMapeamento.
                    if (key == "modo") _discSalvasCfg["__modo__"] = val;
                    else _selsTodas[key] = val;
                }
            }
        }

        /// <summary>
        /// Looks the saved name up among the list's strings. A family that was renamed or no longer
        /// passes the category filter is simply not selected.
        /// </summary>
        private void _AplicarFamiliaSalva()
        {
            if (string.IsNullOrEmpty(_famSalvaCfg) || _lstFamilias == null) return;
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
            {
                if (_lstFamilias.Items[i]?.ToString() == _famSalvaCfg)
                {
                    _lstFamilias.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Any saved mode other than "familia", or no saved mode at all, means system mode.
        /// </summary>
        private void _AplicarDisciplinasSalvas()
        {
            bool modoSistema = true;
            if (_discSalvasCfg.TryGetValue("__modo__", out string modo))
                modoSistema = modo != "familia";
            _SetOrganizacao(modoSistema, capturarAntes: false);
        }

        // ═══════════════════════════════════════════════════════
        // ESTADO INTERNO
        // ═══════════════════════════════════════════════════════
        private static readonly string[] DISCIPLINAS = { "Ventilacao", "Pluvial", "Esgoto", "Agua Quente", "Agua Fria" };
        /// <summary>
        /// The order sets the row order under each item, and each name is lowercased to match type
        /// names in _AutoMapearTipo.
        /// </summary>
        private static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };

        /// <summary>
        /// Values that outlive row rebuilds and family switches. They are keyed "item|Sentido",
        /// "item|__familia__" or "item|__nomenclatura__", and an empty string means nothing was
        /// chosen.
        /// </summary>
        private readonly Dictionary<string, string> _selsTodas = new();
        /// <summary>
        /// Maps "item|Sentido" to its combo. It is rebuilt by _ConstruirCombosMapeamento, and its
        /// keys are what the mapping output is built from.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _cmbDisc = new();
        /// <summary>
        /// Maps the row item to its family combo, whose items are FamiliaInfo objects.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _cmbFamiliaPorItem = new();
        /// <summary>
        /// Maps the row item to its prefix text box.
        /// </summary>
        private readonly Dictionary<string, TextBox> _txtNomenclaturaPorItem = new();

        /// <summary>
        /// True selects piping system names as row items; false selects pipe type names.
        /// </summary>
        private bool _orgModoSistema = true;
        private List<string> _sistemasProjeto = new();
        private List<string> _familiasTuboProjeto = new();
        /// <summary>
        /// Keyed "Planta", "Corte", "Elevacao" and "Vista3D"; each set holds the names of the
        /// method cards switched on.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new();

        /// <summary>
        /// Only ever holds "__modo__", read by _AplicarDisciplinasSalvas.
        /// </summary>
        private Dictionary<string, string> _discSalvasCfg = new();
        private string _famSalvaCfg = null;

        // ─── Helpers de classificacao ──
        private static readonly (string, string[])[] _sugestaoNomenclatura = {
            ("REC", new[] { "recalque" }),
            ("RE",  new[] { "recirc" }),
            ("AQ",  new[] { "quente" }),
            ("GOR", new[] { "gordura" }),
            ("ESP", new[] { "espuma" }),
            ("ESG", new[] { "esgoto", "sanit" }),
            ("PLU", new[] { "pluvial", "agp", "chuva" }),
            ("CV",  new[] { "ventila", "ventilac" }),
            ("IC",  new[] { "incend", "hidrante", "sprinkler" }),
            ("IR",  new[] { "irriga" }),
            ("GER", new[] { "bypass", "by-pass", "by pass", "misto", "geral" }),
            ("AF",  new[] { "fria", "agua", "af" }),
        };

        /// <summary>
        /// Drives _InferirDisciplinaDoItem. Order matters because the first matching entry wins,
        /// and "Agua Fria" is last so its short keywords are tried only after every other entry.
        /// </summary>
        private static readonly (string, string[])[] _classificadorItem = {
            ("Agua Quente",  new[] { "quente", "recirc", "aq" }),
            ("Gordura",      new[] { "gordura" }),
            ("Espuma",       new[] { "espuma" }),
            ("Esgoto",       new[] { "esgoto", "sanit" }),
            ("Pluvial",      new[] { "pluvial", "agp", "chuva" }),
            ("Ventilacao",   new[] { "ventila", "ventilac" }),
            ("Incendio",     new[] { "incend", "hidrante", "sprinkler" }),
            ("Irrigacao",    new[] { "irriga" }),
            ("Generica",     new[] { "bypass", "by-pass", "by pass", "misto", "geral", "generic" }),
            ("Agua Fria",    new[] { "fria", "agua", "af" }),
        };

        /// <summary>
        /// Keywords searched for inside lowercased type names for each discipline. Every discipline
        /// that _classificadorItem can return has an entry, so _BuscarTipoPorDisciplinaESentido
        /// does not give up early for any of them.
        /// </summary>
        private static readonly Dictionary<string, string[]> _keywordsNoTipo = new()
        {
            { "Agua Fria",     new[] { "agua fria", "fria",   "af" } },
            { "Agua Quente",   new[] { "agua quente", "quente", "aq" } },
            { "Esgoto",        new[] { "esgoto", "sanit",  "eg" } },
            { "Pluvial",       new[] { "pluvial", "pl",     "agp", "chuva" } },
            { "Ventilacao",    new[] { "ventila", "cv",     "vent" } },
            { "Gordura",       new[] { "gordura", "ge" } },
            { "Espuma",        new[] { "espuma" } },
            { "Incendio",      new[] { "incend",  "hidrante", "sprinkler", "ic" } },
            { "Irrigacao",     new[] { "irriga",  "ir" } },
            { "Generica",      new[] { "generic", "geral",  "misto" } },
        };
    }
}
