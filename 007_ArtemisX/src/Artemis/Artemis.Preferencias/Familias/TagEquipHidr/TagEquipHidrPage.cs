/*
 * Builds and updates the controls of a WPF tag settings page over a Revit document. It fills and
 * filters a family list limited to one category, and collects the names of piping system types and
 * pipe types. From those names it builds a grid of combo boxes, one per item and direction, stored
 * in _cmbDisc under "item|sentido" keys. It switches between a mapping tab and a conditions tab,
 * and renders one card per condition whose Edit and Delete buttons change _condicoes and redraw
 * the list. _ColetarSistemasEFamilias must run before _ConstruirCombosMapeamento, which reads the
 * two name lists it produces. _ObterValoresParametro supplies distinct parameter values for the
 * condition dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using WpfTextWrap = System.Windows.TextWrapping;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WinControls = System.Windows.Controls;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        // Categoria das familias listadas na aba
        private const long CategoriaListaFamiliasId = -2005009L;

        // Categoria das instancias consultadas para os valores de parametro
        private const long CategoriaInstanciasId = -2008234L;

        /// <summary>
        /// Adds each family whose first symbol belongs to CategoriaListaFamiliasId. A family is
        /// skipped if it has no symbol id, if the element is not a FamilySymbol, or if it has no
        /// category: the null-conditional chain then yields null, which never equals the constant.
        /// Items are appended without clearing, so a second call adds the names again.
        /// </summary>
        private void _PreencherListaFamilias()
        {
            if (_lstFamilias == null) return;

            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                var sym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                if (sym?.Category?.Id?.ValorId() != CategoriaListaFamiliasId) continue;
                _lstFamilias.Items.Add(fam.Nome);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch with the same category test as _PreencherListaFamilias,
        /// then keeps only the names that contain the search text. Null, empty or whitespace-only
        /// text shows every family of the category.
        /// </summary>
        private void _FiltrarListaFamilias(string busca)
        {
            if (_lstFamilias == null) return;

            _lstFamilias.Items.Clear();
            bool semFiltro = string.IsNullOrWhiteSpace(busca);

            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                var sym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                if (sym?.Category?.Id?.ValorId() != CategoriaListaFamiliasId) continue;

                // OrdinalIgnoreCase makes this a case-insensitive substring match. For example,
                // "tub" matches both "Tubo PVC" and "ESGOTO TUBULAR".
                if (semFiltro || fam.Nome.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0)
                    _lstFamilias.Items.Add(fam.Nome);
            }
        }

        // Coleta sistemas de tubulacao e tipos de tubo do documento
        private void _ColetarSistemasEFamilias()
        {
            // Names are sorted with the default string order, so mapping rows appear
            // alphabetically. An exception leaves an empty list rather than null, and
            // _ConstruirCombosMapeamento relies on that when it reads Count.
            try
            {
                _sistemasProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PipingSystemType))
                    .Cast<PipingSystemType>()
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _sistemasProjeto = new List<string>(); }

            // Pipe types are gathered in a separate try block, so a failure here does not empty
            // the system list, and the reverse also holds.
            try
            {
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PipeType))
                    .Cast<PipeType>()
                    .Select(t => t.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _familiasTuboProjeto = new List<string>(); }
        }

        /// <summary>Reconstrói os ComboBoxes de mapeamento para o modo atual (familia ou sistema).</summary>
        private void _ConstruirCombosMapeamento()
        {
            if (_stackMapeamento == null) return;

            // Clearing _cmbDisc along with the panel keeps the dictionary in step with the visible
            // rows. Otherwise, keys from the other mode would still point to combo boxes that are
            // no longer on screen.
            _stackMapeamento.Children.Clear();
            _cmbDisc.Clear();

            // System mode uses the piping system type names; otherwise the pipe type names are
            // used. Both lists are filled only by _ColetarSistemasEFamilias, so calling this first
            // would leave lista null.
            var lista = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            string tituloSecao = _orgModoSistema
                ? "Mapeamento: Sistema -> Tipo da Familia"
                : "Mapeamento: Familia de Tubo -> Tipo da Familia";

            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(tituloSecao));

            // With no names, only the section title and a message are shown. No combo box or hint
            // is created, and _cmbDisc stays empty.
            if (lista.Count == 0)
            {
                _stackMapeamento.Children.Add(new WinControls.TextBlock
                {
                    Text = _orgModoSistema
                        ? "Nenhum sistema de tubulacao encontrado no projeto."
                        : "Nenhuma familia de tubulacao encontrada no projeto.",
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = System.Windows.FontStyles.Italic,
                    Margin = new System.Windows.Thickness(0, 8, 0, 0)
                });
                return;
            }

            foreach (var nomeItem in lista)
            {
                // Cabeçalho da linha
                _stackMapeamento.Children.Add(new WinControls.TextBlock
                {
                    Text = nomeItem,
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new System.Windows.Thickness(0, 10, 0, 2)
                });
                _stackMapeamento.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = ArtemisTheme.BordaBrush,
                    Margin = new System.Windows.Thickness(0, 0, 0, 4)
                });

                // Each item gets one row per entry in SENTIDOS. N item names therefore produce N
                // times SENTIDOS.Count combo boxes.
                foreach (string sentido in SENTIDOS)
                {
                    // The key joins the item and the direction with a pipe; for example, item
                    // "Agua Fria" with sentido "Sobe" gives "Agua Fria|Sobe". If a name appears
                    // twice in the list, the later combo replaces the earlier one in the
                    // dictionary, while both stay on screen.
                    string chave = nomeItem + "|" + sentido;

                    var row = new WinControls.StackPanel
                    {
                        Orientation = WinControls.Orientation.Horizontal,
                        Margin = new System.Windows.Thickness(16, 3, 0, 0)
                    };

                    row.Children.Add(new WinControls.TextBlock
                    {
                        Text = sentido,
                        Width = 60,
                        FontSize = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new System.Windows.Thickness(0, 0, 8, 0)
                    });

                    // The combo box is created disabled and empty. This method registers it but
                    // neither fills nor enables it.
                    var cb = new WinControls.ComboBox
                    {
                        Width = 250,
                        IsEnabled = false,
                        FontSize = 11
                    };
                    _cmbDisc[chave] = cb;
                    // Every selection change, whether from the user or from code, redraws the
                    // preview.
                    cb.SelectionChanged += (s, e) => _RefreshPrevia();
                    row.Children.Add(cb);
                    _stackMapeamento.Children.Add(row);
                }
            }

            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Selecione 'Nenhum' para ignorar um sentido.\n" +
                "Cada sistema/familia pode ter tipos diferentes para Sobe, Passa e Desce."));
        }

        // Troca visual entre as duas abas de conteudo
        private void _SetTabCondicoes(bool cond, WinControls.Grid headerCondicoes)
        {
            // Without both tab borders there is nothing to restyle, so the panels are also left as
            // they are.
            if (_tabBtnMapeamento == null || _tabBtnCondicoes == null) return;

            // New brushes are created on each call. The active tab uses the blue one, and inactive
            // tab text uses the grey one.
            var brBlue = new MediaSolidColorBrush(
                (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString("#1E50A0"));
            var brDim  = new MediaSolidColorBrush(
                (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
            var brTransp = MediaBrushes.Transparent;

            // Restyles one tab. The active tab gets a blue underline border and blue text, while
            // the inactive tab gets a transparent border and grey text. Only TextBlocks directly
            // inside a StackPanel child are recoloured.
            void StyleTab(System.Windows.Controls.Border b, bool active)
            {
                if (b == null) return;
                b.BorderBrush = active ? brBlue : brTransp;
                if (b.Child is System.Windows.Controls.StackPanel sp)
                    foreach (var child in sp.Children)
                        if (child is System.Windows.Controls.TextBlock tb)
                            tb.Foreground = active ? brBlue : brDim;
            }

            // A true cond highlights the conditions tab and shows its panel and header, and hides
            // the mapping panel; false does the reverse. The caller may pass a null header, which
            // is then left untouched.
            StyleTab(_tabBtnMapeamento, !cond);
            StyleTab(_tabBtnCondicoes,   cond);

            if (_panelMapeamentoSub != null)
                _panelMapeamentoSub.Visibility = cond ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (_panelCondicoes != null)
                _panelCondicoes.Visibility = cond ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (headerCondicoes != null)
                headerCondicoes.Visibility = cond ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Redraws every card from _condicoes. It is called again after each edit or delete, so the
        /// panel always mirrors the list.
        /// </summary>
        private void _RefreshCondicoes()
        {
            if (_stackCondicoes == null) return;
            _stackCondicoes.Children.Clear();

            if (_condicoes.Count == 0)
            {
                _stackCondicoes.Children.Add(new WinControls.TextBlock
                {
                    Text     = "Nenhuma condicao cadastrada. Clique em \"Adicionar\" para criar regras de selecao automatica de tag.",
                    FontSize = 11,
                    Foreground = new MediaSolidColorBrush((MediaColor)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = WpfTextWrap.Wrap,
                    Margin  = new System.Windows.Thickness(4, 4, 4, 4)
                });
            }
            else
            {
                // The loop iterates over a copy, so the card builder never enumerates the live
                // list it might change.
                foreach (var cond in _condicoes.ToList())
                    _stackCondicoes.Children.Add(_CriarCardCondicao(cond));
            }
        }

        /// <summary>Cria visual de um card de condição na lista (Nome, Tag, Regras, Editar e Excluir).</summary>
        private System.Windows.UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            // The theme is read once per card, so a card keeps the colours of the theme that was
            // active when it was built. The tag line uses a lighter blue on the dark theme.
            bool isDark = ArtemisTheme.IsEscuro;
            var brBlue    = new MediaSolidColorBrush((MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(isDark ? "#6FB3FF" : "#1E50A0"));
            var pillBgRest = ArtemisTheme.InputFundoBrush;

            var border = new System.Windows.Controls.Border
            {
                Margin          = new System.Windows.Thickness(0, 3, 0, 3),
                Padding         = new System.Windows.Thickness(10, 8, 10, 8),
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius    = new System.Windows.CornerRadius(6)
            };

            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var info = new System.Windows.Controls.StackPanel();
            info.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text      = cond.Nome,
                FontSize  = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            info.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = $"Tag: {cond.TagFamiliaNome}",
                FontSize   = 10,
                Foreground = brBlue,
                Margin     = new System.Windows.Thickness(0, 2, 0, 0)
            });
            // Three rules give "3 regra(s) — " followed by OperadorLogico as text; an empty rule
            // list gives "Sem regras" instead.
            string qtdRegras = cond.Regras.Count == 0
                ? "Sem regras"
                : $"{cond.Regras.Count} regra(s) — {cond.OperadorLogico}";
            info.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text      = qtdRegras,
                FontSize  = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin    = new System.Windows.Thickness(0, 2, 0, 0)
            });
            System.Windows.Controls.Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var acoes = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0)
            };

            // Builds a pill-style button with icon and label.
            (System.Windows.Controls.Button btn, System.Windows.Controls.Border pill) MakePillBtn(
                string glyph, string label,
                MediaSolidColorBrush border, MediaSolidColorBrush fg,
                MediaSolidColorBrush hoverBg, MediaSolidColorBrush hoverBd)
            {
                // The button itself is transparent and borderless, so only the rounded pill inside
                // it shows. The pill rests on the theme input background.
                var b2 = new System.Windows.Controls.Button
                {
                    Padding         = new System.Windows.Thickness(0),
                    BorderThickness = new System.Windows.Thickness(0),
                    Background      = MediaBrushes.Transparent,
                    Cursor          = System.Windows.Input.Cursors.Hand,
                    Margin          = new System.Windows.Thickness(0, 0, 6, 0)
                };
                var pill = new System.Windows.Controls.Border
                {
                    CornerRadius    = new System.Windows.CornerRadius(6),
                    BorderBrush     = border,
                    BorderThickness = new System.Windows.Thickness(1),
                    Background      = pillBgRest,
                    Padding         = new System.Windows.Thickness(10, 5, 10, 5)
                };
                var pillContent = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal
                };
                var icon = new System.Windows.Controls.TextBlock
                {
                    Text       = glyph,
                    FontFamily = new MediaFontFamily("Segoe MDL2 Assets"),
                    FontSize   = 11,
                    Foreground = fg,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin     = new System.Windows.Thickness(0, 0, 5, 0)
                };
                var text = new System.Windows.Controls.TextBlock
                {
                    Text       = label,
                    FontSize   = 10,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = fg,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                pillContent.Children.Add(icon);
                pillContent.Children.Add(text);
                pill.Child = pillContent;
                b2.Content = pill;
                // On hover the pill takes the hover brushes, and on leave it returns to pillBgRest
                // and to its own border brush. Each button therefore restores its own resting
                // colours.
                b2.MouseEnter += (s, e) =>
                {
                    pill.Background  = hoverBg;
                    pill.BorderBrush = hoverBd;
                };
                b2.MouseLeave += (s, e) =>
                {
                    pill.Background  = pillBgRest;
                    pill.BorderBrush = border;
                };
                return (b2, pill);
            }

            // Edit uses blue and Delete uses red. Border and hover-background colours depend on
            // the theme, while the text and hover-border colours are the same on both themes.
            var brEditBd    = isDark ? new MediaSolidColorBrush(MediaColor.FromRgb( 46,  85, 142))
                                       : new MediaSolidColorBrush(MediaColor.FromRgb(209, 213, 219));
            var brEditFg    = new MediaSolidColorBrush(MediaColor.FromRgb( 20, 100, 190));
            var brEditHvBg  = isDark ? new MediaSolidColorBrush(MediaColor.FromRgb( 30,  46,  85))
                                      : new MediaSolidColorBrush(MediaColor.FromRgb(238, 244, 255));
            var brEditHvBd  = new MediaSolidColorBrush(MediaColor.FromRgb( 20, 100, 190));
            var brDelBd     = isDark ? new MediaSolidColorBrush(MediaColor.FromRgb(110,  42,  42))
                                      : new MediaSolidColorBrush(MediaColor.FromRgb(252, 165, 165));
            var brDelFg     = new MediaSolidColorBrush(MediaColor.FromRgb(220,  38,  38));
            var brDelHvBg   = isDark ? new MediaSolidColorBrush(MediaColor.FromRgb( 74,  31,  31))
                                      : new MediaSolidColorBrush(MediaColor.FromRgb(254, 226, 226));
            var brDelHvBd   = new MediaSolidColorBrush(MediaColor.FromRgb(220,  38,  38));

            // The pill from each tuple is discarded, because only the button is wired up or
            // placed.
            var (btnEditar,  _) = MakePillBtn("\uE70F", "Editar",  brEditBd, brEditFg, brEditHvBg, brEditHvBd);
            var (btnExcluir, _) = MakePillBtn("\uE74D", "Excluir", brDelBd,  brDelFg,  brDelHvBg,  brDelHvBd);
            // The last button loses its right margin, so the action row ends flush with the card
            // padding.
            btnExcluir.Margin = new System.Windows.Thickness(0);

            acoes.Children.Add(btnEditar);
            acoes.Children.Add(btnExcluir);
            System.Windows.Controls.Grid.SetColumn(acoes, 1);
            grid.Children.Add(acoes);

            border.Child = grid;

            // Edit passes the current condition to the dialog, and a null result leaves the list
            // unchanged. Otherwise the result replaces the condition at the same index, so the
            // order is kept. If the condition is no longer in the list, the result is dropped, but
            // the list is still redrawn.
            btnEditar.Click += (s, e) =>
            {
                var result = _AbrirDialogCondicao(cond);
                if (result != null)
                {
                    int idx = _condicoes.IndexOf(cond);
                    if (idx >= 0) _condicoes[idx] = result;
                    _RefreshCondicoes();
                }
            };
            // Delete removes the first item equal to the condition, with no confirmation, and then
            // redraws. The card disappears along with the rest of the old cards.
            btnExcluir.Click += (s, e) =>
            {
                _condicoes.Remove(cond);
                _RefreshCondicoes();
            };

            return border;
        }

        /// <summary>Retorna valores distintos de um parâmetro nas instâncias do projeto (para dropdowns no diálogo de condição).</summary>
        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // The set ignores case, so "Agua" and "AGUA" count as one value, and the first
            // spelling found is the one kept.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only instances are collected, not types, and only from the category
                // CategoriaInstanciasId cast to BuiltInCategory.
                var fec = new FilteredElementCollector(_doc)
                    .OfCategory((BuiltInCategory)CategoriaInstanciasId)
                    .WhereElementIsNotElementType();

                // Only the first 500 elements returned are read. A value that exists only on later
                // elements does not appear in the dropdown.
                foreach (var elem in fec.Take(500).ToList())
                {
                    // "Nome da familia" and "Tipo da familia" are pseudo-parameters read from the
                    // instance's symbol. Elements that are not FamilyInstance add nothing.
                    if (nomeParametro == "Nome da familia")
                    {
                        string fn = (elem as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(fn)) valores.Add(fn);
                        continue;
                    }
                    if (nomeParametro == "Tipo da familia")
                    {
                        string tipo = (elem as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(tipo)) valores.Add(tipo);
                        continue;
                    }
                    // For "Sistema", only parameters with that exact name and String storage are
                    // read. If one element has several such parameters, each contributes its
                    // value.
                    if (nomeParametro == "Sistema")
                    {
                        foreach (Parameter p in elem.Parameters)
                            if (p?.Definition?.Name == "Sistema"
                                && p.StorageType == StorageType.String)
                            {
                                string pv = p.AsString();
                                if (!string.IsNullOrEmpty(pv)) valores.Add(pv);
                            }
                        continue;
                    }
                    // Any other name is matched exactly against each parameter's definition name,
                    // so one element can contribute several values.
                    foreach (Parameter p in elem.Parameters)
                    {
                        if (p?.Definition?.Name != nomeParametro) continue;
                        // String storage gives the raw text, Integer storage gives the number as
                        // text, and Double storage gives the formatted value string. Any other
                        // storage type gives null and is skipped, as are empty strings.
                        string pv = p.StorageType == StorageType.String   ? p.AsString()
                                  : p.StorageType == StorageType.Integer  ? p.AsInteger().ToString()
                                  : p.StorageType == StorageType.Double   ? p.AsValueString()
                                  : null;
                        if (!string.IsNullOrEmpty(pv)) valores.Add(pv);
                    }
                }
            }
            catch { }
            // Values are sorted alphabetically. If an exception occurs during collection, the
            // values gathered before the failure are still returned, possibly none.
            return valores.OrderBy(v => v).ToList();
        }
    }
}
