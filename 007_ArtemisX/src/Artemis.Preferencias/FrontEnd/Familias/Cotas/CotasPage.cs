/*
 * Builds a three-column WPF page for a Revit add-in: it lists the document's dimension types
 * grouped by style type, draws an approximate sample dimension for the chosen type, and shows
 * toggle cards for automatic dimensioning options. The constructor runs _Build first and then
 * _ColetarFamilias, because collection fills the list box and info label that _Build creates.
 * Selecting the first type during collection raises SelectionChanged, which goes to
 * _OnFamiliaSelecionada. That handler stores the choice in FamiliaSelecionada and _famPreview and
 * then calls _DesenharPreview. The preview is also redrawn on every canvas resize, reading text
 * size, font, bold, italic, pen, category colour and arrowhead from the Revit type, and each
 * failed read keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using WBorder = System.Windows.Controls.Border;
using WButton = System.Windows.Controls.Button;
using WCheckBox = System.Windows.Controls.CheckBox;
using WColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WGrid = System.Windows.Controls.Grid;
using WListBox = System.Windows.Controls.ListBox;
using WListBoxItem = System.Windows.Controls.ListBoxItem;
using WPanel = System.Windows.Controls.StackPanel;
using WRowDefinition = System.Windows.Controls.RowDefinition;
using WScrollViewer = System.Windows.Controls.ScrollViewer;
using WTextBlock = System.Windows.Controls.TextBlock;
using WWindow = System.Windows.Window;
using WFrameworkElement = System.Windows.FrameworkElement;
using WButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace Artemis.FrontEnd.Familias.Cotas
{
    /// <summary>
    /// Pagina de Familias de Cota do Artemis.
    /// Expoe FamiliaSelecionada e TiposPorDisciplina.
    /// </summary>
    public class CotasPage : ITagPage
    {
        /// <summary>
        /// Revit document that is queried when collecting the dimension types and again on every
        /// redraw to re-fetch the selected type by id.
        /// </summary>
        private readonly Document        _doc;
        private readonly WWindow         _window;
        /// <summary>
        /// Created in the constructor before _Build adds the three columns; GetContent hands out
        /// this same instance.
        /// </summary>
        private readonly WGrid           _root;
        /// <summary>
        /// Holds two kinds of items: non-selectable group headers whose Tag is null, and type items
        /// whose Tag is a _CotaFamiliaInfo.
        /// </summary>
        private WListBox                 _lstFamilias;
        private WTextBlock               _lblInfo;
        /// <summary>
        /// Must be assigned before the _AddOpcao calls in _Build, since every card appends itself
        /// to this panel.
        /// </summary>
        private WPanel                   _configPanel;
        private WBorder                  _previewBox;
        /// <summary>
        /// Cleared and redrawn from scratch on each resize and each selection of a type.
        /// </summary>
        private System.Windows.Controls.Canvas _previewCanvas;
        private WTextBlock               _previewTitulo;
        private WTextBlock               _previewSubtitulo;
        /// <summary>
        /// Each of these is a collapsed checkbox returned by _AddOpcao; it starts checked and is
        /// flipped by its toggle switch or by a click on its card.
        /// </summary>
        private WCheckBox                _chkHorizontal;
        private WCheckBox                _chkVertical;
        private WCheckBox                _chkConexoes;
        private WCheckBox                _chkPecas;
        /// <summary>
        /// Last selected type; stays null until a type item is selected, and while null
        /// _DesenharPreview draws with its defaults.
        /// </summary>
        private _CotaFamiliaInfo         _famPreview;

        /// <summary>
        /// Name of the last selected dimension type; stays null when the document has no dimension
        /// types, because nothing is then selected.
        /// </summary>
        public string FamiliaSelecionada { get; private set; }

        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        /// <summary>
        /// Snapshot of a DimensionType taken at collection time: its name for display, its id so
        /// the preview can re-fetch the element, and its style type enum as text.
        /// </summary>
        private class _CotaFamiliaInfo
        {
            public string       Nome;
            public ElementId    Id;
            public string       StyleType;   // DimensionStyleType
        }

        /// <summary>
        /// One entry per listed type, in list order; rebuilt on each _ColetarFamilias call, and its
        /// count feeds the info label.
        /// </summary>
        private List<_CotaFamiliaInfo> _familias = new List<_CotaFamiliaInfo>();

        /// <summary>
        /// The order matters: _ColetarFamilias writes into controls that _Build creates and may
        /// select an item, which triggers a preview draw.
        /// </summary>
        public CotasPage(Document doc, WWindow window)
        {
            _doc    = doc;
            _window = window;
            _root   = new WGrid();
            _Build();
            _ColetarFamilias();
        }

        /// <summary>
        /// Returns the root grid built in the constructor; repeated calls give back the same
        /// instance.
        /// </summary>
        public System.Windows.UIElement GetContent() => _root;

        /// <summary>
        /// Lays out three columns: a fixed 280 list column, a fixed 320 preview column, and a star
        /// column that takes the remaining width for configuration.
        /// </summary>
        private void _Build()
        {
            _root.ColumnDefinitions.Add(
                new WColumnDefinition { Width = new System.Windows.GridLength(280) }); // lista
            _root.ColumnDefinitions.Add(
                new WColumnDefinition { Width = new System.Windows.GridLength(320) }); // preview
            _root.ColumnDefinitions.Add(
                new WColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // config

            // === COL 0: Lista de famílias ===
            var borderEsq = new WBorder
            {
                Background  = ArtemisTheme.TabBarFundoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 0)
            };

            // Title, subtitle and info rows size to their content, while the star row gives the
            // list all the leftover height.
            var gridEsq = new WGrid { Margin = new System.Windows.Thickness(14) };
            gridEsq.RowDefinitions.Add(new WRowDefinition { Height = System.Windows.GridLength.Auto });  // título
            gridEsq.RowDefinitions.Add(new WRowDefinition { Height = System.Windows.GridLength.Auto });  // subtítulo
            gridEsq.RowDefinitions.Add(new WRowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // lista
            gridEsq.RowDefinitions.Add(new WRowDefinition { Height = System.Windows.GridLength.Auto });  // info

            var lblTitulo = new WTextBlock
            {
                Text       = "Famílias de Cota",
                FontSize   = 13, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 4)
            };
            System.Windows.Controls.Grid.SetRow(lblTitulo, 0);
            gridEsq.Children.Add(lblTitulo);

            var lblSubtitulo = new WTextBlock
            {
                Text       = "Selecione a família de cota a utilizar.",
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 12)
            };
            System.Windows.Controls.Grid.SetRow(lblSubtitulo, 1);
            gridEsq.Children.Add(lblSubtitulo);

            _lstFamilias = new WListBox
            {
                MinHeight       = 200,
                Background      = ArtemisTheme.InputFundoBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Margin          = new System.Windows.Thickness(0, 0, 0, 10),
                Foreground      = ArtemisTheme.InputTextoBrush
            };
            System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(_lstFamilias, System.Windows.Controls.ScrollBarVisibility.Auto);
            // With horizontal scrolling disabled, items are sized to the column width instead of
            // growing sideways.
            System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_lstFamilias, System.Windows.Controls.ScrollBarVisibility.Disabled);
            // The event arguments are ignored; the handler reads SelectedItem itself, so header
            // rows and cleared selections are filtered there.
            _lstFamilias.SelectionChanged += (s, e) => _OnFamiliaSelecionada();
            System.Windows.Controls.Grid.SetRow(_lstFamilias, 2);
            gridEsq.Children.Add(_lstFamilias);

            _lblInfo = new WTextBlock
            {
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 6)
            };
            System.Windows.Controls.Grid.SetRow(_lblInfo, 3);
            gridEsq.Children.Add(_lblInfo);

            borderEsq.Child = gridEsq;
            System.Windows.Controls.Grid.SetColumn(borderEsq, 0);
            _root.Children.Add(borderEsq);

            // === COL 1: Preview ===
            var borderPreview = new WBorder
            {
                Background  = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 0)
            };

            var pnlPreview = new WPanel { Margin = new System.Windows.Thickness(14) };

            pnlPreview.Children.Add(new WTextBlock
            {
                Text       = "Preview da Cota",
                FontSize   = 13, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 4)
            });

            pnlPreview.Children.Add(new WTextBlock
            {
                Text       = "Amostra visual da família selecionada.",
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 12)
            });

            // Shows a placeholder until _OnFamiliaSelecionada replaces it with the selected type's
            // name.
            _previewTitulo = new WTextBlock
            {
                Text       = "(nenhuma família)",
                FontSize   = 12, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin     = new System.Windows.Thickness(0, 0, 0, 2)
            };
            pnlPreview.Children.Add(_previewTitulo);

            _previewSubtitulo = new WTextBlock
            {
                Text       = "",
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 10)
            };
            pnlPreview.Children.Add(_previewSubtitulo);

            // Fixed height 180 with 1 border and 10 padding on each side leaves the canvas about
            // 158 tall.
            _previewBox = new WBorder
            {
                Background  = System.Windows.Media.Brushes.White,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Height = 180,
                Padding = new System.Windows.Thickness(10)
            };

            // ClipToBounds keeps shapes and text that overrun the canvas from painting over the
            // neighbouring columns.
            _previewCanvas = new System.Windows.Controls.Canvas
            {
                ClipToBounds = true
            };
            _previewBox.Child = _previewCanvas;

            // Before layout the canvas has zero size, so the draw triggered during construction
            // returns early; this resize handler draws again once real dimensions exist.
            _previewCanvas.SizeChanged += (s, e) => _DesenharPreview();

            pnlPreview.Children.Add(_previewBox);

            pnlPreview.Children.Add(new WTextBlock
            {
                Text       = "O desenho acima e uma aproximacao ilustrativa. O estilo real depende dos parametros do tipo de cota no Revit.",
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin     = new System.Windows.Thickness(0, 10, 0, 0)
            });

            borderPreview.Child = pnlPreview;
            System.Windows.Controls.Grid.SetColumn(borderPreview, 1);
            _root.Children.Add(borderPreview);

            // === COL 2: Configuração de cotas ===
            var scrollConfig = new WScrollViewer
            {
                VerticalScrollBarVisibility   = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
            };

            // The margin and panel are set up here so the toggle cards added below can append to
            // it.
            _configPanel = new WPanel { Margin = new System.Windows.Thickness(20) };

            _configPanel.Children.Add(new WTextBlock
            {
                Text       = "Configuração de Cotas",
                FontSize   = 15, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 6)
            });

            _configPanel.Children.Add(new WTextBlock
            {
                Text       = "Defina quais tipos de cota serao inseridos automaticamente.",
                FontSize   = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 18)
            });

            _configPanel.Children.Add(new WBorder
            {
                Height     = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 14)
            });

            _configPanel.Children.Add(new WTextBlock
            {
                Text       = "TIPOS DE COTA",
                FontSize   = 10, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 10)
            });

            // Each call appends a card to _configPanel in this order and returns its hidden
            // checkbox, which holds the option's on/off state.
            _chkHorizontal = _AddOpcao("Cotar tubos horizontais",   "Insere cotas ao longo de trechos horizontais de tubulacao.");
            _chkVertical   = _AddOpcao("Cotar alturas (tubos verticais)", "Insere cotas verticais mostrando alturas em cortes e elevacoes.");
            _chkConexoes   = _AddOpcao("Cotar entre conexoes",      "Cotas entre conexoes consecutivas no mesmo trecho.");
            _chkPecas      = _AddOpcao("Cotar offset de pecas hidrossanitarias", "Insere cota indicando a distancia de pecas ao eixo da parede.");

            _configPanel.Children.Add(new WBorder
            {
                Height     = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin     = new System.Windows.Thickness(0, 14, 0, 14)
            });

            _configPanel.Children.Add(new WTextBlock
            {
                Text       = "NOTA",
                FontSize   = 10, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin     = new System.Windows.Thickness(0, 0, 0, 6)
            });

            _configPanel.Children.Add(new WTextBlock
            {
                Text = "As cotas sao inseridas automaticamente ao detalhar a vista. " +
                       "A familia selecionada sera usada como estilo de cota. " +
                       "Se nenhuma familia for selecionada, o estilo padrao do projeto sera utilizado.",
                FontSize     = 11,
                Foreground   = ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin       = new System.Windows.Thickness(0, 0, 0, 8)
            });

            scrollConfig.Content = _configPanel;
            System.Windows.Controls.Grid.SetColumn(scrollConfig, 2);
            _root.Children.Add(scrollConfig);
        }

        // -----------------------------------------------------------------

        private void _DesenharPreview()
        {
            // Guards against being called before _Build has created the canvas.
            if (_previewCanvas == null) return;
            // Removing old children first makes each call a full redraw rather than an overlay.
            _previewCanvas.Children.Clear();

            double w = _previewCanvas.ActualWidth;
            double h = _previewCanvas.ActualHeight;
            // Before layout ActualWidth and ActualHeight are 0, so tiny sizes exit after clearing
            // and leave the canvas blank.
            if (w < 10 || h < 10) return;

            // Valores padrão (sem família selecionada)
            double tick = 6;
            double textHeight = 12;
            double strokeThickness = 1.2;
            System.Windows.Media.Brush cor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1e, 0x3a, 0x6a));
            System.Windows.Media.FontFamily fontFamilia = new System.Windows.Media.FontFamily("Segoe UI");
            System.Windows.FontWeight fontPeso = System.Windows.FontWeights.SemiBold;
            System.Windows.FontStyle  fontEstilo = System.Windows.FontStyles.Normal;
            // The sample value and the style label are fixed text; only the look of the drawing
            // comes from the Revit type.
            string valorExemplo = "1.50";
            string styleTypeUsado = "Continua";
            _TickKind kind = _TickKind.DiagonalTick;

            if (_famPreview != null)
            {
                // A null StyleType falls back to the same default label used when nothing is
                // selected.
                styleTypeUsado = _famPreview.StyleType ?? "Continua";
                // The outer try makes any failure in lookup leave every remaining value at its
                // default; each parameter read below has its own try, so one bad parameter doesn't
                // cancel the others.
                try
                {
                    // Re-fetched by id on each draw; if the element is missing or isn't a
                    // DimensionType, all defaults stay.
                    var type = _doc?.GetElement(_famPreview.Id) as DimensionType;
                    if (type != null)
                    {
                        // Tamanho do texto (mm)
                        try
                        {
                            var p = type.get_Parameter(BuiltInParameter.TEXT_SIZE);
                            if (p != null && p.HasValue)
                            {
                                double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
                                // The size is scaled 3.2 pixels per millimetre and clamped to
                                // 8..28; e.g. 2.5 mm gives 8, 3 mm gives 9.6, and 10 mm gives 32,
                                // which is cut to 28.
                                textHeight = Math.Max(8, Math.Min(28, mm * 3.2));
                            }
                        }
                        catch { }

                        // Fonte
                        try
                        {
                            var p = type.get_Parameter(BuiltInParameter.TEXT_FONT);
                            if (p != null && p.HasValue)
                            {
                                string nomeFonte = p.AsString();
                                if (!string.IsNullOrWhiteSpace(nomeFonte))
                                {
                                    // An unusable font name throws here, and the inner catch keeps
                                    // Segoe UI.
                                    try { fontFamilia = new System.Windows.Media.FontFamily(nomeFonte); }
                                    catch { }
                                }
                            }
                        }
                        catch { }

                        // Negrito
                        try
                        {
                            var p = type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD);
                            // Any nonzero integer counts as bold; the italic check below follows
                            // the same rule.
                            if (p != null && p.HasValue && p.AsInteger() != 0)
                                fontPeso = System.Windows.FontWeights.Bold;
                        }
                        catch { }

                        // Itálico
                        try
                        {
                            var p = type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC);
                            if (p != null && p.HasValue && p.AsInteger() != 0)
                                fontEstilo = System.Windows.FontStyles.Italic;
                        }
                        catch { }

                        // Espessura de linha (peso 1..16 -> traço visual)
                        try
                        {
                            var p = type.get_Parameter(BuiltInParameter.LINE_PEN);
                            if (p != null && p.HasValue)
                            {
                                int peso = p.AsInteger();
                                // Maps the pen number linearly: pen 1 gives 1.05, pen 4 gives 1.8,
                                // pen 16 gives 4.8, and a negative value is clamped to 0, giving
                                // 0.8.
                                strokeThickness = 0.8 + Math.Max(0, peso) * 0.25;
                            }
                        }
                        catch { }

                        // Cor da linha: tenta via categoria Dimension > GraphicsStyle > Color
                        try
                        {
                            // Tries the projection graphics style's category colour first, then
                            // the category's own line colour; if neither is valid, the default
                            // brush stays.
                            Autodesk.Revit.DB.Color cor_rev = null;
                            var cat = type.Category;
                            if (cat != null)
                            {
                                var gs = cat.GetGraphicsStyle(GraphicsStyleType.Projection);
                                if (gs != null && gs.GraphicsStyleCategory != null)
                                {
                                    var subCat = gs.GraphicsStyleCategory;
                                    if (subCat.LineColor != null && subCat.LineColor.IsValid)
                                        cor_rev = subCat.LineColor;
                                }
                                if (cor_rev == null && cat.LineColor != null && cat.LineColor.IsValid)
                                    cor_rev = cat.LineColor;
                            }
                            if (cor_rev != null)
                            {
                                cor = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(
                                        (byte)cor_rev.Red,
                                        (byte)cor_rev.Green,
                                        (byte)cor_rev.Blue));
                            }
                        }
                        catch { }

                        // Marca de cota via elemento da marca ou nome do tipo (heurística)
                        ElementId penId = null;
                        // Only DIM_LEADER_ARROWHEAD is checked, and the first valid element id
                        // found ends the loop.
                        foreach (var bip in new[] { BuiltInParameter.DIM_LEADER_ARROWHEAD })
                        {
                            try
                            {
                                var p = type.get_Parameter(bip);
                                if (p != null && p.HasValue)
                                {
                                    var id = p.AsElementId();
                                    if (id != null && id != ElementId.InvalidElementId)
                                    { penId = id; break; }
                                }
                            }
                            catch { }
                        }
                        // With an arrowhead id, the mark is classified from the referenced
                        // element's name; a missing element gives an empty name and so a diagonal
                        // tick.
                        if (penId != null)
                        {
                            try
                            {
                                var penElem = _doc.GetElement(penId);
                                var penName = penElem?.Name ?? "";
                                kind = _ClassificarTick(penName);
                            }
                            catch { }
                        }
                        else
                        {
                            // Without an arrowhead id, the type's own name is searched for the
                            // same keywords.
                            kind = _ClassificarTick(type.Name ?? "");
                        }
                    }
                }
                catch { }
            }

            // --- Desenho ---
            double x0 = 28, y = h * 0.55, x1 = w - 28;
            // The dimension line is inset 28 from each side at 55% of the height; for a canvas 269
            // by 158 that gives x0 28, x1 241, xMid 134.5 and y about 86.9.
            double xMid = (x0 + x1) / 2;

            //Linhas de extensão verticais
            _previewCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x0, Y1 = y - tick * 2, X2 = x0, Y2 = y + tick * 2,
                Stroke = cor, StrokeThickness = 1
            });
            // Extension lines reach tick*2 (12) above and below the dimension line and always use
            // thickness 1, whatever the pen value is.
            _previewCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y - tick * 2, X2 = x1, Y2 = y + tick * 2,
                Stroke = cor, StrokeThickness = 1
            });

            //Linha principal
            _previewCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x0, Y1 = y, X2 = x1, Y2 = y,
                Stroke = cor, StrokeThickness = strokeThickness
            });

            //Marcadores nas extremidades
            _AdicionarMarca(x0, y, tick, cor, kind, apontaParaDentro: true);
            // The left mark points inward with a positive direction and the right mark with a
            // negative one, so arrows open toward the middle of the line.
            _AdicionarMarca(x1, y, tick, cor, kind, apontaParaDentro: false);

            //Texto do dimension no meio (acima da linha)
            var txt = new WTextBlock
            {
                Text       = valorExemplo,
                FontSize   = textHeight,
                FontFamily = fontFamilia,
                FontWeight = fontPeso,
                FontStyle  = fontEstilo,
                Foreground = cor,
                Background = System.Windows.Media.Brushes.White,
                Padding    = new System.Windows.Thickness(4, 0, 4, 0)
            };
            // Canvas doesn't size or place its children, so the text is measured at unlimited size
            // to learn its natural width and height before centring it.
            txt.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double tw = txt.DesiredSize.Width;
            double th = txt.DesiredSize.Height;
            // Centres the text on xMid and puts its bottom edge 2 above the dimension line.
            System.Windows.Controls.Canvas.SetLeft(txt, xMid - tw / 2);
            System.Windows.Controls.Canvas.SetTop(txt, y - th - 2);
            _previewCanvas.Children.Add(txt);

            //Descritor (rodapé)
            var desc = new WTextBlock
            {
                Text = $"Estilo: {styleTypeUsado}  |  Marca: {kind}",
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontStyle = System.Windows.FontStyles.Italic
            };
            System.Windows.Controls.Canvas.SetLeft(desc, x0);
            // The footer sits 18 above the canvas bottom, aligned with the left end of the
            // dimension line, and prints the enum name of the chosen mark.
            System.Windows.Controls.Canvas.SetTop(desc, h - 18);
            _previewCanvas.Children.Add(desc);
        }

        /// <summary>
        /// Matches keywords in a lower-cased copy of the name, checking dot first, then arrow, then
        /// none; "Arrow Dot" therefore yields Dot, and a blank or unmatched name yields
        /// DiagonalTick.
        /// </summary>
        private _TickKind _ClassificarTick(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return _TickKind.DiagonalTick;
            string n = nome.ToLowerInvariant();
            if (n.Contains("dot") || n.Contains("bolinha") || n.Contains("ponto")) return _TickKind.Dot;
            if (n.Contains("arrow") || n.Contains("seta") || n.Contains("flecha")) return _TickKind.Arrow;
            if (n.Contains("none") || n.Contains("nenhum")) return _TickKind.None;
            return _TickKind.DiagonalTick;
        }

        /// <summary>
        /// Draws one end mark centred on (x, y) with size tam; apontaParaDentro only changes the
        /// Arrow case.
        /// </summary>
        private void _AdicionarMarca(double x, double y, double tam,
                                     System.Windows.Media.Brush cor, _TickKind kind,
                                     bool apontaParaDentro)
        {
            switch (kind)
            {
                // A 45-degree slash through the point; with tam 6 it spans 12 by 12 and ignores
                // the line's pen thickness.
                case _TickKind.DiagonalTick:
                    _previewCanvas.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = x - tam, Y1 = y + tam,
                        X2 = x + tam, Y2 = y - tam,
                        Stroke = cor, StrokeThickness = 1.5
                    });
                    break;

                case _TickKind.Arrow:
                    // The tip sits at (x, y) and the base lies 1.8*tam toward the inside; with tam
                    // 6 the base is 10.8 away and 7.2 tall.
                    double sinal = apontaParaDentro ? 1 : -1;
                    var seta = new System.Windows.Shapes.Polygon
                    {
                        Fill = cor,
                        Stroke = cor,
                        StrokeThickness = 1
                    };
                    seta.Points.Add(new System.Windows.Point(x, y));
                    seta.Points.Add(new System.Windows.Point(x + sinal * tam * 1.8, y - tam * 0.6));
                    seta.Points.Add(new System.Windows.Point(x + sinal * tam * 1.8, y + tam * 0.6));
                    _previewCanvas.Children.Add(seta);
                    break;

                case _TickKind.Dot:
                    // Radius is 0.6*tam (3.6 for tam 6); Canvas places an ellipse by its top-left
                    // corner, so r is subtracted to centre it on the point.
                    double r = tam * 0.6;
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = r * 2, Height = r * 2,
                        Fill = cor
                    };
                    System.Windows.Controls.Canvas.SetLeft(dot, x - r);
                    System.Windows.Controls.Canvas.SetTop(dot, y - r);
                    _previewCanvas.Children.Add(dot);
                    break;

                // None and any unlisted value draw no mark, leaving only the line and extension
                // lines.
                case _TickKind.None:
                default:
                    break;
            }
        }

        private enum _TickKind { DiagonalTick, Arrow, Dot, None }

        /// <summary>
        /// Builds one clickable option card, appends it to _configPanel, and returns the collapsed
        /// checkbox that the card's switch and click handler drive.
        /// </summary>
        private WCheckBox _AddOpcao(string titulo, string descricao)
        {
            var card = new WBorder
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius    = new System.Windows.CornerRadius(8),
                Padding         = new System.Windows.Thickness(14, 12, 14, 12),
                Margin          = new System.Windows.Thickness(0, 0, 0, 10),
                Cursor          = System.Windows.Input.Cursors.Hand
            };

            var grid = new WGrid();
            // The text takes the star column and the switch the auto-sized right column.
            grid.ColumnDefinitions.Add(new WColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new WColumnDefinition { Width = System.Windows.GridLength.Auto });

            var pnlTxt = new WPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            pnlTxt.Children.Add(new WTextBlock
            {
                Text       = titulo,
                FontSize   = 12, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            pnlTxt.Children.Add(new WTextBlock
            {
                Text         = descricao,
                FontSize     = 10,
                Foreground   = ArtemisTheme.TextoDicaBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin       = new System.Windows.Thickness(0, 2, 0, 0)
            });
            System.Windows.Controls.Grid.SetColumn(pnlTxt, 0);
            grid.Children.Add(pnlTxt);

            // The checkbox stays invisible and only stores state; IsChecked is set here before any
            // handler is attached, so no Checked event fires for this starting value.
            var chk = new WCheckBox { IsChecked = true, Visibility = System.Windows.Visibility.Collapsed };
            grid.Children.Add(chk);

            // Switch estilizado via ToggleSwitchHelper, anexado ao card
            var sw = ToggleSwitchHelper.BuildToggleSwitch(chk);
            // Alignment and margin are applied only when the helper returns a FrameworkElement;
            // column placement and insertion happen either way.
            if (sw is WFrameworkElement swFe)
            {
                swFe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                swFe.Margin = new System.Windows.Thickness(14, 0, 0, 0);
            }
            System.Windows.Controls.Grid.SetColumn(sw, 1);
            grid.Children.Add(sw);

            Action atualizarCard = () =>
            {
                ToggleSwitchHelper.AtualizarVisualCardToggle(card, chk.IsChecked == true);
            };

            chk.Checked   += (s, e) => atualizarCard();
            chk.Unchecked += (s, e) => atualizarCard();
            // Called once directly so the card's look matches the starting checked state, because
            // no event fired for it.
            atualizarCard();

            // Clicar em qualquer parte do card também alterna o switch
            card.MouseLeftButtonDown += (s, e) =>
            {
                // A null IsChecked counts as false, so it becomes true; marking the event handled
                // stops it bubbling to parent elements.
                chk.IsChecked = !(chk.IsChecked ?? false);
                e.Handled = true;
            };

            card.Child = grid;
            _configPanel.Children.Add(card);
            return chk;
        }

        // -----------------------------------------------------------------

        private void _ColetarFamilias()
        {
            // Both collections are cleared so a repeated call rebuilds the list instead of
            // appending duplicates.
            _familias.Clear();
            _lstFamilias.Items.Clear();

            try
            {
                // Loads every DimensionType in the document, ordered by style type text and then
                // by name.
                var tipos = new FilteredElementCollector(_doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .OrderBy(dt => dt.StyleType.ToString())
                    .ThenBy(dt => dt.Name)
                    .ToList();

                // Grouping keeps the name order inside each group; groups are ordered by the same
                // style type text.
                var grupos = tipos.GroupBy(dt => dt.StyleType.ToString()).OrderBy(g => g.Key);

                // itemCounter tracks the list index including headers, and itemIndex records the
                // index of the first type item; for example header at 0 and first type at 1 gives
                // itemIndex 1.
                int   itemIndex     = -1;
                int   itemCounter   = 0;

                foreach (var grupo in grupos)
                {
                    // Headers can't be clicked or focused, and their null Tag makes
                    // _OnFamiliaSelecionada ignore them.
                    var hdr = new WListBoxItem
                    {
                        Content     = grupo.Key.ToUpperInvariant(),
                        FontSize    = 10,
                        FontWeight  = System.Windows.FontWeights.Bold,
                        Foreground  = ArtemisTheme.AccentSecundarioBrush,
                        Background  = ArtemisTheme.NavAtivoFundoBrush,
                        Padding     = new System.Windows.Thickness(6, 5, 6, 3),
                        IsHitTestVisible = false,
                        Focusable   = false,
                        Tag         = null
                    };
                    _lstFamilias.Items.Add(hdr);
                    itemCounter++;

                    foreach (var dt in grupo)
                    {
                        // A type whose properties throw is skipped, and the loop continues with
                        // the next one.
                        try
                        {
                            var info = new _CotaFamiliaInfo
                            {
                                Nome      = dt.Name,
                                Id        = dt.Id,
                                StyleType = dt.StyleType.ToString(),
                            };
                            _familias.Add(info);

                            var item = new WListBoxItem
                            {
                                Content    = dt.Name,
                                Tag        = info,
                                FontSize   = 11,
                                Foreground = ArtemisTheme.InputTextoBrush,
                                Padding    = new System.Windows.Thickness(18, 4, 6, 4)
                            };
                            _lstFamilias.Items.Add(item);

                            if (itemIndex < 0) itemIndex = itemCounter;
                            itemCounter++;
                        }
                        catch { }
                    }
                }

                // Counts types and style-type groups; e.g. 5 types spread over 2 style types reads
                // "5 tipo(s) em 2 familia(s)".
                _lblInfo.Text = $"{_familias.Count} tipo(s) em {grupos.Count()} familia(s)";

                // When no type was listed, nothing is selected and the preview keeps its
                // placeholder title.
                if (itemIndex >= 0)
                    _lstFamilias.SelectedIndex = itemIndex;
            }
            catch (Exception ex)
            {
                // On failure the label shows the exception message, and the list keeps whatever
                // items were added before it.
                _lblInfo.Text = "Erro ao coletar: " + ex.Message;
            }
        }

        /// <summary>
        /// Reacts to list selection: records the chosen type, updates the preview captions and
        /// redraws.
        /// </summary>
        private void _OnFamiliaSelecionada()
        {
            var item = _lstFamilias.SelectedItem as WListBoxItem;
            if (item == null) return;

            var info = item.Tag as _CotaFamiliaInfo;
            // Header rows carry no info, so selecting one leaves the earlier choice and the
            // drawing unchanged.
            if (info == null) return;

            FamiliaSelecionada = info.Nome;
            // _famPreview must be set before _DesenharPreview runs, because the drawing reads it
            // to fetch the Revit type.
            _famPreview = info;

            if (_previewTitulo != null)
                _previewTitulo.Text = info.Nome;
            if (_previewSubtitulo != null)
                _previewSubtitulo.Text = "Estilo: " + (info.StyleType ?? "--");

            // Redraws now; if the canvas isn't laid out yet, the later resize handler draws
            // instead.
            _DesenharPreview();
        }

        public void SalvarMetodos()   { }
        public void CarregarMetodos() { }
        public void SalvarDisciplinas()   { }
        public void CarregarDisciplinas() { }
    }
}
