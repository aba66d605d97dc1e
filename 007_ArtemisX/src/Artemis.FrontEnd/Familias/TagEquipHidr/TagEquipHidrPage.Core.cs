/*
 * Holds the state and the preferencias.cfg loading and saving of the hydraulic-equipment tag tab.
 * The constructor reads the saved methods, filters, conditions and mapping into fields before
 * building the interface. It then applies the organization mode and shows the plan-view method
 * panel. _RefreshPrevia and _RefreshMapeamento fill the preview type combo and the mapping combos
 * from _famSelecionada's types and the saved choices. The preview type is written to the file as
 * soon as it changes, while methods, filters, conditions and mapping are written only by the
 * Salvar methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    /// <summary>
    /// Núcleo da aba "Tag de Eq. Hidráulico": campos, construtor, ITagPage e os auxiliares que as outras
    /// partes chamam. Grava em preferencias.cfg as chaves que DetalharEqHidr lê: selfam_equiphidr,
    /// seltipo_equip_hidr, equiphidr_skip_keywords, equiphidr_condicao (CondicaoPeca), e ainda
    /// metodo_equiphidr_{Planta,Corte,Elevacao,Vista3D} e seldisc_equiphidr_* (mapeamento).
    /// </summary>
    public partial class TagEquipHidrPage : ITagPage
    {
        private static readonly string[] DISCIPLINAS = { "Agua Fria", "Agua Quente", "Esgoto", "Pluvial", "Ventilacao" };
        private static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };
        private static readonly string[] METODOS = { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
        /// <summary>
        /// Comma-separated keywords used when the file has no equiphidr_skip_keywords value.
        /// </summary>
        private const string SKIP_KEYWORDS_DEFAULT = "valvula borboleta, reten, piso concreto, hack";

        private readonly Document _doc;
        private readonly Window _window;
        private UIElement _root;
        private List<FamiliaInfo> _familias;
        private FamiliaInfo _famSelecionada;
        /// <summary>
        /// The family document and view kept between preview renders. GerarPreviewAction receives
        /// them by ref, so it can reuse or replace them.
        /// </summary>
        private Document _familyDocAberto;
        private View _viewPreviewAberta;

        private ListBox _lstFamilias;
        private TextBox _txtBusca;
        private bool _suppressBusca;
        private TextBox _txtFiltros;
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
        private StackPanel _stackMapeamento;
        private Border _btnOrgSistema;
        private Border _btnOrgFamilia;
        private Border _btnPlantaBaixa;
        private Border _btnCorte;
        private Border _btnElevacao;
        private Border _btnVista3D;
        private StackPanel _stackPlantaBaixa;
        private StackPanel _stackCorte;
        private StackPanel _stackElevacao;
        private StackPanel _stackVista3D;
        private Border _tabBtnMapeamento;
        private Border _tabBtnCondicoes;
        private Grid _panelMapeamentoSub;
        private Border _panelCondicoes;
        private StackPanel _stackCondicoes;

        /// <summary>
        /// Mapping combos by key; each key is stored as seldisc_equiphidr_ plus the key.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _cmbDisc = new Dictionary<string, ComboBox>();
        /// <summary>
        /// Checked methods per view prefix, such as "PlantaBaixa", stored as metodo_equiphidr_ plus
        /// the prefix. The checkbox handlers edit these sets directly.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new Dictionary<string, HashSet<string>>();
        private List<CondicaoPeca> _condicoes = new List<CondicaoPeca>();
        private List<string> _sistemasProjeto = new List<string>();
        private List<string> _familiasTuboProjeto = new List<string>();
        /// <summary>
        /// True organizes the mapping by system and false by pipe family; saved as "sistema" or
        /// "familia".
        /// </summary>
        private bool _orgModoSistema = true;
        private string _filtrosEquipHidr = SKIP_KEYWORDS_DEFAULT;
        /// <summary>
        /// Values that CarregarDisciplinas reads from the file and that are applied when the lists
        /// and combos are filled.
        /// </summary>
        private string _famSalvaCfg;
        private string _tipoSalvoCfg;
        private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();

        public string FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        public TagEquipHidrPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            _familias = ColetarFamiliasAction.Execute(doc);
            // Loading runs before _Build, so the saved values are already in the fields when the
            // controls are created.
            CarregarMetodos();
            CarregarDisciplinas();
            _ColetarSistemasEFamilias();
            _Build();
            // Applies the loaded mode, which also builds and fills the mapping combos.
            _SetOrganizacao(_orgModoSistema);
            _TrocarMetodo("PlantaBaixa");
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// Returns null when the parent is not a FrameworkElement, when the name is not found, or
        /// when the element is of another type.
        /// </summary>
        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement =>
            (parent as FrameworkElement)?.FindName(name) as T;

        /// <summary>
        /// Turns null into an empty string, then trims it and changes decimal commas into dots: "
        /// 1,5 " gives "1.5".
        /// </summary>
        private static string _normalizar(string valor) => (valor ?? "").Trim().Replace(',', '.');

        // ── Métodos de detalhamento por vista ──
        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // Creates an empty set for a view seen for the first time, so the handlers below
            // always have a set to edit.
            if (stack == null) return;
            if (!_metodosSelecionados.ContainsKey(prefixo)) _metodosSelecionados[prefixo] = new HashSet<string>();
            stack.Children.Clear();
            foreach (var m in METODOS)
            {
                var chk = new CheckBox { Content = m, IsChecked = _metodosSelecionados[prefixo].Contains(m), Margin = new Thickness(0, 4, 0, 4) };
                string nome = m;
                // Checking and unchecking update the shared set at once; SalvarMetodos reads that
                // set later.
                chk.Checked += (s, e) => _metodosSelecionados[prefixo].Add(nome);
                chk.Unchecked += (s, e) => _metodosSelecionados[prefixo].Remove(nome);
                stack.Children.Add(chk);
            }
        }

        /// <summary>
        /// Shows only the stack whose name matches and highlights its tab; an unknown name hides
        /// all four. Null controls are skipped.
        /// </summary>
        private void _TrocarMetodo(string metodo)
        {
            var pares = new (string, Border, StackPanel)[]
            {
                ("PlantaBaixa", _btnPlantaBaixa, _stackPlantaBaixa), ("Corte", _btnCorte, _stackCorte),
                ("Elevacao", _btnElevacao, _stackElevacao), ("Vista3D", _btnVista3D, _stackVista3D),
            };
            foreach (var (nome, btn, stack) in pares)
            {
                bool ativo = nome == metodo;
                if (btn != null)
                {
                    btn.Background = ativo ? ArtemisTheme.TabAtivoFundoBrush : Brushes.Transparent;
                    btn.BorderBrush = ativo ? ArtemisTheme.AccentSecundarioBrush : Brushes.Transparent;
                }
                if (stack != null) stack.Visibility = ativo ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ── Organização (sistema ou família de tubo) e mapeamento ──
        private void _SetOrganizacao(bool porSistema)
        {
            _orgModoSistema = porSistema;
            foreach (var (btn, ativo) in new[] { (_btnOrgSistema, porSistema), (_btnOrgFamilia, !porSistema) })
            {
                if (btn == null) continue;
                btn.Background = ativo ? ArtemisTheme.BotaoPrimarioBrush : Brushes.Transparent;
                if (btn.Child is TextBlock tb) tb.Foreground = ativo ? Brushes.White : ArtemisTheme.NavTextoBrush;
            }
            // The combos are rebuilt for the new mode first, then filled with types and saved
            // choices.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }

        private void _RefreshMapeamento()
        {
            // With no family the type list is empty, so every combo holds only "Nenhum" and is
            // disabled.
            var tipos = _famSelecionada?.Tipos ?? new List<string>();
            if (_lblMapeamentoVazio != null)
                _lblMapeamentoVazio.Visibility = _famSelecionada == null ? Visibility.Visible : Visibility.Collapsed;
            if (_lblMapeamentoHeader != null)
                _lblMapeamentoHeader.Text = _famSelecionada?.Nome ?? "";
            foreach (var kv in _cmbDisc)
            {
                var cb = kv.Value;
                cb.Items.Clear();
                cb.Items.Add("Nenhum");
                foreach (var t in tipos) cb.Items.Add(t);
                cb.IsEnabled = _famSelecionada != null;
                // Index 0 is "Nenhum", so a saved type at position i in tipos is selected at i +
                // 1. With tipos A and B and "B" saved, the index is 2. A saved type the family
                // lacks falls back to 0.
                cb.SelectedIndex = _discSalvasCfg.TryGetValue(kv.Key, out var salvo) && tipos.Contains(salvo) ? tipos.IndexOf(salvo) + 1 : 0;
            }
        }

        // ── Prévia da tag ──
        private void _RefreshPrevia()
        {
            bool temFamilia = _famSelecionada != null;
            if (_lblPreviewVazio != null) _lblPreviewVazio.Visibility = temFamilia ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null) _panelPreviewTag.Visibility = temFamilia ? Visibility.Visible : Visibility.Collapsed;
            if (_lblTagNome != null) _lblTagNome.Text = _famSelecionada?.Nome ?? "";
            if (_lblInfo != null) _lblInfo.Text = temFamilia ? _famSelecionada.Tipos.Count + " tipo(s)" : "";
            if (_cmbPreviewTipo == null) return;
            // The handler is detached while the items are replaced, so clearing and refilling
            // neither save a type nor render a preview. It is attached again at the end.
            _cmbPreviewTipo.SelectionChanged -= _OnPreviewTipoChanged;
            _cmbPreviewTipo.Items.Clear();
            _cmbPreviewTipo.Items.Add("-- Nenhum --");
            foreach (var t in _famSelecionada?.Tipos ?? new List<string>()) _cmbPreviewTipo.Items.Add(t);
            int idx = _tipoSalvoCfg != null ? _cmbPreviewTipo.Items.IndexOf(_tipoSalvoCfg) : -1;
            // Index 0 is the "-- Nenhum --" entry and -1 means the saved type is not offered; both
            // cases select 0.
            _cmbPreviewTipo.SelectedIndex = idx > 0 ? idx : 0;
            _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;
        }

        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            var tipo = _cmbPreviewTipo?.SelectedItem?.ToString();
            if (_famSelecionada == null || tipo == null) return;
            // The none entry is stored as an empty type.
            tipo = tipo == "-- Nenhum --" ? "" : tipo;
            _tipoSalvoCfg = tipo;
            // The type is written to the file right away, not only by SalvarDisciplinas.
            _SalvarTipoPadrao(tipo);
            if (_lblTagTipo != null) _lblTagTipo.Text = tipo;
            if (tipo == "" || _imgPreview == null) return;
            // Finds the symbol by family name and type name; no match gives a null id.
            var symbolId = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family?.Name == _famSelecionada.Nome && s.Name == tipo)?.Id;
            // Any exception from the render leaves the current image in place.
            try
            {
                var bmp = GerarPreviewAction.Execute(_doc, _famSelecionada, ref _familyDocAberto, ref _viewPreviewAberta, symbolId);
                if (bmp != null) _imgPreview.Source = bmp;
            }
            catch { }
        }

        /// <summary>
        /// Writes only seltipo_equip_hidr, storing null as an empty string.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo) =>
            PreferenciasCfg.Gravar(new[] { "seltipo_equip_hidr=" },
                new[] { new KeyValuePair<string, string>("seltipo_equip_hidr", nomeTipo ?? "") });

        private void _AplicarFamiliaSalva()
        {
            if (string.IsNullOrEmpty(_famSalvaCfg) || _lstFamilias == null) return;
            // IndexOf matches only an item equal to the saved name; with no match the selection is
            // kept.
            int i = _lstFamilias.Items.IndexOf(_famSalvaCfg);
            if (i >= 0) _lstFamilias.SelectedIndex = i;
        }

        /// <summary>
        /// The saved mapping is applied by refilling the combos from _discSalvasCfg.
        /// </summary>
        private void _AplicarDisciplinasSalvas() => _RefreshMapeamento();

        // ── ITagPage / preferencias.cfg ──
        public void SalvarMetodos()
        {
            // One entry per view prefix, with its methods joined by commas.
            var entradas = _metodosSelecionados.Select(kv =>
                new KeyValuePair<string, string>("metodo_equiphidr_" + kv.Key, string.Join(",", kv.Value))).ToList();
            // Uses the trimmed text box when it exists, otherwise the value loaded from the file.
            entradas.Add(new KeyValuePair<string, string>("equiphidr_skip_keywords", _txtFiltros?.Text?.Trim() ?? _filtrosEquipHidr));
            // Each condition becomes its own equiphidr_condicao entry, so the key repeats once per
            // condition.
            entradas.AddRange(_condicoes.Select(c => new KeyValuePair<string, string>("equiphidr_condicao", c.Serializar())));
            PreferenciasCfg.Gravar(new[] { "metodo_equiphidr_", "equiphidr_skip_keywords=", "equiphidr_condicao=" }, entradas);
        }

        public void CarregarMetodos()
        {
            // Strips the prefix and splits the list, trimming items and dropping empty ones:
            // "Coluna, Split," gives Coluna and Split.
            foreach (var kv in PreferenciasCfg.Ler("metodo_equiphidr_"))
                _metodosSelecionados[kv.Key.Substring("metodo_equiphidr_".Length)] =
                    new HashSet<string>(kv.Value.Split(',').Select(s => s.Trim()).Where(s => s != ""));
            _filtrosEquipHidr = PreferenciasCfg.Valor("equiphidr_skip_keywords", SKIP_KEYWORDS_DEFAULT);
            // Null results from Desserializar are dropped.
            _condicoes = PreferenciasCfg.Ler("equiphidr_condicao=").Select(kv => CondicaoPeca.Desserializar(kv.Value))
                                         .Where(c => c != null).ToList();
        }

        public void SalvarDisciplinas()
        {
            var entradas = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("selfam_equiphidr", _famSelecionada?.Nome ?? ""),
                new KeyValuePair<string, string>("seltipo_equip_hidr", _tipoSalvoCfg ?? ""),
                new KeyValuePair<string, string>("seldisc_equiphidr_modo", _orgModoSistema ? "sistema" : "familia"),
            };
            // Only combos set past "Nenhum" are written, so an unmapped key gets no line.
            foreach (var kv in _cmbDisc)
                if (kv.Value.SelectedIndex > 0)
                    entradas.Add(new KeyValuePair<string, string>("seldisc_equiphidr_" + kv.Key, kv.Value.SelectedItem.ToString()));
            PreferenciasCfg.Gravar(new[] { "selfam_equiphidr=", "seltipo_equip_hidr=", "seldisc_equiphidr_" }, entradas);
        }

        public void CarregarDisciplinas()
        {
            _famSalvaCfg = PreferenciasCfg.Valor("selfam_equiphidr", null);
            _tipoSalvoCfg = PreferenciasCfg.Valor("seltipo_equip_hidr", null);
            // The prefix is stripped, and for repeated keys the last value wins. The "modo" entry
            // ends up in this dictionary too.
            _discSalvasCfg = PreferenciasCfg.Ler("seldisc_equiphidr_")
                .GroupBy(kv => kv.Key.Substring("seldisc_equiphidr_".Length)).ToDictionary(g => g.Key, g => g.Last().Value);
            // Only a saved "familia" turns system mode off; a missing mode means organizing by
            // system.
            _orgModoSistema = !_discSalvasCfg.TryGetValue("modo", out var modo) || modo != "familia";
        }
    }
}
