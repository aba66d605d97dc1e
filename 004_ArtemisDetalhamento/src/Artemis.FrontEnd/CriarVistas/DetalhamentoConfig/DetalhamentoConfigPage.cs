/*
 * Builds a two-column WPF page. The left column lists the views to detail as check boxes grouped
 * by view type, optionally with a combo box per view for picking a view template. The right column
 * offers three mutually exclusive sources for the run's configuration: saved preferences,
 * preferences edited for this run only, or an imported file. Everything is built once in the
 * constructor; afterwards the host reads the user's choices through ObterVistasSelecionadas,
 * ObterOverridesModeloVista, ValoresTemporarios and ResolverConfigImportada, which each read the
 * current state of the controls at call time. Editing preferences opens a modal
 * PreferenciasViewer, and the host can hide its own window around that dialog through OnHideWindow
 * and OnShowWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.DetalharVistasFE;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    /// <summary>
    /// Seção "Detalhamento": as vistas a detalhar (as recém-criadas, já marcadas, ou as plantas, cortes,
    /// elevações e 3D do projeto) e a configuração da execução: as preferências salvas, preferências
    /// ajustadas só para esta vez (PreferenciasViewer, "Utilizar uma vez") ou importadas de um arquivo.
    /// No Detalhar Vistas (escolherModelo), cada vista tem ainda o modelo de vista a aplicar antes do detalhamento.
    /// </summary>
    public class DetalhamentoConfigPage
    {
        /// <summary>
        /// This order also sets the order of the groups in the list: plans, sections, elevations,
        /// then 3D.
        /// </summary>
        private static readonly ViewType[] TiposDetalhaveis = { ViewType.FloorPlan, ViewType.Section, ViewType.Elevation, ViewType.ThreeD };

        private readonly Document _doc;
        /// <summary>
        /// Pairs each view id with its check box, in display order. Selection and template
        /// overrides are read from here.
        /// </summary>
        private readonly List<(ElementId Id, CheckBox Marca)> _vistas = new List<(ElementId, CheckBox)>();
        /// <summary>
        /// Filled only when escolherModelo is set. Otherwise no view has a key, and the template
        /// overrides come out empty.
        /// </summary>
        private readonly Dictionary<ElementId, ComboBox> _modelos = new Dictionary<ElementId, ComboBox>();
        /// <summary>
        /// The first two combo entries. Index 0 leaves the view's template as it is, and index 1
        /// maps to "" (remove the template).
        /// </summary>
        private const string MODELO_ATUAL = "(modelo atual)", SEM_MODELO = "(sem modelo)";
        /// <summary>
        /// Kept even if the user later picks another radio button; ValoresTemporarios returns it
        /// only while the one-time option is checked.
        /// </summary>
        private Dictionary<string, string> _valoresEditados;
        /// <summary>
        /// Holds only the path. The file is read when ResolverConfigImportada runs, so the file's
        /// contents at that moment are what count.
        /// </summary>
        private string _arquivoImportado;

        private Grid _root;
        private RadioButton _rbSalvas, _rbUmaVez, _rbImportar;
        private TextBlock _lblUmaVez, _lblImportado;

        public Action OnHideWindow { get; set; }
        public Action OnShowWindow { get; set; }

        /// <summary>Preferências ajustadas só para esta execução (null = não ajustadas).</summary>
        public Dictionary<string, string> ValoresTemporarios => _rbUmaVez.IsChecked == true ? _valoresEditados : null;

        public DetalhamentoConfigPage(Document doc, UIDocument uidoc, List<ElementId> vistasCriadas, bool escolherModelo = false)
        {
            _doc = doc;
            _Build(vistasCriadas, escolherModelo);
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// IsChecked is a nullable bool, so == true leaves out both unchecked and indeterminate
        /// boxes.
        /// </summary>
        public List<ElementId> ObterVistasSelecionadas() =>
            _vistas.Where(v => v.Marca.IsChecked == true).Select(v => v.Id).ToList();

        /// <summary>Modelo de vista escolhido para as vistas marcadas (id → nome; "" = tirar o modelo); "(modelo atual)" fica de fora.</summary>
        public Dictionary<long, string> ObterOverridesModeloVista() =>
            _vistas.Where(v => v.Marca.IsChecked == true && _modelos.TryGetValue(v.Id, out var c) && c.SelectedIndex > 0)
                   .ToDictionary(v => v.Id.ValorId(), v => _modelos[v.Id].SelectedItem as string == SEM_MODELO ? "" : (string)_modelos[v.Id].SelectedItem);

        /// <summary>A configuração importada de arquivo, se essa foi a opção escolhida (senão null).</summary>
        public ConfigImportada ResolverConfigImportada() =>
            _rbImportar.IsChecked == true && !string.IsNullOrEmpty(_arquivoImportado) ? ConfigImportada.Resolver(_arquivoImportado) : null;

        // As vistas criadas agora, ou as vistas do projeto que os detalhadores tratam.
        private List<View> _Candidatas(List<ElementId> vistasCriadas)
        {
            // A non-null list, even an empty one, limits the page to those ids, and ids that are
            // not views are dropped. Null means scan the whole project.
            if (vistasCriadas != null)
                return vistasCriadas.Select(id => _doc.GetElement(id) as View).Where(v => v != null).ToList();
            // Templates are excluded. Sorting by position in TiposDetalhaveis, then by name, keeps
            // each type together, which the header loop in _Build relies on.
            return new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && TiposDetalhaveis.Contains(v.ViewType))
                .OrderBy(v => Array.IndexOf(TiposDetalhaveis, v.ViewType)).ThenBy(v => v.Name)
                .ToList();
        }

        private void _Build(List<ElementId> vistasCriadas, bool escolherModelo)
        {
            _root = new Grid { Margin = new Thickness(16, 10, 16, 10), Background = ArtemisTheme.FundoJanelaBrush };
            // Two proportional columns in a 3:2 ratio, with a fixed 14-pixel gap column in
            // between. The views panel stays in column 0 by default.
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            // ── Vistas ──
            var esquerda = new DockPanel();
            var topo = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var botoes = new StackPanel { Orientation = Orientation.Horizontal };
            botoes.Children.Add(_Botao("Marcar todas", () => _vistas.ForEach(v => v.Marca.IsChecked = true)));
            botoes.Children.Add(_Botao("Desmarcar", () => _vistas.ForEach(v => v.Marca.IsChecked = false)));
            // The buttons are docked right before the label is added, so the label, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(botoes, Dock.Right);
            topo.Children.Add(botoes);
            topo.Children.Add(LayoutHelper.MakeSectionLabel(vistasCriadas != null ? "Vistas criadas a detalhar" : "Vistas a detalhar"));
            DockPanel.SetDock(topo, Dock.Top);
            esquerda.Children.Add(topo);

            var lista = new StackPanel { Margin = new Thickness(8) };
            // A type header is added whenever the type changes. Created views keep their input
            // order, so if the types are mixed, a type can get more than one header.
            ViewType? grupo = null;
            foreach (var v in _Candidatas(vistasCriadas))
            {
                if (grupo != v.ViewType)
                {
                    grupo = v.ViewType;
                    lista.Children.Add(new TextBlock { Text = _NomeTipo(v.ViewType), FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 8, 0, 4) });
                }
                // Views created just now start checked; views found by scanning the project start
                // unchecked.
                var chk = new CheckBox { Content = v.Name, IsChecked = vistasCriadas != null, Margin = new Thickness(8, 2, 0, 2), Foreground = ArtemisTheme.TextoCorpoBrush };
                _vistas.Add((v.Id, chk));
                // Without escolherModelo, the check box alone is the row.
                if (!escolherModelo) { lista.Children.Add(chk); continue; }
                // Modelos do mesmo tipo de vista.
                var cmb = new ComboBox { Width = 220, Margin = new Thickness(8, 2, 0, 2) };
                cmb.Items.Add(MODELO_ATUAL);
                cmb.Items.Add(SEM_MODELO);
                // Only view templates of the same ViewType are offered, sorted by name, after the
                // two fixed entries.
                foreach (var nome in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(t => t.IsTemplate && t.ViewType == v.ViewType).Select(t => t.Name).OrderBy(n => n))
                    cmb.Items.Add(nome);
                // Index 0 is the default, and it is left out of the overrides by the SelectedIndex
                // > 0 test.
                cmb.SelectedIndex = 0;
                _modelos[v.Id] = cmb;
                var linha = new DockPanel();
                // The combo is docked right and added first, so the check box fills the rest of
                // the row.
                DockPanel.SetDock(cmb, Dock.Right);
                linha.Children.Add(cmb);
                linha.Children.Add(chk);
                lista.Children.Add(linha);
            }
            // Shown when no candidate view exists, for example when an empty list of created views
            // was passed.
            if (_vistas.Count == 0)
                lista.Children.Add(LayoutHelper.MakeDica("Nenhuma vista de planta, corte, elevacao ou 3D para detalhar."));
            esquerda.Children.Add(new Border
            {
                Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = lista }
            });
            _root.Children.Add(esquerda);

            // ── Configuração da execução ──
            var direita = new StackPanel();
            direita.Children.Add(LayoutHelper.MakeSectionLabel("Configuracao do detalhamento"));

            // The three radio buttons share one GroupName, so only one can be checked. Saved
            // preferences is the default.
            _rbSalvas = new RadioButton { Content = "Usar as preferencias salvas", GroupName = "cfgDetCV", IsChecked = true, Margin = new Thickness(0, 4, 0, 4), Foreground = ArtemisTheme.TextoCorpoBrush };
            direita.Children.Add(_rbSalvas);

            _rbUmaVez = new RadioButton { Content = "Ajustar so para esta execucao", GroupName = "cfgDetCV", Margin = new Thickness(0, 10, 0, 4), Foreground = ArtemisTheme.TextoCorpoBrush };
            direita.Children.Add(_rbUmaVez);
            _lblUmaVez = new TextBlock { Text = "Nenhum ajuste ainda.", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(20, 0, 0, 4) };
            direita.Children.Add(_lblUmaVez);
            // The left margin of 20 indents the button under its radio option.
            direita.Children.Add(_Botao("Editar preferencias...", _EditarUmaVez, 20));

            _rbImportar = new RadioButton { Content = "Importar configuracao de arquivo (.cfg / .artemis)", GroupName = "cfgDetCV", Margin = new Thickness(0, 14, 0, 4), Foreground = ArtemisTheme.TextoCorpoBrush };
            direita.Children.Add(_rbImportar);
            _lblImportado = new TextBlock { Text = "Nenhum arquivo escolhido.", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(20, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
            direita.Children.Add(_lblImportado);
            var linhaImportar = new StackPanel { Orientation = Orientation.Horizontal };
            // Choosing a file also checks the import option, just as editing preferences checks
            // the one-time option.
            linhaImportar.Children.Add(_Botao("Escolher arquivo...", _EscolherArquivo, 20));
            linhaImportar.Children.Add(_Botao("Visualizar", _VisualizarImportado));
            direita.Children.Add(linhaImportar);

            direita.Children.Add(LayoutHelper.MakeDica("Os ajustes e a configuracao importada valem so para este detalhamento: as preferencias salvas voltam ao fim."));
            // Column 2 holds the settings, and column 1 stays empty as the gap.
            Grid.SetColumn(direita, 2);
            _root.Children.Add(direita);
        }

        private static string _NomeTipo(ViewType tipo) =>
            tipo == ViewType.FloorPlan ? "Plantas" : tipo == ViewType.Section ? "Cortes"
            : tipo == ViewType.Elevation ? "Elevacoes" : tipo == ViewType.ThreeD ? "Vistas 3D" : tipo.ToString();

        private static Button _Botao(string texto, Action acao, double margemEsquerda = 0)
        {
            var b = new Button { Content = texto, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(margemEsquerda, 2, 6, 2), HorizontalAlignment = HorizontalAlignment.Left };
            b.SetResourceReference(FrameworkElement.StyleProperty, "BtnCinza");
            b.Click += (s, e) => acao();
            return b;
        }

        private void _EditarUmaVez()
        {
            // The viewer is modal. The host window is hidden for the whole time it is open and
            // shown again afterwards, whatever the outcome.
            var viewer = new PreferenciasViewer(_doc);
            OnHideWindow?.Invoke();
            viewer.ShowDialog();
            // Edits are adopted only if the viewer reports UsarUmaVez with values. Otherwise the
            // earlier edits and the radio choice stay as they were. With 5 values the label reads
            // "5 preferencia(s) ajustada(s) para esta execucao.".
            if (viewer.UsarUmaVez && viewer.ValoresEditados != null)
            {
                _valoresEditados = viewer.ValoresEditados;
                _rbUmaVez.IsChecked = true;
                _lblUmaVez.Text = _valoresEditados.Count + " preferencia(s) ajustada(s) para esta execucao.";
            }
            OnShowWindow?.Invoke();
        }

        private void _EscolherArquivo()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Importar configuracao de detalhamento",
                Filter = "Configuracao ArtemisX (*.cfg;*.artemis;*.zip)|*.cfg;*.artemis;*.zip|Todos (*.*)|*.*"
            };
            // Cancelling keeps any file chosen earlier and leaves the radio choice unchanged.
            if (dlg.ShowDialog() != true) return;
            _arquivoImportado = dlg.FileName;
            _rbImportar.IsChecked = true;
            _lblImportado.Text = Path.GetFileName(_arquivoImportado);
        }

        // Só o .cfg solto se visualiza; o pacote é aberto na execução.
        private void _VisualizarImportado()
        {
            // A path that is missing or no longer exists makes the button do nothing.
            if (string.IsNullOrEmpty(_arquivoImportado) || !File.Exists(_arquivoImportado)) return;
            // .artemis and .zip packages are not previewed here; they are extracted only when the
            // configuration is resolved.
            if (!_arquivoImportado.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("O pacote sera aberto ao detalhar; so arquivos .cfg podem ser visualizados.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The loose .cfg path is handed straight to PreferenciasViewer, shown as a modal
            // dialog.
            new PreferenciasViewer(_doc, _arquivoImportado, true).ShowDialog();
        }
    }
}
