/*
 * Plays a guided tour over the whole virtual desktop in a borderless, transparent, topmost window.
 * The window holds a dark mask with a rounded hole around a ribbon button, a pulsing ring around
 * that hole, and a card showing a step counter, title, body and navigation buttons. Iniciar stores
 * the steps and callbacks, shows the window and renders step zero. Each later move goes through
 * _Anterior, _Proximo or _Cancelar, and the first two change _indice and call _AtualizarPasso
 * again. _AtualizarPasso finds the target by reflecting over the ribbon's tabs, panels and items,
 * converts its device-pixel bounds to window coordinates, and then redraws the mask and places the
 * card. A failure anywhere in that lookup yields null, and the step falls back to a full mask and
 * a centered card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Tour
{
    /// <summary>
    /// Overlay nativo C#. Fica em uma janela transparente cheia de tela, com
    /// escurecimento + recorte ao redor de um botao alvo (Ribbon) + balao com o texto do passo.
    /// Localizacao do alvo: busca o item via reflection em Ribbon.Tabs[*].Panels[*].Source.Items,
    /// compara RibbonItem.Id com o commandId, depois PointToScreen do elemento.
    /// </summary>
    public class TourOverlay
    {
        /// <summary>
        /// Built once in the constructor and closed when the tour ends. WPF does not allow a closed
        /// window to be shown again, so each tour run needs a new TourOverlay.
        /// </summary>
        private readonly Window _window;
        /// <summary>
        /// Gives absolute positioning. Children paint in the order they are added (mask, then ring,
        /// then card), so the card sits above the ring and the ring above the mask.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// Its Data is replaced on every step with either the full rectangle or the rectangle minus
        /// the target hole. It is hit-testable so that a click on the dark area advances the tour.
        /// </summary>
        private readonly Path _mascaraEscura;
        private readonly Border _balao;
        private readonly TextBlock _txtTitulo, _txtCorpo, _txtContador;
        private readonly Button _btnPular, _btnAnterior, _btnProximo;
        private readonly Ellipse _aroAlvo;

        /// <summary>
        /// Null until Iniciar runs, and never null afterwards, because Iniciar replaces a null list
        /// with an empty one.
        /// </summary>
        private List<TourPasso> _passos;
        /// <summary>
        /// Zero-based position in _passos. _Anterior and _Proximo keep it between 0 and Count-1.
        /// Moving past the last step closes the window instead of incrementing.
        /// </summary>
        private int _indice;
        /// <summary>
        /// Saved by Iniciar. _Proximo calls _onConcluido after the last step, and _Cancelar calls
        /// _onCancelado. Both are optional.
        /// </summary>
        private Action _onConcluido;
        private Action _onCancelado;

        /// <summary>
        /// Builds the whole visual tree once. Later steps only change the texts, the mask geometry,
        /// the ring bounds and the card position. The window spans the virtual screen, meaning
        /// every monitor, in WPF device-independent units.
        /// </summary>
        public TourOverlay()
        {
            // ---------- Janela transparente cheia de tela ----------
            _window = new Window
            {
                Width  = System.Windows.SystemParameters.VirtualScreenWidth,
                Height = System.Windows.SystemParameters.VirtualScreenHeight,
                Left   = System.Windows.SystemParameters.VirtualScreenLeft,
                Top    = System.Windows.SystemParameters.VirtualScreenTop,
                WindowStyle      = WindowStyle.None,
                AllowsTransparency = true,
                Background       = Brushes.Transparent,
                Topmost          = true,
                ShowInTaskbar    = false,
                ResizeMode       = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };

            _canvas = new Canvas { Background = Brushes.Transparent };
            _window.Content = _canvas;

            // ---------- Mascara escura com recorte ----------
            _mascaraEscura = new Path
            {
                Fill = new SolidColorBrush(Color.FromArgb(0xB4, 0x00, 0x00, 0x00)), // ~70% preto
                IsHitTestVisible = true,
            };
            _canvas.Children.Add(_mascaraEscura);

            // ---------- Aro do alvo ----------
            _aroAlvo = new Ellipse
            {
                Stroke         = ArtemisTheme.RoxoMarcaBrush,
                StrokeThickness = 3,
                Fill            = Brushes.Transparent,
                IsHitTestVisible = false,
                Effect         = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color        = (Color)ColorConverter.ConvertFromString("#7355C8"),
                    BlurRadius   = 24,
                    ShadowDepth  = 0,
                    Opacity      = 0.9,
                },
            };
            _canvas.Children.Add(_aroAlvo);

            // ---------- Balao ----------
            _balao = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.AccentSecundarioBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(22, 18, 22, 18),
                MinWidth        = 380,
                MaxWidth        = 460,
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color       = Color.FromArgb(0x6E, 0x00, 0x00, 0x00),
                    BlurRadius  = 28,
                    ShadowDepth = 8,
                },
            };
            _canvas.Children.Add(_balao);

            // Stacks the counter, title, body and footer vertically inside the card. The card's
            // MinWidth 380 and MaxWidth 460 bound how wide the wrapped text can grow.
            var balDock = new StackPanel();
            _balao.Child = balDock;

            _txtContador = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 10,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
            };
            balDock.Children.Add(_txtContador);

            _txtTitulo = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new Thickness(0, 6, 0, 6),
                TextWrapping = TextWrapping.Wrap,
            };
            balDock.Children.Add(_txtTitulo);

            _txtCorpo = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 13,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin     = new Thickness(0, 0, 0, 18),
            };
            balDock.Children.Add(_txtCorpo);

            // Footer com botoes
            var footer = new Grid();
            // Four footer columns: Pular on the left, a star column that takes the spare width,
            // then Anterior and Proximo pushed to the right edge.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _btnPular = _CriarBotao("Pular tour", primary: false);
            Grid.SetColumn(_btnPular, 0);
            footer.Children.Add(_btnPular);

            _btnAnterior = _CriarBotao("‹ Anterior", primary: false);
            _btnAnterior.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_btnAnterior, 2);
            footer.Children.Add(_btnAnterior);

            _btnProximo = _CriarBotao("Proximo →", primary: true);
            Grid.SetColumn(_btnProximo, 3);
            footer.Children.Add(_btnProximo);

            balDock.Children.Add(footer);

            _btnPular.Click   += (s, e) => _Cancelar();
            _btnAnterior.Click += (s, e) => _Anterior();
            _btnProximo.Click += (s, e) => _Proximo();
            // Uses PreviewKeyDown on the overlay window, so keys work only while that window has
            // focus. Esc cancels, Right and Enter advance, and Left goes back.
            _window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) _Cancelar();
                else if (e.Key == Key.Right || e.Key == Key.Return) _Proximo();
                else if (e.Key == Key.Left) _Anterior();
            };
            // A click anywhere on the dark area acts like Proximo. On the last step it therefore
            // finishes the tour and calls onConcluido.
            _mascaraEscura.MouseLeftButtonDown += (s, e) => _Proximo(); // clique no fundo escuro avanca
        }

        /// <summary>
        /// Resets all state before showing, so _indice always starts at the first step.
        /// </summary>
        public void Iniciar(List<TourPasso> passos,
                            Action onConcluido = null,
                            Action onCancelado = null)
        {
            _passos    = passos ?? new List<TourPasso>();
            _onConcluido = onConcluido;
            _onCancelado = onCancelado;
            _indice = 0;

            // With no steps the window is never shown. The tour counts as completed, not
            // cancelled, so onConcluido runs.
            if (_passos.Count == 0)
            {
                onConcluido?.Invoke();
                return;
            }

            // Show must come first. It creates the window handle that the owner assignment needs
            // and the PresentationSource that _LocalizarBotaoTela reads for the DPI transform.
            _window.Show();
            // Faz a janela do tour aparecer ACIMA da janela do Revit (ownership)
            try
            {
                // Makes the host process's main window the owner through its native handle. If
                // this throws, the error is ignored and the overlay stays unowned but still
                // Topmost.
                var owner = new System.Windows.Interop.WindowInteropHelper(_window);
                owner.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }

            _AtualizarPasso();
        }

        /// <summary>
        /// Closes the window first, then notifies the caller, so the callback runs with the overlay
        /// already gone.
        /// </summary>
        private void _Cancelar()
        {
            _window.Close();
            _onCancelado?.Invoke();
        }

        /// <summary>
        /// Does nothing on the first step, where the Anterior button is also hidden.
        /// </summary>
        private void _Anterior()
        {
            if (_indice > 0)
            {
                _indice--;
                _AtualizarPasso();
            }
        }

        /// <summary>
        /// On the last step (for example _indice 7 of 8) it closes the window and calls
        /// onConcluido. Otherwise it moves one step forward and redraws.
        /// </summary>
        private void _Proximo()
        {
            if (_indice >= _passos.Count - 1)
            {
                _window.Close();
                _onConcluido?.Invoke();
            }
            else
            {
                _indice++;
                _AtualizarPasso();
            }
        }

        private void _AtualizarPasso()
        {
            // Shows a one-based counter, so _indice 2 in an 8-step tour reads "PASSO 3 DE 8".
            var passo = _passos[_indice];
            _txtContador.Text = $"PASSO {_indice + 1} DE {_passos.Count}";
            _txtTitulo.Text   = passo.Titulo;
            _txtCorpo.Text    = passo.Texto;

            // Uses Hidden rather than Collapsed, so the Anterior column keeps its width and
            // Proximo does not shift on step one.
            _btnAnterior.Visibility = _indice == 0 ? Visibility.Hidden : Visibility.Visible;
            // A step's own button text wins. Without one, the last step shows Concluir and every
            // other step shows Proximo.
            _btnProximo.Content = string.IsNullOrEmpty(passo.TextoBotaoPrimario)
                ? (_indice == _passos.Count - 1 ? "Concluir  ✓" : "Proximo  →")
                : passo.TextoBotaoPrimario;

            // Localiza o alvo na tela para posicionar o recorte e o balao
            Rect? alvoRect = null;
            // A blank or whitespace target skips the ribbon lookup entirely. alvoRect stays null,
            // which means a full mask and a centered card.
            if (!string.IsNullOrWhiteSpace(passo.AlvoCommandId))
                alvoRect = _LocalizarBotaoTela(passo.AlvoCommandId);

            // The mask and the card use the same unchanged target rectangle.
            _DesenharMascara(alvoRect);
            _PosicionarBalao(alvoRect, passo.Posicao);
        }

        private void _DesenharMascara(Rect? alvoRect)
        {
            // ActualWidth and ActualHeight are 0 until layout has run, so the code falls back to
            // the Width and Height set from the virtual screen.
            double w = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            double h = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;

            var fullRect = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h));
            if (alvoRect.HasValue)
            {
                var r = alvoRect.Value;
                // Inflacao para o "aro" sair um pouco maior que o alvo
                r.Inflate(8, 8);
                var roundedAlvo = new System.Windows.Media.RectangleGeometry(r, 8, 8);
                // Exclude subtracts the rounded hole from the full rectangle, leaving everything
                // dark except the target.
                var combined = new CombinedGeometry(GeometryCombineMode.Exclude, fullRect, roundedAlvo);
                _mascaraEscura.Data = combined;

                _aroAlvo.Visibility = Visibility.Visible;
                // Continuing the example, the 48x48 hole gets a 60x60 ellipse at (86,26), 6 units
                // larger on every side and centered on the hole.
                _aroAlvo.Width  = r.Width + 12;
                _aroAlvo.Height = r.Height + 12;
                Canvas.SetLeft(_aroAlvo, r.X - 6);
                Canvas.SetTop(_aroAlvo, r.Y - 6);

                // Restarts the pulse on every targeted step. BeginAnimation replaces any animation
                // already running on the ring's opacity.
                _AnimarPulso(_aroAlvo);
            }
            else
            {
                // No target: the whole screen is darkened and the ring is collapsed, so it takes
                // no space and does not show.
                _mascaraEscura.Data = fullRect;
                _aroAlvo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Places the card's top-left corner on the canvas. A missing target or a Centro request
        /// centers it. Otherwise the card goes on a side of the target and is then clamped inside a
        /// 16-unit margin.
        /// </summary>
        private void _PosicionarBalao(Rect? alvoRect, PosicaoBalao posPreferida)
        {
            // Measuring with infinite space and then arranging gives the card's DesiredSize before
            // the canvas has laid it out. That size now includes the new step's text.
            _balao.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _balao.Arrange(new Rect(0, 0, _balao.DesiredSize.Width, _balao.DesiredSize.Height));

            double bw = _balao.DesiredSize.Width;
            double bh = _balao.DesiredSize.Height;
            double ww = _window.Width;
            double wh = _window.Height;

            double x, y;

            // The centered branch skips clamping. A card larger than the screen could start at a
            // negative coordinate.
            if (!alvoRect.HasValue || posPreferida == PosicaoBalao.Centro)
            {
                x = (ww - bw) / 2;
                y = (wh - bh) / 2;
            }
            else
            {
                var r = alvoRect.Value;
                PosicaoBalao pos = posPreferida;
                // Auto tries below, then right, then left, each needing the card's size plus 30.
                // If none fits it centers. Auto never picks Acima, which is used only when a step
                // asks for it. Example: a target whose bottom is at 120 on a 1080-high screen with
                // a 200-high card leaves 960 >= 230 of space, so the card goes below.
                if (pos == PosicaoBalao.Auto)
                {
                    // Escolhe o lado que tem mais espaco
                    double espacoDireita = ww - (r.Right);
                    double espacoAbaixo  = wh - (r.Bottom);
                    double espacoEsq     = r.Left;

                    if (espacoAbaixo >= bh + 30) pos = PosicaoBalao.Abaixo;
                    else if (espacoDireita >= bw + 30) pos = PosicaoBalao.Direita;
                    else if (espacoEsq >= bw + 30) pos = PosicaoBalao.Esquerda;
                    else pos = PosicaoBalao.Centro;
                }

                // Uses the original target rectangle, not the inflated hole, so the 20-unit gap is
                // measured from the button itself, about 12 units beyond the hole's edge.
                switch (pos)
                {
                    case PosicaoBalao.Direita:
                        x = r.Right + 20;
                        y = r.Top + (r.Height - bh) / 2;
                        break;
                    case PosicaoBalao.Esquerda:
                        x = r.Left - bw - 20;
                        y = r.Top + (r.Height - bh) / 2;
                        break;
                    case PosicaoBalao.Acima:
                        x = r.Left + (r.Width - bw) / 2;
                        y = r.Top - bh - 20;
                        break;
                    case PosicaoBalao.Abaixo:
                        x = r.Left + (r.Width - bw) / 2;
                        y = r.Bottom + 20;
                        break;
                    default:
                        x = (ww - bw) / 2;
                        y = (wh - bh) / 2;
                        break;
                }

                // Garante que o balao caiba na tela
                if (x < 16) x = 16;
                if (y < 16) y = 16;
                if (x + bw > ww - 16) x = ww - bw - 16;
                if (y + bh > wh - 16) y = wh - bh - 16;
            }

            Canvas.SetLeft(_balao, x);
            Canvas.SetTop(_balao, y);

            // Anima transicao do conteudo
            _balao.Opacity = 0;
            // Fades the card in over 220 ms on every step, starting from opacity 0 set just above.
            _balao.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        /// <summary>
        /// Tenta achar o botao da Ribbon do Revit pelo ID e devolver o Rect do elemento na tela.
        /// Faz busca na Ribbon API (Autodesk.Windows.ComponentManager.Ribbon).
        /// </summary>
        private Rect? _LocalizarBotaoTela(string commandId)
        {
            // Any exception in the reflection, the visual search or the coordinate conversion is
            // swallowed and treated as "target not found".
            try
            {
                var ribbon = _ObterRibbon();
                if (ribbon == null) return null;

                // Reads the item's Element or FrameworkElement property through reflection. If
                // neither yields a FrameworkElement, it searches the host's visual tree for the
                // item.
                var item = _ProcurarItemPorId(ribbon, commandId);
                if (item == null) return null;

                // Tenta obter o FrameworkElement do item para tamanho/posicao
                var fe = _GetProp(item, "Element") as FrameworkElement
                      ?? _GetProp(item, "FrameworkElement") as FrameworkElement
                      ?? _AcharFeAssociado(item);

                // Only a visible element with a measured size counts. A button in a collapsed
                // panel or on an inactive tab returns null, so its step is centered.
                if (fe != null && fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                {
                    // PointToScreen returns physical device pixels. They still have to be scaled
                    // to device-independent units before they match the overlay's coordinates.
                    var ptTopLeft = fe.PointToScreen(new Point(0, 0));
                    var ptBotRight = fe.PointToScreen(new Point(fe.ActualWidth, fe.ActualHeight));

                    // Converte de coordenadas de tela absolutas para a janela do tour (que tambem cobre a tela inteira)
                    var psInfo = System.Windows.PresentationSource.FromVisual(_window);
                    // TransformFromDevice scales device pixels to device-independent units. At
                    // 150% scaling M11 is 1/1.5, so a device x of 1500 becomes 1000 before the
                    // window's Left is subtracted.
                    double dpiX = 1.0, dpiY = 1.0;
                    if (psInfo?.CompositionTarget != null)
                    {
                        var m = psInfo.CompositionTarget.TransformFromDevice;
                        dpiX = m.M11;
                        dpiY = m.M22;
                    }

                    // Subtracting the window's Left and Top is needed because the overlay's origin
                    // is the virtual screen's top-left corner. That corner is negative when a
                    // monitor sits left of or above the primary one.
                    var pTL = new Point(ptTopLeft.X * dpiX - _window.Left,  ptTopLeft.Y * dpiY - _window.Top);
                    var pBR = new Point(ptBotRight.X * dpiX - _window.Left, ptBotRight.Y * dpiY - _window.Top);

                    return new Rect(pTL, pBR);
                }
            }
            catch { }
            return null;
        }

        // ---------- Helpers de Ribbon via reflection ----------

        private object _ObterRibbon()
        {
            // Reads the static Ribbon property of the component manager type through reflection,
            // so this code needs no compile-time reference to that assembly. Any failure returns
            // null.
            try
            {
                var compType = _GetTypeAdWindows("Autodesk.Windows.ComponentManager");
                var prop = compType?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                return prop?.GetValue(null, null);
            }
            catch { return null; }
        }

        private object _ProcurarItemPorId(object ribbon, string id)
        {
            try
            {
                // Walks the tabs, then each tab's panels, then each panel's Source.Items. The
                // first match in tab and panel order wins. Missing collections are skipped rather
                // than treated as errors.
                var tabs = _GetProp(ribbon, "Tabs") as System.Collections.IEnumerable;
                if (tabs == null) return null;
                foreach (var tab in tabs)
                {
                    var panels = _GetProp(tab, "Panels") as System.Collections.IEnumerable;
                    if (panels == null) continue;
                    foreach (var panel in panels)
                    {
                        var src = _GetProp(panel, "Source");
                        var items = _GetProp(src, "Items") as System.Collections.IEnumerable;
                        if (items == null) continue;
                        var achado = _Recursivo(items, id);
                        if (achado != null) return achado;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks each item's own Id before its sub-items. Ids are compared
        /// ignoring case, items without a string Id never match, and with duplicate Ids the first
        /// one found wins.
        /// </summary>
        private object _Recursivo(System.Collections.IEnumerable items, string id)
        {
            foreach (var it in items)
            {
                var itId = _GetProp(it, "Id") as string;
                if (string.Equals(itId, id, StringComparison.OrdinalIgnoreCase))
                    return it;

                // Alguns itens sao "dropdowns" com sub-itens
                var sub = _GetProp(it, "Items") as System.Collections.IEnumerable;
                // Any item that exposes an enumerable Items property is searched recursively, for
                // example dropdowns.
                if (sub != null)
                {
                    var r = _Recursivo(sub, id);
                    if (r != null) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Fallback for items that do not expose their element. It searches the visual tree of the
        /// process's main window for an element bound to the item. It returns null if that window
        /// has no WPF root visual.
        /// </summary>
        private FrameworkElement _AcharFeAssociado(object item)
        {
            // Tenta achar o FrameworkElement no visual tree da janela principal do Revit
            try
            {
                var mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
                var hs = System.Windows.Interop.HwndSource.FromHwnd(mainHwnd);
                if (hs?.RootVisual == null) return null;
                return _ProcurarFePor(hs.RootVisual, item);
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth-first over the visual children. Each child is checked before its descendants, and
        /// the root itself is never checked. Comparing object against object with == is reference
        /// equality, so only the very same item instance set as DataContext or Tag matches.
        /// </summary>
        private FrameworkElement _ProcurarFePor(DependencyObject root, object alvo)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe)
                {
                    if (fe.DataContext == alvo || fe.Tag == alvo)
                        return fe;
                }
                var achado = _ProcurarFePor(child, alvo);
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>
        /// Reads only a public instance property by name. A null object, a missing property, or an
        /// exception such as an ambiguous name or a throwing getter all return null.
        /// </summary>
        private object _GetProp(object obj, string prop)
        {
            if (obj == null) return null;
            try
            {
                var t = obj.GetType();
                var p = t.GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
                return p?.GetValue(obj, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that defines it. Each assembly is tried
        /// on its own, so one that throws does not stop the search. Null means no loaded assembly
        /// has the type.
        /// </summary>
        private Type _GetTypeAdWindows(string fullName)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = a.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        // ---------- Animacao leve do anel de alvo ----------

        private void _AnimarPulso(UIElement el)
        {
            // Pulses opacity between 0.6 and 1.0 over 900 ms in each direction with sine easing,
            // repeating until it is replaced or the window closes.
            var anim = new DoubleAnimation
            {
                From = 0.6,
                To   = 1.0,
                Duration = TimeSpan.FromMilliseconds(900),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase(),
            };
            el.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // ---------- Botao factory ----------

        private Button _CriarBotao(string texto, bool primary)
        {
            // Builds a footer button. Primary buttons get white text on the brand purple with no
            // border. Secondary ones get a subtle background with a 1-unit border.
            var btn = new Button
            {
                Content = texto,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor     = Cursors.Hand,
                Padding    = new Thickness(16, 7, 16, 7),
            };
            btn.Foreground = primary ? Brushes.White : ArtemisTheme.TextoCorpoBrush;
            btn.Background = primary ? ArtemisTheme.RoxoMarcaBrush : ArtemisTheme.FundoSecaoSutilBrush;
            btn.BorderThickness = new Thickness(primary ? 0 : 1);
            btn.BorderBrush = ArtemisTheme.BordaSutilBrush;

            // Template com border arredondado.
            var tpl = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 TargetType='Button'>
    <Border Background='{TemplateBinding Background}'
            BorderBrush='{TemplateBinding BorderBrush}'
            BorderThickness='{TemplateBinding BorderThickness}'
            CornerRadius='18'
            Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
</ControlTemplate>");
            // The template is parsed anew for each button. It shows only Background, BorderBrush,
            // BorderThickness and Padding on a Border with a corner radius of 18, and it defines
            // no hover or pressed triggers.
            btn.Template = tpl;
            return btn;
        }
    }
}
