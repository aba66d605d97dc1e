using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.Preferencias {

    /// <summary>
    /// Controle de chips inline para edição de nomes (ex: fundo de folha).
    /// Renderiza uma única linha referindo-se aos chips de pastas/detalhes:
    ///   [TextBox] {area} [TextBox] {subarea} [TextBox] {detalhe} [TextBox]
    /// Segmentos de texto são TextBox editáveis; os chips são Borders pequenos
    /// com botão "×" para remover (removidos vão para a área de sugestões à esquerda).
    /// Clicar num chip em sugestão insere-o na posição do cursor do último texto
    /// focado, ou no final da linha principal.
    /// </summary>
    internal class NomeChipsCtrl {
        public readonly string Chave;
        public readonly TextBox HiddenTb;

        // Containers criados pelo Construir()
        private System.Windows.Controls.WrapPanel _inactiveWrap;   // sugestões (chips inativos)
        private System.Windows.Controls.Border _activeBorder;      // área da linha principal
        private System.Windows.Controls.WrapPanel _activeWrap;     // conteúdo da linha principal
        private System.Windows.Controls.Canvas _indicatorOverlay;  // overlay transparente para indicador de drop
        private System.Windows.Controls.Border _dropIndicator;     // linha indicadora de posição de drop
        private System.Windows.Controls.Border _draggingChipBorder;   // referência ao chip sendo arrastado
        private int _dropSplitOffset = 0;                              // offset de caractere no texto pai para split visual

        // Rastreio do TextBox focado e posição do caret para inserir chip dentro do texto
        private TextBox _lastFocusedTb;
        private Token _lastFocusedTok;
        private int _lastCaret;

        public static readonly string[] CHIP_TIPOS = new string[] { "area", "subarea", "detalhe" };

        // Estado da operação de drag atualmente em curso
        private Point _dragStartPoint;
        private bool _isDragging;
        private string _dragTipo;
        private const double DRAG_THRESHOLD = 8.0;
        private const string DRAG_FMT = "ArtemisChipDrag";

        // Resultado do último cálculo de posição de drop
        private int _dropTargetTokenIdx = -1;
        private int _dropSplitTokIdx = -1;

        public class Token {
            public bool IsChip;
            public string Tipo;
            public string Texto;
        }

        public List<Token> Tokens = new List<Token>();

        public static List<Token> ParsearPadrao(string texto) {
            List<Token> resultado = new List<Token>();
            if (texto == null) texto = "";
            int i = 0;
            StringBuilder acc = new StringBuilder();
            while (i < texto.Length) {
                if (texto[i] == '{') {
                    int end = texto.IndexOf('}', i + 1);
                    if (end > 0) {
                        string inner = texto.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                        if (System.Array.IndexOf<string>(CHIP_TIPOS, inner) >= 0) {
                            resultado.Add(new Token { IsChip = false, Texto = acc.ToString() }); acc.Clear();
                            resultado.Add(new Token { IsChip = true, Tipo = inner });
                            i = end + 1; continue;
                        }
                    }
                }
                acc.Append(texto[i]); i++;
            }
            resultado.Add(new Token { IsChip = false, Texto = acc.ToString() });
            return resultado;
        }

        public NomeChipsCtrl(string chave, TextBox hidden) {
            Chave = chave; HiddenTb = hidden;
        }

        public UIElement Construir() {
            System.Windows.Controls.Grid root = new System.Windows.Controls.Grid();
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            root.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            _inactiveWrap = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            System.Windows.Controls.Grid.SetColumn(_inactiveWrap, 0);
            root.Children.Add(_inactiveWrap);

            _activeBorder = new System.Windows.Controls.Border {
                BorderBrush = Shared.ArtemisTheme.InputBordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(5),
                Background = Shared.ArtemisTheme.InputFundoBrush,
                Padding = new System.Windows.Thickness(4, 2, 4, 2),
                MinHeight = 30,
                AllowDrop = true,
            };
            _activeWrap = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Overlay para o drop-indicator (fora do fluxo do WrapPanel)
            _indicatorOverlay = new System.Windows.Controls.Canvas { IsHitTestVisible = false, Background = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.Grid activeGrid = new System.Windows.Controls.Grid();
            activeGrid.Children.Add(_activeWrap);
            activeGrid.Children.Add(_indicatorOverlay);
            _activeBorder.Child = activeGrid;
            _activeBorder.DragOver += _OnActiveAreaDragOver;
            _activeBorder.Drop += _OnActiveAreaDrop;
            _activeBorder.DragLeave += (s, e) => { Point p0 = e.GetPosition(_activeBorder); if (p0.X < 0 || p0.Y < 0 || p0.X > _activeBorder.ActualWidth || p0.Y > _activeBorder.ActualHeight) _HideDropIndicator(); };
            System.Windows.Controls.Grid.SetColumn(_activeBorder, 1);
            root.Children.Add(_activeBorder);

            Renderizar();
            return root;
        }

        public void Renderizar() {
            if (_activeWrap == null || _inactiveWrap == null) return;

            // Normaliza tokens: garante segmento de texto antes do primeiro chip,
            // segmentos de texto entre chips, e segmento de texto no final.
            if (Tokens.Count == 0 || Tokens[0].IsChip) Tokens.Insert(0, new Token { IsChip = false, Texto = "" });
            if (Tokens[Tokens.Count - 1].IsChip) Tokens.Add(new Token { IsChip = false, Texto = "" });
            // Garante que não há dois chips adjacentes (intercala segmentos vazios)
            for (int i = 0; i < Tokens.Count - 1; i++) {
                if (Tokens[i].IsChip && Tokens[i + 1].IsChip) Tokens.Insert(i + 1, new Token { IsChip = false, Texto = "" });
            }

            _activeWrap.Children.Clear();
            _inactiveWrap.Children.Clear();

            for (int i = 0; i < Tokens.Count; i++) {
                Token tok = Tokens[i];
                if (tok.IsChip) {
                    _activeWrap.Children.Add(_BuildChipAtivo(tok.Tipo, i));
                } else {
                    _activeWrap.Children.Add(_BuildSegmentoTexto(tok));
                }
            }

            HashSet<string> usados = new HashSet<string>();
            foreach (Token t in Tokens) if (t.IsChip) usados.Add(t.Tipo);
            foreach (string tipo in CHIP_TIPOS) {
                if (!usados.Contains(tipo)) _inactiveWrap.Children.Add(_BuildChipInativo(tipo));
            }

            AtualizarHidden();
        }

        private Border _BuildChipAtivo(string tipo, int idxToken) {
            bool dark = Shared.ArtemisTheme.IsEscuro;
            string bCor = dark ? "#283256" : "#DCE6FA";
            string tCor = dark ? "#A8C0FF" : "#1E3A6A";
            string dCor = dark ? "#FF9090" : "#B83838";
            Border b = new Border {
                Background = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(bCor)),
                CornerRadius = new System.Windows.CornerRadius(11),
                Padding = new System.Windows.Thickness(6, 1, 2, 1),
                Margin = new System.Windows.Thickness(2, 1, 2, 1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                AllowDrop = true,
                ToolTip = "Arraste para reordenar  •  Pode soltar dentro de textos para dividir  •  × para remover",
            };
            StackPanel sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            string captTipo = tipo;

            TextBlock tb = new TextBlock {
                Text = "{" + tipo + "}",
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(tCor)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
                IsHitTestVisible = false,
            };
            sp.Children.Add(tb);

            Button btnX = _BuildIconBtn("✕", dCor, "Remover (vai para fora)", () => _RemoverChip(tipo));
            btnX.Margin = new System.Windows.Thickness(0, 0, 2, 0);
            btnX.FontWeight = System.Windows.FontWeights.Bold;
            sp.Children.Add(btnX);
            b.Child = sp;

            // ── Drag-and-drop ──────────────────────────────────────────
            // Press: guarda posição e começa a capturar o mouse
            b.PreviewMouseLeftButtonDown += (s, e) => {
                // Se o clique veio do botão ✕ não inicia drag
                if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase) return;
                _dragStartPoint = e.GetPosition(_activeWrap);
                _isDragging = false;
                _dragTipo = captTipo;
                _draggingChipBorder = null;
                b.CaptureMouse();
            };

            // Move com botão pressionado: detecta início do drag
            b.MouseMove += (s, e) => {
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                if (_isDragging) return;
                if (_dragTipo != captTipo) return;

                Point cur = e.GetPosition(_activeWrap);
                double dx = System.Math.Abs(cur.X - _dragStartPoint.X);
                double dy = System.Math.Abs(cur.Y - _dragStartPoint.Y);
                if (dx > DRAG_THRESHOLD || dy > DRAG_THRESHOLD) {
                    _isDragging = true;
                    if (b.IsMouseCaptured) b.ReleaseMouseCapture();

                    _draggingChipBorder = b;
                    b.Opacity = 0.4; // visual feedback

                    try {
                        DataObject dataObj = new DataObject(DRAG_FMT, captTipo);
                        System.Windows.DragDrop.DoDragDrop(b, dataObj, System.Windows.DragDropEffects.Move);
                    } finally {
                        b.Opacity = 1.0;
                        _isDragging = false;
                        _draggingChipBorder = null;
                        _HideDropIndicator();
                    }
                }
            };

            // Release sem ter iniciado drag: cancela captura
            b.MouseLeftButtonUp += (s, e) => {
                if (b.IsMouseCaptured) b.ReleaseMouseCapture();
                _isDragging = false;
            };

            // Safety: se a captura foi perdida (Escape, Alt+Tab, etc), limpa o estado
            b.LostMouseCapture += (s, e) => {
                _isDragging = false;
                b.Opacity = 1.0;
            };

            b.DragOver += (s, e) => {
                if (!e.Data.GetDataPresent(DRAG_FMT)) { e.Effects = System.Windows.DragDropEffects.None; return; }
                e.Effects = System.Windows.DragDropEffects.Move;
            };
            // ──────────────────────────────────────────────────────────

            return b;
        }

        private Border _BuildChipInativo(string tipo) {
            bool dark = Shared.ArtemisTheme.IsEscuro;
            string bCor = dark ? "#1A1F35" : "#F2F4F8";
            string tCor = dark ? "#5C6480" : "#A8B0C0";
            string aCor = dark ? "#7CD6A0" : "#1E7A3A";
            Border b = new Border {
                Background = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(bCor)),
                CornerRadius = new System.Windows.CornerRadius(11),
                Padding = new System.Windows.Thickness(2, 1, 2, 1),
                Margin = new System.Windows.Thickness(2, 1, 2, 1),
                BorderBrush = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(tCor)),
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Opacity = 0.95,
                ToolTip = "Clique para adicionar ao retangulo",
            };
            StackPanel sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new TextBlock {
                Text = "{" + tipo + "}",
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(tCor)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(5, 0, 3, 0),
                IsHitTestVisible = false,
            });
            Button btnAdd = _BuildIconBtn("+", aCor, "Adicionar", () => _AdicionarChip(tipo));
            btnAdd.Margin = new System.Windows.Thickness(2, 0, 4, 0);
            btnAdd.FontWeight = System.Windows.FontWeights.Bold;
            sp.Children.Add(btnAdd);
            b.Child = sp;
            b.MouseLeftButtonDown += (s, e) => { _AdicionarChip(tipo); e.Handled = true; };
            return b;
        }

        private TextBox _BuildSegmentoTexto(Token tok) {
            TextBox tb = new TextBox {
                Text = tok.Texto ?? "",
                FontSize = 11,
                BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Shared.ArtemisTheme.InputTextoBrush,
                CaretBrush = Shared.ArtemisTheme.InputTextoBrush,
                Padding = new System.Windows.Thickness(2, 4, 2, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 8,
                AllowDrop = false,
            };
            // Calcula largura mínima dinamica com base no texto atual
            Action ajustarLargura = () => {
                try {
                    System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(
                        string.IsNullOrEmpty(tb.Text) ? "  " : tb.Text + " ",
                        System.Globalization.CultureInfo.CurrentCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        new System.Windows.Media.Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                        tb.FontSize, System.Windows.Media.Brushes.Black, new System.Windows.Media.NumberSubstitution(),
                        System.Windows.Media.VisualTreeHelper.GetDpi(tb).PixelsPerDip);
                    tb.MinWidth = System.Math.Max(8, ft.Width + 6);
                } catch { }
            };
            ajustarLargura();
            tb.TextChanged += (s, e) => { tok.Texto = tb.Text; ajustarLargura(); AtualizarHidden(); };
            tb.GotFocus += (s, e) => { _lastFocusedTb = tb; _lastFocusedTok = tok; _lastCaret = tb.SelectionStart; };
            tb.SelectionChanged += (s, e) => { if (_lastFocusedTb == tb) _lastCaret = tb.SelectionStart; };
            return tb;
        }

        private Button _BuildIconBtn(string conteudo, string corHex, string tooltip, Action onClick) {
            Button b = new Button {
                Content = conteudo,
                FontSize = 9,
                Padding = new System.Windows.Thickness(0),
                Width = 14,
                Height = 14,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = (System.Windows.Media.Brush)(new BrushConverter().ConvertFromString(corHex)),
                BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"),
            };
            string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='3'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#33888888'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#55888888'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            b.Click += (s, e) => onClick();
            return b;
        }

        // ============================================================
        // DRAG-DROP: REORDENAÇÃO & DIVISÃO DE TEXTO
        // ============================================================

        private void _OnActiveAreaDragOver(object sender, System.Windows.DragEventArgs e) {
            if (!e.Data.GetDataPresent(DRAG_FMT)) { e.Effects = System.Windows.DragDropEffects.None; return; }
            e.Effects = System.Windows.DragDropEffects.Move;
            Point mouse = e.GetPosition(_activeWrap);
            double xTarget = _CalcularPosicaoDrop(mouse);
            _MostrarDropIndicatorAt(xTarget);
            e.Handled = true;
        }

        private void _OnActiveAreaDrop(object sender, System.Windows.DragEventArgs e) {
            if (!e.Data.GetDataPresent(DRAG_FMT)) { _HideDropIndicator(); return; }
            string tipo = e.Data.GetData(DRAG_FMT) as string;
            if (string.IsNullOrEmpty(tipo)) { _HideDropIndicator(); return; }

            // Recalcula posição no drop para garantir uso do valor mais atual
            Point mouse = e.GetPosition(_activeWrap);
            _CalcularPosicaoDrop(mouse);

            int idxTarget = _dropTargetTokenIdx;
            int splitTokIdx = _dropSplitTokIdx;
            int splitOffset = _dropSplitOffset;
            _HideDropIndicator();

            if (splitTokIdx >= 0) {
                // O chip vai ser colocado DENTRO de um texto existente, dividindo-o
                _MoverChipComSplit(tipo, splitTokIdx, splitOffset);
            } else {
                _MoverChipParaPosicao(tipo, idxTarget);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Move o chip para uma posição E simultaneamente divide o texto pai do token alvo no offset
        /// indicado. Formato final: [Texto A] chip [Texto B].
        /// </summary>
        private void _MoverChipComSplit(string tipo, int splitTokIdx, int splitOffset) {
            if (splitTokIdx < 0 || splitTokIdx >= Tokens.Count) return;
            Token pai = Tokens[splitTokIdx];
            if (pai.IsChip) return; // não podemos dividir um chip
            string texto = pai.Texto ?? "";
            splitOffset = System.Math.Max(0, System.Math.Min(splitOffset, texto.Length));

            // Remove o chip da posição atual
            int chipIdx = _IndexOfChip(tipo);
            if (chipIdx < 0) return;
            Token chip = Tokens[chipIdx];
            Tokens.RemoveAt(chipIdx);

            // Se o chip removido estava entre texto dos dois lados, une os textos
            if (chipIdx > 0 && chipIdx < Tokens.Count && !Tokens[chipIdx - 1].IsChip && !Tokens[chipIdx].IsChip) {
                if (Tokens[chipIdx] == pai) { splitOffset += (Tokens[chipIdx - 1].Texto ?? "").Length; pai = Tokens[chipIdx - 1]; }
                Tokens[chipIdx - 1].Texto = Tokens[chipIdx - 1].Texto + Tokens[chipIdx].Texto;
                Tokens.RemoveAt(chipIdx);
            }

            // O índice do token pai pode ter mudado após a remoção do chip.
            int newPaiIdx = Tokens.IndexOf(pai);
            if (newPaiIdx < 0) { Tokens.Add(chip); Tokens.Add(new Token { IsChip = false, Texto = "" }); Renderizar(); return; }

            texto = pai.Texto ?? "";
            string antesTexto = texto.Substring(0, splitOffset);
            string depoisTexto = texto.Substring(splitOffset);

            // Troca o pai por: [antesTexto] + [chip] + [depoisTexto]
            Tokens[newPaiIdx].Texto = antesTexto;
            Tokens.Insert(newPaiIdx + 1, chip);
            Tokens.Insert(newPaiIdx + 2, new Token { IsChip = false, Texto = depoisTexto });

            Renderizar();
        }

        /// <summary>
        /// Calcula a posição lógica do drop (índice de token onde o chip será inserido) E,
        /// se o ponto de drop cair dentro de um TextBox, também calcula o índice de caractere
        /// exato para permitir a divisão do texto (split do texto em dois).
        /// Atualiza _dropTargetTokenIdx, _dropSplitTokIdx e _dropSplitOffset.
        /// Retorna a coordenada X (no espaço da _activeWrap) do ponto de drop, para uso
        /// no posicionamento do indicador visual.
        /// </summary>
        private double _CalcularPosicaoDrop(Point mouseOnWrap) {
            _dropTargetTokenIdx = Tokens.Count;
            _dropSplitTokIdx = -1;
            _dropSplitOffset = 0;
            double snapX = 0.0;

            if (_activeWrap == null || _activeWrap.Children.Count == 0) return 0.0;

            // ---- Passo 1: tenta encontrar um TextBox sob o cursor (alvo direto do split) ----
            int textCIdx = -1;
            TextBox textCTarget = null;
            int textCOffset = -1;
            double textCBestDist = double.MaxValue;
            for (int i = 0; i < _activeWrap.Children.Count && i < Tokens.Count; i++) {
                TextBox tb = _activeWrap.Children[i] as TextBox;
                if (tb == null) continue;
                if (!tb.IsVisible) continue;
                Point ptTb;
                try { ptTb = _activeWrap.TranslatePoint(mouseOnWrap, tb); } catch { continue; }
                // O TextBox cobre uma área vertical "de abertura" generosa para aceitar o drop mesmo
                // se o cursor estiver ligeiramente acima/abaixo do texto.
                if (ptTb.X < -6 || ptTb.X > tb.ActualWidth + 6) continue;
                if (ptTb.Y < -12 || ptTb.Y > tb.ActualHeight + 12) continue;

                double dx = System.Math.Max(0, System.Math.Max(-ptTb.X, ptTb.X - tb.ActualWidth));
                double dy = System.Math.Max(0, System.Math.Max(-ptTb.Y, ptTb.Y - tb.ActualHeight));
                double dist = dx + dy;
                if (dist >= textCBestDist) continue;

                // Clampa o ponto dentro do TextBox antes de pedir o índice de caractere.
                Point clamped = new Point(
                    System.Math.Max(1, System.Math.Min(tb.ActualWidth - 1, ptTb.X)),
                    System.Math.Max(2, System.Math.Min(tb.ActualHeight - 2, ptTb.Y)));
                int offset = tb.GetCharacterIndexFromPoint(clamped, true);
                if (offset < 0) {
                    // Fallback: posiciona por proporção horizontal
                    string texto = tb.Text ?? "";
                    if (texto.Length == 0) offset = 0;
                    else if (ptTb.X <= 2) offset = 0;
                    else if (ptTb.X >= tb.ActualWidth - 2) offset = texto.Length;
                    else {
                        int approx = (int)System.Math.Round((ptTb.X / System.Math.Max(1, tb.ActualWidth)) * texto.Length);
                        offset = System.Math.Max(0, System.Math.Min(texto.Length, approx));
                    }
                }

                textCIdx = i;
                textCTarget = tb;
                textCOffset = offset;
                textCBestDist = dist;
            }

            // Se o cursor está dentro de qualquer TextBox, sempre prioriza fazer split dentro dele
            // mesmo se passarmos por cima de chips do outro lado.
            if (textCTarget != null && textCIdx >= 0) {
                Rect caretRect;
                try {
                    caretRect = textCTarget.GetRectFromCharacterIndex(textCOffset);
                } catch { caretRect = Rect.Empty; }

                Point caretScreen;
                try {
                    caretScreen = _activeWrap.TranslatePoint(mouseOnWrap, textCTarget);
                } catch { caretScreen = new Point(0, 0); }

                double caretLeft = caretRect.IsEmpty ? 0 : caretRect.X;
                double caretRight = caretRect.IsEmpty ? 0 : caretRect.X + caretRect.Width;
                bool useRight = System.Math.Abs(caretScreen.X - caretLeft) <= System.Math.Abs(caretScreen.X - caretRight);
                int adjustedOffset = useRight ? textCOffset : textCOffset + 1;
                double splitX = useRight ? caretLeft : caretRight;

                Point splitPos;
                try { splitPos = textCTarget.TranslatePoint(new Point(splitX, 0), _activeWrap); }
                catch { splitPos = new Point(0, 0); }
                snapX = splitPos.X;

                string todoTexto = textCTarget.Text ?? "";

                // Se o split cair nas extremidades, age como ANTES/DEPOIS deste TextBox (move o chip
                // para junto do prefixo/sufixo) em vez de fragmentar o segmento.
                if (adjustedOffset <= 0) {
                    _dropTargetTokenIdx = textCIdx;       // chip vai ANTES do TextBox
                    _dropSplitTokIdx = -1;
                } else if (adjustedOffset >= todoTexto.Length) {
                    _dropTargetTokenIdx = textCIdx + 1;   // chip vai DEPOIS do TextBox
                    _dropSplitTokIdx = -1;
                } else {
                    _dropTargetTokenIdx = textCIdx;       // chip será inserido DEPOIS do pai (já dividido)
                    _dropSplitTokIdx = textCIdx;
                    _dropSplitOffset = adjustedOffset;
                }
                return snapX;
            }

            // ---- Passo 2: fallback — só chips sob o cursor: insere antes/depois do chip alvo ----
            double bestSnap = double.MaxValue;
            int logicalIdx = 0;
            for (int i = 0; i < _activeWrap.Children.Count; i++) {
                FrameworkElement child = _activeWrap.Children[i] as FrameworkElement;
                if (child == null) continue;
                if (!child.IsVisible) { logicalIdx++; continue; }
                if (logicalIdx >= Tokens.Count) break;
                Point childInWrap;
                try {
                    childInWrap = child.TranslatePoint(new Point(0, 0), _activeWrap);
                } catch { logicalIdx++; continue; }
                double left = childInWrap.X;
                double right = childInWrap.X + child.ActualWidth;
                double dLeft = System.Math.Abs(mouseOnWrap.X - left);
                if (dLeft < bestSnap) { bestSnap = dLeft; _dropTargetTokenIdx = logicalIdx; snapX = left; }
                double dRight = System.Math.Abs(mouseOnWrap.X - right);
                if (dRight < bestSnap) { bestSnap = dRight; _dropTargetTokenIdx = logicalIdx + 1; snapX = right; }
                logicalIdx++;
            }
            return snapX;
        }

        private Border _CriarDropIndicator() {
            System.Windows.Media.SolidColorBrush cor = Shared.ArtemisTheme.IsEscuro ? Shared.ArtemisTheme.AccentBrush as System.Windows.Media.SolidColorBrush : (System.Windows.Media.SolidColorBrush)(new BrushConverter().ConvertFromString("#1E50A0"));
            return new Border {
                Width = 3,
                Background = cor,
                CornerRadius = new System.Windows.CornerRadius(1.5),
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    Color = cor.Color,
                    ShadowDepth = 0,
                    BlurRadius = 10,
                    Opacity = 1.0,
                },
            };
        }

        private void _MostrarDropIndicatorAt(double xOnWrap) {
            if (_indicatorOverlay == null || _activeWrap == null) return;
            if (_dropIndicator == null) _dropIndicator = _CriarDropIndicator();
            if (!_indicatorOverlay.Children.Contains(_dropIndicator)) _indicatorOverlay.Children.Add(_dropIndicator);

            // Converte das coords da _activeWrap para o overlay
            Point pTop;
            try {
                pTop = _activeWrap.TranslatePoint(new Point(xOnWrap, 0), _indicatorOverlay);
            } catch {
                pTop = new Point(xOnWrap, 0);
            }
            double h = System.Math.Max(20, _activeWrap.ActualHeight - 4);
            _dropIndicator.Height = h;
            System.Windows.Controls.Canvas.SetLeft(_dropIndicator, pTop.X - 1.5);
            System.Windows.Controls.Canvas.SetTop(_dropIndicator, 2);
        }

        private void _HideDropIndicator() {
            if (_dropIndicator != null && _indicatorOverlay != null && _indicatorOverlay.Children.Contains(_dropIndicator)) {
                _indicatorOverlay.Children.Remove(_dropIndicator);
            }
            _dropTargetTokenIdx = -1;
            _dropSplitTokIdx = -1;
            _dropSplitOffset = 0;
        }

        private int _IndexOfChip(string tipo) {
            for (int i = 0; i < Tokens.Count; i++) {
                if (Tokens[i].IsChip && Tokens[i].Tipo == tipo) return i;
            }
            return -1;
        }

        private void _MoverChipParaPosicao(string tipo, int idxAlvo) {
            int idxOrigem = _IndexOfChip(tipo);
            if (idxOrigem < 0) return;
            // Move, mas evita no-op (mesmo índice)
            if (idxOrigem == idxAlvo || idxOrigem == idxAlvo - 1) return;

            Token t = Tokens[idxOrigem];
            Tokens.RemoveAt(idxOrigem);

            // Se ao tirar, dois textos ficaram adjacentes, une os textos.
            // Renderizar() normaliza.
            if (idxOrigem > 0 && idxOrigem < Tokens.Count) {
                if (!Tokens[idxOrigem - 1].IsChip && !Tokens[idxOrigem].IsChip) {
                    Tokens[idxOrigem - 1].Texto = Tokens[idxOrigem - 1].Texto + Tokens[idxOrigem].Texto;
                    Tokens.RemoveAt(idxOrigem);
                    if (idxAlvo > idxOrigem) idxAlvo--;
                }
            }

            // Ajusta idxAlvo: se o alvo estava depois do removido, desloca -1
            if (idxAlvo > idxOrigem) idxAlvo--;
            if (idxAlvo >= Tokens.Count) {
                Tokens.Add(t);
                Tokens.Add(new Token { IsChip = false, Texto = "" });
            } else {
                Tokens.Insert(idxAlvo, t);
                Tokens.Insert(idxAlvo + 1, new Token { IsChip = false, Texto = "" });
            }
            Renderizar();
        }

        private void _RemoverChip(string tipo) {
            int idx = _IndexOfChip(tipo);
            if (idx < 0) return;
            Tokens.RemoveAt(idx);
            // Junta os segmentos de texto adjacentes (ao lado do chip removido)
            if (idx > 0 && idx < Tokens.Count && !Tokens[idx - 1].IsChip && !Tokens[idx].IsChip) {
                Tokens[idx - 1].Texto = Tokens[idx - 1].Texto + Tokens[idx].Texto;
                Tokens.RemoveAt(idx);
            }
            // Se o TextBox focado era associado a um token que foi removido, limpa a referência
            if (_lastFocusedTok != null && !Tokens.Contains(_lastFocusedTok)) _lastFocusedTok = null;
            Renderizar();
        }

        private void _AdicionarChip(string tipo) {
            if (_IndexOfChip(tipo) >= 0) return;

            if (_lastFocusedTok != null && Tokens.Contains(_lastFocusedTok)) {
                // Insere o chip na posição do caret do TextBox focado:
                // split do segmento de texto em duas partes separadas pelo novo chip
                int idx = Tokens.IndexOf(_lastFocusedTok);
                string textoOrig = _lastFocusedTok.Texto ?? "";
                int caret = System.Math.Max(0, System.Math.Min(_lastCaret, textoOrig.Length));
                string antes = textoOrig.Substring(0, caret);
                string depois = textoOrig.Substring(caret);

                _lastFocusedTok.Texto = antes;
                Tokens.Insert(idx + 1, new Token { IsChip = true, Tipo = tipo });
                Tokens.Insert(idx + 2, new Token { IsChip = false, Texto = depois });
            } else {
                Tokens.Add(new Token { IsChip = true, Tipo = tipo });
                Tokens.Add(new Token { IsChip = false, Texto = "" });
            }
            Renderizar();
        }

        private void AtualizarHidden() {
            StringBuilder sb = new StringBuilder();
            foreach (Token t in Tokens) {
                if (t.IsChip) sb.Append("{").Append(t.Tipo).Append("}");
                else sb.Append(t.Texto ?? "");
            }
            string novoTexto = sb.ToString();
            if (HiddenTb.Text != novoTexto) HiddenTb.Text = novoTexto;
        }
    }
}
