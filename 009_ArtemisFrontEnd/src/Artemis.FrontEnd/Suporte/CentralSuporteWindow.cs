/*
 * Builds and runs a borderless support-center dialog inside the host process. The constructor
 * loads the content index, parses a XAML shell with theme colors spliced into it, looks up its
 * named elements, attaches handlers and opens the home section. Navigation goes through
 * _AbrirSecao, which highlights the sidebar entry, sets the header from CABECALHOS and swaps a
 * lazily created page into the content grid. AbrirTutorial bypasses the sidebar to show a single
 * article. Most pages receive this window so they can call back into navigation, toasts and
 * hide/show. Switching theme closes this window and opens a fresh instance with the same bounds,
 * because colors are fixed into the markup and brushes when it is built.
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
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Suporte.Secoes;

namespace Artemis.FrontEnd.Suporte
{
    /// <summary>
    /// Janela principal da Central de Suporte.
    /// Secoes na barra lateral (Inicio, Biblioteca, Tour, FAQ, Novidades,
    /// Progresso, Contato), busca global (Ctrl+K), progresso persistido
    /// e toast de feedback.
    ///
    /// Visual adaptativo: respeita o tema ativo (Claro/Escuro) via ArtemisTheme.
    /// </summary>
    public class CentralSuporteWindow
    {
        /// <summary>
        /// Root of the parsed XAML. The other UI fields are either named children looked up in it
        /// or controls inserted into it.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Grid inside the ScrollViewer. _AbrirSecao and AbrirTutorial clear it and then add the
        /// single element to display.
        /// </summary>
        private Grid _contentHost;
        /// <summary>
        /// Receives the StackPanel of nav items built by _MontarSidebar.
        /// </summary>
        private Grid _navMenu;
        private TextBlock _txtTitulo;
        private TextBlock _txtSubtitulo;
        /// <summary>
        /// Created in _MontarBusca. _WireUp subscribes to its events, so _Build must have run
        /// before _WireUp.
        /// </summary>
        private BuscaGlobalControl _busca;
        /// <summary>
        /// Spans all three grid rows so it floats above the footer. It stays collapsed until
        /// MostrarToast fills it.
        /// </summary>
        private Border _toastHost;
        /// <summary>
        /// Loaded once in the constructor and shared with the search control and every page.
        /// </summary>
        private readonly IndiceConteudo _indice;

        /// <summary>
        /// Page objects are created on the first visit to their section and reused afterwards, so
        /// each keeps its own state between visits. _artigo is the exception and is replaced on
        /// every AbrirTutorial call.
        /// </summary>
        private HomePage _home;
        private BibliotecaPage _biblioteca;
        private TourPage _tour;
        private FAQPage _faq;
        private NovidadesPage _novidades;
        private ProgressoPage _progresso;
        private ContatoPage _contato;
        private ArtigoPage _artigo;

        /// <summary>
        /// Maps section id to its sidebar Border. Filled by _MontarSidebar and iterated whenever
        /// the highlight is repainted.
        /// </summary>
        private readonly Dictionary<string, Border> _navItems = new Dictionary<string, Border>();
        private readonly Dictionary<string, UIElement> _paginasCache = new Dictionary<string, UIElement>();

        /// <summary>
        /// Header text per section id: index 0 is the title and index 1 the subtitle. Ids with no
        /// entry, such as "_artigo", leave the header as it was.
        /// </summary>
        private static readonly Dictionary<string, string[]> CABECALHOS = new Dictionary<string, string[]>
        {
            { "inicio",        new[] { "Suporte ArtemisX", "Sua central de engenharia BIM em um so lugar." } },
            { "biblioteca",    new[] { "Biblioteca", "Tutoriais por categoria, nivel e tempo de leitura." } },
            { "tour",          new[] { "Tour Guiado", "Aprenda no contexto real do plugin, dentro do Revit." } },
            { "faq",           new[] { "Duvidas Frequentes", "Respostas rapidas para as perguntas mais comuns." } },
            { "novidades",     new[] { "Novidades", "O que mudou em cada versao do plugin." } },
            { "progresso",     new[] { "Seu Progresso", "Acompanhe trilhas, tutoriais concluidos e conquistas." } },
            { "contato",       new[] { "Falar com a Equipe", "Email, WhatsApp ou formulario — escolha o que preferir." } }
        };

        /// <summary>
        /// Id of the section on screen. The sidebar hover handlers compare against it so the active
        /// item keeps its highlight when the mouse leaves.
        /// </summary>
        private string _secaoAtiva = "inicio";

        public CentralSuporteWindow()
        {
            // Loaded before _Build because _Build reads VersaoAtual for the footer text and the
            // Novidades badge.
            _indice = IndiceLoader.Carregar();
            _Build();
            // Must follow _Build: it looks up named elements and subscribes to _busca, which only
            // exist afterwards.
            _WireUp();
            // Fills the content grid and header before the first show, so the window never opens
            // empty.
            _AbrirSecao("inicio");
        }

        /// <summary>
        /// Blocks until the window closes. It first makes the host process's main window the Win32
        /// owner, so CenterOwner positions the dialog over it and it stays above it.
        /// </summary>
        public void ShowDialog()
        {
            try
            {
                // The handle is zero when the process has no main window. In that case the dialog
                // is shown without an owner.
                var revitHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (revitHwnd != IntPtr.Zero)
                {
                    // WindowInteropHelper sets the owner by raw handle, because the host window is
                    // not a WPF Window object.
                    var owner = new System.Windows.Interop.WindowInteropHelper(_window);
                    owner.Owner = revitHwnd;
                }
            }
            catch { }
            // Any failure while finding or setting the owner was swallowed above, so the dialog
            // still opens, just unowned.
            _window.ShowDialog();
        }

        // =====================================================================
        // UI
        // =====================================================================
        private void _Build()
        {
            // The markup is assembled as a string, with theme hex colors and shared resources
            // concatenated in, passed through ArtemisStyles.AplicarTema, then parsed through an
            // XmlReader into a Window. WindowStyle None with a transparent background gives the
            // rounded border but removes system chrome. Header dragging and the custom title
            // buttons below replace it.
            using (StringReader sr = new StringReader(ArtemisStyles.AplicarTema(@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Suporte ArtemisX'
        Width='1180' Height='760'
        MinWidth='980' MinHeight='640'
        WindowStartupLocation='CenterOwner'
        WindowStyle='None'
        AllowsTransparency='True'
        Background='Transparent'>
    <Window.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Window.Resources>

    <Border x:Name='rootBorder' CornerRadius='12'
            Background='" + ArtemisTheme.FundoJanelaHex + @"'
            BorderBrush='" + ArtemisTheme.BordaHex + @"'
            BorderThickness='1'
            ClipToBounds='True'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='64'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='40'/>
            </Grid.RowDefinitions>

            <!-- ═══════════════ HEADER ═══════════════ -->
            <Border Grid.Row='0' x:Name='headerBd'
                    Background='" + ArtemisTheme.CabecalhoHex + @"'
                    BorderBrush='" + ArtemisTheme.BordaSutilHex + @"'
                    BorderThickness='0,0,0,1'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <!-- Logo + nome -->
                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center' Margin='22,0,0,0'>
                        <Border Width='34' Height='34' CornerRadius='17'
                                Background='#7355C8'>
                            <TextBlock Text='A' FontSize='18' FontWeight='Bold' Foreground='White'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <StackPanel Margin='12,0,0,0' VerticalAlignment='Center'>
                            <TextBlock Text='Suporte ArtemisX'
                                       FontFamily='Segoe UI' FontSize='14' FontWeight='SemiBold'
                                       Foreground='" + ArtemisTheme.TextoCabecalhoHex + @"'/>
                            <TextBlock Text='Aprenda. Domine. Detalhe.'
                                       FontFamily='Segoe UI' FontSize='10' FontStyle='Italic'
                                       Foreground='" + ArtemisTheme.TextoCabecalhoSubHex + @"'/>
                        </StackPanel>
                    </StackPanel>

                    <!-- Caixa de busca -->
                    <Grid Grid.Column='1' MaxWidth='560' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='32,0,32,0'>
                        <Grid x:Name='buscaHost'/>
                    </Grid>

                    <!-- Acoes -->
                    <StackPanel Grid.Column='2' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,12,0'>
                        <Button x:Name='btnTema' Width='36' Height='36' Background='Transparent'
                                BorderThickness='0' Cursor='Hand' Margin='0,0,6,0'>
                            <TextBlock x:Name='txtTema' Text='☼' FontSize='17'
                                       Foreground='" + ArtemisTheme.TextoCabecalhoHex + @"'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Button>
                        <Grid x:Name='botoesJanelaHost'/>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- ═══════════════ BODY ═══════════════ -->
            <Grid Grid.Row='1'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='220'/>
                    <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>

                <!-- Sidebar -->
                <Border Grid.Column='0' Background='" + ArtemisTheme.NavFundoHex + @"'
                        BorderBrush='" + ArtemisTheme.BordaSutilHex + @"'
                        BorderThickness='0,0,1,0'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                            <RowDefinition Height='Auto'/>
                        </Grid.RowDefinitions>

                        <!-- Menu -->
                        <StackPanel Grid.Row='0' Margin='0,18,0,0'>
                            <TextBlock Text='NAVEGACAO'
                                       FontFamily='Segoe UI' FontSize='9' FontWeight='Bold'
                                       Foreground='" + ArtemisTheme.TextoDicaHex + @"'
                                       Margin='20,0,0,10'/>
                            <Grid x:Name='navMenuHost'/>
                        </StackPanel>

                        <!-- Espaco -->
                        <Border Grid.Row='1'/>

                        <!-- Bloco inferior: continue de onde parou -->
                        <Border Grid.Row='2' Margin='14,0,14,16' Padding='14'
                                CornerRadius='10'
                                Background='" + ArtemisTheme.AccentSecundarioHex + @"'>
                            <StackPanel>
                                <TextBlock Text='💡 Dica do dia'
                                           FontFamily='Segoe UI' FontSize='10' FontWeight='Bold'
                                           Foreground='White' Opacity='0.85'/>
                                <TextBlock x:Name='txtDicaDia'
                                           Text='Use Ctrl+K para abrir a busca em qualquer tela.'
                                           FontFamily='Segoe UI' FontSize='11'
                                           Foreground='White' TextWrapping='Wrap'
                                           Margin='0,6,0,0'/>
                            </StackPanel>
                        </Border>
                    </Grid>
                </Border>

                <!-- Content -->
                <Grid Grid.Column='1'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='*'/>
                    </Grid.RowDefinitions>

                    <!-- Faixa de titulo da secao -->
                    <Border Grid.Row='0' Margin='28,22,28,10'>
                        <StackPanel>
                            <TextBlock x:Name='txtTituloSecao' Text='Suporte ArtemisX'
                                       FontFamily='Segoe UI' FontSize='24' FontWeight='SemiBold'
                                       Foreground='" + ArtemisTheme.TextoTituloHex + @"'/>
                            <TextBlock x:Name='txtSubtituloSecao' Text=''
                                       FontFamily='Segoe UI' FontSize='12'
                                       Foreground='" + ArtemisTheme.TextoDicaHex + @"'
                                       Margin='0,4,0,0'/>
                        </StackPanel>
                    </Border>

                    <ScrollViewer Grid.Row='1'
                                  VerticalScrollBarVisibility='Auto'
                                  HorizontalScrollBarVisibility='Disabled'
                                  Padding='28,0,28,28'>
                        <Grid x:Name='contentHost'/>
                    </ScrollViewer>
                </Grid>
            </Grid>

            <!-- ═══════════════ FOOTER ═══════════════ -->
            <Border Grid.Row='2' Background='" + ArtemisTheme.FundoRodapeHex + @"'
                    BorderBrush='" + ArtemisTheme.BordaRodapeHex + @"'
                    BorderThickness='0,1,0,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center' Margin='22,0,0,0'>
                        <Border Width='10' Height='10' CornerRadius='5'
                                Background='" + ArtemisTheme.StatusOkTextoHex + @"' Margin='0,0,8,0'/>
                        <TextBlock Text='Online — tempo medio de resposta: 12 min'
                                   FontFamily='Segoe UI' FontSize='11'
                                   Foreground='" + ArtemisTheme.TextoDicaHex + @"'
                                   VerticalAlignment='Center'/>
                    </StackPanel>

                    <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,16,0'>
                        <TextBlock x:Name='txtVersao' Text='v1.4.0'
                                   FontFamily='Segoe UI' FontSize='11'
                                   Foreground='" + ArtemisTheme.TextoDicaHex + @"'
                                   Margin='0,0,16,0' VerticalAlignment='Center'/>
                        <Button x:Name='btnFalarAgora' Style='{StaticResource BtnPillPrimary}'
                                FontSize='11' Padding='14,6'>
                            <StackPanel Orientation='Horizontal'>
                                <TextBlock Text='💬' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Falar agora' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- ═══════════════ TOAST ═══════════════ -->
            <Border x:Name='toastHost' Grid.RowSpan='3'
                    HorizontalAlignment='Right' VerticalAlignment='Bottom'
                    Margin='0,0,28,60'
                    Visibility='Collapsed'/>
        </Grid>
    </Border>
</Window>")))
            using (var xr = System.Xml.XmlReader.Create(sr))
                _window = (Window)XamlReader.Load(xr);

            // These names must match the x:Name values in the markup. A renamed element yields
            // null here and a NullReferenceException at its first use.
            _contentHost = _window.FindName("contentHost") as Grid;
            _navMenu = _window.FindName("navMenuHost") as Grid;
            _txtTitulo = _window.FindName("txtTituloSecao") as TextBlock;
            _txtSubtitulo = _window.FindName("txtSubtituloSecao") as TextBlock;
            // Toast host lookup. The footer version below shows "v" plus VersaoAtual, so "2.1"
            // becomes "v2.1"; it falls back to "v1.0" when the index version is null or empty.
            _toastHost = _window.FindName("toastHost") as Border;

            (_window.FindName("txtVersao") as TextBlock).Text = string.IsNullOrEmpty(_indice.VersaoAtual)
                ? "v1.0" : "v" + _indice.VersaoAtual;

            // These run after the lookups because they fill the host grids found above:
            // navMenuHost, buscaHost and botoesJanelaHost.
            _MontarSidebar();
            _MontarBusca();
            _MontarBotoesJanela();

            // Arrastar a janela pelo header.
            var headerBd = _window.FindName("headerBd") as Border;
            // The borderless window has no title bar, so the header border handles moving it.
            headerBd.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove is only valid while the left button is down, hence the button check.
                if (e.ChangedButton == MouseButton.Left)
                    _window.DragMove();
            };
        }

        private void _WireUp()
        {
            // The glyph below is a sun while the dark theme is active and a moon while the light
            // one is.
            var btnTema = _window.FindName("btnTema") as Button;
            (_window.FindName("txtTema") as TextBlock).Text = ArtemisTheme.IsEscuro ? "☼" : "☾";
            // A theme change rebuilds the whole window rather than restyling it in place.
            btnTema.Click += (s, e) => _AlternarTema();

            (_window.FindName("btnFalarAgora") as Button).Click += (s, e) => _AbrirSecao("contato");

            // PreviewKeyDown tunnels from the window down before focused controls see the key, so
            // Ctrl+K works even while a text box has focus.
            _window.PreviewKeyDown += (s, e) =>
            {
                // The modifier test is a bitwise mask, so Ctrl+Shift+K also matches.
                if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Marking the event handled keeps the K from being typed into the control that
                    // had focus.
                    _busca?.FocarInput();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape closes the window wherever focus is, including inside the search box.
                    _window.Close();
                }
            };

            // Search results route into the same navigation methods the sidebar and pages use.
            _busca.AbrirTutorial += (t) => AbrirTutorial(t);
            // The order matters. _AbrirSecao creates _faq on the first visit, so FocarFAQ is only
            // reached after the page exists.
            _busca.AbrirFAQ += (f) =>
            {
                _AbrirSecao("faq");
                _faq?.FocarFAQ(f.Id);
            };
            // A contact request from search opens the same section as the footer button.
            _busca.PedirContato += () => _AbrirSecao("contato");
        }

        // ---------------------------------------------------------------
        // Sidebar (navegacao)
        // ---------------------------------------------------------------
        private void _MontarSidebar()
        {
            // Each row holds id, icon and label. An id must match a CABECALHOS key and a case in
            // _AbrirSecao; otherwise a click clears the content and leaves the header unchanged.
            var navDefs = new[] {
                new[] { "inicio",      "🏠", "Inicio" },
                new[] { "biblioteca",  "📚", "Biblioteca" },
                new[] { "tour",        "🎯", "Tour Guiado" },
                new[] { "faq",         "?",  "Duvidas (FAQ)" },
                new[] { "novidades",   "✦",  "Novidades" },
                new[] { "progresso",   "◐",  "Progresso" },
                new[] { "contato",     "✉",  "Contato" },
            };

            var stack = new StackPanel();

            foreach (var def in navDefs)
            {
                // The id is copied into a loop local, and the click and hover lambdas below
                // capture that value.
                string captId = def[0];
                string icon = def[1];
                string titulo = def[2];

                // The 3-pixel left border is always present, transparent until the item is active,
                // so the accent bar appears without shifting the layout.
                var bd = new Border
                {
                    Padding = new Thickness(20, 11, 18, 11),
                    Margin = new Thickness(0, 1, 0, 1),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    BorderBrush = Brushes.Transparent,
                    Cursor = Cursors.Hand
                };

                var sp = new StackPanel { Orientation = Orientation.Horizontal };

                // The fixed width of 22 lines up the labels even though the icon glyphs differ in
                // width.
                sp.Children.Add(new TextBlock
                {
                    Text = icon,
                    FontSize = 14,
                    Width = 22,
                    Foreground = ArtemisTheme.NavTextoBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                });

                sp.Children.Add(new TextBlock
                {
                    Text = titulo,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.NavTextoBrush,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });

                // The badge appears when the index version differs from the last version the user
                // saw, as stored in ProgressoUsuario. Opening Novidades records the version and
                // removes the badge.
                if (captId == "novidades" && _indice.VersaoAtual != ProgressoUsuario.UltimaVersaoVista)
                {
                    // _RemoverBadgeNovidades finds this element by its Width of 8, so changing the
                    // size would stop the removal from working.
                    var badge = new Border
                    {
                        Width = 8,
                        Height = 8,
                        CornerRadius = new CornerRadius(4),
                        Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xE5, 0x3E, 0x3E)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0)
                    };
                    sp.Children.Add(badge);
                }

                bd.Child = sp;

                // Clicking anywhere in the item opens its section by the captured id.
                bd.MouseLeftButtonDown += (s, e) => _AbrirSecao(captId);
                // Hover reuses the active-item background brush. The active item is skipped so its
                // highlight is not touched.
                bd.MouseEnter += (s, e) =>
                {
                    if (_secaoAtiva != captId)
                        bd.Background = ArtemisTheme.NavAtivoFundoBrush;
                };
                // Without the _secaoAtiva check, leaving the active item would clear its
                // highlight.
                bd.MouseLeave += (s, e) =>
                {
                    if (_secaoAtiva != captId)
                        bd.Background = Brushes.Transparent;
                };

                stack.Children.Add(bd);
                // A duplicate id would overwrite the earlier entry, leaving that Border outside
                // highlight handling.
                _navItems[captId] = bd;
            }

            _navMenu.Children.Add(stack);
        }

        private void _MontarBusca()
        {
            // The control receives the shared index it searches. _WireUp later subscribes to its
            // events.
            _busca = new BuscaGlobalControl(_indice);
            (_window.FindName("buscaHost") as Grid).Children.Add(_busca);
        }

        /// <summary>
        /// The borderless window needs its own minimize, maximize and close buttons.
        /// </summary>
        private void _MontarBotoesJanela()
        {
            var host = _window.FindName("botoesJanelaHost") as Grid;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(TitleBarButtons.CriarMinimizar(() => _window.WindowState = WindowState.Minimized));
            // One button toggles between Maximized and Normal depending on the current state.
            panel.Children.Add(TitleBarButtons.CriarMaximizar(() => _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
            panel.Children.Add(TitleBarButtons.CriarFechar(() => _window.Close()));
            host.Children.Add(panel);
        }

        // ---------------------------------------------------------------
        // Navegacao entre secoes
        // ---------------------------------------------------------------
        public void _AbrirSecao(string secao)
        {
            // Set first so the hover handlers see the new section immediately.
            _secaoAtiva = secao;

            // Every item is repainted. The active one gets the highlight background, the accent
            // left border and title-colored text; all others are reset to transparent and the nav
            // text color.
            foreach (var kvp in _navItems)
            {
                bool ativo = kvp.Key == secao;
                kvp.Value.Background = ativo ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent;
                kvp.Value.BorderBrush = ativo ? ArtemisTheme.RoxoMarcaBrush : Brushes.Transparent;

                // Only TextBlock children are recolored, so the Novidades badge Border keeps its
                // red fill.
                var sp = kvp.Value.Child as StackPanel;
                if (sp != null)
                {
                    foreach (var child in sp.Children)
                    {
                        if (child is TextBlock tb)
                        {
                            tb.Foreground = ativo ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.NavTextoBrush;
                        }
                    }
                }
            }

            string[] cab;
            // An id missing from CABECALHOS keeps the previous header text.
            if (CABECALHOS.TryGetValue(secao, out cab))
            {
                _txtTitulo.Text = cab[0];
                _txtSubtitulo.Text = cab[1];
            }

            // Each case creates its page on the first visit and reuses it later. NovidadesPage and
            // ContatoPage are built without a reference to this window.
            UIElement conteudo = null;
            switch (secao)
            {
                case "inicio":
                    if (_home == null) _home = new HomePage(_indice, this);
                    conteudo = _home.GetContent();
                    break;
                case "biblioteca":
                    if (_biblioteca == null) _biblioteca = new BibliotecaPage(_indice, this);
                    conteudo = _biblioteca.GetContent();
                    break;
                case "tour":
                    if (_tour == null) _tour = new TourPage(_indice, this);
                    conteudo = _tour.GetContent();
                    break;
                case "faq":
                    if (_faq == null) _faq = new FAQPage(_indice, this);
                    conteudo = _faq.GetContent();
                    break;
                case "novidades":
                    if (_novidades == null) _novidades = new NovidadesPage(_indice);
                    conteudo = _novidades.GetContent();
                    // Records the current version as seen and drops the badge. It stays off on
                    // later opens until the index version changes.
                    ProgressoUsuario.UltimaVersaoVista = _indice.VersaoAtual;
                    _RemoverBadgeNovidades();
                    break;
                case "progresso":
                    if (_progresso == null) _progresso = new ProgressoPage(_indice, this);
                    conteudo = _progresso.GetContent();
                    break;
                case "contato":
                    if (_contato == null) _contato = new ContatoPage();
                    conteudo = _contato.GetContent();
                    break;
            }

            // Clearing detaches the previous element. This is needed because a cached page element
            // is re-added on later visits, and a WPF element can have only one parent.
            _contentHost.Children.Clear();
            // An id matching no case leaves conteudo null, so the content area stays empty.
            if (conteudo != null)
                _contentHost.Children.Add(conteudo);

            if (conteudo is FrameworkElement fe)
            {
                // The animation's explicit From of 0 restarts the 180 ms fade on every visit, even
                // for a cached page whose earlier fade left it at full opacity.
                fe.Opacity = 0;
                fe.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            }
        }

        /// <summary>
        /// Public so the search control and pages can open an article. A null tutorial is ignored.
        /// </summary>
        public void AbrirTutorial(TutorialInfo t)
        {
            if (t == null) return;
            // "_artigo" matches no sidebar id, so no item counts as active and hover highlighting
            // works on all of them.
            _secaoAtiva = "_artigo";

            // Only backgrounds and accent borders are cleared here; text colors are left as they
            // were.
            foreach (var kvp in _navItems)
            {
                kvp.Value.Background = Brushes.Transparent;
                kvp.Value.BorderBrush = Brushes.Transparent;
            }

            // The header shows the fixed word "Tutorial" with the tutorial's title as subtitle.
            _txtTitulo.Text = "Tutorial";
            _txtSubtitulo.Text = t.Titulo;

            // A new ArtigoPage is built on every call, unlike the section pages, which are cached.
            _artigo = new ArtigoPage(t, _indice, this);
            _contentHost.Children.Clear();
            _contentHost.Children.Add(_artigo.GetContent());
            // Stores the opened tutorial's id in ProgressoUsuario after the article is displayed.
            ProgressoUsuario.UltimoTutorialAberto = t.Id;
        }

        private void _AlternarTema()
        {
            // Flips between the two theme names based on the active theme.
            string novoTema = ArtemisTheme.IsEscuro ? "Claro" : "Escuro";
            ArtemisTheme.SetTema(novoTema);
            // Size, position and state are captured before Close so they can be applied to the
            // replacement window.
            var bounds = new { _window.Left, _window.Top, _window.Width, _window.Height, _window.WindowState };
            _window.Close();
            // The new instance runs the full constructor: it reloads the index, builds markup with
            // the new colors and opens "inicio", so the current section and page state are not
            // carried over.
            var novaJanela = new CentralSuporteWindow();
            novaJanela._window.Left = bounds.Left;
            novaJanela._window.Top = bounds.Top;
            novaJanela._window.Width = bounds.Width;
            novaJanela._window.Height = bounds.Height;
            novaJanela._window.WindowState = bounds.WindowState;
            novaJanela.ShowDialog();
        }

        private void _RemoverBadgeNovidades()
        {
            Border bd;
            // Does nothing when there is no Novidades item or no badge, for example when the badge
            // was never added.
            if (_navItems.TryGetValue("novidades", out bd))
            {
                var sp = bd.Child as StackPanel;
                if (sp != null)
                {
                    Border bdgPro = null;
                    foreach (var c in sp.Children)
                    {
                        var b = c as Border;
                        // Only the badge is a Border with Width 8; the icon and label are
                        // TextBlocks. The last match found is the one removed.
                        if (b != null && b.Width == 8) bdgPro = b;
                    }
                    if (bdgPro != null) sp.Children.Remove(bdgPro);
                }
            }
        }

        public void EsconderTemporariamente()
        {
            // Hides the same instance, keeping its pages and state, so MostrarNovamente can bring
            // it back. Exceptions are swallowed.
            try { _window.Hide(); } catch { }
        }

        public void MostrarNovamente()
        {
            try
            {
                // Show alone may leave the window behind others, so it is also activated and given
                // keyboard focus, which lets the window-level key shortcuts work again.
                _window.Show();
                _window.Activate();
                _window.Focus();
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Toast de feedback (suave, fade-in / fade-out)
        // ---------------------------------------------------------------
        public void MostrarToast(string texto, string icone = "✓")
        {
            // A card with accent border and drop shadow. It lives in the single _toastHost, so
            // only one toast is visible at a time.
            var bd = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.AccentSecundarioBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 10, 16, 10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromArgb(50, 0, 0, 0),
                    BlurRadius = 16,
                    ShadowDepth = 4
                }
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = icone,
                FontSize = 16,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            });

            bd.Child = sp;
            // Replacing Child discards any toast already on screen.
            _toastHost.Child = bd;
            _toastHost.Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
            // The host starts fully transparent and fades in over 160 ms.
            _toastHost.Opacity = 0;
            _toastHost.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            // Each call starts its own timer, which stops itself on its first tick, 3 seconds
            // later, so it fires only once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
                // The host collapses after the fade because an element at zero opacity still takes
                // mouse hits, which would block clicks on the content beneath it.
                fadeOut.Completed += (a, b) => _toastHost.Visibility = Visibility.Collapsed;
                _toastHost.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            };
            timer.Start();
        }
    }
}
