/*
 * Lets the user merge adjacent level entries of the checkbox list into one grouped node and split
 * such a group back into one node per bound, then draws a diagram of the list and animates glowing
 * dots around the window border. The CheckBoxes in _lstNiveis, each carrying a NivelNode in its
 * Tag, hold the order of levels. After every merge or split, _SincronizarListaNodes rebuilds
 * _listaNodes from that order and _AtualizarDiagrama redraws the preview. The preview is a
 * two-column grid whose row heights and image slices come from fixed thumbnail fractions chosen by
 * row position. _AtualizarDiagramaLegado instead places lines on a Canvas by real elevation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ComprasDoMeuJeito;
using Artemis.FrontEnd.CriarCarrinhoFE;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Merges the levels picked in AgruparWindow into one node, but only when at least two are
        /// picked and they sit at consecutive list positions. The name, OffsetTopo and OffsetBase
        /// follow the order the dialog returns, while the insert position comes from the sorted
        /// list indexes.
        /// </summary>
        private void BtnAgrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null) return;
            // Pegando todo mundo que está na caixinha e jogando numa lista numa tacada.
            List<NivelNode> nodosSelecionados = new List<NivelNode>();

            // The snapshot follows display order, so an index in nodosSelecionados equals the
            // CheckBox position in _lstNiveis; every item must be a CheckBox whose Tag is a
            // NivelNode or the casts throw.
            foreach (CheckBox cb in _lstNiveis.Items)
                nodosSelecionados.Add((NivelNode)cb.Tag);

            AgruparWindow agruparWindow = new AgruparWindow(nodosSelecionados)
            {
                Owner = _window
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and closing without a
            // result (null) leave the list untouched.
            if (agruparWindow.ShowDialog() != true) return;

            // Lista dos NivelNodes escolhidos pelo usuario na janela de agrupamento.
            List<NivelNode> selecionados = agruparWindow.NodosSelecionados;
            if (selecionados.Count < 2) return;

            // Mapeia cada node selecionado para o seu indice atual na lista completa.
            List<int> indicesSelecionados = new List<int>();
            foreach (NivelNode sel in selecionados)
            {
                // A node returned by the dialog that is not in the snapshot gets no index and is
                // dropped from the adjacency check.
                int idx = nodosSelecionados.IndexOf(sel);
                if (idx != -1) indicesSelecionados.Add(idx);
            }
            // Sorting lets the gap check compare neighbours only, e.g. picks at indexes 3, 1, 2
            // become 1, 2, 3.
            indicesSelecionados.Sort();

            // Garantia de adjacencia: so agrupa andares contiguos na lista.
            // Se sobrar um buraco, abortamos com aviso claro.
            bool contiguos = true;
            for (int i = 1; i < indicesSelecionados.Count; i++)
            {
                // Any step larger than one is a hole, e.g. 1, 2, 4 fails at 4 - 2 = 2; a repeated
                // index gives 0 and passes.
                if (indicesSelecionados[i] - indicesSelecionados[i - 1] > 1) { contiguos = false; break; }
            }
            if (!contiguos)
            {
                MessageBox.Show(
                    "Voce so pode agrupar pavimentos que estejam exatamente lado a lado na lista.",
                    "ArtemisX - Lista de Materiais",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Indice de onde o NODE GRUPO vai ser inserido na lista de CheckBoxes depois da remocao
            // dos originais: e o indice do PRIMEIRO selecionado.
            int indexInserir = indicesSelecionados.First();

            // Nome agregado: "Level 1 + Level 2" ou "Level 1 + Level 2 + Level 3".
            string novoNome = string.Join(" + ", selecionados.Select(n => n.Name));

            // Node-grupo final: OffsetTopo do PRIMEIRO selecionado e OffsetBase do ULTIMO.
            NivelNode grupo = new NivelNode
            {
                Name = novoNome,
                Bounds = new List<NativeBound>(),
                OffsetTopo = selecionados.First().OffsetTopo,
                OffsetBase = selecionados.Last().OffsetBase
            };

            // Junta os Bounds de todos os selecionados no grupo e guarda os CheckBoxes para remover.
            List<CheckBox> originais = new List<CheckBox>();
            // For each picked node, the scan over every CheckBox collects its bounds in dialog
            // order (sorted by ZMin further down) and remembers the CheckBox for removal.
            foreach (NivelNode sel in selecionados)
            {
                foreach (CheckBox cb in _lstNiveis.Items)
                {
                    if ((NivelNode)cb.Tag == sel)
                    {
                        grupo.Bounds.AddRange(((NivelNode)cb.Tag).Bounds);
                        originais.Add(cb);
                    }
                }
            }

            // Removal runs only after the scans because changing Items while enumerating it would
            // break the loops. Since all removed items are at or after indexInserir, the items
            // before it keep their positions and the group lands where the first picked level was.
            foreach (CheckBox cb in originais)
                _lstNiveis.Items.Remove(cb);

            // Ordena os blocos do grupo pela cota inferior (ZMin), do mais baixo para o mais alto.
            grupo.Bounds = grupo.Bounds.OrderBy(b => b.ZMin).ToList();

            // Adiciona na mesma posicao da lista onde estava o primeiro selecionado.
            _AddNodeToList(grupo, indexInserir);

            // _listaNodes must be rebuilt after the CheckBox list changes; the diagram reads
            // _lstNiveis itself.
            _SincronizarListaNodes();
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Splits the selected grouped node into one node per bound, inserted at the old position
        /// with the highest bound (largest ZMax) first. Every new node takes its name from its
        /// bound's Level and copies the group's OffsetBase and OffsetTopo, not the offsets the
        /// levels had before grouping.
        /// </summary>
        private void BtnDesagrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null || _lstNiveis.SelectedItem == null)
            {
                MessageBox.Show("Selecione (clique sobre o nome) o pavimento agrupado na lista para separa-lo.",
                                "Artemis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CheckBox chkSelecionado = (CheckBox)_lstNiveis.SelectedItem;
            NivelNode node = (NivelNode)chkSelecionado.Tag;

            // A node with zero or one bound is left as it is.
            if (node.Bounds.Count <= 1) return; // Não serve pra nada desagrupar uma folha solitária só.

            // Segura a vaga dele antes de decepar
            int insertIndex = _lstNiveis.Items.IndexOf(chkSelecionado);
            // The index is read before removal so the new nodes fill the freed slot.
            _lstNiveis.Items.Remove(chkSelecionado);

            // Um novo node por bloco do grupo, do mais alto (ZMax maior) para o mais baixo.
            foreach (var b in node.Bounds.OrderByDescending(b => b.ZMax))
            {
                NivelNode novoNode = new NivelNode
                {
                    Name = b.Level.Name,
                    Bounds = new List<NativeBound> { b },
                    OffsetBase = node.OffsetBase,
                    OffsetTopo = node.OffsetTopo
                };
                _AddNodeToList(novoNode, insertIndex);
                // Advancing the index keeps descending order, e.g. bounds with ZMax 10, 30, 20
                // inserted from slot k become 30 at k, 20 at k+1, 10 at k+2.
                insertIndex++;
            }

            _SincronizarListaNodes();
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Clears _listaNodes and refills it in CheckBox display order; does nothing if either list
        /// is null.
        /// </summary>
        private void _SincronizarListaNodes()
        {
            if (_lstNiveis == null || _listaNodes == null) return;
            _listaNodes.Clear();
            foreach (CheckBox cb in _lstNiveis.Items)
                _listaNodes.Add((NivelNode)cb.Tag);
        }

        /// <summary>
        /// Adds six dots to _ledCanvas that circle the window border. t1, t2 and t3 are the
        /// fractions of the perimeter reached at the top-right, bottom-right and bottom-left
        /// corners. For example, W = 800 and H = 600 give a perimeter of 2800, so t1 ≈ 0.286, t2 =
        /// 0.5 and t3 ≈ 0.786, which keeps the speed constant along every edge.
        /// </summary>
        private void _StartBorderLED()
        {
            if (_ledCanvas == null || _window == null) return;

            // ActualWidth and ActualHeight are 0 before the first layout pass, so the declared
            // size is used instead.
            double W = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            double H = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;
            // A window under 10 px on either side gets no dots.
            if (W < 10 || H < 10) return;

            double perimeter = 2 * (W + H);
            double t1 = W / perimeter;
            double t2 = (W + H) / perimeter;
            double t3 = (W + H + W) / perimeter;

            // Each tuple holds the size, glow blur radius, start delay in seconds and peak
            // opacity. Each later dot is smaller, dimmer and starts 0.3 s after the previous one,
            // which forms a fading tail behind the lead dot.
            var dots = new (double Size, double Blur, double Delay, double Opacity)[]
            {
                (6.0, 16, 0.0, 1.00),
                (4.5, 12, 0.3, 0.80),
                (3.5, 10, 0.6, 0.60),
                (2.8,  8, 0.9, 0.42),
                (2.2,  6, 1.2, 0.28),
                (1.8,  5, 1.5, 0.16)
            };

            foreach (var d in dots)
            {
                var dot = _CreateLedDot(d.Size, d.Blur);
                _ledCanvas.Children.Add(dot);
                // 9.0 is the lap time in seconds; half the size is passed so each dot's centre,
                // not its corner, runs along the border.
                _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, d.Size / 2, d.Delay, d.Opacity);
            }
        }

        /// <summary>
        /// A radial gradient goes from a white centre to cyan at 0.4 and transparent at the rim,
        /// and a zero-depth drop shadow turns into a glow around the dot.
        /// </summary>
        private static Ellipse _CreateLedDot(double size, double blur) => new Ellipse
        {
            Width = size, Height = size,
            Fill = new RadialGradientBrush
            {
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Colors.White,                                      0.0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4),
                    new GradientStop(Colors.Transparent,                                1.0)
                }
            },
            Effect = new DropShadowEffect
            {
                Color       = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1.0
            }
        };

        /// <summary>
        /// Three key-frame animations share one duration and start time. X and Y trace the border
        /// clockwise: the top edge left to right until t1, the right edge down until t2, the bottom
        /// edge right to left until t3 and the left edge up until 1. Opacity hides the dot along
        /// the top edge.
        /// </summary>
        private static void _AnimateLedDot(
            Ellipse dot,
            double W, double H,
            double t1, double t2, double t3,
            double dur, double half,
            double beginSec, double fullOpacity)
        {
            // All dots repeat with the same 9 s duration, so the start delay keeps their spacing
            // on every lap.
            var begin    = TimeSpan.FromSeconds(beginSec);
            var duration = TimeSpan.FromSeconds(dur);

            var lx = new DoubleAnimationUsingKeyFrames
            {
                Duration       = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime      = begin
            };
            lx.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(0)));
            lx.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,   KeyTime.FromPercent(t1)));
            lx.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,   KeyTime.FromPercent(t2)));
            lx.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(t3)));
            lx.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.LeftProperty, lx);

            var ly = new DoubleAnimationUsingKeyFrames
            {
                Duration       = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime      = begin
            };
            ly.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(0)));
            ly.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(t1)));
            ly.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,   KeyTime.FromPercent(t2)));
            ly.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,   KeyTime.FromPercent(t3)));
            ly.KeyFrames.Add(new LinearDoubleKeyFrame(-half,      KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.TopProperty, ly);

            // The dot stays at 0 opacity along the top edge, fades in over the next 3% of the lap,
            // holds until 97% and fades out while it finishes the left edge. With t1 ≈ 0.286 and 9
            // s, the fade-in lasts about 0.27 s.
            double fi = t1 + 0.03;
            double fo = 0.97;
            var op = new DoubleAnimationUsingKeyFrames
            {
                Duration       = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime      = begin
            };
            // Discrete frames hold 0 exactly until t1 instead of interpolating.
            op.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,                KeyTime.FromPercent(0)));
            op.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,                KeyTime.FromPercent(t1)));
            op.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,        KeyTime.FromPercent(fi)));
            op.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,        KeyTime.FromPercent(fo)));
            op.KeyFrames.Add(new LinearDoubleKeyFrame(0,                  KeyTime.FromPercent(1)));
            dot.BeginAnimation(UIElement.OpacityProperty, op);
        }

        // Espelho visual da lista em 2 colunas:
        // 1a (fixa) = nome + nivel + cota; 2a (flexivel) = linha tracejada + miniatura.
        private void _AtualizarDiagrama()
        {
            // The grid is cleared completely and rebuilt from the current list on every call.
            if (_previaHost == null || _lstNiveis == null) return;
            _previaHost.Children.Clear();
            _previaHost.ColumnDefinitions.Clear();
            _previaHost.RowDefinitions.Clear();

            var cbs = _lstNiveis.Items.Cast<CheckBox>().ToList();
            int n = cbs.Count;
            // An empty list leaves the grid with no rows or columns.
            if (n == 0) return;

            // ---- Colunas ----
            // 0 = nome+nivel+cota (fixa), 1 = linha+miniatura (flexivel)
            _previaHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
            _previaHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- Linhas: alturas proporcionais as fatias da miniatura ----
            double totalH = 0; // todos os heights
            for (int i = 0; i < n; i++)
            {
                bool isFirst = i == 0;
                bool isLast  = i == n - 1;
                // The bottom row uses the ground slice (TERREO_Y0 to 1), the top row the roof
                // slice (0 to COB_Y1) and each middle row the typical slice. With one row, isLast
                // wins and only the ground slice is used; each fraction is scaled to a 420 px
                // reference height.
                double f     = isLast ? 1.0 - TERREO_Y0 : (isFirst ? COB_Y1 : TIPO_Y1 - TIPO_Y0);
                double h     = f * 420;
                totalH += h;
                _previaHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h) });
            }
            // Height and MinHeight are pinned to the sum of the rows so the grid neither stretches
            // nor squeezes them.
            _previaHost.Height    = totalH;
            _previaHost.MinHeight = totalH;

            var ptBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

            // ---- Popula as linhas ----
            for (int i = 0; i < n; i++)
            {
                var cb      = cbs[i];
                var node    = (NivelNode)cb.Tag;
                bool on     = cb.IsChecked == true;
                bool isFirst = i == 0;
                bool isLast  = i == n - 1;
                // ZMin of the first bound is multiplied by 0.3048 (feet to metres); First throws
                // if a node has no bounds.
                double elevZ = node.Bounds.First().ZMin * 0.3048;
                // Levels count down from the top, e.g. with n = 4, rows 0 to 3 are levels 4, 3, 2
                // and 1.
                int   curLevel = n - i;  // primeira linha = N, ultima linha = 1

                // Level 1 takes palette entry 0, and the modulo wraps higher levels round the
                // palette.
                string hex = _CORES_NIVEL[(curLevel - 1) % _CORES_NIVEL.Length];

                var colorBand = (Color)ColorConverter.ConvertFromString(hex);

                // The CheckBox background takes the level colour so the list matches its diagram
                // row.
                cb.Background = new SolidColorBrush(colorBand); // fundo do CheckBox = cor do nivel

                // Fatia da miniatura correspondente a posicao da linha
                BitmapSource frag;
                // The slice follows the same position rule as the row heights; when _Fatia returns
                // null, the row shows only the dashed line.
                if (isLast) frag = _Fatia(TERREO_Y0, 1.0);
                else if (isFirst) frag = _Fatia(0.00, COB_Y1);
                else frag = _Fatia(TIPO_Y0, TIPO_Y1);

                // ---- Coluna 1: miniatura + linha tracejada ----
                var left = new Grid();

                // Unchecked levels show a dimmed slice at 30% opacity.
                if (frag != null)
                    left.Children.Add(new System.Windows.Controls.Image { Source = frag, Stretch = Stretch.Fill, Opacity = on ? 1.0 : 0.30 });

                // Linha tracejada na cor do nivel
                left.Children.Add(new Line
                {
                    X1 = 0, X2 = 4000, Y1 = 0, Y2 = 0,
                    Stroke = new SolidColorBrush(colorBand), StrokeThickness = 1.4,
                    StrokeDashArray = new DoubleCollection { 5, 4 },
                    Opacity = on ? 0.95 : 0.40, VerticalAlignment = VerticalAlignment.Top
                });

                Grid.SetColumn(left, 1);
                Grid.SetRow(left, i);
                _previaHost.Children.Add(left);

                // Column 0 holds the right-aligned identity, level number and elevation text.
                var rightPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                // Identidade: bolinha da cor do nivel + nome do pavimento
                var idPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                idPanel.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 9, Height = 9, Fill = new SolidColorBrush(colorBand),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    Opacity = on ? 1.0 : 0.45
                });
                // A null name shows as empty; long names are trimmed with an ellipsis at 96 px.
                idPanel.Children.Add(new TextBlock
                {
                    Text = (node.Name ?? "").ToUpperInvariant(),
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 96
                });
                rightPanel.Children.Add(idPanel);
                // Cota: +/- metros
                rightPanel.Children.Add(new TextBlock
                {
                    Text = "Nivel " + curLevel,
                    FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0)
                });
                // Non-negative values get an explicit "+", and negative ones carry their own minus
                // sign. pt-BR uses a decimal comma, so ZMin = 10 gives 3.048 m and "+3,05 m".
                rightPanel.Children.Add(new TextBlock
                {
                    Text = $"{(elevZ >= 0 ? "+" : "")}{elevZ.ToString("0.00", ptBr)} m",
                    FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 1, 0, 0)
                });
                Grid.SetColumn(rightPanel, 0);
                Grid.SetRow(rightPanel, i);
                _previaHost.Children.Add(rightPanel);
            }
        }

        // Diagrama antigo em Canvas: uma linha por nivel, posicionada pela elevacao real,
        // e uma faixa tracejada para os niveis ligados (laranja quando ha offset).
        private void _AtualizarDiagramaLegado()
        {
            // Nothing is drawn before layout, while ActualHeight is still 0, or when the list is
            // empty.
            if (_canvasDiagrama == null || _lstNiveis == null || _lstNiveis.Items.Count == 0 || _canvasDiagrama.ActualHeight == 0) return;
            _canvasDiagrama.Children.Clear();

            double largura = _canvasDiagrama.ActualWidth;
            double altura  = _canvasDiagrama.ActualHeight;

            var nodes = _lstNiveis.Items.Cast<CheckBox>().Select(cb => (NivelNode)cb.Tag).ToList();

            // The vertical range spans every bound in metres. It is widened by the most negative
            // base offset and the most positive top offset, which are added as metre values
            // without conversion, so offset bands stay inside the canvas.
            double minZ = nodes.SelectMany(n => n.Bounds).Min(b => b.ZMin) * 0.3048;
            double maxZ = nodes.SelectMany(n => n.Bounds).Max(b => b.ZMax) * 0.3048;
            double menorOffsetBase = nodes.Min(n => n.OffsetBase);
            double maiorOffsetTopo = nodes.Max(n => n.OffsetTopo);
            if (menorOffsetBase < 0) minZ += menorOffsetBase;
            if (maiorOffsetTopo > 0) maxZ += maiorOffsetTopo;

            double rangeM = maxZ - minZ;
            // A range under 0.1 m, such as a single flat level, is replaced by 1 to avoid
            // near-zero division.
            if (rangeM < 0.1) rangeM = 1;

            // An 18 px margin is kept at top and bottom.
            double areaUtil = Math.Max(1, altura - 36);

            double ElevToY(double zMetros)
            {
                // Maps maxZ to y = 18 and minZ to 18 + areaUtil, so higher elevations plot higher.
                // For example, minZ = 0, maxZ = 10 and altura = 236 give areaUtil = 200, and z = 5
                // maps to y = 118.
                double fracao = (maxZ - zMetros) / rangeM;
                return 18 + fracao * areaUtil;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                var cb   = (CheckBox)_lstNiveis.Items[i];
                var node = nodes[i];
                double yNivel = ElevToY(node.Bounds.First().ZMin * 0.3048);

                if (cb.IsChecked == true)
                {
                    // The band runs from the first bound's ZMin plus OffsetBase up to the last
                    // bound's ZMax plus OffsetTopo. It relies on the bounds being in ascending
                    // order, which the grouping sort by ZMin provides.
                    double zBase = node.Bounds.First().ZMin * 0.3048 + node.OffsetBase;
                    double yTopo = ElevToY(node.Bounds.Last().ZMax * 0.3048 + node.OffsetTopo);
                    double yBase = ElevToY(zBase);
                    // Screen y grows downward, so base minus top is the band height, kept at least
                    // 1 px.
                    double alturaFaixa = Math.Max(1, yBase - yTopo);
                    // A band is orange when either offset is non-zero and blue otherwise.
                    bool temOffset = node.OffsetBase != 0 || node.OffsetTopo != 0;

                    var faixa = new Rectangle
                    {
                        Width = Math.Max(1, largura - 40),
                        Height = alturaFaixa,
                        Fill = temOffset
                            ? new SolidColorBrush(Color.FromArgb(60, 255, 165, 0))
                            : new SolidColorBrush(Color.FromArgb(60, 0, 217, 255)),
                        Stroke = temOffset ? Brushes.Orange : Brushes.DeepSkyBlue,
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 2, 2 }
                    };
                    Canvas.SetLeft(faixa, 20);
                    Canvas.SetTop(faixa, yTopo);
                    _canvasDiagrama.Children.Add(faixa);
                }

                var linha = new Line
                {
                    X1 = 10, X2 = largura - 10, Y1 = yNivel, Y2 = yNivel,
                    Stroke = Brushes.LightGray, StrokeThickness = 1
                };
                _canvasDiagrama.Children.Add(linha);

                double elevM = node.Bounds.First().ZMin * 0.3048;
                // Grouped nodes (more than one bound) are tagged " (Agrupado)", and the elevation
                // is written with two decimals in pt-BR format.
                var rotulo = new TextBlock
                {
                    Text = node.Name + (node.Bounds.Count > 1 ? " (Agrupado)" : "") + "   " +
                           elevM.ToString("F2", CultureInfo.GetCultureInfo("pt-BR")) + "m",
                    FontSize = 10,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    FontWeight = cb.IsChecked == true ? FontWeights.Bold : FontWeights.Normal
                };
                Canvas.SetLeft(rotulo, 15);
                // The label sits 15 px above its level line.
                Canvas.SetTop(rotulo, yNivel - 15);
                _canvasDiagrama.Children.Add(rotulo);
            }
        }
    }
}
