/*
 * Shows a modal WPF dialog inside Revit that defines a tag rule for families whose category id
 * value is -2005009, then passes the rule to TagPecaModel.ExecutarOnly. Show first gathers the
 * candidate families and the fixed option lists. The local function criarTipografica then builds
 * the controls, wires their handlers as closures over those lists and over the shared cond object,
 * and blocks in ShowDialog. Picking a family refills the type combo, and rule combos redraw the
 * logic preview through atualizar. Salvar checks the family and the rule name, fills cond and a
 * TagPecaSettings, picks a view id and runs the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace Artemis.FrontEnd.Familias.TagEquipHidr;

public partial class TagEquipHidrPage : ITagPage
{
    /// <summary>
    /// Same text used as the window title, the header title and the default rule name inside the
    /// dialog.
    /// </summary>
    public string Nome => "Tag Equip. Hidr.";

    public string Descricao =>
        "Cria uma tag com par<61>metros do equipamento hidr<64>ulico. Trabalha com Fam<61>lias (Sistemas) ou Tipos de Sistema.";

    public void Show(Document doc, UIDocument uidoc)
    {
        // Keeps only families whose FamilyCategory passes CategoryDeMepHidr, sorted by name; a
        // family with no symbols gets InvalidElementId as PrimeiroSimboloId, which the Salvar
        // handler later rejects.
        var listaFam = new FilteredElementCollector(doc).OfClass(typeof(Family))
            .Cast<Family>().Where(f => f.FamilyCategory != null &&
                                       CategoryDeMepHidr(f.FamilyCategory))
            .Select(f => new FamiliaInfo
            {
                NomeFamilia = f.Name, IdFamilia = ElementIdCompat.ValorId(f.Id), PrimeiroSimboloId = f.GetFamilySymbolIds().FirstOrDefault()
                    ?? ElementId.InvalidElementId
            })
            .OrderBy(f => f.NomeFamilia).ToList();

        // Starts empty and is handed to the system-type combo built by CriarComboComPlaceholder.
        var listaTiposSistema = new List<FamiliaInfo>();

        // Operators offered when the chosen rule parameter is judged numeric; opsTexto below is
        // the set used otherwise.
        var opsNumero = new[]
        {
            ">=", "<=", ">", "<", "<>"
        };
        var opsTexto = new[]
        {
            "igual a", "diferente de", "cont<6E>m", "n<>o cont<6E>m"
        };

        // Fixed list that fills the Tamanho Piping combo, in the order shown.
        var tamanhosPiping = new[] { "1/2\"", "3/4\"", "1\"", "1-1/4\"", "1-1/2\"", "2\"", "2-1/2\"", "3\"", "4\"", "6\"", "8\"" };

        // Builds and shows the whole dialog; the lists above are captured by its closures, so they
        // must be ready before the call at the end of Show.
        void criarTipografica()
        {
            var (win, chrome) = DialogoComuns.JanelaFluente("Tag Equip. Hidr.", 760, 820, true);
            win.ResizeMode = ResizeMode.NoResize;

            // -- Cores --------------------------------------------------
            var brAccent = new SolidColorBrush(Color.FromRgb(0x15, 0xD0, 0x8A));
            var brBlue = new SolidColorBrush(Color.FromRgb(0x18, 0x85, 0xD8));
            var brBlueHover = new SolidColorBrush(Color.FromRgb(0x1E, 0x95, 0xE8));
            var brGreen = new SolidColorBrush(Color.FromRgb(0x1D, 0xA6, 0x78));
            var brBorder = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            var brDim = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
            var brFg = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));
            var brFgHi = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0));
            var brCard = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));
            var brInput = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
            var brCancelHover = new SolidColorBrush(Color.FromRgb(0x48, 0x48, 0x48));
            var brDica = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            var brTexto = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));
            var brSepCard = new SolidColorBrush(Color.FromRgb(0x28, 0x28, 0x28));
            var brConnLine = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));
            // Frozen brushes are immutable, so WPF can share them across the many controls below
            // without tracking changes.
            foreach (var b in new[]
                     {
                         brAccent, brBlue, brBlueHover, brGreen, brBorder, brDim, brFg, brFgHi, brCard, brInput,
                         brCancelHover, brDica, brTexto, brSepCard, brConnLine
                     }) b.Freeze();

            // -- Linha: Nome da regra ------------------------------------
            var lblNome = new TextBlock
            {
                Text = "Nome da regra", FontSize = 10, Foreground = brDim,
                Margin = new Thickness(0, 0, 0, 6), FontFamily = Comuns.FonteSans
            };
            var txtNome = new TextBox
            {
                FontSize = 13, FontFamily = Comuns.FonteSans, Height = 30,
                Background = brInput, Foreground = brFg, CaretBrush = brAccent, SelectionBrush = brAccent,
                BorderBrush = brBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center,
                Text = "Tag Equip. Hidr."
            };
            // Starts empty; nothing later in the dialog writes to it.
            var txtAviso = new TextBlock
            {
                Text = "", FontSize = 10, Foreground = brDica,
                Margin = new Thickness(0, 5, 0, 0), FontFamily = Comuns.FonteSans
            };
            // The name label, text box and notice are stacked and later placed in grid row 1 of
            // root.
            var stackNome = new StackPanel { Children = { lblNome, txtNome, txtAviso }, Margin = new Thickness(0, 0, 0, 16) };

            // -- Linha: Familia + Tamanho Piping --------------------------
            var styleCB = Comuns.StyleCombo(brFg);
            var styleTB = Comuns.StyleText(brFg, brAccent);

            var lblFam = new TextBlock
            {
                Text = "Familia", FontSize = 10, Foreground = brDim,
                Margin = new Thickness(0, 0, 0, 6), FontFamily = Comuns.FonteSans
            };
            var cmbTagTipo = new ComboBox { Style = styleCB };
            var stackTipo = new StackPanel { Children = { lblFam, cmbTagTipo } };

            var lblParam = new TextBlock
            {
                Text = "Tamanho Piping", FontSize = 10, Foreground = brDim,
                Margin = new Thickness(0, 0, 0, 6), FontFamily = Comuns.FonteSans
            };
            var cmbParam = new ComboBox { Style = styleCB };
            foreach (var tam in tamanhosPiping)
                cmbParam.Items.Add(tam);
            // Guards against an empty size array; with the current array it selects the first
            // size.
            if (cmbParam.Items.Count > 0) cmbParam.SelectedIndex = 0;
            var stackParam = new StackPanel { Children = { lblParam, cmbParam } };

            // Three columns: two equal star columns for the combos with a fixed 14-unit gap
            // between them, so stackTipo goes in column 0 and stackParam in column 2.
            var rowTags = new Grid();
            rowTags.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowTags.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            rowTags.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(stackTipo, 0);
            Grid.SetColumn(stackParam, 2);
            rowTags.Children.Add(stackTipo);
            rowTags.Children.Add(stackParam);

            var stackTags = new StackPanel { Children = { rowTags }, Margin = new Thickness(0, 0, 0, 16) };

            // -- Popular tipos por familia ---------------------------------
            Action<string> popularTipos = nomeFam =>
            {
                // Rebuilds the list from scratch, so entries from the previous family don't
                // linger.
                cmbTagTipo.Items.Clear();
                // Index 0 is always this "any type" entry, which the final SelectedIndex = 0
                // selects.
                cmbTagTipo.Items.Add("-- Qualquer --");
                if (!string.IsNullOrEmpty(nomeFam))
                    try
                    {
                        // Matches the family by exact name in _doc and takes the first hit; each
                        // of its symbol ids that resolves to a FamilySymbol adds that symbol's
                        // name, so a family with two symbols leaves three items.
                        var fam = new FilteredElementCollector(_doc)
                            .OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => f.Name == nomeFam);
                        if (fam != null)
                            foreach (var sId in fam.GetFamilySymbolIds())
                                if (_doc.GetElement(sId) is FamilySymbol sym)
                                    cmbTagTipo.Items.Add(sym.Name);
                    }
                    catch
                    {
                        // ignored
                    }

                // Runs even after an exception or an unmatched name, leaving only the "any" entry
                // selected.
                cmbTagTipo.SelectedIndex = 0;
            };

            // Builds a 44 by 36 caption button whose Border, named "Bd", turns hoverBg on
            // mouse-over through a template trigger, while the glyph text swaps to hoverFg on
            // enter and back to brDim on leave.
            Button criarBotaoTitulo(string glyph, SolidColorBrush hoverBg, SolidColorBrush hoverFg, CornerRadius cr)
            {
                var btn = new Button
                {
                    Width = 44, Height = 36, Padding = new Thickness(0), BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch
                };
                // Elements inside a WindowChrome caption area don't receive mouse input unless
                // marked as hit-test visible, so without this the button couldn't be clicked.
                WindowChrome.SetIsHitTestVisibleInChrome(btn, true);

                var template = new ControlTemplate(typeof(Button));
                var bd = new FrameworkElementFactory(typeof(Border), "Bd");
                bd.SetValue(Border.CornerRadiusProperty, cr);
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(presenter);
                template.VisualTree = bd;
                var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                // The setter targets "Bd" by name, which is why the factory above is created with
                // that name.
                hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                template.Triggers.Add(hover);
                btn.Template = template;

                var tb = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                    Foreground = brDim, VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                btn.Content = tb;
                btn.MouseEnter += (_, _) => tb.Foreground = hoverFg;
                btn.MouseLeave += (_, _) => tb.Foreground = brDim;
                return btn;
            }

            // Returns the header grid and, through root, the grid whose rows hold the dialog's
            // sections.
            var hdrGrid = DialogoComuns.CabecalhoFluente(doc, "\ue1ad", "Tag Equip. Hidr.", "Extens<6E>es > Fam<61>lias", out var root);

            var btnMinimizar = criarBotaoTitulo("\ue921", brInput, brFg, new CornerRadius(0));
            btnMinimizar.Click += (_, _) => win.WindowState = WindowState.Minimized;
            var btnFechar = criarBotaoTitulo("\ue8bb", brCancelHover, brTexto, new CornerRadius(0));
            // Setting DialogResult to false makes ShowDialog return false for this close.
            btnFechar.Click += (_, _) =>
            {
                win.DialogResult = false;
                win.Close();
            };
            hdrGrid.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Children = { btnMinimizar, btnFechar }
            });

            // An extension selector is centered in the header, sharing the grid with the caption
            // buttons on the right.
            hdrGrid.Children.Add(new Artemis.FrontEnd.Shared.SeletorExtensao(doc, uidoc, "")
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetRow(stackNome, 1);
            Grid.SetRow(stackTags, 2);
            root.Children.Add(stackNome);
            root.Children.Add(stackTags);

            // -- Cabecalho Familia / Tipo ----------------------------------------
            var styleCard = Comuns.StyleCard(brBorder, brDim, brFgHi);
            // Holds the cards made by criarCard in call order, so the system-type card sits above
            // the family card.
            var stackCards = new StackPanel();
            Grid.SetRow(stackCards, 4);
            root.Children.Add(stackCards);

            // Returns the outer Border, which is already appended to stackCards; body is the
            // horizontal panel that callers fill with their combo.
            Border criarCard(string titulo, SolidColorBrush accent, out StackPanel body)
            {
                body = new StackPanel { Orientation = Orientation.Horizontal };
                var outer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
                Grid.SetRow(outer, 4);
                outer.Children.Add(new TextBlock
                {
                    Text = titulo, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = accent, FontFamily = Comuns.FonteSans
                });
                outer.Children.Add(body);
                // Borrows the background of the chrome returned by JanelaFluente so the card
                // blends with the window.
                var outerRoot = new Border { Background = chrome.Background, Child = outer };
                stackCards.Children.Add(outerRoot);
                return outerRoot;
            }

            var cardTipo = criarCard("Tipo de Sistema", accent: brGreen, out var cardTipoBody);
            var cardFam = criarCard("Sistema (Fam<61>lia)", accent: new SolidColorBrush(Color.FromRgb(0x42, 0xB8, 0xFF)),
                out var cardFamBody);

            // Familias
            listaFam = listaFam.Where(f =>
            {
                try
                {
                    if (_doc.GetElement(f.PrimeiroSimboloId) is not FamilySymbol sym) return false;
                    var id = sym.Category?.Id;
                    return id != null && ElementIdCompat.ValorId(id) == -2005009L;
                }
                catch
                {
                    return false; 
                }
            }).ToList();

            // Null when no family survived the filters; passed by ref so CriarComboFamilia can
            // change it.
            FamiliaInfo chosenFam = listaFam.FirstOrDefault();
            var cmbTag = Comuns.CriarComboFamilia(doc, listaFam, cardFam, ref chosenFam);
            var cmbTipoSis = Comuns.CriarComboComPlaceholder("Tipo", cardTipoBody, listaTiposSistema);

            // -- Regras lógicas --------------------------------------------
            var cond = CondicaoPeca.CarregarOuPadrao("TagEquipHidr", new[] { 3 });

            // Each tuple holds a parameter combo, an operator combo, the value text box, the value
            // combo, the suffix combo, the connector strings (first item is the connector) and the
            // row grid, as atualizar deconstructs them.
            var regraWidgets = new List<(ComboBox, ComboBox, TextBox, ComboBox, ComboBox, string[], Grid)>();
            var stackRegras = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(stackRegras, 5);
            root.Children.Add(stackRegras);
            var lblLogica = new TextBlock
            {
                FontSize = 11, FontFamily = Comuns.FonteSans, TextWrapping = TextWrapping.Wrap
            };
            stackRegras.Children.Add(lblLogica);
            // String paramMap é definido a seguir
            var paramMap = new[]
            {
                ("Comprimento", StorageType.Double),
                ("Di<44>metro de Cabe<62>a", StorageType.Double),
                ("Posi<73><69>o em Y", StorageType.Double),
                ("Posi<73><69>o em X", StorageType.Double),
                ("Fator de Rugosidade", StorageType.Double),
                ("M<>todo de Fric<69><63>o", StorageType.Integer),
            }.ToDictionary(t => t.Item1, t => t.Item2);

            // Redraws the logic preview from regraWidgets. Each rule after the first is preceded
            // by its connector, green for "OU" and blue otherwise; e.g. parameter "Comprimento",
            // operator ">" and typed "10" with the suffix hidden render as Comprimento > "10".
            void atualizar()
            {
                lblLogica.Inlines.Clear();
                var primeiro = true;
                foreach (var (cbPar, cbOp, txtVal, cbVal, cbSufixo, conexao, _) in regraWidgets)
                {
                    if (!primeiro)
                    {
                        var conn = conexao[0];
                        var isOu = conn == "OU";
                        lblLogica.Inlines.Add(new Run(" " + conn + " ")
                            { FontWeight = FontWeights.Bold, Foreground = isOu ? brGreen : brBlue });
                    }

                    var param = cbPar.SelectedItem?.ToString() ?? "";
                    var op = cbOp.SelectedItem?.ToString() ?? "";
                    // The typed text is used whenever the value combo is not visible; otherwise
                    // the combo's selection, or "" when none is selected.
                    var val = cbVal.Visibility != Visibility.Visible
                            ? txtVal.Text
                            : cbVal.SelectedItem?.ToString() ?? "";
                    var sufixo = cbSufixo.Visibility == Visibility.Visible
                        ? " " + cbSufixo.SelectedItem?.ToString()
                        : "";

                    lblLogica.Inlines.Add(new Run(param + " ") { Foreground = brTexto });
                    lblLogica.Inlines.Add(new Run(op + " ") { FontWeight = FontWeights.SemiBold, Foreground = brBlue });
                    lblLogica.Inlines.Add(new Run("\"" + val + sufixo + "\"")
                        { FontWeight = FontWeights.Bold, Foreground = brAccent });
                    primeiro = false;
                }

                // With no tuples in the list the preview shows only the "(sem regras)"
                // placeholder.
                if (!regraWidgets.Any())
                    lblLogica.Inlines.Add(new Run("(sem regras)") { Foreground = brDica });
            }

            // Places the three given combos plus a new value combo into a row whose column widths
            // match hdrInner, so the header labels line up with the inputs.
            Grid mkRegraRow(ComboBox cbParam, ComboBox cbOp, ComboBox cbConn,
                SolidColorBrush chrome, SolidColorBrush border, SolidColorBrush fgHi)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });

                // Placeholder inicial ANTES de adicionar aos combos
                if (cbParam.Items.Count == 0) cbParam.Items.Add("Selecione");
                if (cbOp.Items.Count == 0) cbOp.Items.Add("");
                if (cbConn.Items.Count == 0) cbConn.Items.Add("E");

                // Tagged with the text operator set and visible from the start.
                var cbVal = new ComboBox
                    { Style = Comuns.StyleCombo(fgHi), Visibility = Visibility.Visible, Tag = opsTexto };
                Grid.SetColumn(cbParam, 0);
                Grid.SetColumn(cbOp, 1);
                Grid.SetColumn(cbVal, 2);
                Grid.SetColumn(cbConn, 5);

                grid.Children.Add(cbParam);
                grid.Children.Add(cbOp);
                grid.Children.Add(cbVal);
                grid.Children.Add(cbConn);

                // Swaps the operator list whenever the parameter changes. A name in paramMap picks
                // the numeric set; any other name falls back to IsNumerico, so the "Selecione"
                // placeholder gets the text set. The first operator is then selected and the
                // preview redrawn.
                cbParam.SelectionChanged += (_, _) =>
                {
                    var param = cbParam.SelectedItem?.ToString();
                    var isNum = param != null && paramMap.TryGetValue(param, out var st)
                        ? st == StorageType.Double || st == StorageType.Integer
                        : IsNumerico(param ?? "");
                    cbOp.Items.Clear();
                    foreach (var o in isNum ? opsNumero : opsTexto) cbOp.Items.Add(o);
                    cbOp.SelectedIndex = 0;
                    atualizar();
                };
                cbOp.SelectionChanged += (_, _) => atualizar();
                cbVal.SelectionChanged += (_, _) => atualizar();
                cbConn.SelectionChanged += (_, _) => atualizar();
                return grid;
            }

            var (cbRegraParam, cbRegraOp) = (new ComboBox { Style = styleCB }, new ComboBox { Style = styleCB });
            var cbRegraConn = new ComboBox { Style = styleCB };
            var cbRegraVal = new ComboBox { Style = styleCB, Visibility = Visibility.Collapsed };
            var txtRegraVal = new TextBox { Style = styleTB };
            var cbRegraSufixo = Comuns.CriarComboSufixo(cbRegraParam, cbRegraOp, txtRegraVal, cbRegraVal);

            var lblHdr = new TextBlock
            {
                Text = "Parametro", FontSize = 10, Foreground = brDim,
                FontFamily = Comuns.FonteSans, Margin = new Thickness(0, 0, 0, 5)
            };
            var lblOps = new TextBlock
            {
                Text = "Operador", FontSize = 10, Foreground = brDim,
                FontFamily = Comuns.FonteSans, Margin = new Thickness(0, 0, 0, 5)
            };
            var lblValHdr = new TextBlock
            {
                Text = "Valor", FontSize = 10, Foreground = brDim,
                FontFamily = Comuns.FonteSans, Margin = new Thickness(0, 0, 0, 5)
            };
            // Negative side margins let the header row extend 28 units past its container on both
            // sides; its column widths mirror mkRegraRow's.
            var hdrInner = new Grid { Margin = new Thickness(-28, 0, -28, 0) };
            hdrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            hdrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
            hdrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdrInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            Grid.SetColumn(lblHdr, 0);
            Grid.SetColumn(lblOps, 1);
            Grid.SetColumn(lblValHdr, 2);
            hdrInner.Children.Add(lblHdr);
            hdrInner.Children.Add(lblOps);
            hdrInner.Children.Add(lblValHdr);
            var stackRegrasCol = new StackPanel();
            // Shares row 5 of root with stackRegras and cardTipoWrapper.
            Grid.SetRow(stackRegrasCol, 5);
            Grid.SetColumn(stackRegrasCol, 0);
            stackRegrasCol.Children.Add(hdrInner);
            stackRegrasCol.Children.Add(mkRegraRow(cbRegraParam, cbRegraOp, cbRegraConn, brConnLine, brBorder, brFg));
            root.Children.Add(stackRegrasCol);

            // Starts collapsed, with an empty stack as its child.
            var cardTipoWrapper = new Border
            {
                BorderBrush = brCard, BorderThickness = new Thickness(0, 0, 0, 1),
                Background = brCard, Visibility = Visibility.Collapsed, Padding = new Thickness(0, 0, 0, 14)
            };
            var cardTipoStack = new StackPanel();
            cardTipoWrapper.Child = cardTipoStack;
            Grid.SetRow(cardTipoWrapper, 5);
            root.Children.Add(cardTipoWrapper);

            // Passes the selection's string form, which popularTipos must match exactly against a
            // family name to list its types.
            cmbTag.SelectionChanged += (_, _) => popularTipos(cmbTag.SelectedItem?.ToString() ?? "");

            // Botoes
            Border criarBotaoRodape(string texto, Brush fundo, Brush frente)
            {
                return new Border
                {
                    Background = fundo, CornerRadius = new CornerRadius(4), Padding = new Thickness(16, 7, 16, 7),
                    Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = texto, FontSize = 12, Foreground = frente, FontFamily = Comuns.FonteSans
                    }
                };
            }

            var btnAddInner = criarBotaoRodape("Adicionar nova l<>gica", Brushes.Transparent, brFg);
            btnAddInner.HorizontalAlignment = HorizontalAlignment.Left;
            btnAddInner.Margin = new Thickness(0);
            var btnCancelInner = criarBotaoRodape("Cancelar", Brushes.Transparent, brFg);
            var btnSaveInner = criarBotaoRodape("Salvar", brBlue, brTexto);

            // Each leave handler restores the background the button was created with, so the hover
            // effect can't stick.
            btnAddInner.MouseEnter += (_, _) => btnAddInner.Background = brInput;
            btnAddInner.MouseLeave += (_, _) => btnAddInner.Background = Brushes.Transparent;
            btnCancelInner.MouseEnter += (_, _) => btnCancelInner.Background = brCancelHover;
            btnCancelInner.MouseLeave += (_, _) => btnCancelInner.Background = Brushes.Transparent;
            btnSaveInner.MouseEnter += (_, _) => btnSaveInner.Background = brBlueHover;
            btnSaveInner.MouseLeave += (_, _) => btnSaveInner.Background = brBlue;

            // One-cell grid: the add button is left-aligned and the Cancel and Save pair
            // right-aligned, so alignment alone keeps them apart.
            var footer = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            footer.Children.Add(btnAddInner);
            footer.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { btnCancelInner, btnSaveInner }
            });
            Grid.SetRow(footer, 6);
            root.Children.Add(footer);

            btnSaveInner.MouseLeftButtonUp += (_, _) =>
            {
                try
                {
                    // The family must be a FamiliaInfo with a usable first symbol id; a family
                    // built with InvalidElementId at the start of Show stops here.
                    var fam = cmbTag.SelectedItem as FamiliaInfo;
                    if (fam == null || fam.PrimeiroSimboloId == null || fam.PrimeiroSimboloId == ElementId.InvalidElementId)
                    {
                        MessageBox.Show("Selecione uma fam<61>lia.", "Artemis");
                        return;
                    }

                    // May be null when no system type is selected, which leads to an empty
                    // TipoPecaNome below.
                    var type = cmbTipoSis.SelectedItem as FamiliaInfo;
                    var nome = txtNome.Text.Trim();
                    if (string.IsNullOrEmpty(nome))
                    {
                        MessageBox.Show("Informe o nome da regra.", "Artemis");
                        return;
                    }

                    cond.NomeRegra = nome;
                    cond.NomeFamiliaPai = "";
                    cond.NomeFamiliaDestino = fam.NomeFamilia;
                    // The value kept is the cmbTagTipo entry: a symbol name, "-- Qualquer --" for
                    // the first entry, or "" when the selection isn't a string.
                    cond.NomeFamiliaDestino = (cmbTagTipo.SelectedItem as string) ?? "";
                    cond.CoresTipo = "";
                    cond.AplicarEmTipo = false;
                    cond.PrefixoCor = "";
                    cond.PrefixoParametro = "TagEquipHidr";

                    // TipoPecaNome becomes "" both when no type is chosen and when the chosen
                    // entry is "-- Qualquer --"; otherwise it is that entry's name.
                    var settings = new TagPecaSettings
                    {
                        Condicoes = new List<CondicaoPeca> { cond },
                        FamiliaPecaId = fam.IdFamilia,
                        FamiliaPecaNome = fam.NomeFamilia,
                        TipoPecaNome = type?.NomeFamilia.Equals("-- Qualquer --") == true ? "" : type?.NomeFamilia ?? ""
                    };

                    // Prefers the first non-template 3D view, and otherwise the first non-template
                    // floor, ceiling or engineering plan.
                    var camera = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD) ??
                        new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan));

                    // When neither kind of view exists, CameraId keeps the TagPecaSettings
                    // default.
                    if (camera != null) settings.CameraId = ElementIdCompat.ValorId(camera.Id);

                    // Encerrar runs first, then the rule name is recorded in the window history,
                    // and only then is the rule executed.
                    Comuns.Encerrar();
                    HistoricoJanelas.Salvar(nome);
                    TagPecaModel.ExecutarOnly(doc, settings);
                }
                catch (Exception ex)
                {
                    // Any exception from validation, settings or execution ends up here as a
                    // message box carrying its text.
                    MessageBox.Show("Erro: " + ex.Message, "Artemis");
                }
            };
            // Opens the shared rule popup; no rule is added to regraWidgets here.
            btnAddInner.MouseLeftButtonUp += (_, _) => { Artemis.FrontEnd.Shared.Comuns.AdicionarRegraPopup(); };
            btnCancelInner.MouseLeftButtonUp += (_, _) => { Comuns.Encerrar(); };
            // Blocks until the window closes; all the handlers above run inside this modal loop.
            win.ShowDialog();
        }

        // The lists above are fully built before the dialog opens.
        criarTipografica();
    }

    #region Helpers

    /// <summary>
    /// True only when s starts with one of the two fixed prefixes; the empty string passed for a
    /// null selection gives false.
    /// </summary>
    private static bool IsNumerico(string s)
    {
        return (s != null! && s.StartsWith("Di<44>metro")) || (s != null! && s.StartsWith("Posi<73><69>o"));
    }

    /// <summary>
    /// True when c is non-null and its id value is -2005009; a null category or any exception while
    /// reading the id gives false.
    /// </summary>
    private static bool CategoryDeMepHidr(Category c)
    {
        try
        {
            return c != null && ElementIdCompat.ValorId(c.Id) == -2005009L;
        }
        catch
        {
            return false;
        }
    }

    #endregion
}
