/*
 * Builds a WPF page for choosing pipe tag families in a Revit document, from XAML strings put
 * together at runtime, with an Esgoto and a Hidráulica tab. Each tab holds three variant blocks
 * (comprida, média, compacta) and a panel of detailing-method cards for each view kind. The
 * constructor collects the families, loads the saved method choices and the saved family/type
 * choices from a per-user config file, and then builds the UI. The build finds controls by name,
 * stores them in per-discipline and per-variant state objects, fills the family lists and
 * reapplies the saved selections. Toolbar actions act on the active block and then resync all six
 * lists against the shared family list. The Salvar methods write state back to the same file, and
 * each keeps the lines owned by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Actions;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>
    /// Página "Tag de Tubo" — gestão das famílias de tag para tubos,
    /// separadas por disciplina (Esgoto / Hidráulica).
    ///
    /// Estrutura visual:
    ///   ┌───────────────────────────────────────────────────────────┐
    ///   │ Toolbar compartilhada — Importar/Copiar/Renomear/Excluir   │
    ///   ├───────────────────────────────────────────┬────────────────┤
    ///   │ Comprida (lista + tipos + preview)        │ Método de      │
    ///   ├───────────────────────────────────────────│ Detalhamento   │
    ///   │ Média                                     │ (Planta/Corte/ │
    ///   ├───────────────────────────────────────────│ Elevação/3D)   │
    ///   │ Compacta                                  │                │
    ///   └───────────────────────────────────────────┴────────────────┘
    /// </summary>
    public class TagTuboPage : ITagPage
    {
        /// <summary>
        /// Revit document passed to every family action and used to resolve symbols for list
        /// filtering and previews.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Owner window handed to the actions that open dialogs (Importar, Copiar, Renomear).
        /// </summary>
        private readonly System.Windows.Window _window;
        /// <summary>
        /// Root element built by _Build; GetContent returns it, and it is null until the
        /// constructor finishes.
        /// </summary>
        private UIElement _root;
        /// <summary>
        /// Shared family list for all six variant blocks; the toolbar actions receive it by ref and
        /// may replace it, so every lookup reads the field again instead of caching it.
        /// </summary>
        private List<FamiliaInfo> _familias;

        /// <summary>
        /// Category passed to the family actions and used by _ResyncListasFamilias to keep only
        /// pipe-tag families in the lists.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PipeTags;

        // ── disciplinas: Esgoto e Hidráulica, cada uma com 3 variantes + métodos ──
        private DisciplinaState _stEsgoto;
        /// <summary>
        /// Two fixed discipline states, created in the constructor; every per-discipline lookup
        /// picks one of these two.
        /// </summary>
        private DisciplinaState _stHidr;

        /// <summary>Uma variante (Comprida/Média/Compacta) de uma disciplina.</summary>
        private class VariantState
        {
            /// <summary>
            /// Key doubles as the value stored in _blocoAtivo and passed to _SetBlocoAtivo; Titulo
            /// is kept for display.
            /// </summary>
            public string Key;       // "comprida" | "media" | "compacta"
            public string Titulo;    // "COMPRIDA" | "MEDIA" | "COMPACTA"
            /// <summary>
            /// Family chosen in this block's list, resolved by name from _familias; null when
            /// nothing is selected.
            /// </summary>
            public FamiliaInfo FamSel;
            public ListBox LstFam;
            public Image ImgPreview;
            public TextBlock LblNome;
            public TextBlock LblTipos;
            public StackPanel StackTipos;
            /// <summary>
            /// Names of the checked types; the type checkboxes add and remove names here, and
            /// SalvarDisciplinas persists the set joined with '|'.
            /// </summary>
            public HashSet<string> TiposMarcados = new HashSet<string>();
            public Border BlocoRoot;
            public Border ToggleBorder;
            /// <summary>
            /// Flipped by the header toggle; when false the body is dimmed and stops taking mouse
            /// input.
            /// </summary>
            public bool Habilitado = true;
            public UIElement BodyGrid;
            /// <summary>
            /// Family document and preview view kept open by GerarPreviewAction through ref
            /// parameters; FecharFamiliaAberta is called on them before the selection changes.
            /// </summary>
            public Document FamilyDocAberto;
            public View ViewPreviewAberta;

            // seleção salva pelo usuário (vinda do .cfg ao abrir a página)
            public string SalvoFamilia;
            /// <summary>
            /// Saved type names, filled by CarregarDisciplinas and applied once by
            /// _AplicarSelecoesSalvas.
            /// </summary>
            public List<string> SalvoTipos = new List<string>();
        }

        /// <summary>Estado de uma disciplina (Esgoto ou Hidráulica).</summary>
        private class DisciplinaState
        {
            /// <summary>
            /// Key is both the suffix of the config keys (e.g. tag_tubo_media_tipos_hidr) and the
            /// value matched by GetMetodosSelecionados.
            /// </summary>
            public string Key;       // "esgoto" | "hidr"
            public string Label;     // "Esgoto" | "Hidraulica"
            public VariantState VComprida;
            public VariantState VMedia;
            public VariantState VCompacta;
            /// <summary>
            /// Maps a view prefix ("Planta", "Corte", "Elevacao", "Vista3D") to the set of method
            /// names switched on; CarregarMetodos leaves every prefix with a non-empty set.
            /// </summary>
            public Dictionary<string, HashSet<string>> Metodos = new Dictionary<string, HashSet<string>>();
            /// <summary>
            /// Sub-tab name, which differs from the Metodos key for plan ("PlantaBaixa" against
            /// "Planta"); _TrocarMetodo switches on this spelling.
            /// </summary>
            public string MetodoVistaAtiva = "PlantaBaixa";
            public Border BtnPlantaBaixa, BtnCorte, BtnElevacao, BtnVista3D;
            public StackPanel StackPlantaBaixa, StackCorte, StackElevacao, StackVista3D;
        }

        // ── referências da toolbar compartilhada ──
        private Button _btnImportar, _btnCopiar, _btnRenomear, _btnExcluir;
        /// <summary>
        /// Tab index 0 is Esgoto and index 1 is Hidráulica; the selection handler maps the index to
        /// _discAtiva.
        /// </summary>
        private TabControl _tabDisciplinas;

        // ── estado da disciplina ativa ──
        private string _discAtiva = "esgoto";   // "esgoto" | "hidr"
        /// <summary>
        /// Holds a variant key only; together with _discAtiva it picks one of the six blocks, so
        /// changing tab keeps the same variant active in the other discipline.
        /// </summary>
        private string _blocoAtivo = "comprida"; // "comprida" | "media" | "compacta"

        // ── label "DISCIPLINA | BLOCO" — atualizado ao mudar bloco ou disciplina
        private Action _atualizarLabelBloco;
        // true enquanto as listas são repopuladas (ignora SelectionChanged)
        private bool _resyncando;
        /// <summary>
        /// Prefix of the method lines in the config file, e.g.
        /// metodo_tubo_Planta_esgoto=Coluna,Linha.
        /// </summary>
        private const string _cfgPrefix = "metodo_tubo";
        // chaves por disciplina (tag_tubo_comprida_familia_esgoto, etc.)
        private const string _keyCompridaFamilia = "tag_tubo_comprida_familia";
        /// <summary>
        /// Base keys without a discipline; _K appends "_esgoto" or "_hidr", and the bare form is
        /// read only as a legacy value during migration.
        /// </summary>
        private const string _keyCompridaTipos = "tag_tubo_comprida_tipos";
        private const string _keyMediaFamilia = "tag_tubo_media_familia";
        private const string _keyMediaTipos = "tag_tubo_media_tipos";
        private const string _keyCompactaFamilia = "tag_tubo_compacta_familia";
        private const string _keyCompactaTipos = "tag_tubo_compacta_tipos";
        // chaves legadas — das 3 tags opcionais antigas (comprida/media/compacta)
        private static readonly string[] _chavesLegadas = new[]
        {
            "tag_tubo_comprida", "tag_tubo_media", "tag_tubo_compacta",
            _keyCompridaFamilia, _keyCompridaTipos,
            _keyMediaFamilia, _keyMediaTipos,
            _keyCompactaFamilia, _keyCompactaTipos,
            "selfam_tubo", "seldisc_tubo", "seldiscmed_tubo", "seldisccmp_tubo"
        };

        /// <summary>
        /// Name of the first selected family of the active discipline, refreshed by
        /// _PropagarFamiliaSelecionada.
        /// </summary>
        public string FamiliaSelecionada { get; private set; }
        /// <summary>
        /// Reset to null on every call of _PropagarFamiliaSelecionada.
        /// </summary>
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        // ── helper: chave de config por variante + disciplina ──
        private static string _K(string baseKey, string disc) => baseKey + "_" + disc;

        /// <summary>
        /// Order matters: methods and saved family choices are loaded before _Build, because _Build
        /// draws the method cards from Metodos and, as its last step, applies the saved selections.
        /// </summary>
        public TagTuboPage(Document doc, System.Windows.Window window)
        {
            _doc = doc;
            _window = window;
            // Collects the document's families once; later changes come back through the ref
            // parameter of the toolbar actions.
            _familias = ColetarFamiliasAction.Execute(doc);
            _stEsgoto = new DisciplinaState
            {
                Key = "esgoto", Label = "Esgoto",
                VComprida = new VariantState { Key = "comprida", Titulo = "COMPRIDA" },
                VMedia = new VariantState { Key = "media", Titulo = "MEDIA" },
                VCompacta = new VariantState { Key = "compacta", Titulo = "COMPACTA" }
            };
            _stHidr = new DisciplinaState
            {
                Key = "hidr", Label = "Hidraulica",
                VComprida = new VariantState { Key = "comprida", Titulo = "COMPRIDA" },
                VMedia = new VariantState { Key = "media", Titulo = "MEDIA" },
                VCompacta = new VariantState { Key = "compacta", Titulo = "COMPACTA" }
            };
            // Loads before the cards are drawn; otherwise _PreencherCardsMetodo would create empty
            // sets and draw every card unselected.
            CarregarMetodos();
            CarregarDisciplinas();
            _Build();
        }

        /// <summary>
        /// Returns the root built in the constructor; the same instance is returned on every call.
        /// </summary>
        public UIElement GetContent() => _root;

        // ── helpers: disciplina e variante ativas ──

        private DisciplinaState _GetDisc() => _discAtiva == "hidr" ? _stHidr : _stEsgoto;

        /// <summary>
        /// Any key other than "media" or "compacta" falls through to the comprida block.
        /// </summary>
        private VariantState _GetV(DisciplinaState st, string key)
            => key == "media" ? st.VMedia : key == "compacta" ? st.VCompacta : st.VComprida;

        /// <summary>
        /// Block that the toolbar buttons act on: the active discipline combined with the active
        /// variant key.
        /// </summary>
        private VariantState _GetAtivo() => _GetV(_GetDisc(), _blocoAtivo);

        /// <summary>
        /// Fixed order: the three Esgoto blocks, then the three Hidráulica blocks; resync, list
        /// filling and saved-selection loops all follow it.
        /// </summary>
        private IEnumerable<VariantState> _TodasVariantes()
        {
            yield return _stEsgoto.VComprida;
            yield return _stEsgoto.VMedia;
            yield return _stEsgoto.VCompacta;
            yield return _stHidr.VComprida;
            yield return _stHidr.VMedia;
            yield return _stHidr.VCompacta;
        }

        // XamlReader.Load registra x:Name no nameScope do XAML load, não no do pai.
        // Estes helpers percorrem a logical tree manualmente para encontrar elementos.

        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
            => _FindInTree<T>(parent, name);

        /// <summary>
        /// Depth-first search of the logical tree that returns the first element of type T with a
        /// matching Name, or null; because the first match wins, names must be unique across both
        /// tabs.
        /// </summary>
        private static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
            {
                // Elements whose name matches but whose type is not T are skipped and their
                // children are still searched.
                if (child is T fe && fe.Name == name) return fe;
                if (child is DependencyObject d)
                {
                    var found = _FindInTree<T>(d, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        // ══════════════════════════════════════════════════════════════
        //  Construção da UI
        // ══════════════════════════════════════════════════════════════

        // ── monta a página a partir do XAML gerado em runtime
        //    (as 2 abas e os 3 blocos de cada uma vêm de _AbaXaml/_BlocoXaml) ──
        private void _Build()
        {
            // Template for the whole page; the tab bodies are spliced in from _AbaXaml with suffix
            // "Esg" or "Hidr", and the hex colours in it are swapped for theme colours below.
            var xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.RowDefinitions>
        <RowDefinition Height='Auto'/>
        <RowDefinition Height='6'/>
        <RowDefinition Height='*'/>
    </Grid.RowDefinitions>

    <!-- Toolbar compartilhada -->
    <Border Grid.Row='0' Background='#F8F9FB'
            BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='6' Padding='8,6'>
        <StackPanel Orientation='Horizontal' HorizontalAlignment='Left'>
            <Button Name='btnImportarFamilia' Style='{StaticResource BtnPillPrimary}'
                    Padding='12,5' Margin='0,0,8,0'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE109;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                               VerticalAlignment='Center' Margin='0,0,6,0'/>
                    <TextBlock Text='Importar' VerticalAlignment='Center'/>
                </StackPanel>
            </Button>
            <Button Name='btnCopiarFamilia' Content='Copiar'
                    Style='{StaticResource BtnPillOutline}' Padding='10,5' Margin='0,0,6,0'/>
            <Button Name='btnRenomearFamilia' Content='Renomear'
                    Style='{StaticResource BtnPillOutline}' Padding='10,5' Margin='0,0,6,0'/>
            <Button Name='btnExcluirFamilia' Content='Excluir'
                    Style='{StaticResource BtnPillOutline}' Padding='10,5'/>
            <TextBlock Name='lblBlocoAtivo' Margin='16,0,0,0'
                       VerticalAlignment='Center'
                       FontSize='10' Foreground='#6B7280'
                       Text='Esgoto | COMPRIDA'/>
        </StackPanel>
    </Border>

    <!-- TabControl: Esgoto / Hidraulica -->
    <TabControl Grid.Row='2' Name='tabDisciplinas'
                Background='Transparent' BorderThickness='0' Padding='0'>
        <TabItem Header='Esgoto' Name='tabEsgoto'>
" + _AbaXaml("Esg") + @"
        </TabItem>
        <TabItem Header='Hidráulica' Name='tabHidr'>
" + _AbaXaml("Hidr") + @"
        </TabItem>
    </TabControl>
</Grid>";

            // no tema claro entram os hex claros (o dicionário vem em slate escuro);
            // no escuro mantém os hex escuros originais
            bool escuro = ArtemisTheme.IsEscuro;
            // In the light theme each replacement maps a colour to itself (for example "#1E50A0"
            // to "#1E50A0"), so the Replace chain changes nothing before AplicarTema.
            string clAccent = escuro ? "#6FB3FF" : "#1E50A0";
            string clTitulo = escuro ? ArtemisTheme.TextoTituloHex : "#0F1B3D";
            string clTexto = escuro ? ArtemisTheme.NavTextoHex : "#6B7280";
            string clBorda = escuro ? ArtemisTheme.BordaHex : "#E5E8F0";
            string clPrimario = escuro ? "#4A90D9" : "#1464BE";
            string clCard = escuro ? ArtemisTheme.FundoCardHex : "#F8F9FB";
            // The Replace calls also reach ArtemisStyles.ResourcesXaml, because it is concatenated
            // into the string first; only the listed hex values change, and others such as #C0C8DC
            // stay as written.
            var xamlTema = ArtemisStyles.AplicarTema(xaml
                .Replace("#1E50A0", clAccent)
                .Replace("#0F1B3D", clTitulo)
                .Replace("#6B7280", clTexto)
                .Replace("#E5E8F0", clBorda)
                .Replace("#1464BE", clPrimario)
                .Replace("#F8F9FB", clCard));
            // Parses the themed string into live elements; names from x:Name/Name are registered
            // in the loader's own name scope, which is why the lookups below walk the tree with
            // _FindInTree.
            _root = (UIElement)XamlReader.Load(XmlReader.Create(new StringReader(xamlTema)));

            // The template's root element is a Grid, so this cast holds for the string built
            // above.
            var root = _root as Grid;

            // ── toolbar compartilhada ──
            _btnImportar = _FindName<Button>(root, "btnImportarFamilia");
            _btnCopiar = _FindName<Button>(root, "btnCopiarFamilia");
            _btnRenomear = _FindName<Button>(root, "btnRenomearFamilia");
            _btnExcluir = _FindName<Button>(root, "btnExcluirFamilia");
            var lblBlocoAtivo = _FindName<TextBlock>(root, "lblBlocoAtivo");

            _tabDisciplinas = _FindName<TabControl>(root, "tabDisciplinas");

            // Importar → família da categoria de tags de tubo
            if (_btnImportar != null)
                _btnImportar.Click += (s, e) =>
                {
                    var v = _GetAtivo();
                    // The import may replace _familias; the resync that follows repopulates all
                    // six lists, not just the active block.
                    ImportarFamiliaAction.Execute(_doc, _window, ref _familias, v.LstFam, CATEGORIA_FILTRO);
                    _ResyncListasFamilias();
                };

            // Copiar → opera sobre o bloco ativo
            if (_btnCopiar != null)
                _btnCopiar.Click += (s, e) =>
                {
                    var v = _GetAtivo();
                    // Copies the active block's family; a null FamSel is passed through unchanged
                    // to the action.
                    CopiarFamiliaAction.Execute(_doc, _window, v.FamSel, ref _familias, v.LstFam, CATEGORIA_FILTRO);
                    _ResyncListasFamilias();
                };

            // Renomear → opera sobre o bloco ativo
            if (_btnRenomear != null)
                _btnRenomear.Click += (s, e) =>
                {
                    var v = _GetAtivo();
                    _resyncando = true; // a mesma família só muda de nome: mantém tipos marcados (o resync desliga)
                    RenomearFamiliaAction.Execute(_doc, _window, v.FamSel, ref _familias, v.LstFam, CATEGORIA_FILTRO);
                    _ResyncListasFamilias();
                };

            // Excluir → opera sobre o bloco ativo
            if (_btnExcluir != null)
                _btnExcluir.Click += (s, e) =>
                {
                    // Deletes the active block's family, then clears FamSel before the resync, so
                    // that FamSel cannot supply the deleted name as the selection to restore.
                    var v = _GetAtivo();
                    ExcluirFamiliaAction.Execute(_doc, v.FamSel, ref _familias, v.LstFam, CATEGORIA_FILTRO);
                    v.FamSel = null;
                    _RefreshBloco(v);
                    _ResyncListasFamilias();
                };

            // ── label "DISCIPLINA | BLOCO" ──
            _atualizarLabelBloco = () =>
            {
                if (lblBlocoAtivo == null) return;
                // Maps the active variant key to the header label, e.g. disciplina Hidraulica with
                // bloco "media" gives "HIDRAULICA | MEDIA".
                var voz = _blocoAtivo == "media" ? "MEDIA" : _blocoAtivo == "compacta" ? "COMPACTA" : "COMPRIDA";
                var discLabel = _GetDisc().Label.ToUpper();
                lblBlocoAtivo.Text = discLabel + " | " + voz;
            };

            // ── nomes com sufixo por aba (Esg/Hidr) evitam x:Name duplicado ao fazer FindName ──

            // ── conecta cada disciplina: blocos + métodos + sub-tabs ──
            _WireDisciplina(root, _stEsgoto, "Esg");
            // Both disciplines are wired against the same root; the "Esg"/"Hidr" suffixes keep the
            // first-match name lookups from returning the other tab's controls.
            _WireDisciplina(root, _stHidr, "Hidr");

            // ── listener da aba de disciplina ──
            if (_tabDisciplinas != null)
            {
                // Index 0 is set before the handler is attached, so the handler does not run for
                // the initial selection.
                _tabDisciplinas.SelectedIndex = 0;
                _tabDisciplinas.SelectionChanged += (s, e) =>
                {
                    // SelectionChanged is a bubbling routed event, so selections in the ListBoxes
                    // inside the tabs also reach this handler; only changes raised by the
                    // TabControl itself switch the discipline.
                    if (e.OriginalSource != _tabDisciplinas) return;
                    _discAtiva = _tabDisciplinas.SelectedIndex == 1 ? "hidr" : "esgoto";
                    _atualizarLabelBloco?.Invoke();
                    _PropagarFamiliaSelecionada();
                    // Reapplies the current variant key so the border highlight moves to the
                    // matching block of the newly shown discipline.
                    _SetBlocoAtivo(_blocoAtivo);
                };
            }

            // The lists must be filled before _AplicarSelecoesSalvas, which matches saved names
            // against list items; the comprida block starts as the active block.
            _PreencherListasFamilias();
            _SetBlocoAtivo("comprida");
            _AplicarSelecoesSalvas();
            _atualizarLabelBloco?.Invoke();
        }

        // ── gera o XAML de uma aba (a partir do sufixo Esg|Hidr) ──

        private static string _AbaXaml(string sx)
        {
            // Three block cards go in rows 0, 2 and 4, with 6-pixel spacer rows between them; the
            // right column holds the method panel, whose names carry the suffix sx.
            return @"
<Grid Margin='0,6,0,0'>
    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='*' MinWidth='500'/>
        <ColumnDefinition Width='6'/>
        <ColumnDefinition Width='260'/>
    </Grid.ColumnDefinitions>

    <!-- Col 0 — 3 blocos empilhados -->
    <Grid Grid.Column='0'>
        <Grid.RowDefinitions>
            <RowDefinition Height='*'/>
            <RowDefinition Height='6'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='6'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

" + _BlocoXaml("Comprida", "COMPRIDA", sx, 0) + @"
" + _BlocoXaml("Media", "MEDIA", sx, 2) + @"
" + _BlocoXaml("Compacta", "COMPACTA", sx, 4) + @"
    </Grid>

    <!-- Col 2 — Metodo de Detalhamento -->
    <Border Grid.Column='2' Background='White'
            BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='8'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <!-- Header -->
            <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Metodo de Detalhamento' FontSize='13' FontWeight='SemiBold'
                           Foreground='#0F1B3D' VerticalAlignment='Center'/>
            </StackPanel>

            <!-- Separator -->
            <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

            <!-- Sub-tabs + content -->
            <Grid Grid.Row='2'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <Grid Grid.Row='0'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa" + sx + @"' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Planta' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='1' Name='btnCorte" + sx + @"' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Corte' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='2' Name='btnElevacao" + sx + @"' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Elevacao' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='3' Name='btnVista3D" + sx + @"' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Vista 3D' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>

                <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto' Padding='12,8'>
                    <Grid>
                        <StackPanel Name='stackPlantaBaixa" + sx + @"' Visibility='Visible'/>
                        <StackPanel Name='stackCorte" + sx + @"' Visibility='Collapsed'/>
                        <StackPanel Name='stackElevacao" + sx + @"' Visibility='Collapsed'/>
                        <StackPanel Name='stackVista3D" + sx + @"' Visibility='Collapsed'/>
                    </Grid>
                </ScrollViewer>
            </Grid>
        </Grid>
    </Border>
</Grid>";
        }

        // ── gera o XAML de um bloco de variante (card) ──

        private static string _BlocoXaml(string variante, string titulo, string sx, int rowIndex)
        {
            // All names get variante + sx, e.g. "lstFamMediaHidr", so _WireBloco can find each
            // control across the page without collisions; the toggle knob starts right-aligned,
            // matching Habilitado = true.
            return @"
<Border x:Name='bloco" + variante + sx + @"' Grid.Row='" + rowIndex + @"' Background='White'
        BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='8'>
    <Grid>
        <Grid.RowDefinitions>
            <RowDefinition Height='44'/>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Header -->
        <Grid Grid.Row='0' Margin='12,0,12,0'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='Auto'/>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='Auto'/>
            </Grid.ColumnDefinitions>
            <TextBlock Grid.Column='0' Text='&#x22EF;' FontSize='18' Foreground='#C0C8DC'
                       VerticalAlignment='Center' Margin='0,0,10,0'/>
            <TextBlock Grid.Column='1' Text='" + titulo + @"' FontSize='13' FontWeight='SemiBold'
                       Foreground='#0F1B3D' VerticalAlignment='Center'/>
            <StackPanel Grid.Column='2' Orientation='Horizontal' VerticalAlignment='Center'>
                <TextBlock Name='lblHabilitado" + variante + sx + @"' Text='Ativo' FontSize='10'
                           Foreground='#6B7280' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <Border Name='toggle" + variante + sx + @"' Width='38' Height='22' CornerRadius='11'
                        Background='#1464BE' Cursor='Hand'>
                    <Border HorizontalAlignment='Right' Width='18' Height='18'
                            CornerRadius='9' Background='White' Margin='2'/>
                </Border>
            </StackPanel>
        </Grid>

        <!-- Separator -->
        <Border Grid.Row='1' Height='1' Background='#E5E8F0' Margin='12,0,12,0'/>

        <!-- Body -->
        <Grid Grid.Row='2' Name='body" + variante + sx + @"'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='220'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>
            <ListBox Name='lstFam" + variante + sx + @"' Grid.Column='0'
                     BorderThickness='0,0,1,0' BorderBrush='#E5E8F0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>
            <Grid Grid.Column='1' Margin='12,10,12,10'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='110'/>
                </Grid.ColumnDefinitions>
                <Grid Grid.Column='0' Margin='0,0,8,0'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='*'/>
                    </Grid.RowDefinitions>
                    <TextBlock Grid.Row='0' Name='lblNome" + variante + sx + @"' Text='--'
                               FontSize='13' FontWeight='SemiBold' Foreground='#1E50A0'
                               TextWrapping='Wrap' Margin='0,0,0,6'/>
                    <StackPanel Grid.Row='1' Orientation='Horizontal' Margin='0,0,0,6'>
                        <TextBlock Text='Tipos usados:' FontSize='11' Foreground='#6B7280'
                                   VerticalAlignment='Center'/>
                        <TextBlock Name='lblTipos" + variante + sx + @"' Text='0' FontSize='11'
                                   FontWeight='SemiBold' Foreground='#1E50A0'
                                   VerticalAlignment='Center' Margin='4,0,0,0'/>
                    </StackPanel>
                    <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'
                                  HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackTipos" + variante + sx + @"'/>
                    </ScrollViewer>
                </Grid>
                <Border Grid.Column='1' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='4'
                        Background='Transparent' VerticalAlignment='Stretch'>
                    <Image Name='imgPreview" + variante + sx + @"' Stretch='Uniform'
                           HorizontalAlignment='Center' VerticalAlignment='Center'
                           RenderOptions.BitmapScalingMode='HighQuality' Margin='6'/>
                </Border>
            </Grid>
        </Grid>
    </Grid>
</Border>";
        }

        // ══════════════════════════════════════════════════════════════
        //  Wiring — conecta UI → estado após XAML load
        // ══════════════════════════════════════════════════════════════

        /// <summary>Conecta uma disciplina: 3 blocos (header+toggle+lista), métodos e sub-toolbar.
        /// Usa sufixo de disciplina no nome de cada controle (ex: "btnCorte" → "btnCorteEsg").</summary>
        private void _WireDisciplina(Grid root, DisciplinaState st, string sx)
        {
            // ── 3 blocos ──
            _WireBloco(root, st.VComprida, "Comprida", sx);
            // Each block is wired with the capitalised variant name used in the XAML names, while
            // its VariantState keeps the lowercase key.
            _WireBloco(root, st.VMedia, "Media", sx);
            _WireBloco(root, st.VCompacta, "Compacta", sx);

            // ── métodos e sub-toolbar, com sufixo de disciplina ──
            st.BtnPlantaBaixa = _FindName<Border>(root, "btnPlantaBaixa" + sx);
            // A missing control leaves its field null; every later use checks for null.
            st.BtnCorte = _FindName<Border>(root, "btnCorte" + sx);
            st.BtnElevacao = _FindName<Border>(root, "btnElevacao" + sx);
            st.BtnVista3D = _FindName<Border>(root, "btnVista3D" + sx);
            st.StackPlantaBaixa = _FindName<StackPanel>(root, "stackPlantaBaixa" + sx);
            st.StackCorte = _FindName<StackPanel>(root, "stackCorte" + sx);
            st.StackElevacao = _FindName<StackPanel>(root, "stackElevacao" + sx);
            st.StackVista3D = _FindName<StackPanel>(root, "stackVista3D" + sx);

            // Draws the method cards for each view kind from the sets already loaded into
            // st.Metodos.
            _PreencherCardsMetodo(st, st.StackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(st, st.StackCorte, "Corte");
            _PreencherCardsMetodo(st, st.StackElevacao, "Elevacao");
            _PreencherCardsMetodo(st, st.StackVista3D, "Vista3D");

            // A click on a sub-tab header shows that kind's card stack; the XAML starts with
            // Planta visible, which matches MetodoVistaAtiva's default.
            if (st.BtnPlantaBaixa != null) st.BtnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo(st, "PlantaBaixa");
            if (st.BtnCorte != null) st.BtnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo(st, "Corte");
            if (st.BtnElevacao != null) st.BtnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo(st, "Elevacao");
            if (st.BtnVista3D != null) st.BtnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo(st, "Vista3D");
        }

        /// <summary>Conecta um bloco de variante: header, toggle, lista, e refs dos elementos internos.</summary>
        private void _WireBloco(Grid root, VariantState v, string variante, string sx)
        {
            // refs — busca recursiva na logical tree (os controles estão espalhados na aba)
            v.BlocoRoot = _FindName<Border>(root, "bloco" + variante + sx);
            // Found in the same depth-first way as the other controls; lblHab is kept only as a
            // local captured by the toggle handler.
            v.ToggleBorder = _FindName<Border>(root, "toggle" + variante + sx);
            v.BodyGrid = _FindName<Grid>(root, "body" + variante + sx);
            v.LstFam = _FindName<ListBox>(root, "lstFam" + variante + sx);
            v.ImgPreview = _FindName<Image>(root, "imgPreview" + variante + sx);
            v.LblNome = _FindName<TextBlock>(root, "lblNome" + variante + sx);
            v.LblTipos = _FindName<TextBlock>(root, "lblTipos" + variante + sx);
            v.StackTipos = _FindName<StackPanel>(root, "stackTipos" + variante + sx);
            var lblHab = _FindName<TextBlock>(root, "lblHabilitado" + variante + sx);

            // toggle habilitar/desabilitar
            if (v.ToggleBorder != null)
                v.ToggleBorder.MouseLeftButtonDown += (s, e) =>
                {
                    // Each click flips the state, then moves the knob right (on) or left (off),
                    // recolours the track for the current theme and updates the "Ativo"/"Inativo"
                    // label.
                    v.Habilitado = !v.Habilitado;
                    var inner = v.ToggleBorder.Child as Border;
                    if (inner != null)
                        inner.HorizontalAlignment = v.Habilitado
                            ? System.Windows.HorizontalAlignment.Right
                            : System.Windows.HorizontalAlignment.Left;
                    var corToggle = v.Habilitado
                        ? (ArtemisTheme.IsEscuro ? "#4A90D9" : "#1464BE")
                        : (ArtemisTheme.IsEscuro ? ArtemisTheme.BordaHex : "#C0C8DC");
                    // The hex string is parsed at click time, so the track follows the theme in
                    // effect when it is clicked.
                    v.ToggleBorder.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(corToggle));
                    if (lblHab != null) lblHab.Text = v.Habilitado ? "Ativo" : "Inativo";
                    if (v.BodyGrid != null)
                    {
                        // A disabled block shows its body at 40% opacity and stops hit testing, so
                        // its list and type checkboxes cannot be clicked.
                        v.BodyGrid.Opacity = v.Habilitado ? 1.0 : 0.4;
                        v.BodyGrid.IsHitTestVisible = v.Habilitado;
                    }
                };

            // seleção de família na lista
            // SelectionChanged + GotFocus — marca bloco ativo quando o usuário
            // mexe na lista (usa a mesma funcionalidade do clique na barra do card)
            if (v.LstFam != null)
            {
                v.LstFam.SelectionChanged += (s, e) =>
                {
                    // Ignores the events raised while lists are cleared and refilled by
                    // _ResyncListasFamilias, and during a rename.
                    if (_resyncando) return;
                    // Closes the family document kept open for the previous preview before a new
                    // family is picked.
                    EditarFamiliaAction.FecharFamiliaAberta(ref v.FamilyDocAberto, ref v.ViewPreviewAberta);
                    // A cleared list (SelectedIndex -1) gives null, which leaves FamSel null.
                    var nomeSel = v.LstFam.SelectedIndex >= 0 ? v.LstFam.SelectedItem?.ToString() : null;
                    // Resolves by display name and takes the first family with that name in
                    // _familias.
                    v.FamSel = !string.IsNullOrEmpty(nomeSel)
                        ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                        : null;
                    // A newly picked family starts with all of its types checked;
                    // _AplicarSelecoesSalvas narrows this down afterwards for saved choices.
                    v.TiposMarcados.Clear();
                    if (v.FamSel?.Tipos != null)
                        foreach (var t in v.FamSel.Tipos) v.TiposMarcados.Add(t);
                    _RefreshBloco(v);
                    _PropagarFamiliaSelecionada();
                };
                // Focusing or clicking the list makes this block the toolbar target.
                v.LstFam.GotFocus += (s, e) => _SetBlocoAtivo(v.Key);
                v.LstFam.PreviewMouseDown += (s, e) => _SetBlocoAtivo(v.Key);
            }

            // clique no bloco inteiro (header, área fora da lista) ativa o bloco
            if (v.BlocoRoot != null)
                v.BlocoRoot.PreviewMouseDown += (s, e) => _SetBlocoAtivo(v.Key);
        }

        // ── blocos: troca ativa visual + estado ──

        private void _SetBlocoAtivo(string key)
        {
            // Stores only the variant key; the discipline comes from _discAtiva.
            _blocoAtivo = key;
            var disc = _GetDisc();
            foreach (var v in _TodasVariantes())
            {
                if (v.BlocoRoot == null) continue;
                // A block is highlighted only when its key matches and it belongs to the active
                // discipline; e.g. key "media" with Hidráulica active highlights _stHidr.VMedia
                // and not _stEsgoto.VMedia.
                bool ativo = (v.Key == key) &&
                    (disc == _stEsgoto ? (v == _stEsgoto.VComprida || v == _stEsgoto.VMedia || v == _stEsgoto.VCompacta)
                                       : (v == _stHidr.VComprida || v == _stHidr.VMedia || v == _stHidr.VCompacta));
                // The active block gets a 2-pixel primary-colour border and every other block a
                // 1-pixel border.
                v.BlocoRoot.BorderBrush = ativo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
                v.BlocoRoot.BorderThickness = ativo ? new Thickness(2) : new Thickness(1);
            }
            _atualizarLabelBloco?.Invoke();
        }

        // ── listas de família (só tags de tubo entram nas listas) ──

        private void _PreencherListasFamilias()
        {
            // Fills all six lists with the same names, in the order of _familias.
            foreach (var v in _TodasVariantes())
            {
                if (v.LstFam == null) continue;
                v.LstFam.Items.Clear();
                foreach (var f in _familias)
                {
                    // Skips families without a usable first symbol, and keeps only those whose
                    // symbol's category is the pipe-tag category, compared through ValorId.
                    if (f.PrimeiroSimboloId == null || f.PrimeiroSimboloId == ElementId.InvalidElementId) continue;
                    var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                    if (sym?.Category?.Id?.ValorId() != (int)BuiltInCategory.OST_PipeTags) continue;
                    v.LstFam.Items.Add(f.Nome);
                }
            }
        }

        /// <summary>Repopula cada lista preservando a seleção de cada variante.
        /// IMPORTANTE: só mostra pipe tag (OST_PipeTags = -2008047); fitting tag e outras são excluídas.</summary>
        private void _ResyncListasFamilias()
        {
            // Raised for the whole rebuild so that clearing and reselecting lists does not run the
            // SelectionChanged handler; the finally clause lowers it even if a step throws.
            _resyncando = true;
            try
            {
            foreach (var v in _TodasVariantes())
            {
                if (v.LstFam == null) continue;
                // Picks the name to restore: first the family in _familias with the same first
                // symbol id as FamSel, which finds a renamed family under its new name; then the
                // list's current item; then FamSel's old name.
                var selNome = _familias.FirstOrDefault(f => v.FamSel != null && f.PrimeiroSimboloId == v.FamSel.PrimeiroSimboloId)?.Nome
                           ?? v.LstFam.SelectedItem?.ToString() ?? v.FamSel?.Nome;
                // The same category filter as _PreencherListasFamilias, written with
                // CATEGORIA_FILTRO.
                v.LstFam.Items.Clear();
                foreach (var f in _familias)
                {
                    if (f.PrimeiroSimboloId == null || f.PrimeiroSimboloId == ElementId.InvalidElementId) continue;
                    var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                    if (sym?.Category?.Id?.ValorId() != (int)CATEGORIA_FILTRO) continue;
                    v.LstFam.Items.Add(f.Nome);
                }
                if (!string.IsNullOrEmpty(selNome))
                {
                    // Reselects by exact name; if the name is gone the list stays unselected, and
                    // nova below becomes null.
                    for (int i = 0; i < v.LstFam.Items.Count; i++)
                        if (v.LstFam.Items[i]?.ToString() == selNome) { v.LstFam.SelectedIndex = i; break; }
                }
                var nova = v.LstFam.SelectedIndex >= 0
                    ? _familias.FirstOrDefault(f => f.Nome == v.LstFam.SelectedItem?.ToString())
                    : null;
                // Only a change of name touches the block: after a rename FamSel is replaced by
                // the new FamiliaInfo while the checked types are kept; with no selection left the
                // checked types are cleared too.
                if (nova?.Nome != v.FamSel?.Nome)
                {
                    EditarFamiliaAction.FecharFamiliaAberta(ref v.FamilyDocAberto, ref v.ViewPreviewAberta);
                    v.FamSel = nova;
                    if (nova == null) v.TiposMarcados.Clear();
                    _RefreshBloco(v);
                }
            }
            }
            finally { _resyncando = false; }
            // Runs after the flag is lowered, so FamiliaSelecionada reflects the reselected
            // blocks.
            _PropagarFamiliaSelecionada();
        }

        // ── preenchimento de um bloco (nome + tipos + preview) ──

        private void _RefreshBloco(VariantState v)
        {
            // Shows "--" and a count of "0" when no family is chosen; the count is the family's
            // total number of types, not the number checked.
            if (v.LblNome != null) v.LblNome.Text = v.FamSel?.Nome ?? "--";
            if (v.LblTipos != null) v.LblTipos.Text = v.FamSel != null ? v.FamSel.Tipos.Count.ToString() : "0";

            if (v.StackTipos != null)
            {
                // Rebuilds the checkboxes from scratch; each one starts checked when its name is
                // in TiposMarcados and then edits that set directly.
                v.StackTipos.Children.Clear();
                if (v.FamSel?.Tipos != null)
                    foreach (var t in v.FamSel.Tipos)
                    {
                        // Copied into a local for each iteration so each checkbox's handlers
                        // capture their own type name.
                        string tipoNome = t;
                        var cb = new CheckBox { Content = tipoNome, FontSize = 11, Margin = new Thickness(0, 3, 0, 3), IsChecked = v.TiposMarcados.Contains(tipoNome), Foreground = ArtemisTheme.TextoCorpoBrush };
                        cb.SetResourceReference(FrameworkElement.StyleProperty, "ModernCheckBox");
                        cb.Checked += (s, e) => v.TiposMarcados.Add(tipoNome);
                        cb.Unchecked += (s, e) => v.TiposMarcados.Remove(tipoNome);
                        v.StackTipos.Children.Add(cb);
                    }
            }

            if (v.ImgPreview != null)
            {
                // Cleared first, so a failed or empty preview leaves the image blank instead of
                // showing the previous family.
                v.ImgPreview.Source = null;
                if (v.FamSel?.PrimeiroSimboloId != null)
                {
                    try
                    {
                        // GerarPreviewAction receives the block's open family document and view by
                        // ref, so it can keep them open between calls; any exception is swallowed
                        // and the image stays empty.
                        var bmp = GerarPreviewAction.Execute(_doc, v.FamSel,
                            ref v.FamilyDocAberto, ref v.ViewPreviewAberta, v.FamSel.PrimeiroSimboloId);
                        if (bmp != null) v.ImgPreview.Source = bmp;
                    }
                    catch { }
                }
            }
        }

        // ── propaga a 1ª família selecionada da disciplina ativa (preferindo comprida;
        //    cai pra média / compacta) para a propriedade FamiliaSelecionada ──
        private void _PropagarFamiliaSelecionada()
        {
            var disc = _GetDisc();
            // Takes the first non-null name in the order comprida, média, compacta; e.g. with
            // comprida empty and média on family "X", the result is "X", and with all three empty
            // it is null.
            FamiliaSelecionada = disc.VComprida.FamSel?.Nome
                              ?? disc.VMedia.FamSel?.Nome
                              ?? disc.VCompacta.FamSel?.Nome;
            TiposPorDisciplina = null;
        }

        // ══════════════════════════════════════════════════════════════
        //  Preenchimento dinâmico dos cards de métodos
        // ══════════════════════════════════════════════════════════════

        private void _PreencherCardsMetodo(DisciplinaState st, StackPanel stack, string prefixo)
        {
            // Makes sure the prefix has a set, so the click handler and the selection test below
            // can index Metodos without checking.
            if (stack == null) return;
            if (!st.Metodos.ContainsKey(prefixo))
                st.Metodos[prefixo] = new HashSet<string>();

            // Each entry is (method name stored in Metodos, glyph, description, accent colour);
            // the name is what gets saved and matched.
            var methods = new[] {
                ("Coluna",    "⇓",  "Tags uma abaixo da outra em ordem vertical.", "#3A6FCC"),
                ("Linha",     "⇒",  "Tags uma ao lado da outra, alinhadas acima.", "#2A8A50"),
                ("Split",     "⇌",  "Duas colunas, uma em cada lado do grupo.", "#C07010"),
                ("Cascata",   "⇣⇣", "Compacta, alternando altura e distancia.", "#8040A0"),
                ("Escalonado","↗",  "Escada diagonal compacta.", "#5A8A50")
            };

            // Every call rebuilds all five cards from the current set; this is how a click
            // refreshes the look.
            stack.Children.Clear();
            foreach (var m in methods)
            {
                // A selected card uses its accent colour on the border, the icon background, the
                // title and the check box; an unselected card uses theme brushes.
                bool sel = st.Metodos[prefixo].Contains(m.Item1);
                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Background = sel ? ArtemisTheme.IsEscuro ? ArtemisTheme.NavAtivoFundoBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FF")) : ArtemisTheme.FundoCardBrush,
                    BorderBrush = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Item4))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = sel ? new Thickness(2) : new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                var icon = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    Background = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Item4))
                        : ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EAF4")),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = m.Item2, FontSize = 16,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = sel ? Brushes.White : ArtemisTheme.TextoCorpoBrush
                    }
                };
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
                info.Children.Add(new TextBlock
                {
                    Text = m.Item1, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    Foreground = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Item4))
                        : ArtemisTheme.TextoTituloBrush
                });
                info.Children.Add(new TextBlock
                {
                    Text = m.Item3, FontSize = 10,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(info, 1);
                grid.Children.Add(info);

                var check = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                    Background = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Item4))
                        : Brushes.Transparent,
                    BorderBrush = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Item4))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = sel ? Visibility.Visible : Visibility.Hidden
                    }
                };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);

                card.Child = grid;
                // Locals copied for the closure, so each card toggles its own method name in its
                // own discipline and prefix.
                string captNome = m.Item1;
                string captPrefixo = prefixo;
                var captStack = stack;
                DisciplinaState captSt = st;
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    // Toggles membership, e.g. clicking "Linha" while the set is {Coluna, Linha}
                    // leaves {Coluna}; the stack is then redrawn.
                    var set = captSt.Metodos[captPrefixo];
                    if (set.Contains(captNome)) set.Remove(captNome);
                    else set.Add(captNome);
                    _PreencherCardsMetodo(captSt, captStack, captPrefixo);
                };
                stack.Children.Add(card);
            }
        }

        /// <summary>
        /// Uses the discipline of the tab currently shown.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo) => GetMetodosSelecionados(prefixo, _discAtiva);

        /// <summary>
        /// Any disc other than "hidr" reads Esgoto; a known prefix returns the stored set itself,
        /// so changes to it by the caller change the page's state, while an unknown prefix gets a
        /// new empty set that is not stored.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo, string disc)
        {
            var st = disc == "hidr" ? _stHidr : _stEsgoto;
            if (st.Metodos.ContainsKey(prefixo)) return st.Metodos[prefixo];
            return new HashSet<string>();
        }

        private void _TrocarMetodo(DisciplinaState st, string metodo)
        {
            // Records the sub-tab, resets all four headers and hides all four stacks, then
            // highlights and shows only the matching pair.
            st.MetodoVistaAtiva = metodo;

            foreach (var btn in new[] { st.BtnPlantaBaixa, st.BtnCorte, st.BtnElevacao, st.BtnVista3D })
            {
                if (btn == null) continue;
                btn.Background = System.Windows.Media.Brushes.Transparent;
                btn.BorderBrush = System.Windows.Media.Brushes.Transparent;
                if (btn.Child is TextBlock tb)
                    tb.Foreground = ArtemisTheme.NavTextoBrush;
            }
            if (st.StackPlantaBaixa != null) st.StackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (st.StackCorte != null) st.StackCorte.Visibility = Visibility.Collapsed;
            if (st.StackElevacao != null) st.StackElevacao.Visibility = Visibility.Collapsed;
            if (st.StackVista3D != null) st.StackVista3D.Visibility = Visibility.Collapsed;

            Border activeBtn = null;
            StackPanel activeStack = null;
            // An unrecognised name leaves every stack hidden and no header highlighted.
            switch (metodo)
            {
                case "PlantaBaixa": activeBtn = st.BtnPlantaBaixa; activeStack = st.StackPlantaBaixa; break;
                case "Corte": activeBtn = st.BtnCorte; activeStack = st.StackCorte; break;
                case "Elevacao": activeBtn = st.BtnElevacao; activeStack = st.StackElevacao; break;
                case "Vista3D": activeBtn = st.BtnVista3D; activeStack = st.StackVista3D; break;
            }

            if (activeBtn != null)
            {
                activeBtn.Background = ArtemisTheme.TabAtivoFundoBrush;
                activeBtn.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (activeBtn.Child is TextBlock tbA)
                    tbA.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            if (activeStack != null) activeStack.Visibility = Visibility.Visible;
        }

        // ══════════════════════════════════════════════════════════════
        //  Persistência das seleções (carrega/salva em preferencias.cfg)
        // ══════════════════════════════════════════════════════════════
        //
        //  Chaves usadas (por disciplina, sufixo "esgoto" | "hidr"):
        //    tag_tubo_comprida_familia_esgoto / _comprida_tipos_esgoto
        //    tag_tubo_media_familia_esgoto    / _media_tipos_esgoto
        //    tag_tubo_compacta_familia_esgoto / _compacta_tipos_esgoto
        //    tag_tubo_comprida_familia_hidr   / _comprida_tipos_hidr   ...
        //
        //  As chaves antigas (sem disciplina) são lidas no load pra migração
        //  e removidas ao salvar.

        private static string _CfgPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");

        /// <summary>Salva os métodos selecionados por disciplina e prefixo.</summary>
        public void SalvarMetodos()
        {
            // Keeps every line that does not start with "metodo_tubo_", so family selections and
            // other settings in the file survive the rewrite.
            string path = _CfgPath;
            var lines = new List<string>();
            if (File.Exists(path))
            {
                foreach (var l in File.ReadAllLines(path))
                    if (!l.StartsWith(_cfgPrefix + "_")) lines.Add(l);
            }
            foreach (var st in new[] { _stEsgoto, _stHidr })
            {
                foreach (var kv in st.Metodos)
                {
                    // One line per discipline and prefix, e.g. Hidráulica with Corte = {Coluna,
                    // Split} gives "metodo_tubo_Corte_hidr=Coluna,Split" (order comes from the
                    // HashSet).
                    var key = _cfgPrefix + "_" + kv.Key + "_" + st.Key;
                    string val = string.Join(",", kv.Value);
                    lines.Add(key + "=" + val);
                }
            }
            // Creates the Artemis folder under the per-user application data folder if needed,
            // then overwrites the file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        /// <summary>Carrega métodos por disciplina. Sem chave = todos ativos.</summary>
        public void CarregarMetodos()
        {
            string path = _CfgPath;
            if (File.Exists(path))
            {
                // chave = metodo_tubo_{prefixo}_{disc}; disc ∈ {esgoto, hidr} ou legado (sem disc = ambas)
                foreach (var l in File.ReadAllLines(path))
                {
                    // Only lines carrying the method prefix and an '=' are parsed; the key is
                    // split at the first '='.
                    if (l.StartsWith(_cfgPrefix + "_") && l.Contains("="))
                    {
                        int eq = l.IndexOf('=');
                        string keyFull = l.Substring(0, eq);
                        string val = l.Substring(eq + 1);
                        var rest = keyFull.Substring((_cfgPrefix + "_").Length); // "Planta_esgoto" ou "Planta"
                        string prefixo = rest;
                        string discSuffix = null;
                        // The discipline suffix is stripped from the end, e.g. "Planta_esgoto"
                        // gives prefix "Planta" for Esgoto; without a suffix, as in "Corte", the
                        // line applies to both disciplines.
                        if (rest.EndsWith("_esgoto")) { prefixo = rest.Substring(0, rest.Length - "_esgoto".Length); discSuffix = "esgoto"; }
                        else if (rest.EndsWith("_hidr"))  { prefixo = rest.Substring(0, rest.Length - "_hidr".Length);  discSuffix = "hidr"; }
                        DisciplinaState[] destinos = discSuffix == null
                            ? new[] { _stEsgoto, _stHidr }   // preenche ambas (legado sem disciplina)
                            : new[] { discSuffix == "hidr" ? _stHidr : _stEsgoto };
                        foreach (var disc in destinos)
                        {
                            // A later line for the same prefix and discipline replaces the earlier
                            // values instead of merging with them.
                            if (!disc.Metodos.ContainsKey(prefixo)) disc.Metodos[prefixo] = new HashSet<string>();
                            else disc.Metodos[prefixo].Clear();
                            // Values are comma-separated and trimmed, with blanks dropped;
                            // "Coluna, ,Linha" gives {Coluna, Linha}.
                            if (!string.IsNullOrEmpty(val))
                                foreach (var m in val.Split(','))
                                    if (!string.IsNullOrEmpty(m.Trim()))
                                        disc.Metodos[prefixo].Add(m.Trim());
                        }
                    }
                }
            }
            // Se a chave não existe ou ficou vazia, restaura todos os 5 métodos como ativos.
            var gerais = new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            // Any of the four prefixes that is missing or empty, in either discipline, gets all
            // five methods, so a missing file or a value saved as empty both read back as
            // everything switched on.
            foreach (var disc in new[] { _stEsgoto, _stHidr })
                foreach (var prefixo in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
                {
                    if (!disc.Metodos.ContainsKey(prefixo) || disc.Metodos[prefixo].Count == 0)
                        disc.Metodos[prefixo] = new HashSet<string>(gerais);
                }
        }

        /// <summary>Salva as seleções por variante (comprida/média/compacta),
        /// por disciplina (esgoto/hidr).</summary>
        public void SalvarDisciplinas()
        {
            // Drops current and legacy selection keys, keeps every other line, including the
            // method lines, and appends fresh values for both disciplines.
            string path = _CfgPath;
            var lines = new List<string>();
            if (File.Exists(path))
            {
                foreach (var l in File.ReadAllLines(path))
                    if (!_EhChaveDeVariante(l) && !_EhChaveLegada(l)) lines.Add(l);
            }
            foreach (var st in new[] { _stEsgoto, _stHidr })
            {
                // An empty block writes "key=" with nothing after it; on load that gives an empty
                // SalvoFamilia, which _AplicarSelecoesSalvas skips.
                lines.Add(_K(_keyCompridaFamilia, st.Key) + "=" + st.VComprida.FamSel?.Nome);
                // Checked types are joined with '|', which _SplitPipe splits again on load.
                lines.Add(_K(_keyCompridaTipos, st.Key) + "=" + string.Join("|", st.VComprida.TiposMarcados));
                lines.Add(_K(_keyMediaFamilia, st.Key) + "=" + st.VMedia.FamSel?.Nome);
                lines.Add(_K(_keyMediaTipos, st.Key) + "=" + string.Join("|", st.VMedia.TiposMarcados));
                lines.Add(_K(_keyCompactaFamilia, st.Key) + "=" + st.VCompacta.FamSel?.Nome);
                lines.Add(_K(_keyCompactaTipos, st.Key) + "=" + string.Join("|", st.VCompacta.TiposMarcados));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        // ── helpers de chaves ──

        /// <summary>É uma chave de variante de disciplina (qualquer variante/disciplina/tipo)?</summary>
        private static bool _EhChaveDeVariante(string line)
        {
            // Matches the six base keys with each discipline suffix followed by '=', e.g.
            // "tag_tubo_compacta_tipos_hidr=".
            foreach (var disc in new[] { "esgoto", "hidr" })
                if (line.StartsWith(_K(_keyCompridaFamilia, disc) + "=") || line.StartsWith(_K(_keyCompridaTipos, disc) + "=") ||
                    line.StartsWith(_K(_keyMediaFamilia, disc) + "=") || line.StartsWith(_K(_keyMediaTipos, disc) + "=") ||
                    line.StartsWith(_K(_keyCompactaFamilia, disc) + "=") || line.StartsWith(_K(_keyCompactaTipos, disc) + "=")) return true;
            return false;
        }

        /// <summary>É uma chave do formato antigo (tag_tubo_comprida sem sufixo)?</summary>
        private static bool _EhChaveLegada(string line)
        {
            // Matches a key followed by '=' or '_', so "tag_tubo_comprida_" also catches every
            // suffixed key that starts with it, including the per-discipline keys.
            foreach (var k in _chavesLegadas)
                if (line.StartsWith(k + "=") || line.StartsWith(k + "_")) return true;
            return false;
        }

        /// <summary>Carrega as seleções de cada variante e disciplina, com suporte a formato antigo.</summary>
        public void CarregarDisciplinas()
        {
            // Resets each saved selection first, so keys missing from the file leave the blocks
            // empty.
            string path = _CfgPath;
            // zera seleções salvas
            foreach (var v in _TodasVariantes()) { v.SalvoFamilia = ""; v.SalvoTipos.Clear(); }

            if (!File.Exists(path)) return;

            // leitura tolerante: guarda as chaves antigas pra migração
            string legCF = null, legCT = null, legMF = null, legMT = null, legKF = null, legKT = null;

            foreach (var l in File.ReadAllLines(path))
            {
                int eq = l.IndexOf('=');
                // Skips lines with no '=' or with '=' as the first character.
                if (eq < 1) continue;
                string k = l.Substring(0, eq), v = l.Substring(eq + 1);
                bool consumiu = false;
                // Each line is checked against both disciplines' suffixed keys; at most one field
                // is filled, and the loop stops at the first match.
                foreach (var disc in new[] { _stEsgoto, _stHidr })
                {
                    if (k == _K(_keyCompridaFamilia, disc.Key)) { disc.VComprida.SalvoFamilia = v; consumiu = true; break; }
                    if (k == _K(_keyCompridaTipos, disc.Key))   { disc.VComprida.SalvoTipos = _SplitPipe(v); consumiu = true; break; }
                    if (k == _K(_keyMediaFamilia, disc.Key))    { disc.VMedia.SalvoFamilia = v;    consumiu = true; break; }
                    if (k == _K(_keyMediaTipos, disc.Key))      { disc.VMedia.SalvoTipos   = _SplitPipe(v);    consumiu = true; break; }
                    if (k == _K(_keyCompactaFamilia, disc.Key)) { disc.VCompacta.SalvoFamilia = v;  consumiu = true; break; }
                    if (k == _K(_keyCompactaTipos, disc.Key))   { disc.VCompacta.SalvoTipos = _SplitPipe(v);  consumiu = true; break; }
                }
                // Lines that match no suffixed key are tested against the bare base keys, which
                // hold legacy values for migration.
                if (!consumiu)
                {
                    if (k == _keyCompridaFamilia) legCF = v;
                    else if (k == _keyCompridaTipos) legCT = v;
                    else if (k == _keyMediaFamilia) legMF = v;
                    else if (k == _keyMediaTipos) legMT = v;
                    else if (k == _keyCompactaFamilia) legKF = v;
                    else if (k == _keyCompactaTipos) legKT = v;
                }
            }

            // migração: preenche as disciplinas sem seleção a partir das chaves antigas
            foreach (var disc in new[] { _stEsgoto, _stHidr })
            {
                // Legacy values fill only blocks that are still empty, so a per-discipline value
                // always wins; e.g. with only "tag_tubo_media_familia=F" in the file, both
                // disciplines get F for média.
                if (string.IsNullOrEmpty(disc.VComprida.SalvoFamilia) && legCF != null) disc.VComprida.SalvoFamilia = legCF;
                if (disc.VComprida.SalvoTipos.Count == 0 && legCT != null) disc.VComprida.SalvoTipos = _SplitPipe(legCT);
                if (string.IsNullOrEmpty(disc.VMedia.SalvoFamilia) && legMF != null)    disc.VMedia.SalvoFamilia = legMF;
                if (disc.VMedia.SalvoTipos.Count == 0 && legMT != null)    disc.VMedia.SalvoTipos   = _SplitPipe(legMT);
                if (string.IsNullOrEmpty(disc.VCompacta.SalvoFamilia) && legKF != null)  disc.VCompacta.SalvoFamilia = legKF;
                if (disc.VCompacta.SalvoTipos.Count == 0 && legKT != null) disc.VCompacta.SalvoTipos = _SplitPipe(legKT);
            }
        }

        /// <summary>
        /// Splits on '|', trims and drops blanks; "A| B||C" gives [A, B, C], and null or empty
        /// gives an empty list.
        /// </summary>
        private static List<string> _SplitPipe(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var t in s.Split('|')) { var x = t.Trim(); if (!string.IsNullOrEmpty(x)) list.Add(x); }
            return list;
        }

        /// <summary>Aplica as seleções salvas (chamado após _PreencherListasFamilias).</summary>
        private void _AplicarSelecoesSalvas()
        {
            // Blocks without a list or without a saved family name are left as they are.
            foreach (var v in _TodasVariantes())
            {
                if (v.LstFam == null || string.IsNullOrEmpty(v.SalvoFamilia)) continue;
                // Seleciona a família salva
                for (int i = 0; i < v.LstFam.Items.Count; i++)
                {
                    if (v.LstFam.Items[i]?.ToString() == v.SalvoFamilia)
                    {
                        // Setting the index raises SelectionChanged synchronously (the resync flag
                        // is down here), which sets FamSel and checks all of its types; a name not
                        // found leaves the list unselected.
                        v.LstFam.SelectedIndex = i;
                        break;
                    }
                }
                // A seleção acima marca todos os tipos (SelectionChanged); aqui
                // restringe aos tipos salvos e refaz o bloco pra os checkboxes refletirem
                if (v.FamSel != null && v.SalvoTipos.Count > 0)
                {
                    // Keeps only the saved types the family still has; if none remain the block
                    // ends with nothing checked, while an empty saved list leaves all types
                    // checked.
                    v.TiposMarcados.Clear();
                    foreach (var t in v.SalvoTipos)
                        if (v.FamSel.Tipos.Contains(t)) v.TiposMarcados.Add(t);
                    _RefreshBloco(v);
                }
            }
            // Updates FamiliaSelecionada once, after all six blocks have their selections.
            _PropagarFamiliaSelecionada();
        }
    }
}
