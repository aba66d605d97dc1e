/*
 * Draws a scaled preview of the selected group's sheet, with its margin box and the layout
 * template's regions, on a canvas. Clicking a region cycles which group item is assigned to it,
 * and the preview is then redrawn. The same class part builds the editor panel for sheet size,
 * orientation, dimensions, margins and the carimbo toggle. Numeric fields commit on LostFocus
 * through _CampoMmStack, whose callbacks write into _editingTemplate and refresh the editor
 * canvas. Nothing is written while _editingTemplate is null or _suppressFolhaEvents is set.
 */
#pragma warning disable CS0219
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CriarPranchasEngine;
using static Autodesk.Revit.DB.ElementIdCompat;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        #region Layout Preview
        private void _DrawLayoutPreview()
        {
            if (_previewCanvas == null) return;
            // The canvas is rebuilt from scratch on every call, so each redraw (including the one
            // after a region click) starts from an empty canvas.
            _previewCanvas.Children.Clear();

            // An out-of-range index, including the -1 used when nothing is picked, shows a hint
            // instead of a sheet.
            if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count)
            {
                _previewCanvas.Children.Add(new TextBlock
                {
                    Text = "Selecione um grupo a esquerda.",
                    FontSize = 12, Foreground = _Brush("#999999"), FontFamily = new FontFamily("Segoe UI"),
                    Margin = new Thickness(20, 20, 0, 0)
                });
                return;
            }

            var group = _groups[_selectedGroupForPreview];
            var template = _layoutManager.GetTemplate(group.LayoutTemplateId);
            var sizes = SheetSize.GetStandardSizes();
            // An unknown or unset sheet size name falls back to the first standard size rather
            // than failing.
            var size = sizes.FirstOrDefault(s => s.Name == group.SheetSizeName) ?? sizes[0];

            double canvasW = _previewCanvas.Width;
            double canvasH = _previewCanvas.Height;
            double pad = 20;
            double scaleX = (canvasW - pad * 2) / size.WidthMm;
            double scaleY = (canvasH - pad * 2) / size.HeightMm;
            // A single uniform scale keeps the paper's aspect ratio. For a 400x300 canvas and a
            // 420x297 mm sheet, scaleX = 360/420 ≈ 0.857 and scaleY = 260/297 ≈ 0.875, so 0.857 is
            // used and the paper is drawn 360 wide by about 254.6 tall.
            double scale = Math.Min(scaleX, scaleY);

            double paperW = size.WidthMm * scale;
            double paperH = size.HeightMm * scale;
            // Centers the paper. With the numbers above, paperX = 20 and paperY ≈ 22.7.
            double paperX = (canvasW - paperW) / 2;
            double paperY = (canvasH - paperH) / 2;

            var paper = new System.Windows.Shapes.Rectangle
            {
                Width = paperW, Height = paperH,
                Fill = Brushes.White,
                Stroke = _Brush("#333333"), StrokeThickness = 1.5
            };
            Canvas.SetLeft(paper, paperX);
            Canvas.SetTop(paper, paperY);
            _previewCanvas.Children.Add(paper);

            // The variable my holds the right margin here, and the top margin is in my2; the
            // dashed box below subtracts mx and my from the width and my2 and mb from the height.
            double mx = size.MarginLeft * scale, my = size.MarginRight * scale;
            double my2 = size.MarginTop * scale, mb = size.MarginBottom * scale;
            var marginRect = new System.Windows.Shapes.Rectangle
            {
                Width = paperW - mx - my, Height = paperH - my2 - mb,
                Fill = Brushes.Transparent, Stroke = _Brush("#C0C8DC"), StrokeThickness = 0.5,
                StrokeDashArray = new DoubleCollection { 4, 2 }
            };
            Canvas.SetLeft(marginRect, paperX + mx);
            Canvas.SetTop(marginRect, paperY + my2);
            _previewCanvas.Children.Add(marginRect);

            var sizeLabel = new TextBlock
            {
                Text = $"{size.Name} ({size.WidthMm}x{size.HeightMm}mm)",
                FontSize = 9, Foreground = _Brush("#999999"), FontFamily = new FontFamily("Segoe UI")
            };
            Canvas.SetLeft(sizeLabel, paperX);
            // Places the size caption 4 px below the paper's bottom edge.
            Canvas.SetTop(sizeLabel, paperY + paperH + 4);
            _previewCanvas.Children.Add(sizeLabel);

            // Without a template only the paper, margins and caption are drawn.
            if (template != null)
            {
                int idx = 0;
                foreach (var region in template.Regions)
                {
                    double rx = paperX + mx + size.UsableWidth * region.XPercent / 100 * scale;
                    // YPercent is measured from the bottom of the usable area, while canvas Y
                    // grows downward, so the top edge is flipped. A region with YPercent 0 and
                    // HeightPercent 20 starts 80% down the usable height and sits on the bottom
                    // margin.
                    double ry = paperY + my2 + size.UsableHeight * (100 - region.YPercent - region.HeightPercent) / 100 * scale;
                    double rw = size.UsableWidth * region.WidthPercent / 100 * scale;
                    double rh = size.UsableHeight * region.HeightPercent / 100 * scale;

                    var regionColor = (Color)ColorConverter.ConvertFromString(LayoutManager.GetRegionTypeColor(region.RegionType));
                    var regionRect = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Max(rw, 1), Height = Math.Max(rh, 1),
                        Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, regionColor.R, regionColor.G, regionColor.B)),
                        Stroke = new SolidColorBrush(regionColor), StrokeThickness = 1.5,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    Canvas.SetLeft(regionRect, rx);
                    Canvas.SetTop(regionRect, ry);
                    _previewCanvas.Children.Add(regionRect);

                    string assignedName = "";
                    long assignedId;
                    // RegionAssignments maps a region id to an item's numeric id. The assigned
                    // item's name is appended on a second line only if that id still matches an
                    // item in the group.
                    if (group.RegionAssignments.TryGetValue(region.Id, out assignedId))
                    {
                        var assigned = group.Items.FirstOrDefault(it => it.Id.ValorId() == assignedId);
                        if (assigned != null) assignedName = "\n-> " + assigned.Name;
                    }

                    var label = new TextBlock
                    {
                        Text = region.Name + assignedName,
                        FontSize = rw > 80 ? 9 : 7, Foreground = new SolidColorBrush(regionColor), FontWeight = FontWeights.SemiBold,
                        FontFamily = new FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap,
                        Width = Math.Max(rw - 6, 1), TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Canvas.SetLeft(label, rx + 3);
                    Canvas.SetTop(label, ry + 3);
                    _previewCanvas.Children.Add(label);

                    // Copies the id so each click handler keeps the id of its own region.
                    var capturedRegionId = region.Id;
                    regionRect.MouseLeftButtonDown += (s, e) =>
                    {
                        // Marking the event handled stops the click from also reaching the canvas
                        // and its ancestors.
                        e.Handled = true;
                        _AssignItemToRegion(capturedRegionId);
                    };

                    idx++;
                }
            }
        }

        /// <summary>
        /// Each call moves the region to the next candidate item, then to unassigned, then back to
        /// the first candidate, and redraws the preview.
        /// </summary>
        private void _AssignItemToRegion(string regionId)
        {
            if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count) return;
            var group = _groups[_selectedGroupForPreview];

            // -1 stands for "no item assigned" to this region.
            var currentAssigned = group.RegionAssignments.ContainsKey(regionId) ? group.RegionAssignments[regionId] : -1L;
            // Candidates are items not assigned to any region plus the item this region already
            // holds, so one item is never assigned to two regions through this path.
            var availableItems = group.Items.Where(it =>
                !group.RegionAssignments.ContainsValue(it.Id.ValorId()) || it.Id.ValorId() == currentAssigned).ToList();

            if (availableItems.Count == 0)
            {
                // With no candidates the region is simply cleared.
                group.RegionAssignments.Remove(regionId);
            }
            else
            {
                int currentIdx = availableItems.FindIndex(it => it.Id.ValorId() == currentAssigned);
                // The modulus is Count + 1 so the cycle includes one "unassigned" step. With 3
                // candidates and none assigned, currentIdx is -1 and successive clicks give 0, 1,
                // 2, then 3, which clears the assignment.
                int nextIdx = (currentIdx + 1) % (availableItems.Count + 1);

                if (nextIdx >= availableItems.Count)
                    group.RegionAssignments.Remove(regionId);
                else
                    group.RegionAssignments[regionId] = availableItems[nextIdx].Id.ValorId();
            }

            _DrawLayoutPreview();
        }
        #endregion

        #region Configuração Folha / Carimbo
        /// <summary>
        /// Returns a three-row grid: template name, sheet size/orientation/dimensions, and margins
        /// with the carimbo button. The TextBox, ComboBox and Button fields created here are the
        /// ones the other handlers read and update later.
        /// </summary>
        private Grid _BuildEditorConfigPanel()
        {
            var container = new Grid();
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── LINHA 0: Template Name ──
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            nameRow.Children.Add(new TextBlock
            {
                Text = "Nome:", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = _Brush("#1E3A6A"), FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            _txtTemplateName = new TextBox
            {
                Width = 240, Height = 26, FontSize = 11, FontFamily = new FontFamily("Segoe UI"),
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = _Brush("#C0C8DC"), Padding = new Thickness(6, 0, 6, 0)
            };
            nameRow.Children.Add(_txtTemplateName);
            Grid.SetRow(nameRow, 0);
            container.Children.Add(nameRow);

            // ── LINHA 1: Folha ──
            var folhaCard = new Border
            {
                BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                Background = Brushes.Transparent, Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 0, 2)
            };
            var folhaRow = new StackPanel { Orientation = Orientation.Horizontal };

            folhaRow.Children.Add(new TextBlock
            {
                Text = "Tamanho:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = _Brush("#1E3A6A"), FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });

            // Dropdown de tamanho padrão
            _cmbEditorSheetSize = new ComboBox
            {
                Height = 26, FontSize = 11, FontFamily = new FontFamily("Segoe UI"),
                Width = 170, Margin = new Thickness(0, 0, 14, 0)
            };
            // Each item's Tag holds the size name, and a final "Custom" entry stands for manually
            // typed dimensions.
            foreach (var s in SheetSize.GetStandardSizes())
                _cmbEditorSheetSize.Items.Add(new ComboBoxItem { Content = s.ToString(), Tag = s.Name });
            _cmbEditorSheetSize.Items.Add(new ComboBoxItem { Content = "Custom (manual)", Tag = "Custom" });
            // The panel starts with the second list entry selected; the handler is attached after
            // this, so the initial selection does not call _OnFolhaTamanhoChanged.
            _cmbEditorSheetSize.SelectedIndex = 1;
            _cmbEditorSheetSize.SelectionChanged += (s, e) => _OnFolhaTamanhoChanged();
            folhaRow.Children.Add(_cmbEditorSheetSize);

            folhaRow.Children.Add(new TextBlock
            {
                Text = "Sentido:", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = _Brush("#1E3A6A"), FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            _btnSentidoRetrato = _BotaoToggleSentido("Retrato", false);
            _btnSentidoRetrato.Click += (s, e) => _SetOrientacao("Retrato");
            folhaRow.Children.Add(_btnSentidoRetrato);

            // Paisagem starts in the active style and Retrato in the inactive one.
            // _UpdateSentidoToggleVisual recomputes both from the template.
            _btnSentidoPaisagem = _BotaoToggleSentido("Paisagem", true);
            _btnSentidoPaisagem.Click += (s, e) => _SetOrientacao("Paisagem");
            // The right margin of 14 separates the orientation pair from the dimensions group.
            _btnSentidoPaisagem.Margin = new Thickness(2, 0, 14, 0);
            folhaRow.Children.Add(_btnSentidoPaisagem);

            folhaRow.Children.Add(new TextBlock
            {
                Text = "Dimensoes (mm):", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = _Brush("#1E3A6A"), FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });

            var folhaLargCampo = _CampoMmStack("L", 70, out _txtFolhaLargura, v =>
            {
                if (_editingTemplate == null) return;
                _editingTemplate.LarguraMm = v;
                // Typing a width marks the sheet as Custom before _SyncSheetSizeCombo runs, so
                // that call sees the new name and the canvas redraw uses the edited width.
                _editingTemplate.SheetSizeName = "Custom";
                _SyncSheetSizeCombo();
                _RefreshEditorCanvas();
            });
            folhaRow.Children.Add(folhaLargCampo);
            folhaRow.Children.Add(new TextBlock
            {
                Text = "x", FontSize = 12, Foreground = _Brush("#8899AA"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 12, 2, 0)
            });

            var folhaAltCampo = _CampoMmStack("A", 70, out _txtFolhaAltura, v =>
            {
                if (_editingTemplate == null) return;
                _editingTemplate.AlturaMm = v;
                // Same as width: a manual height turns the sheet into a Custom size before the
                // combo is synced and the canvas refreshed.
                _editingTemplate.SheetSizeName = "Custom";
                _SyncSheetSizeCombo();
                _RefreshEditorCanvas();
            });
            folhaRow.Children.Add(folhaAltCampo);

            folhaCard.Child = folhaRow;
            Grid.SetRow(folhaCard, 1);
            container.Children.Add(folhaCard);

            // ── LINHA 2: Margens e Carimbo ──
            var margensCard = new Border
            {
                BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                Background = Brushes.Transparent, Padding = new Thickness(0, 4, 0, 4)
            };
            var margensRow = new StackPanel { Orientation = Orientation.Horizontal };
            margensRow.Children.Add(new TextBlock
            {
                Text = "Margens (mm):", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = _Brush("#1E3A6A"), FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            });
            // Each margin callback writes one side of _editingTemplate and redraws the editor
            // canvas. The callbacks do nothing when no template is being edited.
            margensRow.Children.Add(_CampoMmStack("Sup", 52, out _txtMargemSup, v => { if (_editingTemplate != null) { _editingTemplate.MargemSup = v; _RefreshEditorCanvas(); } }));
            margensRow.Children.Add(_CampoMmStack("Inf", 52, out _txtMargemInf, v => { if (_editingTemplate != null) { _editingTemplate.MargemInf = v; _RefreshEditorCanvas(); } }));
            margensRow.Children.Add(_CampoMmStack("Esq", 52, out _txtMargemEsq, v => { if (_editingTemplate != null) { _editingTemplate.MargemEsq = v; _RefreshEditorCanvas(); } }));
            var margDir = _CampoMmStack("Dir", 52, out _txtMargemDir, v => { if (_editingTemplate != null) { _editingTemplate.MargemDir = v; _RefreshEditorCanvas(); } });
            // Only the last margin field gets extra right spacing, to separate it from the carimbo
            // button.
            margDir.Margin = new Thickness(0, 0, 14, 0);
            margensRow.Children.Add(margDir);

            _btnCarimboToggle = new Button
            {
                Content = "🗋  Adicionar Carimbo", Height = 28, MinWidth = 170, FontSize = 11,
                FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI"),
                Foreground = _Brush("#1464BE"), Background = Brushes.White, BorderBrush = _Brush("#1464BE"),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Padding = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            _btnCarimboToggle.Template = _FlatButtonTemplate();
            _btnCarimboToggle.Click += (s, e) => _ToggleCarimbo();
            margensRow.Children.Add(_btnCarimboToggle);

            margensCard.Child = margensRow;
            Grid.SetRow(margensCard, 2);
            container.Children.Add(margensCard);

            return container;
        }

        #endregion

        #region Botao Toggle de Sentido
        /// <summary>
        /// The ativo flag picks the filled blue style (white text) or the gray inactive style. Both
        /// buttons share the flat template so these brushes show as they are set.
        /// </summary>
        private Button _BotaoToggleSentido(string texto, bool ativo)
        {
            var btn = new Button
            {
                Content = texto, Height = 28, Width = 86, FontSize = 11,
                FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI"),
                Foreground = ativo ? Brushes.White : _Brush("#1E3A6A"),
                Background = ativo ? _Brush("#1464BE") : _Brush("#F3F4F6"),
                BorderBrush = ativo ? _Brush("#1464BE") : _Brush("#D1D5DB"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 0)
            };
            btn.Template = _FlatButtonTemplate();
            return btn;
        }

        private void _UpdateSentidoToggleVisual()
        {
            // When no template is loaded, retrato is false, so Paisagem is shown as the active
            // button.
            bool retrato = _editingTemplate != null && _editingTemplate.Orientacao == "Retrato";
            if (_btnSentidoRetrato != null)
            {
                // The two buttons always get opposite styles; background, border and text colors
                // are all switched together.
                _btnSentidoRetrato.BorderBrush = retrato ? _Brush("#1464BE") : _Brush("#D1D5DB");
                if (!retrato) _btnSentidoRetrato.Background = _Brush("#F3F4F6");
                _btnSentidoRetrato.Foreground = retrato ? Brushes.White : _Brush("#1E3A6A");
                if (retrato) _btnSentidoRetrato.Background = _Brush("#1464BE");
            }
            if (_btnSentidoPaisagem != null)
            {
                _btnSentidoPaisagem.BorderBrush = !retrato ? _Brush("#1464BE") : _Brush("#D1D5DB");
                if (retrato) _btnSentidoPaisagem.Background = _Brush("#F3F4F6");
                _btnSentidoPaisagem.Foreground = !retrato ? Brushes.White : _Brush("#1E3A6A");
                if (!retrato) _btnSentidoPaisagem.Background = _Brush("#1464BE");
            }
        }
        #endregion

        #region Campo MM StackPanel
        /// <summary>
        /// Builds a small caption above a numeric TextBox and returns the box through txtOut so the
        /// caller can store it in a field. The value is committed only when the box loses focus,
        /// not on every keystroke.
        /// </summary>
        private StackPanel _CampoMmStack(string label, double width, out TextBox txtOut, Action<double> onChanged)
        {
            var sp = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };

            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 9, Foreground = _Brush("#8899AA"),
                FontFamily = new FontFamily("Segoe UI"), Margin = new Thickness(0, 0, 0, 1)
            });

            var txt = new TextBox
            {
                Width = width, Height = 22, FontSize = 11, FontFamily = new FontFamily("Segoe UI"),
                BorderBrush = _Brush("#C0C8DC"), Padding = new Thickness(4, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center
            };

            txt.LostFocus += (s, e) =>
            {
                // While _suppressFolhaEvents is set, leaving the field does not commit anything.
                if (_suppressFolhaEvents) return;
                // A comma is turned into a dot and the text is parsed with the invariant culture,
                // so both "12,5" and "12.5" give 12.5. Text that still fails to parse, such as
                // "1,234.5" which becomes "1.234.5", is ignored and onChanged is not called.
                if (double.TryParse(txt.Text.Replace(",", "."), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double val))
                {
                    // Negative values are clamped to 0 before the callback sees them, so "-5" is
                    // committed as 0. The box itself still shows the typed text.
                    val = Math.Max(0, val);
                    onChanged(val);
                }
            };

            sp.Children.Add(txt);
            txtOut = txt;
            return sp;
        }
        #endregion
    }
}
