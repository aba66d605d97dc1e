/*
 * Builds a preferences page with a view-type combo and that type's checkboxes on the left and a
 * schematic preview on the right. One checkbox is created up front for every ABAS × ITENS pair
 * that _ChaveExiste allows, its state loaded from ArtemisConfig with a per-key default. Switching
 * view type rebuilds the schematic and its layer map, moves that prefix's checkboxes into the list
 * and applies their states to the matching layers. Toggling a checkbox shows or hides its layers
 * in the current drawing, and Salvar writes every key of every view type as true or false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Familias;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Detalhamento
{
    /// <summary>
    /// Seção "Detalhamento" das preferências: o que cada tipo de vista recebe ao detalhar
    /// (chaves det_{pb,pbl,corte,elev,3d}_{item} que ArtemisConfig lê), com o esquema do SchematicBuilder.
    /// </summary>
    public class DetalhamentoPage
    {
        // aba do esquema, prefixo das chaves, título
        private static readonly string[][] ABAS =
        {
            new[] { "PlantaBaixa", "det_pb_", "Planta Baixa" },
            new[] { "PlantaBaixaLocal", "det_pbl_", "Planta Baixa (detalhe)" },
            new[] { "Corte", "det_corte_", "Corte" },
            new[] { "Elevacao", "det_elev_", "Elevação" },
            new[] { "Vista3D", "det_3d_", "Vista 3D" },
        };

        // item, rótulo, camadas do esquema
        private static readonly string[][] ITENS =
        {
            new[] { "tubos", "Tag de tubos", "Tag de Tubos", "Indicacao de Diametro" },
            new[] { "colunas", "Tag de colunas", "Tag de Colunas Verticais" },
            new[] { "pecas", "Tag de peças", "Tag de Pecas Hidrossanitarias" },
            new[] { "conexoes", "Tag de conexões", "Tag de Conexoes" },
            new[] { "acessorios", "Tag de acessórios", "Tag de Acessorios" },
            new[] { "cotas", "Cotas", "Cotas Verticais", "Cotas Horizontais", "Cotas Lineares", "Cotas de Nivel" },
            new[] { "fluxo", "Sentido de fluxo", "Indicacao de Fluxo" },
            new[] { "comprimento", "Comprimento de tubo", "Tag de Comprimento" },
            new[] { "anotcorte", "Anotação de corte" },
            new[] { "anottipovista", "Anotação de tipo de vista" },
            new[] { "anotviewer", "Anotação de viewer" },
            new[] { "anotelevacao", "Anotação de elevação" },
            new[] { "organizar", "Organizar tags" },
        };

        /// <summary>
        /// Two columns: a fixed 300-wide control column and the schematic filling the rest.
        /// </summary>
        private readonly Grid _root = new Grid { Margin = new Thickness(16) };
        /// <summary>
        /// Key → checkbox, for example "det_corte_cotas". Checkboxes of every view type stay here
        /// even while hidden, so their states survive tab switches and all of them are saved.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>();
        private readonly ContentControl _esquema = new ContentControl();
        private readonly StackPanel _listaItens = new StackPanel();
        /// <summary>
        /// Layer name → elements of the schematic on screen; a new map replaces it on every switch,
        /// so toggles always act on the visible drawing.
        /// </summary>
        private Dictionary<string, List<UIElement>> _mapaEsquema;

        public DetalhamentoPage()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var esquerda = new StackPanel();
            // The combo shows titles only, and its SelectedIndex indexes ABAS directly.
            var cmbAba = new ComboBox { ItemsSource = ABAS.Select(a => a[2]).ToList(), Margin = new Thickness(0, 0, 0, 10) };
            esquerda.Children.Add(LayoutHelper.MakeSectionLabel("Tipo de vista"));
            esquerda.Children.Add(cmbAba);
            esquerda.Children.Add(_listaItens);
            _root.Children.Add(esquerda);
            Grid.SetColumn(_esquema, 1);
            _root.Children.Add(_esquema);

            foreach (var aba in ABAS)
                foreach (var item in ITENS)
                {
                    string chave = aba[1] + item[0];
                    // Three keys are excluded, so 5 × 13 − 3 = 62 checkboxes are created.
                    if (!_ChaveExiste(chave)) continue;
                    var chk = new CheckBox { Content = item[1], Margin = new Thickness(0, 3, 0, 3) };
                    // On only when the stored text is "1" or "true" in any case, and anything else
                    // or null is off. With nothing stored, det_pbl_cotas falls back to "false" and
                    // det_pb_cotas to "true".
                    chk.IsChecked = ArtemisConfig.GetRaw(chave, _Padrao(chave) ? "true" : "false") is string v && (v == "1" || v.ToLowerInvariant() == "true");
                    // Everything after the label is a layer name; items with none, such as
                    // "organizar", toggle nothing in the schematic.
                    var camadas = item.Skip(2).ToArray();
                    chk.Checked += (s, e) => _Camadas(camadas, true);
                    chk.Unchecked += (s, e) => _Camadas(camadas, false);
                    _checks[chave] = chk;
                }
            // The handler is attached before SelectedIndex is set, so the first view type is drawn
            // during construction.
            cmbAba.SelectionChanged += (s, e) => _MostrarAba(ABAS[cmbAba.SelectedIndex]);
            cmbAba.SelectedIndex = 0;
        }

        // Colunas não existem em corte/elevação; organizar não existe no detalhe de planta.
        private static bool _ChaveExiste(string chave) =>
            !(chave == "det_corte_colunas" || chave == "det_elev_colunas" || chave == "det_pbl_organizar");

        // Padrões de ArtemisConfig: detalhe de planta desligado; tubos na 3D desligado; o resto ligado.
        private static bool _Padrao(string chave) => !chave.StartsWith("det_pbl_") && chave != "det_3d_tubos";

        /// <summary>
        /// Rebuilds the list and schematic for one ABAS row.
        /// </summary>
        private void _MostrarAba(string[] aba)
        {
            _listaItens.Children.Clear();
            _mapaEsquema = new Dictionary<string, List<UIElement>>();
            var canvas = SchematicBuilder.Build(aba[0], _mapaEsquema);
            _esquema.Content = SchematicBuilder.WrapPanel(canvas, aba[2]);
            // The rest after the prefix must have no underscore, so "det_pb_" does not also take
            // "det_pbl_" keys: "det_pbl_cotas" leaves "l_cotas" and is skipped.
            foreach (var kv in _checks.Where(kv => kv.Key.StartsWith(aba[1]) && !kv.Key.Substring(aba[1].Length).Contains('_')))
            {
                _listaItens.Children.Add(kv.Value);
                // Recovers the ITENS row from the key in order to get its layer names.
                var item = ITENS.First(i => aba[1] + i[0] == kv.Key);
                // The fresh drawing knows nothing of earlier toggles, so each layer is set from
                // its checkbox here.
                _Camadas(item.Skip(2).ToArray(), kv.Value.IsChecked == true);
            }
        }

        private void _Camadas(string[] camadas, bool visivel)
        {
            // No map exists before the first view type is drawn.
            if (_mapaEsquema == null) return;
            foreach (var c in camadas) SchematicBuilder.SetVisible(_mapaEsquema, c, visivel);
        }

        public UIElement GetContent() => _root;

        public Dictionary<string, string> ColetarValores() =>
            _checks.ToDictionary(kv => kv.Key, kv => kv.Value.IsChecked == true ? "true" : "false");

        /// <summary>
        /// Each "key=" prefix removes the old line for exactly that key before all 62 lines are
        /// appended.
        /// </summary>
        public void Salvar() =>
            PreferenciasCfg.Gravar(_checks.Keys.Select(k => k + "=").ToArray(),
                ColetarValores().Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)));
    }
}
