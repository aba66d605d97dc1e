/*
 * Builds two modal WPF dialogs that share one layout: a header row, a stretching content area that
 * scrolls, and a footer holding the buttons, all produced by the DlgUI helpers. ParametrosWindow
 * lets the user pick, for each of five pipe-related Revit categories, which parameter to read the
 * name from. It reads stored choices through ParametrosManager.Carregar and writes them back
 * through ParametrosManager.Salvar. ConfigOffsetsWindow edits the top and base offsets of a list
 * of NivelNode levels. When one offset is edited, it rewrites the neighbouring level's offset so
 * the two capture ranges meet without overlapping. It only copies values back into the nodes when
 * the user saves.
 */
namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading.Tasks;
    using global::System.Windows;
    using global::System.Windows.Controls;
    using global::System.Windows.Data;
    using global::System.Windows.Input;
    using global::Artemis.FrontEnd;
    using global::Artemis.FrontEnd.Shared;

    /// <summary>
    /// Dialog that maps each supported category key to a parameter name, or to "Automatico". The
    /// result is persisted by ParametrosManager rather than returned to the caller.
    /// </summary>
    public class ParametrosWindow : global::System.Windows.Window
    {
        /// <summary>
        /// Pairs each category key with its ComboBox so the save handler can read every row's text
        /// back under the right key.
        /// </summary>
        private readonly global::System.Collections.Generic.List<global::System.Tuple<string, global::System.Windows.Controls.ComboBox>> _combos = new global::System.Collections.Generic.List<global::System.Tuple<string, global::System.Windows.Controls.ComboBox>>();
        /// <summary>
        /// parametrosPreCarregados maps a category key to the parameter names offered in that row's
        /// dropdown. A missing key just leaves the dropdown with only "Automatico".
        /// </summary>
        public ParametrosWindow(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<string>> parametrosPreCarregados)
        {
            global::System.Windows.Controls.Grid grid;
            // The chrome grid gets three rows: header (auto), body (star), footer (auto). Each
            // child below is placed with Grid.SetRow to match.
            global::System.Windows.Controls.Grid chrome = DlgUI.MontarChrome(this, 580.0, 460.0);
            chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = global::System.Windows.GridLength.Auto });
            chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star) });
            chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = global::System.Windows.GridLength.Auto });
            global::System.Windows.Controls.Border border = global::Artemis.FrontEnd.Shared.DlgUI.MontarHeader(this, 59628, "Parametros de Nomes", "Defina de onde o Artemis deve puxar o nome ou deixe no modo Automatico", false);
            global::System.Windows.Controls.Grid.SetRow(border, 0);
            chrome.Children.Add(border);
            // The body grid has an auto-height row for the column captions and a star row for the
            // scrolling list of category cards.
            grid = new Grid
            {
                Margin = new Thickness(20.0, 16.0, 20.0, 12.0)
            };
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1.0, GridUnitType.Star)
            });
            global::System.Windows.Controls.Grid grid3 = new global::System.Windows.Controls.Grid
            {
                Margin = new global::System.Windows.Thickness(2.0, 0.0, 12.0, 8.0)
            };
            grid3.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
            {
                Width = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
            });
            grid3.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
            {
                Width = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
            });
            TextBlock textBlock = DlgUI.LabelColuna("Categoria no Revit", null);
            Grid.SetColumn(textBlock, 0);
            grid3.Children.Add(textBlock);
            textBlock = DlgUI.LabelColuna("Parametro de Leitura", "#7355C8");
            Grid.SetColumn(textBlock, 1);
            grid3.Children.Add(textBlock);
            Grid.SetRow(grid3, 0);
            grid.Children.Add(grid3);
            UIElementCollection children = grid.Children;
            StackPanel stackPanel;
            // Vertical scrolling only, so the cards keep the dialog's width and a long list
            // scrolls instead of stretching the window.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            stackPanel = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
            };
            scrollViewer.Content = stackPanel;
            Grid.SetRow(scrollViewer, 1);
            children.Add(scrollViewer);
            Grid.SetRow(grid, 1);
            chrome.Children.Add(grid);
            // Footer with Cancel and "Salvar e Fechar". The out parameters hand back the clickable
            // elements whose Click events are wired after the rows are built.
            Border rodape = global::Artemis.FrontEnd.Shared.DlgUI.Rodape();
            rodape.MinHeight = 60.0;
            StackPanel stackPanel3 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border border3 = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out var btnCancel, 0, 84.0);
            border3.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            stackPanel3.Children.Add(border3);
            Border border4 = global::Artemis.FrontEnd.Shared.DlgUI.BotaoAcao("Salvar e Fechar", global::Artemis.FrontEnd.Shared.DlgUI.TipoBotao.Verde, out var btnOk, 59643, 0.0);
            stackPanel3.Children.Add(border4);
            rodape.Child = stackPanel3;
            Grid.SetRow(rodape, 2);
            chrome.Children.Add(rodape);
            // Saved choices keyed by category, used to pre-fill each ComboBox. A category with no
            // saved entry shows "Automatico".
            global::System.Collections.Generic.Dictionary<string, string> dictionary = global::ComprasDoMeuJeito.ParametrosManager.Carregar();
            // Category keys and their display labels. Enumerating this dictionary decides which
            // rows exist, so a category must be added here to appear in the dialog.
            global::System.Collections.Generic.Dictionary<string, string> dictionary2 = new global::System.Collections.Generic.Dictionary<string, string>
            {
                { "OST_PipeAccessory", "Acessorios de tubos" },
                { "OST_PipeFitting", "Conexoes de tubos" },
                { "OST_GenericModel", "Modelo generico" },
                { "OST_PlumbingFixtures", "Pecas hidrossanitarias" },
                { "OST_PipeCurves", "Tubulacao" }
            };
            // Icon code and badge colour per category, looked up by the same keys as the label
            // table.
            Dictionary<string, global::System.Tuple<int, string>> dictionary3 = new Dictionary<string, global::System.Tuple<int, string>>
            {
                {
                    "OST_PipeAccessory",
                    global::System.Tuple.Create(59663, "#C87820")
                },
                {
                    "OST_PipeFitting",
                    global::System.Tuple.Create(59163, "#1E78C8")
                },
                {
                    "OST_GenericModel",
                    global::System.Tuple.Create(59575, "#28A050")
                },
                {
                    "OST_PlumbingFixtures",
                    global::System.Tuple.Create(59155, "#7355C8")
                },
                {
                    "OST_PipeCurves",
                    global::System.Tuple.Create(59422, "#0891B2")
                }
            };
            // One card per category: a badge and label in the left column, an editable ComboBox in
            // the right.
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> item in dictionary2)
            {
                Border border5 = new Border
                {
                    Background = global::Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                    BorderBrush = global::Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new global::System.Windows.CornerRadius(8.0),
                    Padding = new Thickness(10.0, 9.0, 12.0, 9.0),
                    Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
                };
                Grid grid5 = new Grid();
                grid5.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid5.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                StackPanel stackPanel5 = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Any key without an icon entry falls back to the 59575 icon with the "#7355C8"
                // colour.
                global::System.Tuple<int, string> tuple = (dictionary3.ContainsKey(item.Key) ? dictionary3[item.Key] : global::System.Tuple.Create(59575, "#7355C8"));
                stackPanel5.Children.Add(global::Artemis.FrontEnd.Shared.DlgUI.BadgeIcone(tuple.Item1, tuple.Item2, 26.0));
                UIElementCollection children2 = stackPanel5.Children;
                TextBlock textBlock2 = new TextBlock
                {
                    Text = item.Value,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12.0,
                    Foreground = global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush
                };
                children2.Add(textBlock2);
                Grid.SetColumn(stackPanel5, 0);
                grid5.Children.Add(stackPanel5);
                // IsEditable lets the user type a parameter name that is not in the list. The
                // typed text is what gets saved.
                global::System.Windows.Controls.ComboBox comboBox = new global::System.Windows.Controls.ComboBox
                {
                    IsEditable = true,
                    FontSize = 12.0,
                    Height = 32.0,
                    VerticalAlignment = global::System.Windows.VerticalAlignment.Center,
                    Margin = new global::System.Windows.Thickness(8.0, 0.0, 0.0, 0.0),
                    ToolTip = "Escolha um parametro ou digite o nome exato"
                };
                // "Automatico" is always the first item, before any preloaded names, so the
                // automatic mode can be chosen again after a specific parameter.
                comboBox.Items.Add("Automatico");
                if (parametrosPreCarregados.ContainsKey(item.Key))
                {
                    foreach (string str in parametrosPreCarregados[item.Key])
                        comboBox.Items.Add(str);
                }
                // Setting Text instead of SelectedItem works even when the saved name is not one
                // of the listed items.
                comboBox.Text = ((!dictionary.ContainsKey(item.Key) ? "Automatico" : dictionary[item.Key]));
                Grid.SetColumn(comboBox, 1);
                grid5.Children.Add(comboBox);
                border5.Child = grid5;
                stackPanel.Children.Add(border5);
                // The tuple is recorded only after the ComboBox is in the card, so _combos ends up
                // holding one entry per row in display order.
                _combos.Add(global::System.Tuple.Create(item.Key, comboBox));
            }
            // Cancel closes without calling Salvar, so the stored choices stay as they were.
            btnCancel.Click += delegate
            {
                Close();
            };
            // Builds a fresh dictionary from every row and saves it in one call. Keys are always
            // the five category keys from the label table.
            btnOk.Click += delegate
            {
                var row = new Dictionary<string, string>();
                foreach (Tuple<string, ComboBox> combo in _combos)
                {
                    // Blank or whitespace-only text is stored as "Automatico". Anything else is
                    // trimmed, so " Mark " is saved as "Mark".
                    row[combo.Item1] = (string.IsNullOrWhiteSpace(combo.Item2.Text) ? "Automatico" : combo.Item2.Text.Trim());
                }
                global::ComprasDoMeuJeito.ParametrosManager.Salvar(row);
                // Setting DialogResult to true closes the dialog and reports success to the code
                // that opened it.
                DialogResult = true;
            };
        }
    }

    /// <summary>
    /// Dialog editing per-level top and base offsets in metres. Editing one value snaps the
    /// adjacent level so the ranges stay contiguous. Nodes are changed only on save.
    /// </summary>
    public class ConfigOffsetsWindow : global::System.Windows.Window
	{
		/// <summary>
		/// Holds one level's node, its two text boxes and the level's own Z limits, read once from
		/// the node's Bounds.
		/// </summary>
		private class RowData
		{
			public global::ComprasDoMeuJeito.NivelNode Node;

			public global::System.Windows.Controls.TextBox TxtTopo;

			public global::System.Windows.Controls.TextBox TxtBase;

			/// <summary>
			/// Lowest ZMin of the level, taken from the first Bounds entry. The sync code
			/// multiplies it by 0.3048 (the feet-to-metres factor) so it can be combined with
			/// offsets typed in metres.
			/// </summary>
			public double NativeZMin;

			/// <summary>
			/// Highest ZMax of the level, taken from the last Bounds entry and scaled the same way
			/// before use.
			/// </summary>
			public double NativeZMax;
		}
		/// <summary>
		/// Re-entry guard: while one sync is rewriting a neighbour's text box, another sync call
		/// returns at once.
		/// </summary>
		private bool _isSyncing = false;

		/// <summary>
		/// Rows in the same order as the nodes list. The sync methods rely on this, treating index
		/// i-1 and i+1 as the adjacent levels.
		/// </summary>
		private readonly global::System.Collections.Generic.List<RowData> _rows = new global::System.Collections.Generic.List<RowData>();
		/// <summary>
		/// nodes must be in the order the neighbour logic expects: each row's base meets the top of
		/// the row after it. Every node needs at least one Bounds entry, because First() and Last()
		/// throw on an empty sequence.
		/// </summary>
		public ConfigOffsetsWindow(global::System.Collections.Generic.List<global::ComprasDoMeuJeito.NivelNode> nodes)
		{
			global::System.Windows.Controls.Grid grid;
			// Same three-row chrome as the parameters dialog. Here the body has an extra auto row
			// for the info box under the list.
			global::System.Windows.Controls.Grid chrome = DlgUI.MontarChrome(this, 540.0, 660.0);
			chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = global::System.Windows.GridLength.Auto });
			chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition
			{
				Height = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
			});
			chrome.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = global::System.Windows.GridLength.Auto });
			Border header = DlgUI.MontarHeader(this, 59422, "Configurar Offsets por Pavimento", "Snap Inteligente: limites se auto-ajustam para nao invadir outros niveis", false);
			global::System.Windows.Controls.Grid.SetRow(header, 0);
			chrome.Children.Add(header);
			grid = new global::System.Windows.Controls.Grid
			{
				Margin = new global::System.Windows.Thickness(20.0, 16.0, 20.0, 12.0)
			};
			grid.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition
			{
				Height = global::System.Windows.GridLength.Auto
			});
			grid.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition
			{
				Height = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
			});
			grid.RowDefinitions.Add(new global::System.Windows.Controls.RowDefinition { Height = global::System.Windows.GridLength.Auto });
			// Caption grid: the level name takes the remaining width and the two offset columns
			// are 86 wide.
			global::System.Windows.Controls.Grid grid3 = new global::System.Windows.Controls.Grid
			{
				Margin = new global::System.Windows.Thickness(12.0, 0.0, 12.0, 8.0)
			};
			grid3.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
			});
			grid3.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = new global::System.Windows.GridLength(86.0)
			});
			grid3.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = new global::System.Windows.GridLength(86.0)
			});
			TextBlock child = DlgUI.LabelColuna("Pavimento", null);
			global::System.Windows.Controls.Grid.SetColumn(child, 0);
			grid3.Children.Add(child);
			TextBlock child2 = DlgUI.LabelColuna("Topo (m)", null);
			child2.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Center;
			global::System.Windows.Controls.Grid.SetColumn(child2, 1);
			grid3.Children.Add(child2);
			TextBlock child3 = DlgUI.LabelColuna("Base (m)", null);
			child3.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Center;
			global::System.Windows.Controls.Grid.SetColumn(child3, 2);
			grid3.Children.Add(child3);
			global::System.Windows.Controls.Grid.SetRow(grid3, 0);
			grid.Children.Add(grid3);
			global::System.Windows.Controls.UIElementCollection children = grid.Children;

			ScrollViewer scroll = new ScrollViewer
			{
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			};

			StackPanel stackRows = new StackPanel
			{
				Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
			};

			scroll.Content = stackRows; // Linka o StackPanel no ScrollViewer

			global::System.Windows.Controls.Grid.SetRow(scroll, 1);
			children.Add(scroll);
			// Explanatory box placed in the body's third row, below the scrolling list.
			Border h = DlgUI.CaixaInfo("Sobre os offsets", "Topo e Base deslocam os limites de captura de cada pavimento (em metros). Ao editar um valor, o nivel vizinho se ajusta automaticamente para os intervalos nao se sobreporem.", 59718);
			h.Margin = new global::System.Windows.Thickness(0.0, 10.0, 0.0, 0.0);
			global::System.Windows.Controls.Grid.SetRow(h, 2);
			grid.Children.Add(h);
			global::System.Windows.Controls.Grid.SetRow(grid, 1);
			chrome.Children.Add(grid);
			Border rodape = global::Artemis.FrontEnd.Shared.DlgUI.Rodape();
			rodape.MinHeight = 60.0;
			StackPanel stackPanel = new StackPanel
			{
				Orientation = global::System.Windows.Controls.Orientation.Horizontal,
				HorizontalAlignment = global::System.Windows.HorizontalAlignment.Right,
				VerticalAlignment = global::System.Windows.VerticalAlignment.Center
			};
			// Cancel sets DialogResult to false. Any edits stay only in the text boxes and never
			// reach the nodes.
			Border border2 = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out var btnCancel, 0, 84.0);
			border2.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
			stackPanel.Children.Add(border2);
			Border border3 = global::Artemis.FrontEnd.Shared.DlgUI.BotaoAcao("Salvar Limites", global::Artemis.FrontEnd.Shared.DlgUI.TipoBotao.Verde, out var save, 59643, 0.0);
			stackPanel.Children.Add(border3);
			rodape.Child = stackPanel;
			global::System.Windows.Controls.Grid.SetRow(rodape, 2);
			chrome.Children.Add(rodape);
			// Builds one card per node, with a badge, the name (trimmed with an ellipsis) and two
			// 78-wide text boxes for Topo and Base.
			for (int j = 0; j < nodes.Count; j++)
			{
				global::ComprasDoMeuJeito.NivelNode node = nodes[j];
				Border border4 = new Border
				{
					Background = global::Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
					BorderBrush = global::Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
					BorderThickness = new Thickness(1.0),
					CornerRadius = new global::System.Windows.CornerRadius(8.0),
					Padding = new Thickness(10.0, 8.0, 10.0, 8.0),
					Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
				};
				Grid grid5 = new Grid();
				grid5.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});
				grid5.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(1.0, GridUnitType.Star)
				});
				grid5.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(78.0)
				});
				grid5.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(78.0)
				});
				Border element2 = global::Artemis.FrontEnd.Shared.DlgUI.BadgeIcone(59422, "#7355C8", 24.0);
				Grid.SetColumn(element2, 0);
				grid5.Children.Add(element2);
				TextBlock textBlock = new TextBlock
				{
					Text = node.Name,
					VerticalAlignment = VerticalAlignment.Center,
					FontSize = 12.0,
					Foreground = global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
					TextTrimming = TextTrimming.CharacterEllipsis
				};
				Grid.SetColumn(textBlock, 1);
				grid5.Children.Add(textBlock);
				// Shown with two decimals in the current culture, which may use a comma. Every
				// parse below swaps ',' for '.' before parsing invariantly, so both forms read
				// back the same.
				global::System.Windows.Controls.TextBox textBox = new global::System.Windows.Controls.TextBox
				{
					Text = node.OffsetTopo.ToString("F2"),
					TextAlignment = global::System.Windows.TextAlignment.Center,
					Height = 30.0,
					VerticalContentAlignment = global::System.Windows.VerticalAlignment.Center,
					Margin = new global::System.Windows.Thickness(5.0, 0.0, 5.0, 0.0)
				};
				Grid.SetColumn(textBox, 2);
				grid5.Children.Add(textBox);
				global::System.Windows.Controls.TextBox textBox2 = new global::System.Windows.Controls.TextBox
				{
					Text = node.OffsetBase.ToString("F2"),
					TextAlignment = global::System.Windows.TextAlignment.Center,
					Height = 30.0,
					VerticalContentAlignment = global::System.Windows.VerticalAlignment.Center,
					Margin = new global::System.Windows.Thickness(0.0, 0.0, 0.0, 0.0)
				};
				Grid.SetColumn(textBox2, 3);
				grid5.Children.Add(textBox2);
				border4.Child = grid5;
				global::System.Windows.Controls.UIElementCollection children2 = stackRows.Children;
				children2.Add(border4);
				// Copies the loop counter. In a for loop every lambda would capture the same j and
				// see its final value after the loop ends.
				int index = j;
				// NativeZMin and NativeZMax are captured once here, so later edits to the offsets
				// never shift the base values the sync arithmetic starts from.
				RowData item = new RowData
				{
					Node = node,
					TxtTopo = textBox,
					TxtBase = textBox2,
					NativeZMin = node.Bounds.First().ZMin,
					NativeZMax = node.Bounds.Last().ZMax
				};
				_rows.Add(item);
				// A top edit is applied when the box loses focus or when Enter is pressed. Either
				// path recomputes the base of the row above.
				textBox.LostFocus += delegate
				{
					SincronizarPeloTopo(index);
				};
				textBox.KeyDown += delegate(object s, KeyEventArgs e)
				{
					if (e.Key == Key.Return)
					{
						SincronizarPeloTopo(index);
					}
				};
				// A base edit is applied the same two ways and recomputes the top of the row
				// below.
				textBox2.LostFocus += delegate
				{
					SincronizarPelaBase(index);
				};
				textBox2.KeyDown += delegate(object s, KeyEventArgs e)
				{
					if (e.Key == Key.Return)
					{
						SincronizarPelaBase(index);
					}
				};
			}
			btnCancel.Click += delegate
			{
				DialogResult = false;
			};
			// Parses each box with the same comma-to-dot rule. A value that fails to parse leaves
			// that node's offset unchanged instead of blocking the save.
			save.Click += delegate
			{
				foreach (RowData row in _rows)
				{
					if (double.TryParse(row.TxtTopo.Text.Replace(',', '.'), global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var result))
					{
						row.Node.OffsetTopo = result;
					}
					if (double.TryParse(row.TxtBase.Text.Replace(',', '.'), global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var result2))
					{
						row.Node.OffsetBase = result2;
					}
				}
				// Returns true only after every parseable offset has been written into its node.
				DialogResult = true;
			};
		}

		/// <summary>
		/// After row i's top offset changes, sets row i-1's base so its lower limit (NativeZMin
		/// plus base) equals row i's upper limit (NativeZMax plus top), both in metres.
		/// </summary>
		private void SincronizarPeloTopo(int i)
		{
			// Row 0 has no row before it to adjust. A call made while another sync is running is
			// ignored.
			if (_isSyncing || i <= 0)
			{
				return;
			}
			_isSyncing = true;
			try
			{
				// Text that does not parse changes nothing, and the neighbour keeps its current
				// value.
				if (double.TryParse(_rows[i].TxtTopo.Text.Replace(',', '.'), global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var result))
				{
					// Example: NativeZMax 20 ft gives 6.096 m. With a top offset of 0.30, the new
					// boundary is 6.396 m.
					double num = _rows[i].NativeZMax * 0.3048 + result;
					double num2 = _rows[i - 1].NativeZMin * 0.3048;
					// Continuing the example, with the row above at NativeZMin 22 ft (6.7056 m),
					// its base becomes 6.396 - 6.7056 = -0.3096, shown as "-0.31".
					_rows[i - 1].TxtBase.Text = (num - num2).ToString("F2");
				}
			}
			finally
			{
				// Cleared in finally, so a thrown exception cannot leave every later sync call
				// blocked.
				_isSyncing = false;
			}
		}

		/// <summary>
		/// Mirror of SincronizarPeloTopo: after row i's base changes, sets row i+1's top so its
		/// upper limit equals row i's lower limit.
		/// </summary>
		private void SincronizarPelaBase(int i)
		{
			// The last row has no row after it to adjust. A call made while another sync is
			// running is ignored.
			if (_isSyncing || i >= _rows.Count - 1)
			{
				return;
			}
			_isSyncing = true;
			try
			{
				if (double.TryParse(_rows[i].TxtBase.Text.Replace(',', '.'), global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out var result))
				{
					// Example: NativeZMin 10 ft gives 3.048 m. With a base offset of -0.20, the
					// boundary is 2.848 m.
					double num = _rows[i].NativeZMin * 0.3048 + result;
					double num2 = _rows[i + 1].NativeZMax * 0.3048;
					// Continuing the example, with the next row at NativeZMax 9 ft (2.7432 m), its
					// top becomes 2.848 - 2.7432 = 0.1048, shown as "0.10".
					_rows[i + 1].TxtTopo.Text = (num - num2).ToString("F2");
				}
			}
			finally
			{
				_isSyncing = false;
			}
		}
	}
}
