/*
 * Builds a borderless WPF dialog from a XAML string and lets the user switch between three pages
 * (families, detailing and preferences) that share one content grid. The constructor does all of
 * the building. ShowDialog only shows the window, and the pages are created the first time their
 * section is opened. When an imported file path exists, the preferences page is created early and
 * filled from that file. In edit mode the footer can save every created page as a template or
 * collect their values once into ValoresEditados and close. Callers read SalvouComoModelo,
 * UsarUmaVez and ValoresEditados after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using Document = Autodesk.Revit.DB.Document;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Detalhamento;
using Artemis.FrontEnd.Familias;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Wraps a Window instead of deriving from it, so callers work through ShowDialog and the
    /// result properties.
    /// </summary>
    public class PreferenciasViewer
    {
        /// <summary>
        /// Assigned by _Initialize during construction, so it is never null once the constructor
        /// returns.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private Border _rootBorder;
        private Grid _conteudoPrincipal;
        private string _secaoAtiva;

        /// <summary>
        /// The page fields stay null until their section is opened. The save and use-once handlers
        /// use null checks, so unopened pages take no part.
        /// </summary>
        private FamiliasPage _familiasPage;
        private DetalhamentoPage _detalhamentoPage;
        private PreferenciasPage _preferenciasPage;

        /// <summary>
        /// Null means there is no imported file. A path that does not exist on disk is treated the
        /// same way in _Initialize.
        /// </summary>
        private readonly string _arquivoImportado;
        /// <summary>
        /// In view-only mode the footer has only a close button, so the save and use-once handlers
        /// are never attached and both result flags stay false.
        /// </summary>
        private readonly bool _somenteVisualizacao;
        /// <summary>
        /// Becomes true after a save and stays true even if the user then closes with Cancelar.
        /// </summary>
        public bool SalvouComoModelo { get; private set; } = false;
        public bool UsarUmaVez { get; private set; } = false;

        /// <summary>
        /// Stays null unless "Utilizar uma vez" is clicked, so callers can tell that case apart
        /// from an empty set of values.
        /// </summary>
        public Dictionary<string, string> ValoresEditados { get; private set; } = null;

        /// <summary>
        /// The constructor builds the window, loads any imported file and opens the families page,
        /// which receives doc and the window.
        /// </summary>
        public PreferenciasViewer(Document doc, string arquivoImportado = null, bool somenteVisualizacao = false)
        {
            _doc = doc;
            _arquivoImportado = arquivoImportado;
            _somenteVisualizacao = somenteVisualizacao;
            _Initialize();
        }

        /// <summary>
        /// Blocks until the window closes. The result properties are set by click handlers during
        /// this modal loop, so they are only final after it returns.
        /// </summary>
        public void ShowDialog()
        {
            _window.ShowDialog();
        }

        private void _Initialize()
        {
            string tituloWindow = _somenteVisualizacao ? "ArtemisX - Visualizar Configuracao" : "ArtemisX - Preferencias de Detalhamento";
            // Shows only the file name, not the full path. The text is escaped before it goes into
            // the XAML attribute.
            string subtitulo = _arquivoImportado != null
                ? $"Visualizando: {Path.GetFileName(_arquivoImportado)}"
                : "Edite as preferencias para o detalhamento";

            // The doubled braces in this interpolated verbatim string produce single braces, so
            // XAML reads them as StaticResource markup. Button names must match the FindName calls
            // in _ConectarBotoes; a missing name leaves that button without a handler.
            string botoesRodape = _somenteVisualizacao
                ? $@"
                        <Button Name='btnFecharViewer' Content='Fechar'
                                Style='{{StaticResource BtnPillOutline}}'
                                FontSize='13' Padding='22,8' MinWidth='110'/>"
                : $@"
                        <Button Name='btnSalvarModelo' Content='Salvar como Modelo'
                                Style='{{StaticResource BtnPillPrimary}}'
                                IsEnabled='True' FontSize='13' Padding='22,8'
                                MinWidth='160' Margin='0,0,10,0'/>
                        <Button Name='btnUsarUmaVez' Content='Utilizar uma vez'
                                Style='{{StaticResource BtnPillPrimary}}'
                                FontSize='13' Padding='22,8'
                                MinWidth='150' Margin='0,0,10,0'/>
                        <Button Name='btnFecharViewer' Content='Cancelar'
                                Style='{{StaticResource BtnPillOutline}}'
                                FontSize='13' Padding='22,8' MinWidth='110'/>";

            // WindowStyle None with AllowsTransparency removes the system title bar. For that
            // reason, dragging, minimizing, closing and the rounded clip are all handled in code.
            // The subtitle attribute is quoted with apostrophes, so '&' is escaped first (this
            // keeps the later entities from being escaped twice) and then '<', '>' and the
            // apostrophe. For example, a&b's.json becomes a&amp;b&apos;s.json.
            var xaml = $@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='{tituloWindow}'
        Width='1320' Height='820'
        MinWidth='1280' MinHeight='720'
        WindowStartupLocation='CenterScreen'
        ResizeMode='CanResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'>

    <Window.Resources>
{ArtemisStyles.ResourcesXaml}
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='16' Background='#F0F2F8' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='96'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- ═══ SIDEBAR ═══ -->
            <Border Grid.Column='0' Background='#494949'>
                <StackPanel>
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand'>
                        <Grid Name='logoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Opacity='1.0'/>
                            <Image Source='pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Name='logoGlow'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>
                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>
                    <StackPanel VerticalAlignment='Center'>
                        <Border Name='navFamilias' Cursor='Hand' Background='#6B4FA0' Padding='0,12' Margin='0,30,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='📦' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Famílias' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navDetalhamento' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='🎯' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Detalhamento' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navPreferencias' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='⚙' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Preferências' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ═══ CONTEUDO ═══ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='100'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='64'/>
                </Grid.RowDefinitions>

                <Border Grid.Row='0' Background='#1E50A0'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='24,18,24,12' HorizontalAlignment='Center' VerticalAlignment='Center'>
                            <TextBlock Text='Preferências de Detalhamento'
                                       FontFamily='Segoe UI' FontSize='22' FontWeight='SemiBold'
                                       Foreground='White' HorizontalAlignment='Center'/>
                            <TextBlock Text='{subtitulo.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;")}'
                                       FontFamily='Segoe UI' FontSize='12' Foreground='#B0CCFF'
                                       Margin='0,4,0,0' HorizontalAlignment='Center'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Top' Margin='0,8,12,0'>
                            <Button Name='btnMinimizar' Content='─'
                                    Width='36' Height='36' FontSize='16' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                            <Button Name='btnFecharJanela' Content='X'
                                    Width='36' Height='36' FontSize='14' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    Style='{{StaticResource BtnFechar}}'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <Border Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
                    <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,18,0'>
                        {botoesRodape}
                    </StackPanel>
                </Border>
            </Grid>
        </Grid>
    </Border>
</Window>";

            // The theme step rewrites the XAML text before it is parsed, so it must get the full
            // markup, including the inserted style resources.
            var styledXaml = ArtemisStyles.AplicarTema(xaml);
            using (var reader = XmlReader.Create(new System.IO.StringReader(styledXaml)))
            {
                // A markup error makes XamlReader.Load throw here, and that exception leaves the
                // constructor.
                _window = (Window)XamlReader.Load(reader);
            }

            // FindName searches the namescope of the loaded window. With `as`, a missing name
            // gives null instead of an exception, and the later methods check for that.
            _rootBorder = _window.FindName("rootBorder") as Border;
            _mainGrid = _window.FindName("mainGrid") as Grid;
            _rightGrid = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;

            // The preferences page is created here only for an existing file: read into memory
            // when view-only, imported otherwise. In every other case it is created empty on the
            // first visit to its section.
            if (_arquivoImportado != null && File.Exists(_arquivoImportado))
            {
                _preferenciasPage = new PreferenciasPage();
                if (_somenteVisualizacao)
                {
                    _preferenciasPage.CarregarEmMemoria(_arquivoImportado);
                }
                else
                {
                    _preferenciasPage.ImportarDeArquivo(_arquivoImportado);
                }
            }

            // Runs after the named elements have been looked up, because both methods resolve
            // their controls from _window.
            _ConectarEventosSidebar();
            _ConectarBotoes();

            // DragMove throws InvalidOperationException when the left mouse button is not down.
            // The empty catch keeps a stray event from ending the dialog.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };
            // ActualWidth and ActualHeight are zero before layout, so the clip is rebuilt on
            // Loaded and again on every resize.
            _window.SizeChanged += (s, e) => _UpdateClip();
            _window.Loaded += (s, e) => _UpdateClip();

            // Opening the families section here creates FamiliasPage during construction, so _doc
            // is used before ShowDialog is called.
            _TrocarSecao("Familias");
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Clips the root border to a rounded rectangle with radius 16, matching its CornerRadius,
        /// so child content cannot draw past the corners. For example, an 1320x820 border gets
        /// Rect(0,0,1320,820) with radii 16,16.
        /// </summary>
        private void _UpdateClip()
        {
            if (_rootBorder == null) return;
            _rootBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight),
                16, 16);
        }

        private void _ConectarBotoes()
        {
            var btnMin = _window.FindName("btnMinimizar") as Button;
            var btnFechar = _window.FindName("btnFecharJanela") as Button;
            var btnFecharViewer = _window.FindName("btnFecharViewer") as Button;
            var btnSalvar = _window.FindName("btnSalvarModelo") as Button;
            var btnUsarUmaVez = _window.FindName("btnUsarUmaVez") as Button;

            if (btnMin != null) btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            if (btnFechar != null) btnFechar.Click += (s, e) => _window.Close();
            if (btnFecharViewer != null) btnFecharViewer.Click += (s, e) => _window.Close();

            // Saves preferences, then detailing, then families, skipping pages that were never
            // created. ArtemisConfig.Recarregar runs only after all of them have saved. The window
            // stays open and a toast confirms the save.
            if (btnSalvar != null)
            {
                btnSalvar.Click += (s, e) =>
                {
                    _preferenciasPage?.Salvar();
                    _detalhamentoPage?.Salvar();
                    _familiasPage?.Salvar();
                    ArtemisConfig.Recarregar();
                    SalvouComoModelo = true;
                    _MostrarToast("Modelo salvo com sucesso!");
                };
            }

            if (btnUsarUmaVez != null)
            {
                // Merges the values from each created page into one new dictionary. Later pages
                // overwrite equal keys, so families beats detailing, which beats preferences. For
                // example, if preferences and families both return key X, the value from families
                // is kept.
                btnUsarUmaVez.Click += (s, e) =>
                {
                    ValoresEditados = new Dictionary<string, string>();
                    if (_preferenciasPage != null)
                    {
                        var vals = _preferenciasPage.ColetarValores();
                        if (vals != null) foreach (var kv in vals) ValoresEditados[kv.Key] = kv.Value;
                    }
                    if (_detalhamentoPage != null)
                    {
                        var vals = _detalhamentoPage.ColetarValores();
                        if (vals != null) foreach (var kv in vals) ValoresEditados[kv.Key] = kv.Value;
                    }
                    if (_familiasPage != null)
                    {
                        var vals = _familiasPage.ColetarValores();
                        if (vals != null) foreach (var kv in vals) ValoresEditados[kv.Key] = kv.Value;
                    }
                    // The flag is set before Close so that it is already true when ShowDialog
                    // returns to the caller.
                    UsarUmaVez = true;
                    _window.Close();
                };
            }
        }

        /// <summary>
        /// Shows a green notice for 2.5 seconds at the top of the content grid, over the current
        /// page.
        /// </summary>
        private void _MostrarToast(string texto)
        {
            var toast = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E7A3A")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 10, 20, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock
                {
                    Text = "✔  " + texto,
                    Foreground = Brushes.White,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold
                }
            };

            if (_conteudoPrincipal != null)
            {
                // The toast is added to the same grid that holds the page. A section switch within
                // the 2.5 seconds clears it early, and the later Remove then does nothing.
                _conteudoPrincipal.Children.Add(toast);
                // DispatcherTimer fires on the UI thread, so the tick handler can change Children
                // directly.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                timer.Tick += (ts, te) =>
                {
                    _conteudoPrincipal.Children.Remove(toast);
                    // Stopping in the first tick makes the timer fire once instead of every 2.5
                    // seconds.
                    timer.Stop();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Each sidebar border opens its section. The section strings must match the cases in
        /// _CarregarConteudo and the "nav" + section names used in _AtualizarVisualSidebar.
        /// </summary>
        private void _ConectarEventosSidebar()
        {
            var navFam = _window.FindName("navFamilias") as Border;
            var navDet = _window.FindName("navDetalhamento") as Border;
            var navPref = _window.FindName("navPreferencias") as Border;

            if (navFam != null) navFam.MouseLeftButtonDown += (s, e) => _TrocarSecao("Familias");
            if (navDet != null) navDet.MouseLeftButtonDown += (s, e) => _TrocarSecao("Detalhamento");
            if (navPref != null) navPref.MouseLeftButtonDown += (s, e) => _TrocarSecao("Preferencias");
        }

        /// <summary>
        /// Updates the sidebar highlight first and then replaces the page content, so both always
        /// refer to the same section.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            _secaoAtiva = secao;
            _AtualizarVisualSidebar(secao);
            _CarregarConteudo(secao);
        }

        /// <summary>
        /// Resets all three items to the colours set in the XAML (transparent background, #C8BADC
        /// label) and then highlights the active one with #6B4FA0 and a white label. This relies on
        /// the label being the second child of each item's StackPanel.
        /// </summary>
        private void _AtualizarVisualSidebar(string secao)
        {
            foreach (var nav in new[] { "navFamilias", "navDetalhamento", "navPreferencias" })
            {
                var border = _window.FindName(nav) as Border;
                if (border != null) { border.Background = Brushes.Transparent; var sp = border.Child as StackPanel; if (sp != null && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb) tb.Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xBA, 0xDC)); }
            }

            // Builds the element name from the section, so "Familias" maps to navFamilias. An
            // unknown section leaves every item unhighlighted.
            var active = _window.FindName("nav" + secao) as Border;
            if (active != null) { active.Background = new SolidColorBrush(Color.FromRgb(0x6B, 0x4F, 0xA0)); var sp = active.Child as StackPanel; if (sp != null && sp.Children.Count > 1 && sp.Children[1] is TextBlock tb) tb.Foreground = Brushes.White; }
        }

        /// <summary>
        /// Clears the grid and adds the chosen page's content. The page objects stay in their
        /// fields and are reused on later visits. A section with no case leaves the grid empty.
        /// </summary>
        private void _CarregarConteudo(string secao)
        {
            if (_conteudoPrincipal == null) return;
            _conteudoPrincipal.Children.Clear();

            switch (secao)
            {
                case "Familias":
                    if (_familiasPage == null) _familiasPage = new FamiliasPage(_doc, _window);
                    _conteudoPrincipal.Children.Add(_familiasPage.GetContent());
                    break;
                case "Detalhamento":
                    if (_detalhamentoPage == null) _detalhamentoPage = new DetalhamentoPage();
                    _conteudoPrincipal.Children.Add(_detalhamentoPage.GetContent());
                    break;
                case "Preferencias":
                    if (_preferenciasPage == null) _preferenciasPage = new PreferenciasPage();
                    _conteudoPrincipal.Children.Add(_preferenciasPage.GetContent());
                    break;
            }
        }

        private void _StartSidebarLogoAnimation()
        {
            var logoGrid = _window.FindName("logoGrid") as Grid;
            if (logoGrid == null) return;

            // The centre (30,30) is the middle of the 60x60 logo, so scaling and rotation happen
            // around its centre.
            var scaleXY = new ScaleTransform(1.0, 1.0, 30.0, 30.0);
            var skew = new SkewTransform(0.0, 0.0, 30.0, 30.0);
            var translate = new TranslateTransform(0.0, 0.0);
            var rotate = new RotateTransform(0.0, 30.0, 30.0);
            // The order in which the transforms are added fixes the indices in the property paths
            // below: [0] is the scale and [3] is the rotation. Reordering the transforms would
            // point the animations at the wrong ones.
            var group = new TransformGroup();
            group.Children.Add(scaleXY);
            group.Children.Add(skew);
            group.Children.Add(translate);
            group.Children.Add(rotate);
            logoGrid.RenderTransform = group;

            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            var easing = new KeySpline(0.4, 0.0, 0.6, 1.0);

            // Only ScaleX is animated, so the logo narrows horizontally to 78% at 25% and 75% of
            // 5.7 s (about 1.4 s and 4.3 s) and returns to full width between those points.
            var scalePulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(5.7) };
            scalePulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            scalePulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.25), easing));
            scalePulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.50), easing));
            scalePulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.75), easing));
            scalePulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), easing));
            Storyboard.SetTarget(scalePulse, logoGrid);
            Storyboard.SetTargetProperty(scalePulse, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(scalePulse);

            // Sways to -3 and then +3 degrees over 6.5 s. The repeating storyboard lasts as long
            // as its longest child, so the scale animation holds at 1.0 for the last 0.8 s of each
            // cycle.
            var rotateSway = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6.5) };
            rotateSway.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            rotateSway.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(0.25), easing));
            rotateSway.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.50), easing));
            rotateSway.KeyFrames.Add(new SplineDoubleKeyFrame(3.0, KeyTime.FromPercent(0.75), easing));
            rotateSway.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), easing));
            Storyboard.SetTarget(rotateSway, logoGrid);
            Storyboard.SetTargetProperty(rotateSway, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            storyboard.Children.Add(rotateSway);
            // Passing true makes the storyboard controllable through logoGrid, and
            // RepeatBehavior.Forever keeps it running while the window is open.
            storyboard.Begin(logoGrid, true);

            // The glow image's DropShadowEffect is found through its Image; if either is missing,
            // the glow animation is skipped.
            var glowEffect = ((_window.FindName("logoGlow") as Image)?.Effect) as System.Windows.Media.Effects.DropShadowEffect;
            if (glowEffect != null)
            {
                // Moves the blur between 12 and 30 over 3.2 s each way, which overrides the value
                // of 15 set in the XAML.
                var glowAnim = new DoubleAnimation
                {
                    From = 12,
                    To = 30,
                    Duration = TimeSpan.FromSeconds(3.2),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                // Runs on the effect itself rather than in the storyboard, so it repeats on its
                // own timing.
                glowEffect.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, glowAnim);
            }
        }
    }
}
