/*
 * Builds a WPF panel for a Revit document: a 48-pixel header row holding a tab strip, and a
 * content row that shows one sub-page at a time. The tab strip is built from ABA_DEFS, and each
 * tab's click handler calls _TrocarAba. That method restyles the tabs and then calls
 * _CarregarConteudoAba, which creates the matching sub-page on first visit and caches it in a
 * field for reuse. The active sub-page supplies FamiliaSelecionada and TiposPorDisciplina. Salvar
 * asks every sub-page created so far to persist its state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagColuna;
using Artemis.FrontEnd.Familias.TagTubo;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Familias.TagAcessorio;
using Artemis.FrontEnd.Familias.TagEquipEle;
using Artemis.FrontEnd.Familias.TagEquipHidr;
using Artemis.FrontEnd.Familias.TagEquipMec;
using Artemis.FrontEnd.Familias.FamiliasGerais;
using Artemis.FrontEnd.Familias.Cotas;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Hosts the tabbed family-settings view; callers construct it with a document and owner window
    /// and then place GetContent() into their own layout.
    /// </summary>
    public class FamiliasPage
    {
        /// <summary>
        /// The document and window are passed unchanged to each sub-page constructor.
        /// </summary>
        private readonly Document _doc;
        private readonly Window _window;

        private Grid _root;
        private Grid _conteudoArea;
        /// <summary>
        /// Drag-scroll state for the tab strip: whether a drag is in progress, plus the pointer X
        /// and scroll offset recorded at the press.
        /// </summary>
        private bool _arrastando;
        private double _xInicio;
        private double _offsetInicio;

        /// <summary>
        /// Sub-pages are created lazily, so each field stays null until its tab is opened for the
        /// first time.
        /// </summary>
        private TagColunaPage     _tagColunaPage;
        private TagTuboPage       _tagTuboPage;
        private TagPecaPage       _tagPecaPage;
        private TagConexaoPage      _tagConexaoPage;
        private TagAcessorioPage    _tagAcessorioPage;
        private TagEquipElePage     _tagEquipElePage;
        private TagEquipHidrPage    _tagEquipHidrPage;
        private TagEquipMecPage     _tagEquipMecPage;
        private FamiliasGeraisPage  _familiasGeraisPage;
        private CotasPage         _cotasPage;
        /// <summary>
        /// Points at whichever cached sub-page is currently displayed; it is null only if no known
        /// tab has been loaded.
        /// </summary>
        private ITagPage          _paginaAtiva;

        /// <summary>
        /// Returns null when no sub-page is active.
        /// </summary>
        public string FamiliaSelecionada =>
            _paginaAtiva?.FamiliaSelecionada;

        public Dictionary<string, string> TiposPorDisciplina =>
            _paginaAtiva?.TiposPorDisciplina;

        /// <summary>
        /// Each entry pairs a tab id with its visible label; the id must match a branch in
        /// _CarregarConteudoAba, and array order sets the left-to-right tab order.
        /// </summary>
        private static readonly string[][] ABA_DEFS = new[]
{
    new[] { "FamiliasGerais", "Famílias Gerais" },
    new[] { "TagColuna",     "Tag de Coluna Vertical" },
    new[] { "TagTubo",       "Tag de Tubo em Planta" },
    new[] { "TagPeca",       "Tag de Peca Hidrossanitaria" },
    new[] { "TagConexao",      "Tag de Conexoes" },
    new[] { "TagAcessorio",    "Tag de Acessorios" },
    new[] { "TagEquipEle",     "Tag de Eq. Elétrico" },
    new[] { "TagEquipMec",     "Tag de Eq. Mecânico" },
    new[] { "TagEquipHidr",    "Tag de Eq. Hidráulico" },
    new[] { "Cotas",           "Cotas" },
};

        /// <summary>
        /// Maps tab id to its header Border so _TrocarAba can restyle every tab.
        /// </summary>
        private readonly Dictionary<string, Border> _abas =
            new Dictionary<string, Border>();

        private string _abaAtiva = "TagColuna";

        /// <summary>
        /// _Build runs last, because it loads the first tab, which needs _doc and _window to be
        /// assigned already.
        /// </summary>
        public FamiliasPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// Sub-pages never opened are still null and are skipped by the null-conditional calls, so
        /// only visited tabs save anything.
        /// </summary>
        public void Salvar()
        {
            string debug = "FamiliasPage.Salvar: ";
            debug += "coluna=" + (_tagColunaPage  != null ? "OK" : "NULL") + " ";
            debug += "tubo="   + (_tagTuboPage    != null ? "OK" : "NULL") + " ";
            debug += "peca="   + (_tagPecaPage    != null ? "OK" : "NULL");
            // The trace file lives in an Artemis folder under the user's roaming application data.
            var debugPath = System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "Artemis", "debug_salvar.txt");
            // AppendAllText creates the file but not the folder, and any failure is swallowed, so
            // tracing can never stop the save.
            try { System.IO.File.AppendAllText(debugPath, debug + "\n"); }
            catch { }

            // All SalvarMetodos calls run before any SalvarDisciplinas call, and the same nine
            // pages appear in both groups.
            _tagColunaPage?.SalvarMetodos();
            _tagTuboPage  ?.SalvarMetodos();
            _tagPecaPage  ?.SalvarMetodos();
            _tagConexaoPage   ?.SalvarMetodos();
            _tagAcessorioPage ?.SalvarMetodos();
            _tagEquipElePage  ?.SalvarMetodos();
            _tagEquipHidrPage ?.SalvarMetodos();
            _tagEquipMecPage  ?.SalvarMetodos();
            _familiasGeraisPage?.SalvarMetodos();
            _tagColunaPage?.SalvarDisciplinas();
            _tagTuboPage  ?.SalvarDisciplinas();
_tagPecaPage  ?.SalvarDisciplinas();
_tagConexaoPage   ?.SalvarDisciplinas();
_tagAcessorioPage ?.SalvarDisciplinas();
_tagEquipElePage  ?.SalvarDisciplinas();
_tagEquipHidrPage ?.SalvarDisciplinas();
_tagEquipMecPage  ?.SalvarDisciplinas();
_familiasGeraisPage?.SalvarDisciplinas();
        }

        public Dictionary<string, string> ColetarValores()
        {
            return new Dictionary<string, string>();
        }

        // ── Build ─────────────────────────────────────────────────────
        private void _Build()
        {
            // Row 0 is the fixed 48-pixel tab header; row 1 takes all remaining height for the
            // content.
            _root = new Grid();
            _root.RowDefinitions.Add(
                new RowDefinition { Height = new GridLength(48) });
            _root.RowDefinitions.Add(
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Abas
            var cabDock = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // One Auto-width column per tab definition, so each tab is as wide as its label plus
            // padding.
            var tabGrid = new Grid
            {
                Margin = new Thickness(20, 0, 20, 0)
            };
            foreach (var _ in ABA_DEFS)
                tabGrid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = GridLength.Auto });

            for (int i = 0; i < ABA_DEFS.Length; i++)
            {
                var id = ABA_DEFS[i][0];
                var label = ABA_DEFS[i][1];
                // The 3-pixel bottom border stays transparent until the tab is active, when
                // _TrocarAba colours it to act as an underline.
                var tab = new Border
                {
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0, 0, 0, 3),
                    Margin = new Thickness(0, 0, 4, 0),
                    Padding = new Thickness(16, 14, 16, 14)
                };
                var tabText = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    Foreground = ArtemisTheme.NavTextoBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tab.Child = tabText;
                // Tab i goes into column i, which matches the columns added for ABA_DEFS.
                Grid.SetColumn(tab, i);
                tabGrid.Children.Add(tab);
                _abas[id] = tab;
                string capturedId = id;
                // Switching happens on mouse-down, so the tab changes as soon as it is pressed.
                tab.MouseLeftButtonDown += (s, e) => _TrocarAba(capturedId);
            }

            // The horizontal scrollbar is hidden, so the strip scrolls only through the drag and
            // wheel handlers below.
            var scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                CanContentScroll = false
            };

            // Every press resets the drag flag and records the start point and current offset; the
            // press still reaches the tab underneath.
            scroll.PreviewMouseLeftButtonDown += (s, e) =>
            {
                _arrastando = false;
                _xInicio = e.GetPosition(scroll).X;
                _offsetInicio = scroll.HorizontalOffset;
            };

            scroll.PreviewMouseMove += (s, e) =>
            {
                // Moves with no left button held are ignored.
                if (e.LeftButton != MouseButtonState.Pressed) return;
                double delta = e.GetPosition(scroll).X - _xInicio;

                // A drag starts only after the pointer travels more than 5 pixels, so small jitter
                // during a click does not scroll; capturing the mouse keeps moves arriving after
                // the pointer leaves the strip.
                if (!_arrastando && Math.Abs(delta) > 5)
                {
                    _arrastando = true;
                    scroll.CaptureMouse();
                }

                // Content follows the pointer: with a start offset of 100 and the pointer moved 30
                // pixels right, the offset becomes 70.
                if (_arrastando)
                    scroll.ScrollToHorizontalOffset(_offsetInicio - delta);
            };

            // On release after a drag, capture is released and the event is marked handled, so the
            // release does not reach the tabs.
            scroll.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (_arrastando)
                {
                    _arrastando = false;
                    scroll.ReleaseMouseCapture();
                    e.Handled = true;
                }
            };

            // Maps vertical wheel motion to horizontal scrolling at half speed: one notch down
            // (Delta -120) moves the offset 60 pixels right.
            scroll.PreviewMouseWheel += (s, e) =>
            {
                scroll.ScrollToHorizontalOffset(
                    scroll.HorizontalOffset + e.Delta * -0.5);
                e.Handled = true;
            };

            scroll.Content = tabGrid;
            cabDock.Child = scroll;
            Grid.SetRow(cabDock, 0);
            _root.Children.Add(cabDock);

            // Conteúdo
            _conteudoArea = new Grid();
            Grid.SetRow(_conteudoArea, 1);
            _root.Children.Add(_conteudoArea);

            // Opens the default tab, highlighting it and creating its page.
            _TrocarAba("TagColuna");
        }

        private void _TrocarAba(string aba)
        {
            // Both theme brushes must be SolidColorBrush instances, or these casts throw.
            var inativo = (SolidColorBrush)ArtemisTheme.NavTextoBrush;
            var ativo = (SolidColorBrush)ArtemisTheme.BotaoPrimarioBrush;

            // Every tab is first reset to the inactive look, so at most one tab appears selected
            // afterwards.
            foreach (var kv in _abas)
            {
                kv.Value.Background = Brushes.Transparent;
                kv.Value.BorderBrush = Brushes.Transparent;
                if (kv.Value.Child is TextBlock tb)
                {
                    tb.Foreground = inativo;
                    tb.FontWeight = FontWeights.Medium;
                }
            }

            // An id not present in _abas leaves every tab inactive, but the loading below still
            // runs.
            if (_abas.TryGetValue(aba, out var tabAtiva))
            {
                tabAtiva.Background = Brushes.Transparent;
                tabAtiva.BorderBrush = ativo;
                if (tabAtiva.Child is TextBlock tb)
                {
                    tb.Foreground = ativo;
                    tb.FontWeight = FontWeights.SemiBold;
                }
            }

            _abaAtiva = aba;
            // With an unrecognised id, _CarregarConteudoAba clears the area and matches no branch,
            // so the content row ends up empty.
            _CarregarConteudoAba(aba);
        }

        private void _CarregarConteudoAba(string aba)
        {
            // Clearing first means the content area only ever holds the newly chosen page.
            _conteudoArea.Children.Clear();

            // Each branch follows the same pattern: create the page once, make it the active page,
            // show its content, and return.
            if (aba == "TagColuna")
            {
                if (_tagColunaPage == null)
                    _tagColunaPage = new TagColunaPage(_doc, _window);
                _paginaAtiva = _tagColunaPage;
                _conteudoArea.Children.Add(_tagColunaPage.GetContent());
                return;
            }

            if (aba == "TagTubo")
            {
                if (_tagTuboPage == null)
                    _tagTuboPage = new TagTuboPage(_doc, _window);
                _paginaAtiva = _tagTuboPage;
                _conteudoArea.Children.Add(_tagTuboPage.GetContent());
                return;
            }

            if (aba == "TagPeca")
            {
                if (_tagPecaPage == null)
                    _tagPecaPage = new TagPecaPage(_doc, _window);
                _paginaAtiva = _tagPecaPage;
                _conteudoArea.Children.Add(_tagPecaPage.GetContent());
                return;
            }

            if (aba == "TagConexao")
            {
                if (_tagConexaoPage == null)
                    _tagConexaoPage = new TagConexaoPage(_doc, _window);
                _paginaAtiva = _tagConexaoPage;
                _conteudoArea.Children.Add(_tagConexaoPage.GetContent());
                return;
            }

            if (aba == "TagAcessorio")
            {
                if (_tagAcessorioPage == null)
                    _tagAcessorioPage = new TagAcessorioPage(_doc, _window);
                _paginaAtiva = _tagAcessorioPage;
                _conteudoArea.Children.Add(_tagAcessorioPage.GetContent());
                return;
            }

            if (aba == "Cotas")
            {
                if (_cotasPage == null)
                    _cotasPage = new CotasPage(_doc, _window);
                _paginaAtiva = _cotasPage;
                _conteudoArea.Children.Add(_cotasPage.GetContent());
                return;
            }

            if (aba == "TagEquipEle")
            {
                if (_tagEquipElePage == null)
                    _tagEquipElePage = new TagEquipElePage(_doc, _window);
                _paginaAtiva = _tagEquipElePage;
                _conteudoArea.Children.Add(_tagEquipElePage.GetContent());
                return;
            }

            if (aba == "TagEquipMec")
            {
                if (_tagEquipMecPage == null)
                    _tagEquipMecPage = new TagEquipMecPage(_doc, _window);
                _paginaAtiva = _tagEquipMecPage;
                _conteudoArea.Children.Add(_tagEquipMecPage.GetContent());
                return;
            }

            if (aba == "TagEquipHidr")
            {
                if (_tagEquipHidrPage == null)
                    _tagEquipHidrPage = new TagEquipHidrPage(_doc, _window);
                _paginaAtiva = _tagEquipHidrPage;
                _conteudoArea.Children.Add(_tagEquipHidrPage.GetContent());
                return;
            }

            // Adding a tab requires an ABA_DEFS entry, a field, and a branch here with the same
            // id; Salvar must also be updated for the new page to save.
            if (aba == "FamiliasGerais")
            {
                if (_familiasGeraisPage == null)
                    _familiasGeraisPage = new FamiliasGeraisPage(_doc, _window);
                _paginaAtiva = _familiasGeraisPage;
                _conteudoArea.Children.Add(_familiasGeraisPage.GetContent());
                return;
            }
        }
    }
}
