/*
 * Builds a WPF window where the user ticks Revit view templates (and, optionally, normal views) on
 * the left and piping systems with editable colours on the right, then applies or removes colour
 * overrides through ColorizarTubosAction inside Revit transactions. The constructor calls _Montar
 * to build the empty layout and then _CarregarDados to fill it. The two dictionaries that map data
 * items to their row controls are the shared state read by the summaries, the preset, Aplicar and
 * Limpar. The colour picker and the preset write into the SistemaCor objects themselves, so
 * Aplicar sends the edited colours. The system list is fetched only once, so edited colours
 * survive later reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Produtividade;
using DetalhamentoArtemis.Colorizar;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Colorizar
{
    /// <summary>
    /// Janela unica do Colorizar Tubos: master-detail.
    /// Esquerda = View Templates (multi-select), Direita = Sistemas com cor (multi-select + editor de cor).
    /// </summary>
    public class ColorizarModerna : Window
    {
        /// <summary>
        /// Revit document passed in; it is read to list templates and systems and is modified only
        /// inside the transactions opened by _Aplicar and _Limpar.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Replaced on every call to _CarregarDados, so it follows the current state of the
        /// include-normal-views checkbox.
        /// </summary>
        private List<TemplateItem> _templates;
        /// <summary>
        /// Loaded only on the first _CarregarDados call and reused afterwards, so colours edited on
        /// these same objects persist across reloads.
        /// </summary>
        private List<SistemaCor> _sistemas;

        private StackPanel _stkTemplates;
        private StackPanel _stkSistemas;
        /// <summary>
        /// Rebuilt on each reload; the checked entries supply the ElementIds sent to Aplicar and
        /// LimparOverridesArtemis.
        /// </summary>
        private readonly Dictionary<TemplateItem, CheckBox> _chkTemplates = new Dictionary<TemplateItem, CheckBox>();
        /// <summary>
        /// The key is the same SistemaCor instance that gets edited, which lets _EscolherCor find
        /// its row by lookup after changing the colour.
        /// </summary>
        private readonly Dictionary<SistemaCor, LinhaSistema> _linhasSistema = new Dictionary<SistemaCor, LinhaSistema>();

        private TextBlock _lblResumoTpl;
        private TextBlock _lblResumoSis;
        /// <summary>
        /// Read with a null-conditional in _CarregarDados, so a missing checkbox counts as
        /// unchecked and only templates are listed.
        /// </summary>
        private CheckBox  _chkIncluirVistas;

        public ColorizarModerna(Document doc)
        {
            // Order matters: _CarregarDados writes into the panels and summary labels that _Montar
            // creates, so loading first would hit null controls.
            _doc = doc;
            _Montar();
            _CarregarDados();
        }

        // === Construcao da janela ===

        private void _Montar()
        {
            // Shared helper sets the title and a 1280 x 800 size; MontarChrome then supplies the
            // grid that holds all content.
            ProdutividadeUI.ConfigurarJanela(this, "Colorizar Tubos por Sistema", 1280, 800);

            Grid chrome = ProdutividadeUI.MontarChrome(this);

            // Three rows: an auto-sized header, a star row that takes all remaining height for the
            // two columns, and an auto-sized footer.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // header
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // footer
            chrome.Children.Add(root);

            Border header = ProdutividadeUI.MontarHeader(this, "Colorizar Tubos por Sistema",
                "Aplica cores aos tubos por sistema (Filters + Visibility Overrides) em todos os View Templates selecionados.");
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Body com as 2 colunas
            Grid body = new Grid { Margin = new Thickness(22, 18, 22, 12) };
            // Two star columns split the body width equally between templates and systems.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Coluna esquerda: View Templates
            Border cardTpl = ProdutividadeUI.Card(16);
            cardTpl.Margin = new Thickness(0, 0, 8, 0);
            StackPanel stkTpl = new StackPanel();
            cardTpl.Child = stkTpl;

            stkTpl.Children.Add(ProdutividadeUI.TituloSecao("1. Onde aplicar (View Templates)"));

            StackPanel tplBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            Button btnTodosTpl = ProdutividadeUI.BotaoSecundario("Marcar todos", 130);
            btnTodosTpl.Click += (s, e) =>
            {
                // Setting IsChecked fires each checkbox's own handler only when the value changes,
                // so the explicit summary call below keeps the label correct even when nothing
                // changed.
                foreach (CheckBox chk in _chkTemplates.Values) chk.IsChecked = true;
                _AtualizarResumoTpl();
            };
            Button btnNenhumTpl = ProdutividadeUI.BotaoSecundario("Desmarcar", 110);
            btnNenhumTpl.Click += (s, e) =>
            {
                foreach (CheckBox chk in _chkTemplates.Values) chk.IsChecked = false;
                _AtualizarResumoTpl();
            };
            tplBtns.Children.Add(btnTodosTpl);
            tplBtns.Children.Add(btnNenhumTpl);
            stkTpl.Children.Add(tplBtns);

            _chkIncluirVistas = new CheckBox
            {
                Content = "Incluir vistas NORMAIS (não-template) na lista",
                FontSize = 11.0,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = ProdutividadeUI.Texto(),
            };
            // Any toggle rebuilds both lists. Template boxes return to their defaults and every
            // system row is checked again, while colours are kept because _sistemas is reused.
            _chkIncluirVistas.Checked   += (s, e) => _CarregarDados();
            _chkIncluirVistas.Unchecked += (s, e) => _CarregarDados();
            stkTpl.Children.Add(_chkIncluirVistas);

            _lblResumoTpl = new TextBlock
            {
                FontSize = 11.0,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = ProdutividadeUI.TextoDica(),
            };
            stkTpl.Children.Add(_lblResumoTpl);

            // The fixed height lets the list scroll; without it, the ScrollViewer would grow with
            // its StackPanel parent and never scroll.
            ScrollViewer scTpl = new ScrollViewer { Height = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _stkTemplates = new StackPanel();
            scTpl.Content = _stkTemplates;
            stkTpl.Children.Add(scTpl);

            Grid.SetColumn(cardTpl, 0);
            body.Children.Add(cardTpl);

            // Coluna direita: Sistemas + cores
            Border cardSis = ProdutividadeUI.Card(16);
            cardSis.Margin = new Thickness(8, 0, 0, 0);
            StackPanel stkSis = new StackPanel();
            cardSis.Child = stkSis;

            stkSis.Children.Add(ProdutividadeUI.TituloSecao("2. Sistemas e cores"));

            StackPanel sisBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            Button btnTodosSis = ProdutividadeUI.BotaoSecundario("Marcar todos", 130);
            btnTodosSis.Click += (s, e) =>
            {
                foreach (LinhaSistema ls in _linhasSistema.Values) ls.Chk.IsChecked = true;
                _AtualizarResumoSis();
            };
            Button btnNenhumSis = ProdutividadeUI.BotaoSecundario("Desmarcar", 110);
            btnNenhumSis.Click += (s, e) =>
            {
                foreach (LinhaSistema ls in _linhasSistema.Values) ls.Chk.IsChecked = false;
                _AtualizarResumoSis();
            };
            Button btnPreset = ProdutividadeUI.BotaoSecundario("Preset (cores típicas)", 200);
            // The preset only recolours rows whose names match; it does not change which systems
            // are checked.
            btnPreset.Click += (s, e) => _AplicarPresetCores();
            sisBtns.Children.Add(btnTodosSis);
            sisBtns.Children.Add(btnNenhumSis);
            sisBtns.Children.Add(btnPreset);
            stkSis.Children.Add(sisBtns);

            _lblResumoSis = new TextBlock
            {
                FontSize = 11.0,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = ProdutividadeUI.TextoDica(),
            };
            stkSis.Children.Add(_lblResumoSis);

            ScrollViewer scSis = new ScrollViewer { Height = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _stkSistemas = new StackPanel();
            scSis.Content = _stkSistemas;
            stkSis.Children.Add(scSis);

            Grid.SetColumn(cardSis, 1);
            body.Children.Add(cardSis);

            // Footer (Aplicar / Limpar)
            Border rodape = _MontarRodape();
            Grid.SetRow(rodape, 2);
            root.Children.Add(rodape);
        }

        /// <summary>
        /// Footer grid: the star column on the left holds the clear button, and the auto column on
        /// the right pushes Close and Apply to the edge.
        /// </summary>
        private Border _MontarRodape()
        {
            Border bd = new Border
            {
                Background = ProdutividadeUI.BgSidebar(),
                BorderBrush = ProdutividadeUI.Borda(),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 22, 14),
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bd.Child = g;

            StackPanel esq = new StackPanel { Orientation = Orientation.Horizontal };
            Button btnLimpar = ProdutividadeUI.BotaoSecundario("Limpar overrides Artemis", 230);
            btnLimpar.Click += (s, e) => _Limpar();
            esq.Children.Add(btnLimpar);
            Grid.SetColumn(esq, 0);
            g.Children.Add(esq);

            StackPanel dir = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnFechar = ProdutividadeUI.BotaoSecundario("Fechar", 110);
            btnFechar.Click += (s, e) => Close();
            Button btnOk = ProdutividadeUI.BotaoVerde("Aplicar Cores", 200);
            btnOk.Click += (s, e) => _Aplicar();
            dir.Children.Add(btnFechar);
            dir.Children.Add(btnOk);
            Grid.SetColumn(dir, 1);
            g.Children.Add(dir);
            return bd;
        }

        // === Dados ===

        private void _CarregarDados()
        {
            // Any failure while listing or building rows is shown in a message box, and the window
            // stays open with whatever rows were already built.
            try
            {
                _templates = ColorizarTubosAction.ListarTemplates(
                    _doc,
                    _chkIncluirVistas?.IsChecked == true);
                // Systems are listed only once per window, so colour edits are not overwritten by
                // a reload.
                if (_sistemas == null)
                    _sistemas = ColorizarTubosAction.ListarSistemas(_doc);

                // Templates
                _stkTemplates.Children.Clear();
                _chkTemplates.Clear();
                // Each template or view gets a checkbox that starts checked only when the item is
                // a real template (EhTemplate), so normal views start unticked.
                foreach (TemplateItem t in _templates)
                {
                    CheckBox chk = new CheckBox
                    {
                        Content = t.Rotulo,
                        IsChecked = t.EhTemplate,
                        FontSize = 12.0,
                        Foreground = ProdutividadeUI.Texto(),
                        Margin = new Thickness(0, 0, 0, 3),
                    };
                    chk.Checked += (s, e) => _AtualizarResumoTpl();
                    chk.Unchecked += (s, e) => _AtualizarResumoTpl();
                    // Registering the checkbox here makes it visible to the summary, Aplicar and
                    // Limpar.
                    _chkTemplates[t] = chk;
                    _stkTemplates.Children.Add(chk);
                }
                _AtualizarResumoTpl();

                // Sistemas
                _stkSistemas.Children.Clear();
                // Clearing the map together with the panel keeps controls from the previous build
                // out of the counts and the apply logic.
                _linhasSistema.Clear();

                foreach (SistemaCor s in _sistemas)
                {
                    Border linha = new Border
                    {
                        Background = ProdutividadeUI.BgCard(),
                        BorderBrush = ProdutividadeUI.Borda(),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(8, 6, 8, 6),
                    };

                    Grid g = new Grid();
                    // Row layout: checkbox, name (stretches and is trimmed with an ellipsis), a
                    // 40-px column for the colour swatch, and an 80-px column for the hex text.
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // chk
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // nome
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });             // botao cor
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });             // hex label
                    linha.Child = g;

                    // Every system row starts checked on each rebuild, whatever it was before.
                    CheckBox chkSis = new CheckBox
                    {
                        IsChecked = true,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0),
                    };
                    chkSis.Checked += (sd, ev) => _AtualizarResumoSis();
                    chkSis.Unchecked += (sd, ev) => _AtualizarResumoSis();
                    Grid.SetColumn(chkSis, 0);
                    g.Children.Add(chkSis);

                    TextBlock lblNome = new TextBlock
                    {
                        Text = s.Nome,
                        FontSize = 12.0,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = ProdutividadeUI.Texto(),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    Grid.SetColumn(lblNome, 1);
                    g.Children.Add(lblNome);

                    // Botao com mostra da cor
                    Border corBorder = new Border
                    {
                        Width = 28,
                        Height = 22,
                        CornerRadius = new CornerRadius(4),
                        BorderBrush = ProdutividadeUI.BordaForte(),
                        BorderThickness = new Thickness(1),
                        Background = new SolidColorBrush(Color.FromRgb(s.R, s.G, s.B)),
                        Cursor = System.Windows.Input.Cursors.Hand,
                    };

                    // Shows the current colour as text, produced by SistemaCor.HexFormatado, next
                    // to the swatch.
                    TextBlock lblHex = new TextBlock
                    {
                        Text = s.HexFormatado(),
                        FontSize = 10.0,
                        FontFamily = new FontFamily("Consolas"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = ProdutividadeUI.TextoDica(),
                        Margin = new Thickness(4, 0, 0, 0),
                    };

                    SistemaCor sCap = s; // captura para closure
                    // Clicking the swatch opens the colour dialog for this row's own SistemaCor.
                    corBorder.MouseLeftButtonDown += (sd, ev) => _EscolherCor(sCap);
                    Grid.SetColumn(corBorder, 2);
                    g.Children.Add(corBorder);

                    Grid.SetColumn(lblHex, 3);
                    g.Children.Add(lblHex);

                    // Keeps the swatch and hex label reachable, so the picker and the preset can
                    // repaint this row without rebuilding the list.
                    _linhasSistema[s] = new LinhaSistema
                    {
                        Chk = chkSis,
                        CorBorder = corBorder,
                        LblHex = lblHex,
                    };
                    _stkSistemas.Children.Add(linha);
                }
                _AtualizarResumoSis();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "ArtemisX");
            }
        }

        private void _AtualizarResumoTpl()
        {
            // Only IsChecked == true counts, so null (indeterminate) is not counted; for example,
            // 3 ticked out of 5 shows "3 de 5 templates/vistas selecionados.".
            int n = _chkTemplates.Values.Count(c => c.IsChecked == true);
            _lblResumoTpl.Text = $"{n} de {_chkTemplates.Count} templates/vistas selecionados.";
        }

        private void _AtualizarResumoSis()
        {
            int n = _linhasSistema.Values.Count(l => l.Chk.IsChecked == true);
            _lblResumoSis.Text = $"{n} de {_linhasSistema.Count} sistemas marcados para colorizar.";
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog preset to the system's current RGB. On OK it
        /// writes R, G and B back into the SistemaCor and repaints the row, while Cancel changes
        /// nothing. Any exception is silently ignored, leaving the colour as it was.
        /// </summary>
        private void _EscolherCor(SistemaCor s)
        {
            try
            {
                var dlg = new System.Windows.Forms.ColorDialog
                {
                    AllowFullOpen = true,
                    AnyColor = true,
                    FullOpen = true,
                    Color = System.Drawing.Color.FromArgb(s.R, s.G, s.B),
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    s.R = dlg.Color.R;
                    s.G = dlg.Color.G;
                    s.B = dlg.Color.B;
                    // The lookup lets a colour change on a system without a registered row update
                    // only the data.
                    if (_linhasSistema.TryGetValue(s, out LinhaSistema linha))
                    {
                        linha.CorBorder.Background = new SolidColorBrush(Color.FromRgb(s.R, s.G, s.B));
                        linha.LblHex.Text = s.HexFormatado();
                    }
                }
            }
            catch { /* nada */ }
        }

        /// <summary>
        /// For each row, the lower-cased name is tested against the fragments in array order with
        /// Contains, not a prefix test, and the first hit wins because of the break. For example,
        /// "Agua Fria Pressurizada" becomes "agua fria pressurizada", matches "agua fria" and gets
        /// 100,149,237. Names with no match keep their current colour.
        /// </summary>
        private void _AplicarPresetCores()
        {
            // Mapa prefixo lower → cor
            (string fragPref, byte r, byte g, byte b)[] presets = new[]
            {
                ("agua fria", (byte)100, (byte)149, (byte)237),
                ("agua quente", (byte)214, (byte)40, (byte)40),
                ("esgoto", (byte)139, (byte)90, (byte)43),
                ("pluvial", (byte)34, (byte)139, (byte)34),
                ("gordura", (byte)218, (byte)165, (byte)32),
                ("ventil", (byte)255, (byte)165, (byte)0),
                ("incend", (byte)255, (byte)20, (byte)20),
                ("gas", (byte)255, (byte)200, (byte)0),
                ("reuso", (byte)144, (byte)238, (byte)144),
                ("condens", (byte)70, (byte)130, (byte)180),
                ("recalque", (byte)100, (byte)100, (byte)200),
            };

            foreach (var kv in _linhasSistema)
            {
                // ToLowerInvariant makes the match case-insensitive without depending on the
                // machine's culture.
                string nomeLower = kv.Key.Nome.ToLowerInvariant();
                foreach (var p in presets)
                {
                    if (nomeLower.Contains(p.fragPref))
                    {
                        kv.Key.R = p.r;
                        kv.Key.G = p.g;
                        kv.Key.B = p.b;
                        // Both the data and the swatch and hex label are updated, so what is shown
                        // matches what Aplicar will send.
                        kv.Value.CorBorder.Background = new SolidColorBrush(Color.FromRgb(p.r, p.g, p.b));
                        kv.Value.LblHex.Text = kv.Key.HexFormatado();
                        break;
                    }
                }
            }
        }

        private void _Aplicar()
        {
            try
            {
                // The ElementIds of every ticked template or view are collected; this is the set
                // that ColorizarTubosAction.Aplicar receives.
                List<ElementId> templatesSel = _chkTemplates
                    .Where(kv => kv.Value.IsChecked == true)
                    .Select(kv => kv.Key.Id)
                    .ToList();

                List<SistemaCor> sistemasSel = _linhasSistema
                    .Where(kv => kv.Value.Chk.IsChecked == true)
                    .Select(kv => kv.Key)
                    .ToList();

                // Both selections must be non-empty. The checks run before any transaction is
                // opened, so an empty selection leaves the model untouched.
                if (templatesSel.Count == 0)
                {
                    MessageBox.Show("Selecione ao menos um View Template.", "ArtemisX");
                    return;
                }
                if (sistemasSel.Count == 0)
                {
                    MessageBox.Show("Selecione ao menos um sistema.", "ArtemisX");
                    return;
                }

                ResumoColorizacao resumo;
                // Revit allows model changes only inside an open transaction. If Aplicar throws,
                // Commit is skipped, and disposing the started transaction rolls the changes back
                // before the error is shown.
                using (Transaction t = new Transaction(_doc, "Artemis - Colorizar Tubos"))
                {
                    t.Start();
                    resumo = ColorizarTubosAction.Aplicar(_doc, templatesSel, sistemasSel);
                    t.Commit();
                }

                string msg = $"{resumo.TemplatesAfetados} template(s) afetado(s)\n" +
                             $"{resumo.SistemasAplicados} aplicacoes de cor\n" +
                             $"{resumo.FiltrosCriados} filtro(s) novo(s) criado(s)";
                // At most the first 8 warnings are listed, each on its own bulleted line after the
                // counts.
                if (resumo.Avisos != null && resumo.Avisos.Count > 0)
                    msg += "\n\nAvisos:\n  • " + string.Join("\n  • ", resumo.Avisos.Take(8));
                MessageBox.Show(msg, "ArtemisX — Concluido");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "ArtemisX");
            }
        }

        /// <summary>
        /// Needs only the ticked templates. It asks for confirmation and then removes the overrides
        /// in a single transaction, reporting the count returned by LimparOverridesArtemis.
        /// </summary>
        private void _Limpar()
        {
            try
            {
                List<ElementId> templatesSel = _chkTemplates
                    .Where(kv => kv.Value.IsChecked == true)
                    .Select(kv => kv.Key.Id)
                    .ToList();

                if (templatesSel.Count == 0)
                {
                    MessageBox.Show("Selecione ao menos um template.", "ArtemisX");
                    return;
                }

                MessageBoxResult mbr = MessageBox.Show(
                    "Remover todos os filtros Artemis_Sistema_* dos templates selecionados?",
                    "Confirmar limpeza",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes, including closing the dialog, cancels without
                // touching the model.
                if (mbr != MessageBoxResult.Yes) return;

                int removidos;
                using (Transaction t = new Transaction(_doc, "Artemis - Limpar Cores"))
                {
                    t.Start();
                    removidos = ColorizarTubosAction.LimparOverridesArtemis(_doc, templatesSel);
                    t.Commit();
                }
                // The number shown is exactly what LimparOverridesArtemis returned for the
                // selected templates.
                MessageBox.Show($"{removidos} override(s) removido(s).", "ArtemisX — Concluido");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "ArtemisX");
            }
        }

        /// <summary>
        /// Holds the three controls of one system row, so code holding only the SistemaCor key can
        /// read the checkbox and repaint the swatch and hex label.
        /// </summary>
        private class LinhaSistema
        {
            public CheckBox Chk;
            public Border CorBorder;
            public TextBlock LblHex;
        }
    }
}
