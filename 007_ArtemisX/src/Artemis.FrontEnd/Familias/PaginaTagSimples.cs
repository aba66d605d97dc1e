/*
 * Base class for simple tag pages. It shows a family list, the tag type combo, an optional
 * visual-pollution slider and a panel that subclasses fill. The constructor collects families
 * through ColetarFamiliasAction and builds the controls. It then loads the saved family, type and
 * slider from preferencias.cfg and finally calls the overridable CarregarMetodos. Choosing a
 * family refills the type combo and calls _FamiliaTrocada. SalvarDisciplinas rewrites only the
 * keys ending in _chave, and method-specific keys are left to subclass overrides.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Base das abas de tag mais simples (Conexões, Acessórios, Eq. Elétrico): lista de famílias de
    /// anotação, tipo da tag e, se houver, o controle de poluição visual. Grava selfam_{chave},
    /// seltipo_{chave} e poluicao_{chave}; cada aba acrescenta seus campos em _painelExtra.
    /// </summary>
    public abstract class PaginaTagSimples : ITagPage
    {
        protected readonly Document _doc;
        protected readonly Window _window;
        /// <summary>
        /// Suffix that keeps each tab's keys apart: with chave "abc" the keys are selfam_abc,
        /// seltipo_abc and poluicao_abc.
        /// </summary>
        protected readonly string _chave;
        private readonly bool _comPoluicao;
        private Grid _root;
        protected List<FamiliaInfo> _familias;
        private ListBox _lstFamilias;
        private ComboBox _cmbTipo;
        /// <summary>
        /// Stays null when comPoluicao is false; every use below is guarded by _comPoluicao.
        /// </summary>
        private Slider _sliderPoluicao;
        protected StackPanel _painelExtra;

        /// <summary>
        /// _Build must run before the loaders, which set the list, combo and slider.
        /// CarregarMetodos is virtual and called from here, so a subclass override runs before the
        /// subclass constructor body, though after its field initializers.
        /// </summary>
        protected PaginaTagSimples(Document doc, Window window, string chave, bool comPoluicao)
        {
            _doc = doc;
            _window = window;
            _chave = chave;
            _comPoluicao = comPoluicao;
            _familias = ColetarFamiliasAction.Execute(doc);
            _Build();
            CarregarDisciplinas();
            CarregarMetodos();
        }

        /// <summary>
        /// Null while no family is selected.
        /// </summary>
        public string FamiliaSelecionada => _lstFamilias.SelectedItem as string;
        public Dictionary<string, string> TiposPorDisciplina { get; protected set; }
        public UIElement GetContent() => _root;

        private void _Build()
        {
            _root = new Grid { Margin = new Thickness(16) };
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var esquerda = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
            var rotulo = LayoutHelper.MakeSectionLabel("Famílias de tag");
            DockPanel.SetDock(rotulo, Dock.Top);
            esquerda.Children.Add(rotulo);
            _lstFamilias = new ListBox { ItemsSource = _familias.Select(f => f.Nome).ToList() };
            // Every selection change, including the one made while loading, resets the type combo
            // to its first entry before _FamiliaTrocada runs.
            _lstFamilias.SelectionChanged += (s, e) => { _PreencherTipos(null); _FamiliaTrocada(); };
            esquerda.Children.Add(_lstFamilias);
            _root.Children.Add(esquerda);

            var direita = new StackPanel();
            direita.Children.Add(LayoutHelper.MakeSectionLabel("Tipo da tag"));
            _cmbTipo = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            direita.Children.Add(_cmbTipo);
            if (_comPoluicao)
            {
                direita.Children.Add(LayoutHelper.MakeSectionLabel("Poluição visual"));
                // Snaps to multiples of 5 from 0 to 100 and shows 50 until a saved value is
                // loaded.
                _sliderPoluicao = new Slider { Minimum = 0, Maximum = 100, Value = 50, TickFrequency = 5, IsSnapToTickEnabled = true };
                direita.Children.Add(_sliderPoluicao);
                direita.Children.Add(LayoutHelper.MakeDica("0 = só o essencial; 100 = todas as tags possíveis."));
            }
            _painelExtra = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            direita.Children.Add(_painelExtra);
            var scroll = new ScrollViewer { Content = direita, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(scroll, 1);
            _root.Children.Add(scroll);
        }

        /// <summary>
        /// A selected name with no matching family gives an empty type list. A non-null tipoSalvo
        /// is selected directly, while null selects the first type if there is one.
        /// </summary>
        private void _PreencherTipos(string tipoSalvo)
        {
            var fam = _familias.FirstOrDefault(f => f.Nome == FamiliaSelecionada);
            _cmbTipo.ItemsSource = fam?.Tipos ?? new List<string>();
            if (tipoSalvo != null) _cmbTipo.SelectedItem = tipoSalvo;
            else if (_cmbTipo.Items.Count > 0) _cmbTipo.SelectedIndex = 0;
        }

        // Campos próprios da aba (padrão: nenhum)
        protected virtual void _FamiliaTrocada() { }
        /// <summary>
        /// Default no-ops; subclasses with extra fields override them to save and load their own
        /// keys.
        /// </summary>
        public virtual void SalvarMetodos() { }
        public virtual void CarregarMetodos() { }

        /// <summary>
        /// Empty selections are saved as empty values, so the lines are always rewritten.
        /// </summary>
        public void SalvarDisciplinas()
        {
            var entradas = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("selfam_" + _chave, FamiliaSelecionada ?? ""),
                new KeyValuePair<string, string>("seltipo_" + _chave, _cmbTipo.SelectedItem as string ?? "")
            };
            // The trailing "=" stops a save of "selfam_abc" from also deleting "selfam_abcd"
            // lines.
            var prefixos = new List<string> { "selfam_" + _chave + "=", "seltipo_" + _chave + "=" };
            if (_comPoluicao)
            {
                // The value is cast to int; with snapping, it is always a multiple of 5.
                entradas.Add(new KeyValuePair<string, string>("poluicao_" + _chave, ((int)_sliderPoluicao.Value).ToString()));
                prefixos.Add("poluicao_" + _chave + "=");
            }
            PreferenciasCfg.Gravar(prefixos.ToArray(), entradas);
        }

        public void CarregarDisciplinas()
        {
            string fam = PreferenciasCfg.Valor("selfam_" + _chave);
            // Setting SelectedItem fires SelectionChanged, which fills the types with the first
            // entry; the next line then selects the saved type instead.
            if (!string.IsNullOrEmpty(fam)) _lstFamilias.SelectedItem = fam;
            // Passing null as the default means a missing seltipo line selects the first type.
            _PreencherTipos(PreferenciasCfg.Valor("seltipo_" + _chave, null));
            // A missing value reads as "50"; text that is not an integer leaves the slider where
            // it was.
            if (_comPoluicao && int.TryParse(PreferenciasCfg.Valor("poluicao_" + _chave, "50"), out int p))
                _sliderPoluicao.Value = p;
        }
    }
}
