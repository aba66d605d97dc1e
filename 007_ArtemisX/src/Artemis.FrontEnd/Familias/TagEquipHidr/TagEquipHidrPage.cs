/*
 * Registers a tag page for plumbing fixtures and builds the WPF rule editor it uses. Executar
 * takes the active Revit document, a one-item category list and a JSON path under the user's
 * Desktop, and passes them to TagEquipHidrController along with a callback that builds the screen.
 * ConstruirTela fills the window with a scrolling stack of rule cards and a fixed footer. Each
 * card is a parameter, operator, value and unit row whose widgets go into the shared regraWidgets
 * list, which the delete button and Save both read. Save copies the name, the tag choices and
 * every row into a CondicaoPeca, then checks the name and tag before closing with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
 
using Artemis.FrontEnd.Familias.TagPeca;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
 
namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// These read-only strings describe the page; Nome also labels any error that Executar
        /// passes to the module logger.
        /// </summary>
        public string Nome => "Tag - Equipamento Hidr";
        public string Categoria => "Tag";
        public string Categoria2 => "Projetista";
        public string Descricao => "Condicoes de tag para equipamentos hidr";
 
        public void Executar(UIApplication application, Artemis.Core.Models.ModeloHistorico historico)
        {
            var doc = application.ActiveUIDocument.Document;
 
            // Only the plumbing fixtures category is handed to the controller, so adding
            // categories here widens what it receives.
            var categoriasEquip = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PlumbingFixtures,
            };
 
            // The folder is built under the current user's Desktop as BA Tool\TagPeca, so the JSON
            // path differs for each Windows user.
            var jsonDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "BA Tool", "TagPeca");
            var arquivoJson = System.IO.Path.Combine(jsonDir, "TagEquipHidr.json");
 
            // The lambda adapts the controller's three-argument callback to ConstruirTela by
            // closing over doc. StoragePaths is passed as a named tuple argument.
            var controller = new TagEquipHidrController(
                doc, categoriasEquip, arquivoJson,
                (win, regraWidgets, adicionarRegra) =>
                    ConstruirTela(win, doc, regraWidgets, adicionarRegra),
                StoragePaths: (true, ""));
 
            // An exception thrown by the controller run is caught here and logged with this page's
            // Nome.
            try
            {
                controller.Executar();
            }
            catch (Exception ex)
            {
                    Artemis.Core.ArtemisLogger.ErroModulo(ex, Nome);
            }
        }
 
        /// <summary>
        /// Builds the whole editor inside win, with the rule list in row 0 and the footer in row 1.
        /// regraWidgets is shared state: each card appends its widget tuple, deletion removes it,
        /// and Save reads the list in order to build the rules.
        /// </summary>
        private void ConstruirTela(
            Window win,
            Document doc,
            List<(ComboBox cP, ComboBox cO, TextBox tV, ComboBox cV, ComboBox cU, string[] conector, Grid wrap)> regraWidgets,
            Action<RegraPeca?> adicionarRegra)
        {
            // ═══════════════════════════════════════════════
            // LAYOUT PRINCIPAL — fundo #f6f6f7, sem borda
            // ═══════════════════════════════════════════════
            var root = new Grid
            {
                Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf6, 0xf7)),
            };
            // The star row takes the remaining height, so the list scrolls while the Auto footer
            // row stays fixed at the bottom.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
 
            // Horizontal scrolling is disabled so the cards stretch to the viewport width instead
            // of growing sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf6, 0xf7)),
                Padding = new Thickness(12, 10, 12, 10),
            };
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);
 
            // stackRegras holds one itemWrap grid per rule, in the same order as the entries in
            // regraWidgets.
            var stackRegras = new StackPanel();
            scroll.Content = stackRegras;
 
            // ═══════════════════════════════════════════════
            // DADOS DA TELA
            // ═══════════════════════════════════════════════
            // Parametros usados pelas familias de equipamentos hidraulicos
            string[] parametros = new[]
            {
                // Dimensoes
                "Largura", "Profundidade", "Altura",
                "Dimensao nominal de vazao do fabricante",
                "Altura de produto do fabricante",
                "Comprimento de produto do fabricante",
                "Profundidade do produto do fabricante",
                // Sistema
                "Tipo de servico",
                "Vazao do equipamento",
                "Vazao de recirculacao",
                "Vazao de recirculacao adotada",
                "Valor do desinfetante",
                "Potência",
                "Eficiencia energetica",
                // Edificacao
                "Qtd. Pessoas Prédio",
            };
 
            // cond is filled only when Save is clicked. An empty TagTipoNome is the same value
            // Save stores for the "-- Qualquer --" choice.
            var cond = new CondicaoPeca { TagTipoNome = "" };
 
            var brCard = new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xff));
            var brBorder = new SolidColorBrush(Color.FromRgb(0xe0, 0xe0, 0xe8));
            // brConnLine and brAccent use the same colour, so the connector lines, the "E" badge
            // and the Save button match.
            var brConnLine = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb));
            var brGreen = new SolidColorBrush(Color.FromRgb(0x16, 0xa3, 0x4a));
            var brAccent = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb));
 
            
            // Estilos
            // ═══════════════════════════════════════════════
            var styleCB = win.TryFindResource("ACombo") as Style;
            // TryFindResource returns null when a key is not found. Each control checks styleCB or
            // styleTB first and keeps its inline properties when the style is absent.
            var styleTB = win.TryFindResource("ATextBox") as Style;
 
            // Builds one rule card and adds it to stackRegras and regraWidgets, then wires its
            // events to call atualizar. The card is pre-filled from regra when one is given, or
            // uses defaults when it is null.
            void AdicionarItem(RegraPeca? regra)
            {
                // Only the card added while the list is empty hides its connector, because a
                // connector joins a rule to the one above it.
                bool primeiro = regraWidgets.Count == 0;
                // conector is a one-element array so that the badge click handler and the tuple
                // stored in regraWidgets share one mutable slot, which Save reads as conector[0].
                // A null regra or a null Conector starts as "E".
                var conector = new[] { regra?.Conector ?? "E" };
 
                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                // Column 0 is a fixed 48 units wide for the connector, and column 1 takes the rest
                // for the card.
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
 
                var connGrid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                // Two star rows around an Auto row centre the badge vertically, with the lines
                // filling the space above and below it.
                connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                connGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
 
                var lineTop = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineTop, 0);
                connGrid.Children.Add(lineTop);
 
                // Only "OU" gets brGreen; any other text, including "E", gets brAccent.
                bool isOU = conector[0] == "OU";
                var badgeBorder = new Border
                {
                    CornerRadius = new CornerRadius(11),
                    Background = isOU ? brGreen : brAccent,
                    Padding = new Thickness(12, 4, 12, 4),
                    Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var badgeTxt = new TextBlock
                {
                    Text = conector[0],
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                badgeBorder.Child = badgeTxt;
 
                Grid.SetRow(badgeBorder, 1);
                connGrid.Children.Add(badgeBorder);
 
                var lineBot = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineBot, 2);
                connGrid.Children.Add(lineBot);
 
                // Clicking toggles the text. Any value other than "OU" becomes "OU", so a loaded
                // "X" turns into "OU" on the first click and "E" on the second.
                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    bool o = conector[0] == "OU";
                    badgeBorder.Background = o ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar?.Invoke();
                };
 
                if (primeiro)
                {
                    connGrid.Visibility = Visibility.Collapsed;
                }
 
                Grid.SetColumn(connGrid, 0);
                itemWrap.Children.Add(connGrid);
 
                // The nine columns are parameter (star), gap, operator (130), gap, value (star),
                // gap, unit (60), gap and delete (30), with every gap 10 wide.
                var itemGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
 
                var cP = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null)
                {
                    cP.Style = styleCB;
                    // Height is set locally again; WPF ranks a local value above any Height the
                    // style sets.
                    cP.Height = 34;
                }
                // The first parameter is the default, and a saved Parametro is restored only on an
                // exact text match. An unknown name leaves index 0, so it is saved back as
                // "Largura".
                foreach (var p in parametros) cP.Items.Add(p);
                cP.SelectedIndex = 0;
                if (regra?.Parametro != null)
                {
                    for (int i = 0; i < parametros.Length; i++)
                        if (parametros[i] == regra.Parametro) { cP.SelectedIndex = i; break; }
                }
                Grid.SetColumn(cP, 0);
                itemGrid.Children.Add(cP);
 
                // The operator list starts empty and is filled by atuOps according to the selected
                // parameter's storage type.
                var cO = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null)
                {
                    cO.Style = styleCB;
                    cO.Height = 34;
                }
                Grid.SetColumn(cO, 2);
                itemGrid.Children.Add(cO);
 
                // tV and cV share column 4, and atuValores keeps only one of them visible at a
                // time.
                var tV = new TextBox
                {
                    Text = regra?.Valor ?? "",
                    FontSize = 12, Height = 34,
                    Padding = new Thickness(12, 0, 12, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderBrush = brBorder, BorderThickness = new Thickness(1)
                };
                if (styleTB != null)
                {
                    tV.Style = styleTB;
                    tV.Height = 34;
                }
                Grid.SetColumn(tV, 4);
                itemGrid.Children.Add(tV);
 
                var cV = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null)
                {
                    cV.Style = styleCB;
                    cV.Height = 34;
                }
                Grid.SetColumn(cV, 4);
                itemGrid.Children.Add(cV);
 
                // The unit combo offers mm, cm and m, defaults to mm and restores a saved Unidade
                // by exact text. atuOps shows it only for numeric parameters.
                var cU = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null)
                {
                    cU.Style = styleCB;
                    cU.Height = 34;
                }
                cU.Items.Add("mm");
                cU.Items.Add("cm");
                cU.Items.Add("m");
                cU.SelectedIndex = 0;
                if (!string.IsNullOrEmpty(regra?.Unidade))
                {
                    for (int i = 0; i < cU.Items.Count; i++)
                        if (cU.Items[i].ToString() == regra.Unidade) { cU.SelectedIndex = i; break; }
                }
                Grid.SetColumn(cU, 6);
                itemGrid.Children.Add(cU);
 
                // The delete button's content is a glyph in a rounded border whose background
                // changes on mouse enter and resets on mouse leave.
                var btnDelBg = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent,
                };
                btnDelBg.Child = new TextBlock
                {
                    Text = "\uE74D",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44)),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var btnDel = new Button
                {
                    Width = 32, Height = 32,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Content = btnDelBg,
                };
                btnDel.MouseEnter += (s, e) => btnDelBg.Background = new SolidColorBrush(Color.FromRgb(0xfe, 0xe2, 0xe2));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;
                Grid.SetColumn(btnDel, 8);
                itemGrid.Children.Add(btnDel);
 
                var itemBorder = new Border
                {
                    Background = brCard,
                    BorderBrush = brBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 0),
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.06, Color = Colors.Black },
                    Child = itemGrid
                };
 
                Grid.SetColumn(itemBorder, 1);
                itemWrap.Children.Add(itemBorder);
                // The card is appended at the end of the stack, and its tuple is appended to
                // regraWidgets later in this method, which keeps both lists in the same order.
                stackRegras.Children.Add(itemWrap);
 
                // For "e igual a" or "diferente de" this replaces the text box with a dropdown of
                // values from _ObterValoresParametro. For any other operator it shows the text box
                // again and first copies the dropdown's selection into it, so the value carries
                // over.
                Action atuValores = () =>
                {
                    var paramSel = cP.SelectedItem?.ToString() ?? "";
                    var opSel = cO.SelectedItem?.ToString() ?? "";
                    bool ehEnum = opSel == "e igual a" || opSel == "diferente de";
 
                    if (ehEnum)
                    {
                        // The dropdown's selection takes priority over the text, so when the
                        // parameter changes under an enum operator the previous pick survives if
                        // the new list contains it.
                        var valorAtual = cV.SelectedItem?.ToString() ?? tV.Text;
                        cV.Items.Clear();
                        foreach (var v in _ObterValoresParametro(paramSel))
                            cV.Items.Add(v);
                        if (!string.IsNullOrEmpty(valorAtual))
                        {
                            for (int i = 0; i < cV.Items.Count; i++)
                                if (cV.Items[i].ToString() == valorAtual) { cV.SelectedIndex = i; break; }
                        }
                        // Without a match the first value is chosen. An empty list leaves index
                        // -1, and Save then writes an empty Valor.
                        if (cV.SelectedIndex < 0 && cV.Items.Count > 0)
                            cV.SelectedIndex = 0;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (cV.Visibility == Visibility.Visible)
                            tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Visible;
                        cV.Visibility = Visibility.Collapsed;
                    }
                };
 
                // A parameter counts as numeric only when paramMap lists it with Double or Integer
                // storage; one missing from paramMap is treated as text. The operator list is
                // rebuilt, keeping the previous operator if it is still offered, otherwise the
                // first. The unit combo follows the same numeric test, and atuValores runs last.
                Action atuOps = () =>
                {
                    var paramSel = cP.SelectedItem?.ToString() ?? "";
                    bool ehNumero = paramMap.TryGetValue(paramSel, out var st)
                        && (st == StorageType.Double || st == StorageType.Integer);
 
                    var novosOps = ehNumero ? opsNumero : opsTexto;
                    var opSel = cO.SelectedItem?.ToString();
 
                    cO.Items.Clear();
                    foreach (var op in novosOps)
                        cO.Items.Add(op);
 
                    if (opSel != null)
                    {
                        for (int i = 0; i < cO.Items.Count; i++)
                            if (cO.Items[i].ToString() == opSel) { cO.SelectedIndex = i; break; }
                    }
 
                    if (cO.SelectedIndex < 0 && cO.Items.Count > 0)
                        cO.SelectedIndex = 0;
 
                    cU.Visibility = ehNumero ? Visibility.Visible : Visibility.Collapsed;
                    atuValores();
                };
 
                // atuOps must fill the operators before the saved Operador can be matched.
                // atuValores then runs again so the value control fits the restored operator.
                atuOps();
 
                if (regra?.Operador != null)
                {
                    for (int i = 0; i < cO.Items.Count; i++)
                        if (cO.Items[i].ToString() == regra.Operador) { cO.SelectedIndex = i; break; }
                }
                atuValores();
 
                // The saved value is restored into the dropdown only after it is populated; the
                // text box already got it from its initializer.
                if (regra?.Valor != null && cV.Visibility == Visibility.Visible)
                {
                    for (int i = 0; i < cV.Items.Count; i++)
                        if (cV.Items[i].ToString() == regra.Valor) { cV.SelectedIndex = i; break; }
                }
 
                // These handlers are attached after the initial selections, so filling and
                // preselecting the combos does not trigger them during setup.
                cP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
                tV.TextChanged += (s, e) => atualizar?.Invoke();
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                cU.SelectionChanged += (s, e) => atualizar?.Invoke();
 
                // The tuple's last item is connGrid, stored in the slot named wrap, which the
                // delete handler uses to hide a connector.
                var tuple = (cP, cO, tV, cV, cU, conector, connGrid);
                regraWidgets.Add(tuple);
 
                // Deleting removes both the list entry and the card, then hides the connector of
                // whatever rule is now first. For example, deleting rule 1 of 3 hides rule 2's
                // badge, while its conector value is still saved.
                btnDel.Click += (s, e) =>
                {
                    regraWidgets.Remove(tuple);
                    stackRegras.Children.Remove(itemWrap);
                    if (regraWidgets.Count > 0)
                        regraWidgets[0].wrap.Visibility = Visibility.Collapsed;
                    atualizar?.Invoke();
                };
 
                atualizar?.Invoke();
            }
 
            // After this assignment the btnAdd handler, which calls adicionarRegra, runs
            // AdicionarItem.
            adicionarRegra = AdicionarItem;
 
            // ═══════════════════════════════════════════════
            // FOOTER
            // ═══════════════════════════════════════════════
            var footer = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf6, 0xf7)),
                Padding = new Thickness(16, 14, 16, 12),
            };
            // The footer sits in the Auto row, so it keeps its natural height below the scrolling
            // list.
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
 
            // ═══════════════════════════════════════════════
            // Colocar tudo no footer
            // ═══════════════════════════════════════════════
            var footerContent = new StackPanel();
            footer.Child = footerContent;
 
            var btnAdd = new Button
            {
                Content = "+ Adicionar regra",
                FontSize = 12,
                Height = 34,
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand,
            };
            // Passing null adds a blank rule with the first parameter, the default operator and
            // the "E" connector.
            btnAdd.Click += (s, e) => adicionarRegra(null);
            footerContent.Children.Add(btnAdd);
 
            // The star column gives the name box all remaining width, and the two Auto columns
            // hold the separator and the buttons.
            var rowBtns = new Grid();
            rowBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerContent.Children.Add(rowBtns);
 
            // Holds the condition name; Save trims it and refuses a blank one.
            var txtNome = new TextBox
            {
                FontSize = 13,
                Height = 38,
                Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                Style = styleTB
            };
            Grid.SetColumn(txtNome, 0);
            rowBtns.Children.Add(txtNome);
 
            var sepBtns = new Border
            {
                Width = 1,
                Background = brBorder,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(10, 4, 10, 4)
            };
            Grid.SetColumn(sepBtns, 1);
            rowBtns.Children.Add(sepBtns);
 
            var btnsSide = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(btnsSide, 2);
            rowBtns.Children.Add(btnsSide);
 
            var brDanger = new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44));
 
            var btnCancel = new Button
            {
                Padding = new Thickness(18, 0, 18, 0),
                Height = 38,
                Background = new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xff)),
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "Fechar",
                Content = new TextBlock
                {
                    Text = "Cancelar",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = brDanger,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // DialogResult false reports a cancel to the code that showed the window.
            btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            btnsSide.Children.Add(btnCancel);
            btnsSide.Children.Add(new TextBlock { Width = 8 });
 
            var btnSalvar = new Button
            {
                Padding = new Thickness(18, 0, 18, 0),
                Height = 38,
                Background = brAccent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = new TextBlock
                {
                    Text = "Salvar",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // cond is filled before validation runs, so a save that is rejected still leaves cond
            // updated. Each entry in regraWidgets becomes one RegraPeca, in list order.
            btnSalvar.Click += (s, e) =>
            {
                cond.Nome = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" choice and a missing selection are both stored as an empty
                // TagTipoNome.
                cond.TagTipoNome = cmbTagTipo.SelectedItem?.ToString() == "-- Qualquer --"
                    ? ""
                    : cmbTagTipo.SelectedItem?.ToString() ?? "";
                // OperadorLogico is always "E" here; each row's own choice goes into its Conector.
                cond.OperadorLogico = "E";
                // Valor comes from whichever of cV and tV is visible. Unidade is kept only while
                // the unit combo is visible and is otherwise stored as "".
                cond.Regras = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.cP.SelectedItem?.ToString() ?? "",
                    Operador = w.cO.SelectedItem?.ToString() ?? "",
                    Valor = w.cV.Visibility == Visibility.Visible
                        ? w.cV.SelectedItem?.ToString() ?? ""
                        : w.tV.Text,
                    Unidade = w.cU.Visibility == Visibility.Visible
                        ? w.cU.SelectedItem?.ToString() ?? ""
                        : "",
                    Conector = w.conector[0],
                }).ToList();
 
                // The name is checked first, then the tag family. A failure shows a warning and
                // returns with the window still open.
                if (string.IsNullOrWhiteSpace(cond.Nome))
                {
                    MessageBox.Show("Informe o nome da condicao.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome))
                {
                    MessageBox.Show("Selecione a tag a ser aplicada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Both checks passed, so DialogResult true signals a confirmed save before the
                // window closes.
                win.DialogResult = true;
                win.Close();
            };
            btnsSide.Children.Add(btnSalvar);
        }
 
    }
}
