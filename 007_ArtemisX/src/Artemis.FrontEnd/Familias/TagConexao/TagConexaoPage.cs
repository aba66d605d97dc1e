/*
 * Builds the connection-tag tab on top of the shared simple tag page. It adds a mode combo, one
 * row per mapping key and a grid of method checkboxes per view to the base page's extra panel.
 * CarregarMetodos creates those controls on its first call and fills them from preferencias.cfg,
 * and SalvarMetodos writes them back. The rows are rebuilt whenever the mode or the chosen tag
 * family changes, and each rebuild copies the current type choices into TiposPorDisciplina.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    /// <summary>
    /// Aba "Tag de Conexoes": família da tag (selfam_conexao), organização por sistema ou por tipo de
    /// tubo (seldisc_conexao_modo), tipo da tag e nomenclatura por chave (seldisc_conexao_{chave},
    /// seldisc_conexao_nom_{chave}) e métodos por vista (metodo_conexao_{Planta,Corte,Elevacao,Vista3D}),
    /// como DetalharConexoes lê.
    /// </summary>
    public class TagConexaoPage : PaginaTagSimples
    {
        private static readonly string[] VISTAS = { "Planta", "Corte", "Elevacao", "Vista3D" };
        /// <summary>
        /// The order of this list sets the order of methods in the saved comma-separated list.
        /// </summary>
        private static readonly string[] METODOS = { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };

        private ComboBox _cmbModo;
        private StackPanel _stackMapeamento;
        /// <summary>
        /// One row per mapping key, holding the tag type combo and the naming box;
        /// _RefreshMapeamento rebuilds it.
        /// </summary>
        private readonly Dictionary<string, (ComboBox tipo, TextBox nome)> _linhas = new Dictionary<string, (ComboBox, TextBox)>();
        private readonly Dictionary<string, CheckBox> _chkMetodos = new Dictionary<string, CheckBox>();

        public TagConexaoPage(Document doc, Window window) : base(doc, window, "conexao", false) { }

        /// <summary>Chaves do mapeamento (as que DetalharConexoes procura): tipos de sistema ou tipos de tubo do projeto.</summary>
        private static List<string> _ColetarChaves(Document doc, string modo) =>
            new FilteredElementCollector(doc)
                .OfClass(modo == "familia" ? typeof(Autodesk.Revit.DB.Plumbing.PipeType) : typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType))
                .Select(e => e.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).ToList();

        /// <summary>
        /// Adds the controls once, guarded by _cmbModo being null. Every method checkbox starts
        /// checked, so a view with no saved value keeps all five methods on.
        /// </summary>
        private void _Montar()
        {
            _painelExtra.Children.Add(LayoutHelper.MakeSectionLabel("Organizar por"));
            _cmbModo = new ComboBox { ItemsSource = new[] { "sistema", "familia" }, SelectedIndex = 0 };
            // Rebuilds the rows with no saved values, because system names and pipe type names are
            // different sets of keys.
            _cmbModo.SelectionChanged += (s, e) => _RefreshMapeamento(null);
            _painelExtra.Children.Add(_cmbModo);
            _stackMapeamento = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            _painelExtra.Children.Add(_stackMapeamento);

            _painelExtra.Children.Add(LayoutHelper.MakeSectionLabel("Métodos de detalhamento"));
            foreach (var vista in VISTAS)
            {
                var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
                linha.Children.Add(new TextBlock { Text = vista, Width = 90 });
                foreach (var m in METODOS)
                {
                    var chk = new CheckBox { Content = m, IsChecked = true, Margin = new Thickness(0, 0, 10, 0) };
                    _chkMetodos[vista + "|" + m] = chk;
                    linha.Children.Add(chk);
                }
                _painelExtra.Children.Add(linha);
            }
        }

        // Os tipos oferecidos são os da família escolhida; a escolha de cada chave é mantida.
        protected override void _FamiliaTrocada()
        {
            // Until CarregarMetodos has built the controls there are no rows to keep.
            if (_cmbModo == null) return;
            // Collects the selected type under each key and the naming text under "nom_" plus the
            // key. This is the same layout CarregarMetodos reads from the file, so the rebuild can
            // restore both.
            _RefreshMapeamento(_linhas.ToDictionary(kv => kv.Key, kv => kv.Value.tipo.SelectedItem as string ?? "")
                .Concat(_linhas.ToDictionary(kv => "nom_" + kv.Key, kv => kv.Value.nome.Text)).ToDictionary(kv => kv.Key, kv => kv.Value));
        }

        private void _RefreshMapeamento(Dictionary<string, string> salvos)
        {
            _stackMapeamento.Children.Clear();
            _linhas.Clear();
            // An unknown or unselected family gives an empty type list, which leaves only the
            // blank entry in each combo.
            var tipos = _familias.FirstOrDefault(f => f.Nome == FamiliaSelecionada)?.Tipos ?? new List<string>();
            foreach (var chave in _ColetarChaves(_doc, _cmbModo.SelectedItem as string))
            {
                var linha = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                linha.Children.Add(new TextBlock { Text = chave, Width = 200, VerticalAlignment = VerticalAlignment.Center });
                var nome = new TextBox { Width = 60, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Nomenclatura (padrão G)" };
                DockPanel.SetDock(nome, Dock.Right);
                linha.Children.Add(nome);
                // The leading empty entry lets a key have no tag type; it is saved as an empty
                // string.
                var cmb = new ComboBox { ItemsSource = new[] { "" }.Concat(tipos).ToList() };
                linha.Children.Add(cmb);
                if (salvos != null)
                {
                    // A saved type that the current family does not offer matches no item, so the
                    // new combo stays unselected.
                    if (salvos.TryGetValue(chave, out var t)) cmb.SelectedItem = t;
                    if (salvos.TryGetValue("nom_" + chave, out var n)) nome.Text = n;
                }
                _linhas[chave] = (cmb, nome);
                _stackMapeamento.Children.Add(linha);
            }
            // A snapshot of the choices at rebuild time; an unselected combo maps to an empty
            // string.
            TiposPorDisciplina = _linhas.ToDictionary(kv => kv.Key, kv => kv.Value.tipo.SelectedItem as string ?? "");
        }

        public override void SalvarMetodos()
        {
            var entradas = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("seldisc_conexao_modo", _cmbModo.SelectedItem as string ?? "sistema")
            };
            foreach (var kv in _linhas)
            {
                entradas.Add(new KeyValuePair<string, string>("seldisc_conexao_" + kv.Key, kv.Value.tipo.SelectedItem as string ?? ""));
                // Blank names are not written, and a stored name is trimmed.
                if (!string.IsNullOrWhiteSpace(kv.Value.nome.Text))
                    entradas.Add(new KeyValuePair<string, string>("seldisc_conexao_nom_" + kv.Key, kv.Value.nome.Text.Trim()));
            }
            // Each view stores its checked methods joined by commas in METODOS order, for example
            // "Coluna,Split"; with none checked the value is empty.
            foreach (var vista in VISTAS)
                entradas.Add(new KeyValuePair<string, string>("metodo_conexao_" + vista,
                    string.Join(",", METODOS.Where(m => _chkMetodos[vista + "|" + m].IsChecked == true))));
            // Gravar receives the two key prefixes this page owns, together with every entry built
            // above.
            PreferenciasCfg.Gravar(new[] { "seldisc_conexao_", "metodo_conexao_" }, entradas);
        }

        public override void CarregarMetodos()
        {
            if (_cmbModo == null) _Montar();
            // Strips the prefix, so keys become "modo", each mapping key, and "nom_" plus the key;
            // when a key appears more than once, the last line wins.
            var salvos = PreferenciasCfg.Ler("seldisc_conexao_")
                .GroupBy(kv => kv.Key.Substring("seldisc_conexao_".Length))
                .ToDictionary(g => g.Key, g => g.Last().Value);
            // Setting the mode fires SelectionChanged, which rebuilds the rows without saved
            // values; the final _RefreshMapeamento call then rebuilds them with the saved ones.
            if (salvos.TryGetValue("modo", out var modo)) _cmbModo.SelectedItem = modo;
            foreach (var vista in VISTAS)
            {
                string metodos = PreferenciasCfg.Valor("metodo_conexao_" + vista);
                // A missing or empty value leaves that view's checkboxes as they are.
                if (string.IsNullOrEmpty(metodos)) continue;
                var ativos = new HashSet<string>(metodos.Split(',').Select(x => x.Trim()));
                foreach (var m in METODOS) _chkMetodos[vista + "|" + m].IsChecked = ativos.Contains(m);
            }
            _RefreshMapeamento(salvos);
        }
    }
}
