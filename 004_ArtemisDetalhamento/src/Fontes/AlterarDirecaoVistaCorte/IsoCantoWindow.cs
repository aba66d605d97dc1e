/*
 * Shows a borderless modal WPF dialog that draws an isometric cube with four marked vertices,
 * letting the user pick a 3D-view corner that is returned in Resultado as "NW", "NE", "SW" or
 * "SE". The window is parsed at runtime from an inline XAML string. The constructor then finds
 * named elements to wire up a drag bar, minimize and close buttons, and one clickable hotspot per
 * corner. Corners listed in jaUsados are greyed out and get no handlers, so only the remaining
 * corners can be chosen. Callers construct the object, call ShowDialog, which blocks until the
 * window closes, and then read Resultado, which stays null unless a hotspot was clicked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace CriarVistas
{
    /// <summary>
    /// One instance wraps one Window built in the constructor. A closed WPF window cannot be
    /// reopened, so each instance supports one ShowDialog call.
    /// </summary>
    public class IsoCantoWindow
    {
        private Window _window;

        // Retorna "NW", "NE", "SW" ou "SE" — null se cancelado
        public string Resultado { get; private set; }

        /// <summary>
        /// jaUsados may be null, which is treated the same as an empty list. Its entries are
        /// compared against the four corner codes to decide which hotspots are disabled.
        /// </summary>
        public IsoCantoWindow(System.Collections.Generic.IList<string> jaUsados)
        {
            // WindowStyle None with AllowsTransparency and a transparent background removes the
            // system frame, so the rounded Border with its drop shadow becomes the visible window;
            // its 10-pixel margin leaves room for the shadow inside the window bounds. Each
            // hotspot is 26 by 26 and placed at its vertex minus half its size: hotNW at Left 247,
            // Top 77 centres on 260,90, the top vertex of the drawn cube.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Canto da Vista 3D'
        Width='600' Height='480'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        WindowStyle='None'
        AllowsTransparency='True'
        Background='Transparent'>
    <Border CornerRadius='10' Background='#F4F5F9'
            BorderBrush='#D8DCE5' BorderThickness='1' Margin='10'>
        <Border.Effect>
            <DropShadowEffect ShadowDepth='4' BlurRadius='12' Opacity='0.22' Color='#000000'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='42'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <!-- BARRA SUPERIOR CUSTOMIZADA (drag + min/close) -->
            <Border Grid.Row='0' Background='#1E50A0' CornerRadius='10,10,0,0'
                    Name='dragBar' Cursor='SizeAll'>
                <Grid>
                    <TextBlock Text='Selecione o canto da Vista 3D'
                               Margin='16,0,0,0'
                               Foreground='White' FontFamily='Segoe UI'
                               FontSize='13' FontWeight='SemiBold'
                               VerticalAlignment='Center'/>
                    <StackPanel Orientation='Horizontal'
                                HorizontalAlignment='Right'
                                VerticalAlignment='Center'
                                Margin='0,0,6,0'>
                        <Button Name='btnMin' Width='34' Height='28'
                                Content='&#x2013;'
                                Background='Transparent' Foreground='White'
                                BorderThickness='0' FontSize='16'
                                FontFamily='Segoe UI' Cursor='Hand'
                                ToolTip='Minimizar'/>
                        <Button Name='btnClose' Width='34' Height='28'
                                Content='&#x2715;'
                                Background='Transparent' Foreground='White'
                                BorderThickness='0' FontSize='13'
                                FontFamily='Segoe UI' Cursor='Hand'
                                ToolTip='Fechar' Margin='2,0,0,0'/>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- AREA DO CUBO ISOMETRICO -->
            <Grid Grid.Row='1'>
                <TextBlock Text='Cantos ja utilizados aparecem em cinza.'
                           HorizontalAlignment='Center'
                           Margin='0,10,0,0'
                           FontFamily='Segoe UI' FontSize='11'
                           Foreground='#666'/>

                <Canvas Name='cubeCanvas' Width='520' Height='360'
                        HorizontalAlignment='Center' VerticalAlignment='Top'
                        Margin='0,28,0,0' Background='Transparent'>

                    <!-- Cubo deslocado para o centro do canvas 520 (centro X=260, Y=200).
                         Vertices:
                           NW(topo)    = (260, 90)
                           NE(direita) = (360, 150)
                           SW(esquerda)= (160, 150)
                           SE(frente)  = (260, 210)
                           NW(base)    = (260, 290) — frente inferior
                           NE(base d.) = (360, 250)
                           SW(base e.) = (160, 250)
                    -->

                    <!-- Face frente-esquerda (mais cinza/escura) -->
                    <Polygon Points='160,150 260,210 260,310 160,250'
                             Fill='#B7BFCC' Stroke='#3A4A60' StrokeThickness='1.4'
                             StrokeLineJoin='Round'/>

                    <!-- Face frente-direita (azul claro escuro) -->
                    <Polygon Points='360,150 260,210 260,310 360,250'
                             Fill='#9DAEC4' Stroke='#3A4A60' StrokeThickness='1.4'
                             StrokeLineJoin='Round'/>

                    <!-- Face do topo (rhombus) - mais clara -->
                    <Polygon Points='260,90 360,150 260,210 160,150'
                             Fill='#E2E8F1' Stroke='#3A4A60' StrokeThickness='1.4'
                             StrokeLineJoin='Round'/>

                    <!-- Aresta vertical central (frente-frente) destaque -->
                    <Line X1='260' Y1='210' X2='260' Y2='310'
                          Stroke='#3A4A60' StrokeThickness='1.4'/>

                    <!-- LEGENDA das faces (sutil) -->
                    <TextBlock Canvas.Left='190' Canvas.Top='240'
                               Text='Esquerda' FontFamily='Segoe UI' FontSize='10'
                               Foreground='#5C6B82' Opacity='0.75'/>
                    <TextBlock Canvas.Left='295' Canvas.Top='240'
                               Text='Direita' FontFamily='Segoe UI' FontSize='10'
                               Foreground='#5C6B82' Opacity='0.75'/>
                    <TextBlock Canvas.Left='240' Canvas.Top='148'
                               Text='Topo' FontFamily='Segoe UI' FontSize='10'
                               Foreground='#5C6B82' Opacity='0.75'/>

                    <!-- HOTSPOT NW (Tras/Esquerda) - vertice TOPO do cubo -->
                    <Border Name='hotNW' Width='26' Height='26'
                            CornerRadius='13' Background='#1464BE'
                            BorderBrush='White' BorderThickness='2'
                            Canvas.Left='247' Canvas.Top='77' Cursor='Hand'>
                        <Border.Effect>
                            <DropShadowEffect ShadowDepth='1.5' BlurRadius='4'
                                              Opacity='0.45' Color='#000000'/>
                        </Border.Effect>
                    </Border>
                    <TextBlock Canvas.Left='180' Canvas.Top='52'
                               Width='160' TextAlignment='Center'
                               Text='Tras / Esquerda' FontFamily='Segoe UI'
                               FontSize='11' FontWeight='SemiBold'
                               Foreground='#1E50A0' Name='lblNW'/>

                    <!-- HOTSPOT NE (Tras/Direita) - vertice DIREITA do cubo -->
                    <Border Name='hotNE' Width='26' Height='26'
                            CornerRadius='13' Background='#1464BE'
                            BorderBrush='White' BorderThickness='2'
                            Canvas.Left='347' Canvas.Top='137' Cursor='Hand'>
                        <Border.Effect>
                            <DropShadowEffect ShadowDepth='1.5' BlurRadius='4'
                                              Opacity='0.45' Color='#000000'/>
                        </Border.Effect>
                    </Border>
                    <TextBlock Canvas.Left='382' Canvas.Top='140'
                               Width='130' TextAlignment='Left'
                               Text='Tras / Direita' FontFamily='Segoe UI'
                               FontSize='11' FontWeight='SemiBold'
                               Foreground='#1E50A0' Name='lblNE'/>

                    <!-- HOTSPOT SW (Frente/Esquerda) - vertice ESQUERDA do cubo -->
                    <Border Name='hotSW' Width='26' Height='26'
                            CornerRadius='13' Background='#1464BE'
                            BorderBrush='White' BorderThickness='2'
                            Canvas.Left='147' Canvas.Top='137' Cursor='Hand'>
                        <Border.Effect>
                            <DropShadowEffect ShadowDepth='1.5' BlurRadius='4'
                                              Opacity='0.45' Color='#000000'/>
                        </Border.Effect>
                    </Border>
                    <TextBlock Canvas.Left='8' Canvas.Top='140'
                               Width='130' TextAlignment='Right'
                               Text='Frente / Esquerda' FontFamily='Segoe UI'
                               FontSize='11' FontWeight='SemiBold'
                               Foreground='#1E50A0' Name='lblSW'/>

                    <!-- HOTSPOT SE (Frente/Direita) - vertice FRENTE do cubo -->
                    <Border Name='hotSE' Width='26' Height='26'
                            CornerRadius='13' Background='#1464BE'
                            BorderBrush='White' BorderThickness='2'
                            Canvas.Left='247' Canvas.Top='197' Cursor='Hand'>
                        <Border.Effect>
                            <DropShadowEffect ShadowDepth='1.5' BlurRadius='4'
                                              Opacity='0.45' Color='#000000'/>
                        </Border.Effect>
                    </Border>
                    <TextBlock Canvas.Left='180' Canvas.Top='322'
                               Width='160' TextAlignment='Center'
                               Text='Frente / Direita' FontFamily='Segoe UI'
                               FontSize='11' FontWeight='SemiBold'
                               Foreground='#1E50A0' Name='lblSE'/>
                </Canvas>
            </Grid>

            <!-- RODAPE -->
            <Border Grid.Row='2' Background='#ECEFF4'
                    CornerRadius='0,0,10,10' Padding='14,8'>
                <TextBlock Text='Clique em um dos pontos azuis para escolher o canto.'
                           FontFamily='Segoe UI' FontSize='11' Foreground='#4A5568'
                           HorizontalAlignment='Center'/>
            </Border>
        </Grid>
    </Border>
</Window>";

            // The readers can be disposed right after loading because XamlReader.Load reads the
            // whole markup and returns a fully built object tree.
            using (StringReader sr = new StringReader(xaml))
            using (XmlReader reader = XmlReader.Create(sr))
            {
                _window = (Window)XamlReader.Load(reader);
            }

            // Drag bar — DragMove nativo, um click ja move
            var dragBar = _window.FindName("dragBar") as Border;
            if (dragBar != null)
            {
                // With no system title bar the window has no native drag handle. Pressing the left
                // button on the header therefore starts WPF's DragMove, which moves the window
                // until the button is released.
                dragBar.MouseLeftButtonDown += (s, e) =>
                {
                    // Acting only on the first click of a sequence keeps the second click of a
                    // double click from starting another DragMove.
                    if (e.ClickCount == 1)
                    {
                        // DragMove throws InvalidOperationException when the left mouse button is
                        // no longer pressed. Any exception is swallowed, so such a press simply
                        // does nothing.
                        try { _window.DragMove(); } catch { }
                    }
                };
            }

            // Botoes minimizar/fechar no header customizado
            var btnMin   = _window.FindName("btnMin")   as Button;
            var btnClose = _window.FindName("btnClose") as Button;
            // Each header button is wired only if FindName found it, so a button missing from the
            // XAML just loses its behaviour.
            if (btnMin != null)
            {
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
                // On hover the background becomes white at alpha 60 of 255, a faint highlight over
                // the blue header; leaving restores transparency.
                btnMin.MouseEnter += (s, e) => btnMin.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(60, 255, 255, 255));
                btnMin.MouseLeave += (s, e) => btnMin.Background = System.Windows.Media.Brushes.Transparent;
            }
            if (btnClose != null)
            {
                // Closing from the header explicitly records null, the cancelled result that
                // callers must check for.
                btnClose.Click += (s, e) => { Resultado = null; _window.Close(); };
                // Hover turns the close button red, and leaving restores transparency.
                btnClose.MouseEnter += (s, e) => btnClose.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(232, 26, 61));
                btnClose.MouseLeave += (s, e) => btnClose.Background = System.Windows.Media.Brushes.Transparent;
            }

            // Bindings: cada hotspot -> seleciona e fecha
            string[] cantosCodigo = { "NW", "NE", "SW", "SE" };
            // Element names follow the pattern "hot" or "lbl" plus the corner code, so this loop
            // builds both names from each code instead of listing every element.
            foreach (string cod in cantosCodigo)
            {
                var hot = _window.FindName("hot" + cod) as Border;
                var lbl = _window.FindName("lbl" + cod) as TextBlock;
                // A corner without a hotspot is skipped entirely, while a missing label is
                // tolerated further down.
                if (hot == null) continue;

                // A corner is disabled only when jaUsados is non-null and contains that exact code
                // string.
                bool usado = jaUsados != null && jaUsados.Contains(cod);
                if (usado)
                {
                    hot.Opacity = 0.25;
                    // Turning off hit testing stops hover and click events on this hotspot. The
                    // continue below also means it gets no handlers.
                    hot.IsHitTestVisible = false;
                    hot.Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(136, 136, 136));
                    if (lbl != null)
                    {
                        lbl.Foreground = new SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(160, 160, 160));
                        // The suffix is appended to the label text from the XAML, once per
                        // constructor call.
                        lbl.Text += "  (usado)";
                    }
                    continue;
                }

                // The lambdas below capture these per-iteration copies, so each handler reports
                // its own corner code and resizes its own hotspot.
                string codLocal = cod;
                var hotLocal = hot;
                hotLocal.MouseEnter += (s, e) =>
                {
                    hotLocal.Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(22, 62, 128));
                    // Canvas.Left and Top pin the top-left corner, so growing from 26 to 30 alone
                    // would push the circle right and down. Moving both by 2 keeps the centre
                    // fixed: hotNW goes to 245,75, and its centre stays at 245+15 = 260, 75+15 =
                    // 90.
                    hotLocal.Width = 30; hotLocal.Height = 30;
                    // The corner radius stays at half the size so the hotspot remains a circle.
                    hotLocal.CornerRadius = new CornerRadius(15);
                    double oldLeft = (double)hotLocal.GetValue(System.Windows.Controls.Canvas.LeftProperty);
                    double oldTop  = (double)hotLocal.GetValue(System.Windows.Controls.Canvas.TopProperty);
                    hotLocal.SetValue(System.Windows.Controls.Canvas.LeftProperty, oldLeft - 2);
                    hotLocal.SetValue(System.Windows.Controls.Canvas.TopProperty,  oldTop  - 2);
                };
                // Leaving reverses the hover: the position moves back by 2 from its current value,
                // which relies on each MouseLeave following a matching MouseEnter.
                hotLocal.MouseLeave += (s, e) =>
                {
                    // Color 20,100,190 is the same blue as the #1464BE set in the XAML, restoring
                    // the idle look.
                    hotLocal.Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(20, 100, 190));
                    double curLeft = (double)hotLocal.GetValue(System.Windows.Controls.Canvas.LeftProperty);
                    double curTop  = (double)hotLocal.GetValue(System.Windows.Controls.Canvas.TopProperty);
                    hotLocal.SetValue(System.Windows.Controls.Canvas.LeftProperty, curLeft + 2);
                    hotLocal.SetValue(System.Windows.Controls.Canvas.TopProperty,  curTop  + 2);
                    hotLocal.Width = 26; hotLocal.Height = 26;
                    hotLocal.CornerRadius = new CornerRadius(13);
                };
                // A single left-button press selects the corner at once, with no confirmation
                // step.
                hotLocal.MouseLeftButtonDown += (s, e) =>
                {
                    Resultado = codLocal;
                    _window.Close();
                };
            }
        }

        /// <summary>
        /// Blocks until a hotspot, the close button or another close request ends the dialog; read
        /// Resultado after this returns.
        /// </summary>
        public void ShowDialog()
        {
            _window.ShowDialog();
        }
    }
}
