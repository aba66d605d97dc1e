/*
 * Builds the WPF editor for a three-level tree of areas, sub-areas and details, and keeps the
 * per-item Sanitário/Hidráulico marks that the host reads back. _Build creates the controls once
 * and wires their events. After that, every change goes through the _Refresh methods, which
 * rebuild the lists from _areas and the selected _area/_sub/_det. Areas, sub-areas and cortes get
 * their boxes from a PickBox on the active plan level (_nivel), which must be set before anything
 * can be marked. The host owns window visibility through the OnHideWindow/OnShowWindow callbacks
 * and can replace the state with RestaurarEstado or change the level with AtualizarNivelAtivo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using global::CriarVistas;
using Artemis.FrontEnd.Shared;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    /// <summary>
    /// Seção "Configurar" da MainWindowCV: o editor de áreas, sub-áreas e detalhes da antiga
    /// CriarVistas.MainWindow (caixas escolhidas na planta com PickBox), cada item com as marcas
    /// Sanitário/Hidráulico que dizem quais vistas criar. As áreas guardam o nível onde foram marcadas.
    /// </summary>
    public class ConfiguracaoPage
    {
        /// <summary>
        /// Combo items are built in this order, so a combo's SelectedIndex is also an index into
        /// this array; reordering it changes which scale every saved index maps to.
        /// </summary>
        private static readonly int[] Escalas = { 20, 25, 50, 75, 100, 200, 500 };

        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Null when the active view is not a plan with a level; in that case _ComCaixaNaPlanta
        /// refuses to mark.
        /// </summary>
        private Level _nivel;
        private View _vista;

        private List<AreaPrincipal> _areas = new List<AreaPrincipal>();
        /// <summary>
        /// Mark dictionaries keyed by ChaveSub/ChaveDet strings; a missing key counts as checked,
        /// and items whose names give the same key share one entry.
        /// </summary>
        private Dictionary<string, bool> _hid = new Dictionary<string, bool>(), _san = new Dictionary<string, bool>();
        private Dictionary<string, bool> _subHid = new Dictionary<string, bool>(), _subSan = new Dictionary<string, bool>();
        private Dictionary<string, bool> _detHid = new Dictionary<string, bool>(), _detSan = new Dictionary<string, bool>();
        private AreaPrincipal _area;
        private SubArea _sub;
        private DetalheItem _det;
        /// <summary>
        /// Set while the code itself fills lists or sets combo indexes, so the SelectionChanged
        /// handlers ignore those programmatic events instead of overwriting the selection or the
        /// scales.
        /// </summary>
        private bool _atualizando;

        private Grid _root;
        private TextBlock _lblNivel, _lblPrevia;
        private ListBox _lstAreas, _lstSubs, _lstDets;
        private ComboBox _cmbArea, _cmbSub, _cmbDet;

        public Action OnHideWindow { get; set; }
        public Action OnShowWindow { get; set; }
        public Action OnMigrarPavimento { get; set; }

        public List<AreaPrincipal> Areas => _areas;

        /// <summary>
        /// These return the live dictionaries, not copies, so callers see later edits and can
        /// change the page's marks directly.
        /// </summary>
        public Dictionary<string, bool> GetHidChecks() => _hid;
        public Dictionary<string, bool> GetSanChecks() => _san;
        public Dictionary<string, bool> GetSubHidChecks() => _subHid;
        public Dictionary<string, bool> GetSubSanChecks() => _subSan;
        public Dictionary<string, bool> GetDetHidChecks() => _detHid;
        public Dictionary<string, bool> GetDetSanChecks() => _detSan;

        /// <summary>Chaves das marcas: áreas pelo nome; sub-áreas e detalhes pelo caminho "área - sub - detalhe".</summary>
        public static string ChaveSub(AreaPrincipal area, SubArea sub) => area.Nome + " - " + sub.Nome;
        public static string ChaveDet(AreaPrincipal area, SubArea sub, DetalheItem det) => ChaveSub(area, sub) + " - " + det.Nome;

        public ConfiguracaoPage(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            // The level is read only from a ViewPlan's GenLevel; any other active view leaves
            // _nivel null.
            _vista = doc.ActiveView;
            if (_vista is ViewPlan vp && vp.GenLevel != null)
                _nivel = doc.GetElement(vp.GenLevel.Id) as Level;
            // _Build must run first, because _RefreshTudo writes to controls that it creates.
            _Build();
            _RefreshTudo();
        }

        public UIElement GetContent() => _root;

        public void RestaurarEstado(List<AreaPrincipal> areas,
            Dictionary<string, bool> areaHid, Dictionary<string, bool> areaSan,
            Dictionary<string, bool> subHid, Dictionary<string, bool> subSan,
            Dictionary<string, bool> detHid, Dictionary<string, bool> detSan)
        {
            // Copies the list and dictionaries so later edits here don't alter the caller's
            // collections; the AreaPrincipal objects themselves stay shared. A null argument
            // becomes an empty collection.
            _areas = new List<AreaPrincipal>(areas ?? new List<AreaPrincipal>());
            _hid = new Dictionary<string, bool>(areaHid ?? new Dictionary<string, bool>());
            _san = new Dictionary<string, bool>(areaSan ?? new Dictionary<string, bool>());
            _subHid = new Dictionary<string, bool>(subHid ?? new Dictionary<string, bool>());
            _subSan = new Dictionary<string, bool>(subSan ?? new Dictionary<string, bool>());
            _detHid = new Dictionary<string, bool>(detHid ?? new Dictionary<string, bool>());
            _detSan = new Dictionary<string, bool>(detSan ?? new Dictionary<string, bool>());
            // Selection is cleared because the old objects may not exist in the restored list.
            _area = null; _sub = null; _det = null;
            _RefreshTudo();
        }

        public void AtualizarNivelAtivo(Level nivel, ViewPlan vista)
        {
            // A null argument keeps the current value: for example, nivel null with a plan vista
            // uses that plan's GenLevel, and both null keep the previous view and level.
            _vista = vista ?? _vista;
            _nivel = nivel ?? (vista?.GenLevel != null ? _doc.GetElement(vista.GenLevel.Id) as Level : _nivel);
            _RefreshTudo();
        }

        // ══════════════════════════════════════════════════════════════
        //  LAYOUT
        // ══════════════════════════════════════════════════════════════

        private void _Build()
        {
            // Three rows: header sized to its content, the columns filling the remaining height,
            // and a 120-pixel preview.
            _root = new Grid { Margin = new Thickness(16, 10, 16, 10), Background = ArtemisTheme.FundoJanelaBrush };
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });

            var topo = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnPav = _Botao("Mudar Pavimento", "BtnCinza", () => OnMigrarPavimento?.Invoke());
            DockPanel.SetDock(btnPav, Dock.Right);
            topo.Children.Add(btnPav);
            _lblNivel = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center };
            topo.Children.Add(_lblNivel);
            _root.Children.Add(topo);

            var colunas = new Grid();
            Grid.SetRow(colunas, 1);
            // Five columns: indexes 0, 2 and 4 share the width equally and hold the cards, while 1
            // and 3 are 10-pixel gaps.
            for (int i = 0; i < 5; i++)
                colunas.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 1 ? new GridLength(10) : new GridLength(1, GridUnitType.Star) });

            _lstAreas = new ListBox(); _lstSubs = new ListBox(); _lstDets = new ListBox();
            _cmbArea = _ComboEscala(); _cmbSub = _ComboEscala(); _cmbDet = _ComboEscala();

            _Coluna(colunas, 0, "Areas Principais", _lstAreas, "Escala:", _cmbArea,
                _Botao("+ Nova Area", "BtnAzul", _AddArea), _Botao("Remover", "BtnCinza", _DelArea));
            _Coluna(colunas, 2, "Sub-Areas", _lstSubs, "Escala sub-areas:", _cmbSub,
                _Botao("+ Planta", "BtnAzul", _AddSub), _Botao("Remover", "BtnCinza", _DelSub));
            _Coluna(colunas, 4, "Detalhes", _lstDets, "Escala:", _cmbDet,
                _Botao("+ Corte", "BtnAzul", _AddCorte), _Botao("+ Vista 3D", "BtnVerde", _Add3D), _Botao("Remover", "BtnCinza", _DelDet));
            _root.Children.Add(colunas);

            _lblPrevia = new TextBlock { FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap };
            var previa = new Border
            {
                Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4),
                Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lblPrevia }
            };
            Grid.SetRow(previa, 2);
            _root.Children.Add(previa);

            _lstAreas.SelectionChanged += (s, e) =>
            {
                // Ignored during refreshes, because Items.Clear and the SelectedIndex assignments
                // in _RefreshAreas also raise this event.
                if (_atualizando) return;
                int i = _lstAreas.SelectedIndex;
                _area = i >= 0 && i < _areas.Count ? _areas[i] : null;
                // The scale combo is set under the guard, so its handler doesn't write the shown
                // value back into the area.
                _atualizando = true;
                _cmbArea.IsEnabled = _area != null;
                if (_area != null) _SetEscala(_cmbArea, _area.Escala);
                _atualizando = false;
                // Choosing another area drops the sub-area and detail selection, since those
                // belong to the previous area.
                _sub = null; _det = null;
                _RefreshSubs(); _RefreshDets();
            };
            _lstSubs.SelectionChanged += (s, e) =>
            {
                if (_atualizando || _area == null) return;
                int i = _lstSubs.SelectedIndex;
                // An index out of range, such as -1 when nothing is selected, clears the
                // selection.
                _sub = i >= 0 && i < _area.Subs.Count ? _area.Subs[i] : null;
                _det = null;
                _RefreshDets();
            };
            _lstDets.SelectionChanged += (s, e) =>
            {
                if (_atualizando || _sub == null) return;
                int i = _lstDets.SelectedIndex;
                _det = i >= 0 && i < _sub.Detalhes.Count ? _sub.Detalhes[i] : null;
                _cmbDet.IsEnabled = _det != null;
                if (_det != null) { _atualizando = true; _SetEscala(_cmbDet, _det.Escala); _atualizando = false; }
            };
            _cmbArea.SelectionChanged += (s, e) =>
            {
                if (_atualizando || _area == null) return;
                // _RefreshTudo refreshes the lists and the preview text after the change.
                _area.Escala = _GetEscala(_cmbArea);
                _RefreshTudo();
            };
            _cmbSub.SelectionChanged += (s, e) =>
            {
                if (_atualizando || _area == null) return;
                // One combo sets the scale of every sub-area in the selected area; the combo
                // itself shows the first sub-area's value.
                foreach (var sub in _area.Subs) sub.Escala = _GetEscala(_cmbSub);
                _RefreshSubs(); _RefreshPrevia();
            };
            _cmbDet.SelectionChanged += (s, e) =>
            {
                if (_atualizando || _det == null) return;
                // Unlike sub-areas, each detail keeps its own scale.
                _det.Escala = _GetEscala(_cmbDet);
                _RefreshDets(); _RefreshPrevia();
            };
        }

        /// <summary>
        /// Puts one card into the given column of colunas: a blue title bar, the list filling the
        /// middle row, and a footer with the scale combo above the buttons, which wrap onto new
        /// lines when the column is narrow.
        /// </summary>
        private void _Coluna(Grid colunas, int coluna, string titulo, ListBox lista, string rotuloEscala, ComboBox escala, params Button[] botoes)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            g.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0)), CornerRadius = new CornerRadius(3, 3, 0, 0), Padding = new Thickness(10, 0, 10, 0),
                Child = new TextBlock { Text = titulo, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
            });
            lista.BorderThickness = new Thickness(0);
            Grid.SetRow(lista, 1);
            g.Children.Add(lista);

            var rodape = new StackPanel { Margin = new Thickness(8) };
            var linhaEscala = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            linhaEscala.Children.Add(new TextBlock { Text = rotuloEscala, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            linhaEscala.Children.Add(escala);
            rodape.Children.Add(linhaEscala);
            var linhaBotoes = new WrapPanel();
            foreach (var b in botoes) { b.Margin = new Thickness(0, 0, 6, 4); linhaBotoes.Children.Add(b); }
            rodape.Children.Add(linhaBotoes);
            Grid.SetRow(rodape, 2);
            g.Children.Add(rodape);

            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = g
            };
            Grid.SetColumn(card, coluna);
            colunas.Children.Add(card);
        }

        private static Button _Botao(string texto, string estilo, Action acao)
        {
            var b = new Button { Content = texto, Padding = new Thickness(10, 5, 10, 5) };
            // The style comes from a resource key that is resolved from the element's resources at
            // runtime.
            b.SetResourceReference(FrameworkElement.StyleProperty, estilo);
            b.Click += (s, e) => acao();
            return b;
        }

        private static ComboBox _ComboEscala()
        {
            // Disabled until an item is selected; the selection handlers and refreshes turn it on.
            var c = new ComboBox { Width = 90, IsEnabled = false };
            foreach (var v in Escalas) c.Items.Add("1 : " + v);
            return c;
        }

        private static int _GetEscala(ComboBox c) =>
            c.SelectedIndex >= 0 && c.SelectedIndex < Escalas.Length ? Escalas[c.SelectedIndex] : 100;

        private static void _SetEscala(ComboBox c, int valor)
        {
            int i = Array.IndexOf(Escalas, valor);
            // A value outside Escalas selects 1:100 instead. For example, 30 gives IndexOf -1, so
            // the combo selects index 4.
            c.SelectedIndex = i >= 0 ? i : Array.IndexOf(Escalas, 100);
        }

        // Linha de lista: rótulo + marcas Sanitário/Hidráulico (padrão: marcadas).
        private UIElement _Item(string rotulo, string chave, Dictionary<string, bool> san, Dictionary<string, bool> hid)
        {
            var linha = new DockPanel();
            var marcas = new StackPanel { Orientation = Orientation.Horizontal };
            marcas.Children.Add(_Marca("San", chave, san));
            marcas.Children.Add(_Marca("Hid", chave, hid));
            DockPanel.SetDock(marcas, Dock.Right);
            linha.Children.Add(marcas);
            linha.Children.Add(new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            return linha;
        }

        private CheckBox _Marca(string texto, string chave, Dictionary<string, bool> marcas)
        {
            // IsChecked is set before the handlers are attached, so creating the box doesn't write
            // to the dictionary; only clicks do, and each click also rebuilds the preview.
            var chk = new CheckBox { Content = texto, IsChecked = !marcas.ContainsKey(chave) || marcas[chave], Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            chk.Checked += (s, e) => { marcas[chave] = true; _RefreshPrevia(); };
            chk.Unchecked += (s, e) => { marcas[chave] = false; _RefreshPrevia(); };
            return chk;
        }

        // ══════════════════════════════════════════════════════════════
        //  REFRESH
        // ══════════════════════════════════════════════════════════════

        private void _RefreshTudo()
        {
            _lblNivel.Text = _nivel != null ? "Nivel ativo: " + _nivel.Name : "Abra uma Planta Baixa para marcar as areas.";
            _RefreshAreas(); _RefreshSubs(); _RefreshDets();
        }

        private void _RefreshAreas()
        {
            _atualizando = true;
            _lstAreas.Items.Clear();
            foreach (var a in _areas)
            {
                // A negative LevelId means no level was recorded, so no level suffix is shown;
                // otherwise areas from another level are labelled with that level's name.
                bool outroNivel = _nivel != null && a.LevelId >= 0 && a.LevelId != _nivel.Id.ValorId();
                _lstAreas.Items.Add(_Item(a.Label + (outroNivel ? "  (" + a.LevelName + ")" : ""), a.Nome, _san, _hid));
            }
            // Restores the highlight after the rebuild; this runs under the guard, so it doesn't
            // raise a reselection.
            if (_area != null) _lstAreas.SelectedIndex = _areas.IndexOf(_area);
            _cmbArea.IsEnabled = _area != null;
            if (_area != null) _SetEscala(_cmbArea, _area.Escala);
            _atualizando = false;
            _RefreshPrevia();
        }

        private void _RefreshSubs()
        {
            _atualizando = true;
            _lstSubs.Items.Clear();
            if (_area != null)
                foreach (var s in _area.Subs) _lstSubs.Items.Add(_Item(s.Label, ChaveSub(_area, s), _subSan, _subHid));
            if (_sub != null && _area != null) _lstSubs.SelectedIndex = _area.Subs.IndexOf(_sub);
            _cmbSub.IsEnabled = _area != null;
            // With no sub-areas, or no area selected, the combo shows the configured default
            // sub-area scale.
            _SetEscala(_cmbSub, _area?.Subs.FirstOrDefault()?.Escala ?? ArtemisConfig.EscalaSubAreas);
            _atualizando = false;
            _RefreshPrevia();
        }

        private void _RefreshDets()
        {
            _atualizando = true;
            _lstDets.Items.Clear();
            if (_sub != null)
                foreach (var d in _sub.Detalhes) _lstDets.Items.Add(_Item(d.Label, ChaveDet(_area, _sub, d), _detSan, _detHid));
            if (_det != null && _sub != null) _lstDets.SelectedIndex = _sub.Detalhes.IndexOf(_det);
            _cmbDet.IsEnabled = _det != null;
            _SetEscala(_cmbDet, _det?.Escala ?? ArtemisConfig.EscalaDetalhes);
            _atualizando = false;
            _RefreshPrevia();
        }

        private void _RefreshPrevia()
        {
            // Rebuilt in full from _areas on every call, with indentation showing the level: 3
            // spaces for a sub-area, 6 for a detail.
            if (!_areas.Any()) { _lblPrevia.Text = "Nenhuma area definida ainda."; return; }
            var linhas = new List<string>();
            foreach (var a in _areas)
            {
                linhas.Add(a.Nome + " (1:" + a.Escala + ")" + _Disciplinas(a.Nome, _san, _hid));
                foreach (var s in a.Subs)
                {
                    linhas.Add("   " + s.Nome + " (1:" + s.Escala + ")" + _Disciplinas(ChaveSub(a, s), _subSan, _subHid));
                    foreach (var d in s.Detalhes)
                        linhas.Add("      " + (d.Tipo == TipoDetalhe.Corte ? "Corte " + d.Direcao : "3D") + ": " + d.Nome
                                   + " (1:" + d.Escala + ")" + _Disciplinas(ChaveDet(a, s, d), _detSan, _detHid));
                }
            }
            _lblPrevia.Text = "Previa das vistas que serao criadas:\n" + string.Join("\n", linhas);
        }

        private static string _Disciplinas(string chave, Dictionary<string, bool> san, Dictionary<string, bool> hid)
        {
            // A missing key counts as marked, the same default as _Marca. For example,
            // san[k]=false with no hid entry gives "Hidraulico".
            bool s = !san.ContainsKey(chave) || san[chave], h = !hid.ContainsKey(chave) || hid[chave];
            return s && h ? "  — Sanitario + Hidraulico" : s ? "  — Sanitario" : h ? "  — Hidraulico" : "  — nenhuma";
        }

        // ══════════════════════════════════════════════════════════════
        //  AÇÕES
        // ══════════════════════════════════════════════════════════════

        // Esconde a janela, deixa o usuário marcar a caixa na planta e volta a mostrá-la.
        private void _ComCaixaNaPlanta(string instrucao, Action<BoundingBoxXYZ> usar)
        {
            // The level is required because the picked box is built at its elevation and the new
            // area records it.
            if (_nivel == null)
            {
                MessageBox.Show("Abra uma Planta Baixa antes de marcar as areas.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The window is hidden during the pick and shown again after it.
            OnHideWindow?.Invoke();
            try
            {
                var pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, instrucao);
                // The picked rectangle is turned into a BoundingBoxXYZ through
                // ViewCreator.BboxDePickBox, using the level elevation and two fixed numbers. The
                // callback also runs inside this try, so errors from its dialogs are reported by
                // the handlers below.
                usar(ViewCreator.BboxDePickBox(pb, _nivel.Elevation, 0.5, 4.0));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao marcar: " + ex.Message, "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs on success, cancel and failure alike, so the lists always match the state
            // before the window comes back.
            _RefreshTudo();
            OnShowWindow?.Invoke();
        }

        private void _AddArea() => _ComCaixaNaPlanta("Defina a Area Principal", bb =>
        {
            // The name is asked for after the box is picked; an empty or blank answer throws away
            // the box and adds nothing.
            var nome = DialogHelper.PedirTexto("Nova Area Principal", "Nome da area (ex: 0. Pavimento Terreo)", "");
            if (string.IsNullOrWhiteSpace(nome)) return;
            // The new area becomes the selection, and the _RefreshTudo in _ComCaixaNaPlanta
            // highlights it. Its level id and name are stored so _RefreshAreas can flag it when
            // another level is active.
            _area = new AreaPrincipal
            {
                Nome = nome.Trim(), BB = bb, Escala = ArtemisConfig.EscalaAreas,
                LevelId = _nivel.Id.ValorId(), LevelName = _nivel.Name
            };
            _areas.Add(_area); _sub = null; _det = null;
        });

        private void _DelArea()
        {
            if (_area == null) return;
            // The marks for the removed name stay in the dictionaries, so a later area with the
            // same name starts with them.
            _areas.Remove(_area); _area = null; _sub = null; _det = null;
            _RefreshTudo();
        }

        private void _AddSub()
        {
            if (_area == null) return;
            // Captured before the pick, so the lambda adds to the area that was selected on the
            // click.
            var area = _area;
            _ComCaixaNaPlanta("Defina a Sub-Area em: " + area.Nome, bb =>
            {
                var nome = DialogHelper.PedirTexto("Nova Sub-Area", "Nome da sub-area (ex: BWC Masculino)", "");
                if (string.IsNullOrWhiteSpace(nome)) return;
                // A new sub-area takes the scale its siblings already share, which keeps the
                // one-scale-per-area rule of _cmbSub.
                _sub = new SubArea { Nome = nome.Trim(), BB = bb, Escala = area.Subs.FirstOrDefault()?.Escala ?? ArtemisConfig.EscalaSubAreas };
                area.Subs.Add(_sub); _det = null;
            });
        }

        private void _DelSub()
        {
            if (_area == null || _sub == null) return;
            _area.Subs.Remove(_sub); _sub = null; _det = null;
            // The area list is unchanged, so only the two lower columns are rebuilt; they also
            // refresh the preview.
            _RefreshSubs(); _RefreshDets();
        }

        private void _AddCorte()
        {
            if (_sub == null) return;
            var sub = _sub;
            _ComCaixaNaPlanta("Defina a area do Corte em: " + sub.Nome, bb =>
            {
                // The direction dialog opens with the side that has the highest count from
                // ContarPorLado preselected. An empty result makes First throw, which
                // _ComCaixaNaPlanta reports.
                var lados = ViewCreator.ContarPorLado(_doc, _vista, bb);
                var dlg = new DirecaoWindow(lados.OrderByDescending(kv => kv.Value).First().Key);
                dlg.ShowDialog();
                // Numbered by how many cortes already exist. For example, two existing cortes make
                // the new one "Corte 03"; 3D details aren't counted.
                int n = sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Corte) + 1;
                sub.Detalhes.Add(new DetalheItem
                {
                    Tipo = TipoDetalhe.Corte, Nome = $"Corte {n:00}",
                    Escala = ArtemisConfig.EscalaCorte, Direcao = dlg.Resultado, BB = bb
                });
            });
        }

        /// <summary>
        /// No pick is needed, because the 3D detail reuses the sub-area's own box; the new detail
        /// is not selected afterwards.
        /// </summary>
        private void _Add3D()
        {
            if (_sub == null) return;
            // Counted separately from cortes, so the first 3D detail is "3D - Detalhe 01" whatever
            // the number of cortes.
            int n = _sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Tridimensional) + 1;
            _sub.Detalhes.Add(new DetalheItem
            {
                Tipo = TipoDetalhe.Tridimensional, Nome = $"3D - Detalhe {n:00}",
                Escala = ArtemisConfig.Escala3D, BB = _sub.BB
            });
            _RefreshDets();
        }

        private void _DelDet()
        {
            if (_sub == null || _det == null) return;
            // Only the details column and the preview change, so _RefreshDets is enough here.
            _sub.Detalhes.Remove(_det); _det = null;
            _RefreshDets();
        }
    }
}
