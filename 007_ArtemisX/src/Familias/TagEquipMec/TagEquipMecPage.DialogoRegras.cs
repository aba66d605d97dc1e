/*
 * Builds the editable rows of the condition dialog and turns them back into a saved condition.
 * AddRegraPanel builds one row per rule: a column with the E/OU connector badge, and a card
 * holding parameter, operator, value, unit and delete controls. It appends the row to stackRegras
 * and records its controls as a tuple in regraWidgets. Every edit calls atualizar. BtnOk_Click
 * reads regraWidgets back into cond.Regras, checks the name and the tag, and closes the window
 * with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    public partial class TagEquipMecPage : ITagPage
    {
        private sealed partial class DialogoCondicao
        {
            // ── Montar painel de cada regra ──
            internal void AddRegraPanel(RegraPeca regra)
            {
                // Read before this row's tuple is added to regraWidgets further down, so it is
                // true only for the first row, whose connector badge is hidden.
                bool isPrimeira = regraWidgets.Count == 0;

                // A one-element array lets the badge click handler and the stored tuple share one
                // mutable connector. BtnOk_Click reads Item6[0]. A null rule or a null Conector
                // starts as "E".
                var conector = new[] { regra?.Conector ?? "E" };

                // ── Wrapper: [badge column 48px] + [card column *] ──
                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                // A fixed 48px column holds the connector badge and the star column holds the rule
                // card, so the cards of all rows start at the same x.
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // ── Badge column (linhas + badge E/OU) ──
                var badgeCol = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                // Star, Auto, Star rows keep the badge vertically centred, with the two connecting
                // lines filling the height above and below it.
                badgeCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                badgeCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                badgeCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var lineTop = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineTop, 0);
                badgeCol.Children.Add(lineTop);

                // Only the exact text "OU" gets brGreen. Any other value, including an unexpected
                // stored one, gets brAccent but is still shown as its own text.
                var isOu = conector[0] == "OU";
                var badgeBorder = new Border
                {
                    CornerRadius = new CornerRadius(11),
                    Background = isOu ? brGreen : brAccent,
                    Padding = new Thickness(12, 4, 12, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var badgeTxt = new TextBlock
                {
                    Text = conector[0],
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                badgeCol.Children.Add(badgeBorder);

                var lineBottom = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineBottom, 2);
                badgeCol.Children.Add(lineBottom);

                // Each click flips between "E" and "OU". A stored value other than these two
                // becomes "OU" on the first click.
                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    var ou = conector[0] == "OU";
                    badgeBorder.Background = ou ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar?.Invoke();
                };

                // Hidden rather than Collapsed, so the 48px space stays reserved. The delete
                // handler hides the badge of whichever row becomes first.
                if (isPrimeira) badgeCol.Visibility = Visibility.Hidden;
                Grid.SetColumn(badgeCol, 0);
                itemWrap.Children.Add(badgeCol);

                // ── Conteudo (bordered card inside card column) ──
                var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
                // Layout: parameter (star), operator (130), value (star), unit (60) and delete
                // (30), with 10px gaps. tV and cV both sit in column 4 and only one is visible at
                // a time.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var cP = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                foreach (var p in parametros) cP.Items.Add(p);
                // Defaults to the first parameter. A saved Parametro is matched by exact string
                // equality, and one that is not found leaves the first selected.
                cP.SelectedIndex = 0;
                if (regra?.Parametro != null)
                    for (int i = 0; i < parametros.Length; i++)
                        if (parametros[i] == regra.Parametro) { cP.SelectedIndex = i; break; }
                Grid.SetColumn(cP, 0);
                row.Children.Add(cP);

                var cO = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                Grid.SetColumn(cO, 2);
                row.Children.Add(cO);

                // Free-text value, prefilled from the saved Valor. atuValores swaps it with cV for
                // the equality operators.
                var tV = new TextBox { FontSize = 12, Height = 34, Padding = new Thickness(12, 0, 12, 0), Text = regra?.Valor ?? "" };
                tV.VerticalContentAlignment = VerticalAlignment.Center;
                tV.BorderBrush = brBorder; tV.BorderThickness = new Thickness(1);
                if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
                Grid.SetColumn(tV, 4);
                row.Children.Add(tV);

                var cV = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4);
                row.Children.Add(cV);

                // Fixed unit list. atuOps shows it only for numeric parameters, and BtnOk_Click
                // saves an empty unit while it is hidden.
                var cU = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null) { cU.Style = styleCB; cU.Height = 34; }
                foreach (var u in new[] { "mm", "cm", "m" }) cU.Items.Add(u);
                cU.SelectedIndex = 0;
                // A saved unit not in the list leaves "mm" selected.
                if (!string.IsNullOrEmpty(regra?.Unidade))
                    for (int i = 0; i < cU.Items.Count; i++)
                        if (cU.Items[i].ToString() == regra.Unidade) { cU.SelectedIndex = i; break; }
                Grid.SetColumn(cU, 6);
                row.Children.Add(cU);

                var btnDel = new Button { Width = 32, Height = 32, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                var btnDelBg = new Border { CornerRadius = new CornerRadius(6), Background = Brushes.Transparent };
                btnDelBg.Child = new TextBlock { Text = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                btnDel.Content = btnDelBg;
                btnDel.MouseEnter += (s, e) => btnDelBg.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;
                Grid.SetColumn(btnDel, 8);
                row.Children.Add(btnDel);

                // ── Card for this rule row (posicionado na segunda coluna do wrapper) ──
                var cardRegra = new Border
                {
                    Background = brCard,
                    BorderBrush = brBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.06, Color = Colors.Black },
                    Child = row,
                };
                Grid.SetColumn(cardRegra, 1);
                itemWrap.Children.Add(cardRegra);

                // The row is appended to stackRegras at the same time as its tuple is added to
                // regraWidgets. This keeps the visual order and the saved order of rules the same.
                stackRegras.Children.Add(itemWrap);

                // ── Atualizar valores ──
                Action atuValores = () =>
                {
                    // For "e igual a" and "diferente de" the value becomes a choice from
                    // pagina._ObterValoresParametro(param). The previous combo selection is kept,
                    // falling back to the typed text. Example: tV holds "A" and the list contains
                    // "A", so "A" becomes selected.
                    var param = cP.SelectedItem?.ToString() ?? "";
                    var op = cO.SelectedItem?.ToString() ?? "";
                    if (op == "e igual a" || op == "diferente de")
                    {
                        var itemSel = cV.SelectedItem?.ToString() ?? tV.Text;
                        cV.Items.Clear();
                        foreach (var v in pagina._ObterValoresParametro(param)) cV.Items.Add(v);
                        if (!string.IsNullOrEmpty(itemSel))
                            for (int i = 0; i < cV.Items.Count; i++)
                                if (cV.Items[i].ToString() == itemSel) { cV.SelectedIndex = i; break; }
                        // With no match, the first value is chosen. If the list is empty, cV has
                        // no selection and BtnOk_Click saves an empty Valor.
                        if (cV.SelectedIndex < 0 && cV.Items.Count > 0) cV.SelectedIndex = 0;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // When leaving the list mode, the chosen item is copied into the textbox
                        // so the value survives the switch. Example: "A" picked under "e igual a"
                        // stays "A" after switching to another operator.
                        if (cV.Visibility == Visibility.Visible) tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Visible;
                        cV.Visibility = Visibility.Collapsed;
                    }
                };

                // ── Atualizar operadores + unidade ──
                Action atuOps = () =>
                {
                    // A parameter counts as numeric only when paramMap maps it to Double or
                    // Integer storage. Names missing from paramMap get the text operators.
                    var param = cP.SelectedItem?.ToString() ?? "";
                    bool isNumero = false;
                    if (paramMap.TryGetValue(param, out var st))
                        isNumero = st == Autodesk.Revit.DB.StorageType.Double || st == Autodesk.Revit.DB.StorageType.Integer;
                    var ops = isNumero ? opsNumero : opsTexto;
                    // The current operator is kept if it also exists in the new list; otherwise
                    // the first operator is selected.
                    var current = cO.SelectedItem?.ToString();
                    cO.Items.Clear();
                    foreach (var op in ops) cO.Items.Add(op);
                    if (current != null)
                        for (int i = 0; i < cO.Items.Count; i++)
                            if (cO.Items[i].ToString() == current) { cO.SelectedIndex = i; break; }
                    if (cO.SelectedIndex < 0 && cO.Items.Count > 0) cO.SelectedIndex = 0;
                    cU.Visibility = isNumero ? Visibility.Visible : Visibility.Collapsed;
                    // Values are refreshed after the operators, because the operator list swap may
                    // have changed the selected operator.
                    atuValores();
                };

                // Estado inicial
                atuOps();
                if (regra?.Operador != null)
                    for (int i = 0; i < cO.Items.Count; i++)
                        if (cO.Items[i].ToString() == regra.Operador) { cO.SelectedIndex = i; break; }
                atuValores();
                if (regra?.Valor != null && cV.Visibility == Visibility.Visible)
                    for (int i = 0; i < cV.Items.Count; i++)
                        if (cV.Items[i].ToString() == regra.Valor) { cV.SelectedIndex = i; break; }

                // A parameter change rebuilds the operators, and through atuOps also the values,
                // before atualizar is notified.
                cP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
                tV.TextChanged += (s, e) => atualizar?.Invoke();
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                cU.SelectionChanged += (s, e) => atualizar?.Invoke();

                // Tuple order is the contract used elsewhere: Item1 parameter, Item2 operator,
                // Item3 textbox, Item4 value list, Item5 unit, Item6 connector, Item7 badge
                // column.
                var tuple = (cP, cO, tV, cV, cU, conector, badgeCol);
                regraWidgets.Add(tuple);

                // Removes both the tuple and the visual row. It then hides the badge of the new
                // first row, so the list never starts with a connector.
                btnDel.Click += (s, e) =>
                {
                    regraWidgets.Remove(tuple);
                    stackRegras.Children.Remove(itemWrap);
                    if (regraWidgets.Count > 0) regraWidgets[0].Item7.Visibility = Visibility.Hidden;
                    atualizar?.Invoke();
                };

                // Notifies once after the row is fully built, since the setup steps above ran
                // before the handlers existed.
                atualizar?.Invoke();
            }

            internal void BtnAdicionar_Click(object s, RoutedEventArgs e)
            {
                // Adds a rule with no saved data. AddRegraPanel's null checks turn a null rule
                // into connector "E", the first parameter and unit "mm".
                adicionarRegra(null);
            }

            // ── Validacao ──
            internal void BtnOk_Click(object s, RoutedEventArgs e)
            {
                // cond is filled before validation, so a failed check leaves cond holding the
                // edited values while the dialog stays open.
                cond.Nome = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" entry is stored as an empty TagTipoNome.
                cond.TagTipoNome = cmbTagTipo.SelectedItem?.ToString() == "-- Qualquer --" ? "" : cmbTagTipo.SelectedItem?.ToString() ?? "";
                // The top-level operator is fixed to "E". Per-rule connectors are kept in each
                // rule's Conector.
                cond.OperadorLogico = "E";
                // Valor comes from the value list when it is visible, otherwise from the textbox.
                // Unidade is empty whenever the unit list is hidden.
                cond.Regras = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.Item1.SelectedItem?.ToString() ?? "",
                    Operador = w.Item2.SelectedItem?.ToString() ?? "",
                    Valor = w.Item4.Visibility == Visibility.Visible ? w.Item4.SelectedItem?.ToString() ?? "" : w.Item3.Text,
                    Unidade = w.Item5.Visibility != Visibility.Visible ? "" : w.Item5.SelectedItem?.ToString() ?? "",
                    Conector = w.Item6[0],
                }).ToList();

                // Only the name and the tag are required. Rules are not checked, so an empty rule
                // list is accepted.
                if (string.IsNullOrWhiteSpace(cond.Nome)) { MessageBox.Show("Informe o nome do criterio.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome)) { MessageBox.Show("Selecione a tag a ser aplicada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                win.DialogResult = true; win.Close();
            }

            internal void BtnCancelar_Click(object s, RoutedEventArgs e)
            {
                // Closes with DialogResult false.
                win.DialogResult = false; win.Close();
            }
        }
    }
}
