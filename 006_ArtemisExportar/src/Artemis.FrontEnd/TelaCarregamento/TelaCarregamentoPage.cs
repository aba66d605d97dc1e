/*
 * Builds a progress panel in code and, through AbrirComoJanela, shows it as a borderless, topmost
 * window centred on its owner or on the screen. The exporting code then drives it with a series of
 * calls. It sets the step total, registers one list line per step name, marks each step as running
 * and then as done or failed, and counts completed steps. Encerrar fills the bar at the end.
 * Because that work holds the UI thread, every update ends in _Render, which lets WPF draw before
 * control returns to the work. The stopwatch runs from construction. The per-second timer exists
 * only if IniciarCronometroVivo is called, and it stops on Encerrar or when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Artemis.FrontEnd.TelaCarregamento
{
    /// <summary>
    /// Tela de progresso das exportações: título, tempo estimado, barra, etapa atual,
    /// a lista das etapas ("vistas") com seus tempos e um cronômetro.
    /// O trabalho roda na thread da interface: cada atualização força um render.
    /// </summary>
    public class TelaCarregamentoPage
    {
        private static readonly Brush Ciano = _Cor("#00D9FF");
        private static readonly Brush Suave = _Cor("#B0CCFF");

        private readonly Window _dono;
        private readonly Border _root;
        private readonly ProgressBar _barra;
        private readonly TextBlock _lblEtapa;
        private readonly TextBlock _lblContagem;
        private readonly TextBlock _lblCronometro;
        private readonly StackPanel _lista;
        /// <summary>
        /// Maps each step name to its list line. Keys are unique, so repeated names share one line,
        /// and null names are never added.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _linhas = new Dictionary<string, TextBlock>();
        /// <summary>
        /// Starts when the page object is built, so the clock includes any time spent before the
        /// window is shown.
        /// </summary>
        private readonly Stopwatch _cronometro = Stopwatch.StartNew();
        private DispatcherTimer _timer;
        /// <summary>
        /// Stays 0 until DefinirTotal is called. _AtualizarBarra treats it as 1 when dividing.
        /// </summary>
        private int _total;
        private int _feitas;

        public TelaCarregamentoPage(string titulo, string tempo, Window dono = null)
        {
            _dono = dono;
            var painel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            painel.Children.Add(new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            painel.Children.Add(new TextBlock { Text = tempo, FontSize = 11, Foreground = Suave, Margin = new Thickness(0, 2, 0, 12) });

            // The range is 0..1, so Value holds the fraction done rather than a step count.
            _barra = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Foreground = Ciano, Background = _Cor("#1F2D4E"), BorderThickness = new Thickness(0) };
            painel.Children.Add(_barra);

            var linha = new Grid { Margin = new Thickness(0, 6, 0, 8) };
            linha.ColumnDefinitions.Add(new ColumnDefinition());
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _lblContagem = new TextBlock { FontSize = 11, Foreground = Suave };
            _lblCronometro = new TextBlock { FontSize = 11, Foreground = Ciano, Text = "0s" };
            Grid.SetColumn(_lblCronometro, 1);
            linha.Children.Add(_lblContagem);
            linha.Children.Add(_lblCronometro);
            painel.Children.Add(linha);

            _lblEtapa = new TextBlock { FontSize = 12, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
            painel.Children.Add(_lblEtapa);

            _lista = new StackPanel();
            // The list scrolls after 220 px, so a long list of steps does not keep growing the
            // window, whose height follows its content.
            painel.Children.Add(new ScrollViewer { Content = _lista, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            _root = new Border { CornerRadius = new CornerRadius(12), Background = _Cor("#0D1B3E"), BorderBrush = Ciano, BorderThickness = new Thickness(1), Child = painel };
        }

        public Window AbrirComoJanela()
        {
            var w = new Window
            {
                Title = "Artemis — Progresso",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Content = _root
            };
            if (_dono != null) { w.Owner = _dono; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Stops the live timer once the window is gone, so it stops updating labels on a
            // closed window.
            w.Closed += (s, e) => _timer?.Stop();
            w.Show();
            // Draws the window right away, before the caller's work takes the UI thread again.
            _Render();
            return w;
        }

        public void DefinirTotal(int total)
        {
            // Clamped to at least 1. For example, a total of 0 shows "0 de 1 etapa(s)".
            _total = Math.Max(1, total);
            _AtualizarBarra();
        }

        public void RegistrarVistas(List<string> vistas)
        {
            foreach (var v in vistas)
            {
                // Skips null and already-registered names, so lines keep the order in which each
                // name first appeared.
                if (v == null || _linhas.ContainsKey(v)) continue;
                var tb = new TextBlock { Text = "○  " + v, FontSize = 11, Foreground = Suave, Margin = new Thickness(0, 1, 0, 1) };
                _linhas[v] = tb;
                _lista.Children.Add(tb);
            }
            _Render();
        }

        public void IniciarCronometroVivo()
        {
            // Refreshes the clock label once per second. Progress updates also refresh it through
            // _AtualizarBarra.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => _AtualizarCronometro();
            _timer.Start();
        }

        public void IniciarVista(string vista)
        {
            // An unregistered step is added on the fly by _Linha before it is highlighted.
            _Linha(vista, "▶  " + vista, Ciano);
            _lblEtapa.Text = vista;
            _Render();
        }

        public void ConcluirVista(string vista, double segundos, bool comErro)
        {
            // Seconds are shown with one decimal in the current culture, e.g. 3.25 becomes "3.3"
            // or "3,3".
            _Linha(vista, (comErro ? "✗  " : "✓  ") + vista + "  (" + segundos.ToString("0.0") + "s)",
                   comErro ? _Cor("#E74C3C") : _Cor("#2ECC71"));
            _Render();
        }

        public void Avancar(string vista)
        {
            // The argument is not used. Each call counts one finished step, and the count may pass
            // the total because the display clamps it.
            _feitas++;
            _AtualizarBarra();
            _Render();
        }

        public void AtualizarEtapaAtual(string texto)
        {
            _lblEtapa.Text = texto ?? "";
            _Render();
        }

        public void Encerrar()
        {
            _timer?.Stop();
            // Forces a full bar even when fewer Avancar calls were made than the total.
            _feitas = _total;
            _AtualizarBarra();
            _lblEtapa.Text = "Concluído";
            _Render();
        }

        private void _Linha(string vista, string texto, Brush cor)
        {
            if (vista == null) return;
            // RegistrarVistas also renders, so an unknown step costs one extra render pass.
            if (!_linhas.ContainsKey(vista)) RegistrarVistas(new List<string> { vista });
            _linhas[vista].Text = texto;
            _linhas[vista].Foreground = cor;
        }

        private void _AtualizarBarra()
        {
            int total = Math.Max(1, _total);
            // Example: 3 done of 4 gives 0.75 and "3 de 4 etapa(s)". 5 done of 4 gives 1.0 and "4
            // de 4 etapa(s)".
            _barra.Value = Math.Min(1.0, (double)_feitas / total);
            _lblContagem.Text = Math.Min(_feitas, total) + " de " + total + " etapa(s)";
            _AtualizarCronometro();
        }

        private void _AtualizarCronometro()
        {
            var t = _cronometro.Elapsed;
            // Example: 75 s shows "1 min 15s", and 42 s shows "42s". Seconds are the seconds
            // component, not the total.
            _lblCronometro.Text = t.TotalMinutes >= 1 ? (int)t.TotalMinutes + " min " + t.Seconds + "s" : t.Seconds + "s";
        }

        // O trabalho segura a thread da interface: deixa o WPF desenhar agora.
        private void _Render()
        {
            // Invoking an empty action at Render priority returns only after pending work of that
            // priority or higher has run. Any dispatcher exception is ignored, so a progress
            // update cannot interrupt the export.
            try { _root.Dispatcher.Invoke(() => { }, DispatcherPriority.Render); } catch { }
        }

        /// <summary>
        /// Parses "#RRGGBB" text through WPF's ColorConverter and creates a new brush on each call.
        /// </summary>
        private static Brush _Cor(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
