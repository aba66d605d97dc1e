/*
 * Builds the "Pavimentos" tab of the materials-list window as a two-column WPF layout. The left
 * card lets the user pick levels from _lstNiveis and group, separate or isolate them. The right
 * card holds a scrollable _previaHost for the elevation preview. The method writes the shared
 * fields _lstNiveis and _previaHost, fills the list from _listaNodes through _AddNodeToList, and
 * wires the pill buttons to handlers defined elsewhere in the class. Isolation is not run inside
 * the click: it is stored on _handler and started by raising _exEvent, and the diagram is drawn by
 * _AtualizarDiagrama only once the grid loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.UI;
using ComprasDoMeuJeito;
using ListaMateriaisCore;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Each call builds a fresh tree and replaces _lstNiveis and _previaHost with new
        /// instances, so references taken from an earlier call stop matching what the other methods
        /// use.
        /// </summary>
        private UIElement _BuildNiveis()
        {
            // Column 0 is fixed at 330 units for the level list; column 1 takes all remaining
            // width for the preview.
            Grid grid = new Grid { Margin = new Thickness(20, 16, 20, 16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(330)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });

            // ---- Coluna esquerda: coluna de Pavimentos ----
            Border cardLeft = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 14, 0)
            };
            // Four rows: header and pill bar size to their content, the list row takes the
            // leftover height (star) so it is the part that scrolls, and the hint stays pinned at
            // the bottom.
            Grid colGrid = new Grid();
            colGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            colGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            colGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            colGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cardLeft.Child = colGrid;

            // The number passed to _HeaderSecao, and below to _PillTool, is an icon glyph code
            // shown beside the label text.
            StackPanel nivelHeader = _HeaderSecao(0xE81E, "Pavimentos");
            nivelHeader.Margin = new Thickness(2, 0, 0, 12);
            Grid.SetRow(nivelHeader, 0);
            colGrid.Children.Add(nivelHeader);

            // Barra de pill-tools de agrupamento
            StackPanel pillRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            Button btnAgrupar = _PillTool(0xE8B3, "Agrupar");
            Button btnDesagrupar = _PillTool(0xE8A9, "Separar");
            Button btnIsolar = _PillTool(0xE740, "Isolar 3D");
            btnAgrupar.Margin = new Thickness(0, 0, 7, 0);
            btnDesagrupar.Margin = new Thickness(0, 0, 7, 0);
            pillRow.Children.Add(btnAgrupar);
            pillRow.Children.Add(btnDesagrupar);
            pillRow.Children.Add(btnIsolar);
            Grid.SetRow(pillRow, 1);
            colGrid.Children.Add(pillRow);

            // Lista de pavimentos (ScrollViewer envolve _lstNiveis)
            _lstNiveis = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                SelectionMode = SelectionMode.Single,
                Padding = new Thickness(0)
            };
            // Turning off horizontal scrolling on the list keeps items at the column width;
            // vertical scrolling comes from the ScrollViewer that wraps it.
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstNiveis, ScrollBarVisibility.Disabled);
            ScrollViewer lstScroll = new ScrollViewer
            {
                Content = _lstNiveis,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(lstScroll, 2);
            // Right after this the list is filled from _listaNodes in their order, each node added
            // with -1 as its second argument.
            colGrid.Children.Add(lstScroll);

            // Preenche a lista com os nives encontrados
            foreach (NivelNode node in _listaNodes)
                _AddNodeToList(node, -1);

            // Dica de uso
            Border hintBorder = new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 12, 0, 0)
            };
            StackPanel hintPanel = new StackPanel { Orientation = Orientation.Horizontal };
            hintPanel.Children.Add(new TextBlock
            {
                Text = char.ConvertFromUtf32(0xE946),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = ArtemisTheme.AccentBrush,
                Margin = new Thickness(0, 1, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            });
            // MaxWidth 250 forces wrapping inside the card. The 330 column, minus a 14 right
            // margin and 32 of horizontal padding, leaves 284 units, which the 13-size icon and
            // its 8 margin share with the text.
            hintPanel.Children.Add(new TextBlock
            {
                Text = "Marque os pavimentos a incluir na lista. A previa ao lado mostra a elevacao do seu projeto.",
                FontSize = 10.5,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 250
            });
            hintBorder.Child = hintPanel;
            Grid.SetRow(hintBorder, 3);
            colGrid.Children.Add(hintBorder);

            // The left card goes into column 0 and the preview card into column 1 of the outer
            // grid.
            Grid.SetColumn(cardLeft, 0);
            grid.Children.Add(cardLeft);

            // ---- Coluna direita: preview da elevacao ----
            Border cardRight = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 16)
            };
            Grid rightGrid = new Grid();
            rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });

            StackPanel previaHeader = new StackPanel { Margin = new Thickness(2, 0, 0, 10) };
            previaHeader.Children.Add(_HeaderSecao(0xE8B9, "Previa da Elevacao"));
            previaHeader.Children.Add(new TextBlock
            {
                Text = "Imagem meramente ilustrativa — nao representa o projeto real.",
                FontSize = 10.5,
                FontStyle = FontStyles.Italic,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(38, 4, 0, 0)
            });
            Grid.SetRow(previaHeader, 0);
            rightGrid.Children.Add(previaHeader);

            // ClipToBounds keeps drawn content inside the host. Top alignment lets the host take
            // its content height so the vertical ScrollViewer can scroll it, and with horizontal
            // scrolling off its width follows the card.
            _previaHost = new Grid { ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
            ScrollViewer previaScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0),
                Content = _previaHost
            };
            Grid.SetRow(previaScroll, 1);
            rightGrid.Children.Add(previaScroll);
            cardRight.Child = rightGrid;
            Grid.SetColumn(cardRight, 1);
            grid.Children.Add(cardRight);

            // ---- Eventos ----
            btnAgrupar.Click += BtnAgrupar_Click;
            btnDesagrupar.Click += BtnDesagrupar_Click;
            // The list is single-select, so Isolar 3D acts on one level. Without a selection it
            // shows an information message and stops there.
            btnIsolar.Click += delegate
            {
                if (_lstNiveis.SelectedItem == null)
                {
                    MessageBox.Show(
                        "Clique em um pavimento na lista antes de clicar em Isolar 3D.",
                        "ArtemisX - Lista de Materiais",
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk
                    );
                    return;
                }

                _lblStatus.Text = "Isolando no 3D...";
                // The Revit work is handed to _handler and runs only when the raised _exEvent is
                // processed. The click returns at once, and the status keeps "Isolando no 3D..."
                // until the action finishes.
                _handler.ActionToExecute = delegate (UIApplication app)
                {
                    // Receives the whole list box rather than one item, plus CATS and the window
                    // dispatcher, so the selection is read when the action runs.
                    CarrinhoBackend.IsolarNoRevit(app, _lstNiveis, CATS, _window.Dispatcher);
                    // Dispatcher.Invoke sets the label on the window's UI thread, whatever thread
                    // the action itself runs on.
                    _window.Dispatcher.Invoke(() => _lblStatus.Text = "Isolamento concluido!");
                };
                _exEvent.Raise();
            };

            // The preview is drawn on Loaded, after the list above has been filled and the tree is
            // in the window. Loaded can fire again if the grid is re-added to a window, and each
            // time the diagram is redrawn.
            grid.Loaded += delegate { _AtualizarDiagrama(); };

            // Returned for the caller to place; nothing here adds it to the window.
            return grid;
        }
    }
}
