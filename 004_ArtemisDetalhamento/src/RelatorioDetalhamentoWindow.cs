/*
 * Builds the modal summary window shown at the end of a detailing batch and fills it from the
 * static BatchMetrics counters. The constructor replaces colour placeholders in an embedded XAML
 * string according to the current ArtemisTheme, parses it into a borderless Window, and keeps
 * references to the named text blocks and the tag list panel. It also wires the close buttons, the
 * header logo and window dragging. PreencherDeBatchMetrics then writes the duration, status,
 * counters and completion time, and rebuilds one row per tag type through CriarLinhaTag, which
 * takes colours from CorPara and an icon from _IconePorTipo. Callers construct the object, call
 * PreencherDeBatchMetrics, then ShowDialog; until the fill runs, the window shows the XAML
 * defaults such as '--:--:--' and '0'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Artemis.FrontEnd.RelatorioDetalhamento
{
    /// <summary>
    /// Modal de fim de batch — Artemis X Éon v2.
    ///
    ///   - Header ARTEMIS X com logo oficial
    ///   - Hero: circulo verde com check + glow + heading bold Barlow
    ///   - Stats: Vistas + Tags + Combinações em cards com icones coloridos
    ///   - Tempo total: card proeminente com número grande Barlow
    ///   - Tags por tipo: lista com bullet colorido + número + %
    ///   - Footer: conclusão + duração + botão Fechar
    /// </summary>
    public class RelatorioDetalhamentoWindow
    {
        /// <summary>
        /// Root of the visual tree parsed from the themed XAML in the constructor; every other UI
        /// field below points into it, and ShowDialog and both close handlers act on it.
        /// </summary>
        private Window _window;
        /// <summary>
        /// References looked up by x:Name right after parsing. A direct cast of a FindName result
        /// that returns null stores null, so renaming an element in XAML_TEMPLATE without updating
        /// its lookup leaves that field null.
        /// </summary>
        private StackPanel _listaTags;
        private TextBlock _txtTempo;
        private TextBlock _txtVistas;
        private TextBlock _txtTags;
        private TextBlock _txtCombinacoes;
        private TextBlock _txtSubtitulo;
        private TextBlock _txtTitulo;
        private TextBlock _txtConclusao;
        private TextBlock _txtDuracao;
        /// <summary>
        /// Captured in PreencherDeBatchMetrics so the big timer and the footer duration use one
        /// TimeSpan value and the footer date uses one clock reading.
        /// </summary>
        private DateTime _dataConclusao;
        private TimeSpan _duracaoTotal;

        // Paleta por tipo de tag — bullet/accent colors (cor primaria, fundo do icone)
        private static readonly Dictionary<string, (string Bullet, string Bg)> CORES_TAG
            = new Dictionary<string, (string, string)>
        {
            { "Tubos",       ("#2563EB", "#DBEAFE") },
            { "Colunas",     ("#10B981", "#D1FAE5") },
            { "Peças",      ("#8B5CF6", "#EDE9FE") },
            { "Conexões",    ("#F97316", "#FFEDD5") },
            { "Acessórios",  ("#06B6D4", "#CFFAFE") },
            { "Cotas",       ("#EC4899", "#FCE7F3") },
            { "Fluxo",       ("#F59E0B", "#FEF3C7") },
            { "Comprimento", ("#6366F1", "#E0E7FF") },
        };

        /// <summary>
        /// Maps a tag type name to its (bullet, soft background) colour pair. The lookup is exact
        /// and case-sensitive, so the name must match a CORES_TAG key character for character,
        /// accents included. A null or unknown name gets the neutral fallback pair below.
        /// </summary>
        private static (string Bullet, string Bg) CorPara(string? tipo)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (tipo != null && CORES_TAG.TryGetValue(tipo, out var cor))
                return cor;
            // Shared fallback for any tag type not in CORES_TAG, so new types coming from
            // BatchMetrics still render with a grey bullet instead of failing.
            return ("#64748B", "#E2E8F0");
        }

        /// <summary>
        /// Builds the whole window up front: themed XAML, then named-element lookups, then event
        /// wiring. The theme is read only here, so a theme change after construction does not
        /// recolour an existing instance.
        /// </summary>
        public RelatorioDetalhamentoWindow()
        {
            // XAML template tematizado pelo tema atual — inclui tokens
            // de accent, logo bg/fill e sucesso (check verde).
            string xamlTemaAplicado = AplicarTemaNoXaml(XAML_TEMPLATE);
            // XamlReader.Load needs an XmlReader (or stream), so the themed string is wrapped in a
            // StringReader and XmlReader; both are disposed once the object tree exists, because
            // the Window no longer needs them.
            using (var sr = new StringReader(xamlTemaAplicado))
            using (var xr = System.Xml.XmlReader.Create(sr))
            {
                // The template's root element is Window, so the cast holds as long as
                // XAML_TEMPLATE keeps that root. A leftover @@TOKEN@@ in a brush attribute is not
                // a valid colour, so the parse throws here and the constructor fails.
                _window = (Window)XamlReader.Load(xr);
            }

            // FindName works on the parsed root because XamlReader.Load gives it its own name
            // scope holding every x:Name in the template.
            _listaTags       = (StackPanel)_window.FindName("ListaTags");
            _txtTempo        = (TextBlock)_window.FindName("TxtTempo");
            _txtVistas       = (TextBlock)_window.FindName("TxtVistas");
            _txtTags         = (TextBlock)_window.FindName("TxtTags");
            _txtCombinacoes  = (TextBlock)_window.FindName("TxtCombinacoes");
            _txtSubtitulo    = (TextBlock)_window.FindName("TxtSubtitulo");
            _txtTitulo       = (TextBlock)_window.FindName("TxtTitulo");
            _txtConclusao    = (TextBlock)_window.FindName("TxtConclusao");
            _txtDuracao      = (TextBlock)_window.FindName("TxtDuracao");

            // The nullable cast plus null check lets the template drop the footer button without
            // breaking construction. Close is wrapped in try/catch so a click arriving during
            // shutdown cannot raise out of the handler.
            var btnFechar = (Button?)_window.FindName("BtnFechar");
            // Closing without setting DialogResult makes the pending ShowDialog return false.
            if (btnFechar != null)
                btnFechar.Click += (s, e) => { try { _window.Close(); } catch { } };

            // Logo do header e botao X sao declarados no XAML e populados
            // via code-behind. Image.Source com pack URI inter-assembly
            // pode falhar; nesse caso tenta o arquivo em disco (sem logo,
            // o titulo continua).
            var imgLogo = (Image?)_window.FindName("ImgLogo");
            // The Image is declared in XAML with no Source; it is set here so the pack URI can be
            // tried first, with a file on disk as the fallback.
            if (imgLogo != null)
            {
                // First attempt: a pack URI that names the component assembly and its embedded
                // resource path. If constructing the BitmapImage throws, control goes to the disk
                // fallback.
                try
                {
                    // The pack URI must be absolute; 'application:,,,' is the pack authority for
                    // the running application, followed by '/AssemblyName;component/path'.
                    var logoUri = new Uri(
                        "pack://application:,,,/Hidráulico;component/Imagens/LogoArtemis.png",
                        UriKind.Absolute);
                    imgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(logoUri);
                }
                catch
                {
                    // Second attempt, guarded by its own try: any exception here is swallowed,
                    // leaving the Image empty while the 'ARTEMIS X' text next to it still shows.
                    try
                    {
                        // Uses the entry assembly's folder, falling back to the executing assembly
                        // when there is no entry assembly (for example when hosted by native
                        // code).
                        string? dirAsm = Path.GetDirectoryName(
                            (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                        // Goes one directory up from the assembly folder into Imagens. If dirAsm
                        // is null the combined path is relative, and the absolute Uri built from
                        // it throws; the surrounding catch absorbs that.
                        string diskPath = Path.Combine(dirAsm ?? "", "..", "Imagens", "LogoArtemis.png");
                        // The File.Exists check skips creating a bitmap for a missing file, so the
                        // usual 'not deployed' case does not throw at all.
                        if (File.Exists(diskPath))
                            imgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(diskPath, UriKind.Absolute));
                    }
                    catch { /* sem logo — texto "ARTEMIS X" continua */ }
                }
            }

            // The title-bar close button is built in code by the shared TitleBarButtons helper and
            // placed in this ContentControl slot. If the helper throws, the slot stays empty and
            // the footer Fechar button remains the way to close.
            var hostBtnFecharX = (ContentControl?)_window.FindName("HostBtnFecharX");
            if (hostBtnFecharX != null)
            {
                try
                {
                    // The callback passed to CriarFechar closes the same window, guarded like the
                    // footer button so an exception during close does not escape.
                    var btnX = Artemis.FrontEnd.Shared.TitleBarButtons.CriarFechar(() =>
                    {
                        try { _window.Close(); } catch { }
                    });
                    // Assigning a UIElement as Content places the created button directly in the
                    // header grid's last column.
                    hostBtnFecharX.Content = btnX;
                }
                catch { /* deixa vazio se o helper lancar */ }
            }

            // WindowStyle='None' removes the system title bar, so this handler makes the whole
            // window draggable by a left-button press anywhere not handled by a child control.
            _window.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws InvalidOperationException when the left button is not down, so
                // the button state is checked first and the catch covers a release that races the
                // call.
                try { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) _window.DragMove(); }
                catch { }
            };
        }

        // ════════════════════════════════════════════════════════════════
        // TEMPLATE XAML DINAMICO (tema)
        // ----------------------------------------------------------------
        // Placeholders @@TOKEN@@ sao substituidos a partir de
        // ArtemisTheme.IsEscuro no momento da ctor. As 8 cores do card bullet
        // (Tubos/Colunas/etc) NAO viram tokens — sao marca estrutural ("dado
        // especifico do tipo de tag") e ficam hardcoded iguais nos 2 temas.
        // ════════════════════════════════════════════════════════════════
        private const string XAML_TEMPLATE = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='ArtemisX — Relatorio de Detalhamento'
        Width='760' Height='1010'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        WindowStyle='None'
        AllowsTransparency='True'
        Background='Transparent'
        FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
        TextOptions.TextFormattingMode='Ideal'
        TextOptions.TextRenderingMode='ClearType'>
    <Border Margin='12'
            CornerRadius='14'
            Background='@@COR_FUNDO@@'
            BorderBrush='@@COR_BORDA@@'
            BorderThickness='1'>
        <Border.Effect>
            <DropShadowEffect Color='#000000'
                              Opacity='0.35'
                              BlurRadius='20'
                              ShadowDepth='8'
                              Direction='270'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>  <!-- 0 Header logo + X -->
                <RowDefinition Height='Auto'/>  <!-- 1 Hero (check + titulo) -->
                <RowDefinition Height='Auto'/>  <!-- 2 Card tempo total -->
                <RowDefinition Height='Auto'/>  <!-- 3 4 cards stats -->
                <RowDefinition Height='*'/>     <!-- 4 Lista tags -->
                <RowDefinition Height='Auto'/>  <!-- 5 Footer -->
            </Grid.RowDefinitions>

            <!-- ════════════════════════ HEADER ════════════════════════ -->
            <Grid Grid.Row='0' Margin='24,20,16,10'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='Auto'/>
                    <ColumnDefinition Width='Auto'/>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='Auto'/>
                </Grid.ColumnDefinitions>

                <!-- Logo oficial Artemis (Source setado via code-behind
                     pra suportar pack URI inter-assembly + fallback) -->
                <Image x:Name='ImgLogo'
                       Grid.Column='0'
                       Width='38' Height='38'
                       Margin='0,0,12,0'
                       Stretch='Uniform'/>

                <TextBlock Grid.Column='1'
                           Text='ARTEMIS X'
                           Foreground='@@COR_LABEL@@'
                           FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                           FontWeight='Bold'
                           FontSize='14'
                           VerticalAlignment='Center'/>

                <!-- Slot do botao X (preenchido via code-behind) -->
                <ContentControl x:Name='HostBtnFecharX'
                                Grid.Column='3'
                                VerticalAlignment='Center'/>
            </Grid>

            <!-- ════════════════════════ HERO ════════════════════════ -->
            <Grid Grid.Row='1' Margin='24,8,24,22'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='Auto'/>
                    <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>

                <!-- Circulo verde com check + glow (escuro) -->
                <Grid Grid.Column='0' Width='80' Height='80' Margin='0,0,20,0'>
                    <!-- Anel externo (glow no tema escuro, sutil no claro) -->
                    <Ellipse Width='80' Height='80'
                             Stroke='@@COR_SUCESSO@@'
                             StrokeThickness='1.5'
                             Opacity='0.45'>
                        <Ellipse.Effect>
                            <BlurEffect Radius='3'/>
                        </Ellipse.Effect>
                    </Ellipse>
                    <!-- Fundo soft do check -->
                    <Ellipse Width='62' Height='62'
                             Fill='@@COR_SUCESSO_SOFT@@'/>
                    <!-- Check vetorial -->
                    <Path Data='M 5,12 L 11,18 L 21,6'
                          Stroke='@@COR_SUCESSO@@'
                          StrokeThickness='3.2'
                          StrokeStartLineCap='Round'
                          StrokeEndLineCap='Round'
                          StrokeLineJoin='Round'
                          Width='26' Height='24'
                          Stretch='Uniform'
                          HorizontalAlignment='Center'
                          VerticalAlignment='Center'/>
                </Grid>

                <StackPanel Grid.Column='1' VerticalAlignment='Center'>
                    <!-- Titulo principal: Barlow Bold pra peso visual elegante -->
                    <TextBlock x:Name='TxtTitulo'
                               Text='Detalhamento concluído com sucesso!'
                               Foreground='@@COR_TITULO@@'
                               FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                               FontWeight='Bold'
                               FontSize='26'
                               LineHeight='32'/>
                    <TextBlock x:Name='TxtSubtitulo'
                               Text='Resumo do batch'
                               Foreground='@@COR_DICA@@'
                               FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
                               FontSize='14'
                               Margin='0,4,0,0'/>
                </StackPanel>
            </Grid>

            <!-- ════════════════════════ CARD TEMPO TOTAL ════════════════════════ -->
            <Border Grid.Row='2' Margin='24,0,24,18' Padding='24,18'
                    Background='@@COR_CARD@@'
                    BorderBrush='@@COR_BORDA_SUTIL@@'
                    BorderThickness='1'
                    CornerRadius='12'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <StackPanel Grid.Column='0'>
                        <TextBlock Text='TEMPO TOTAL'
                                   Foreground='@@COR_LABEL@@'
                                   FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                   FontSize='11'
                                   FontWeight='Bold'/>
                        <!-- Numero grande: Barlow Bold tem proporcoes mais geometricas/elegantes -->
                        <TextBlock x:Name='TxtTempo'
                                   Text='--:--:--'
                                   Foreground='@@COR_TITULO@@'
                                   FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                                   FontSize='44'
                                   FontWeight='Bold'
                                   Margin='0,6,0,0'/>
                        <StackPanel Orientation='Horizontal' Margin='0,6,0,0'>
                            <TextBlock Text='HORAS' Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='10' FontWeight='SemiBold' Margin='4,0,42,0'/>
                            <TextBlock Text='MINUTOS' Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='10' FontWeight='SemiBold' Margin='4,0,34,0'/>
                            <TextBlock Text='SEGUNDOS' Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='10' FontWeight='SemiBold'/>
                        </StackPanel>
                    </StackPanel>

                    <StackPanel Grid.Column='1' VerticalAlignment='Top'>
                        <TextBlock Text='ARTEMIS X'
                                   Foreground='@@COR_LABEL@@'
                                   FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                                   FontSize='14'
                                   FontWeight='Bold'
                                   HorizontalAlignment='Right'/>
                        <TextBlock Text='Batch Detalhamento'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
                                   FontSize='12'
                                   HorizontalAlignment='Right'
                                   Margin='0,3,0,0'/>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- ════════════════════════ 3 CARDS DE STATS ════════════════════════ -->
            <Grid Grid.Row='3' Margin='24,0,24,18'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='14'/>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='14'/>
                    <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>

                <!-- ──── CARD VISTAS (azul) ──── -->
                <Border Grid.Column='0' x:Name='CardVistas'
                        Background='@@COR_CARD@@'
                        BorderBrush='@@COR_BORDA_SUTIL@@'
                        BorderThickness='1'
                        CornerRadius='10'
                        Padding='14,14,14,16'>
                    <StackPanel>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='Auto'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Grid.Column='0' Width='36' Height='36' CornerRadius='9'
                                    Background='#1E3A8A33'
                                    Margin='0,0,10,0'>
                                <!-- Eye icon -->
                                <Path Data='M 2,10 C 4,5 8,2 12,2 C 16,2 20,5 22,10 C 20,15 16,18 12,18 C 8,18 4,15 2,10 Z M 12,6 A 4,4 0 1 1 12,14 A 4,4 0 1 1 12,6 Z'
                                      Fill='#3B82F6'
                                      Stretch='Uniform'
                                      Width='18' Height='18'
                                      HorizontalAlignment='Center'
                                      VerticalAlignment='Center'/>
                            </Border>
                            <TextBlock Grid.Column='1'
                                       Text='VISTAS'
                                       Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='11'
                                       FontWeight='SemiBold'
                                       VerticalAlignment='Center'/>
                        </Grid>
                        <TextBlock x:Name='TxtVistas' Text='0'
                                   Foreground='@@COR_TITULO@@'
                                   FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                                   FontSize='28' FontWeight='Bold'
                                   Margin='0,8,0,0'/>
                    </StackPanel>
                </Border>

                <!-- ──── CARD TAGS (verde) ──── -->
                <Border Grid.Column='2'
                        Background='@@COR_CARD@@'
                        BorderBrush='@@COR_BORDA_SUTIL@@'
                        BorderThickness='1'
                        CornerRadius='10'
                        Padding='14,14,14,16'>
                    <StackPanel>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='Auto'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Grid.Column='0' Width='36' Height='36' CornerRadius='9'
                                    Background='#10B98133'
                                    Margin='0,0,10,0'>
                                <!-- Hash icon -->
                                <Path Data='M 7,3 L 5,21 M 17,3 L 15,21 M 3,8 L 21,8 M 3,16 L 21,16'
                                      Stroke='#10B981'
                                      StrokeThickness='2.2'
                                      StrokeStartLineCap='Round'
                                      StrokeEndLineCap='Round'
                                      Stretch='Uniform'
                                      Width='18' Height='18'
                                      HorizontalAlignment='Center'
                                      VerticalAlignment='Center'/>
                            </Border>
                            <TextBlock Grid.Column='1'
                                       Text='TAGS'
                                       Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='11'
                                       FontWeight='SemiBold'
                                       VerticalAlignment='Center'/>
                        </Grid>
                        <TextBlock x:Name='TxtTags' Text='0'
                                   Foreground='@@COR_TITULO@@'
                                   FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                                   FontSize='28' FontWeight='Bold'
                                   Margin='0,8,0,0'/>
                    </StackPanel>
                </Border>

                <!-- ──── CARD COMBINAÇÕES (roxo) ──── -->
                <Border Grid.Column='4'
                        Background='@@COR_CARD@@'
                        BorderBrush='@@COR_BORDA_SUTIL@@'
                        BorderThickness='1'
                        CornerRadius='10'
                        Padding='14,14,14,16'>
                    <StackPanel>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='Auto'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Grid.Column='0' Width='36' Height='36' CornerRadius='9'
                                    Background='#8B5CF633'
                                    Margin='0,0,10,0'>
                                <!-- Cube icon -->
                                <Path Data='M 12,2 L 21,7 L 21,17 L 12,22 L 3,17 L 3,7 Z M 3,7 L 12,12 L 21,7 M 12,12 L 12,22'
                                      Stroke='#A855F7'
                                      StrokeThickness='1.6'
                                      Fill='Transparent'
                                      StrokeLineJoin='Round'
                                      Stretch='Uniform'
                                      Width='18' Height='18'
                                      HorizontalAlignment='Center'
                                      VerticalAlignment='Center'/>
                            </Border>
                            <TextBlock Grid.Column='1'
                                       Text='COMBINAÇÕES'
                                       Foreground='@@COR_DICA@@'
                                       FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                       FontSize='11'
                                       FontWeight='SemiBold'
                                       VerticalAlignment='Center'/>
                        </Grid>
                        <TextBlock x:Name='TxtCombinacoes' Text='0'
                                   Foreground='@@COR_TITULO@@'
                                   FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                                   FontSize='28' FontWeight='Bold'
                                   Margin='0,8,0,0'/>
                    </StackPanel>
                </Border>

            </Grid>

            <!-- ════════════════════════ LISTA TAGS POR TIPO ════════════════════════ -->
            <Border Grid.Row='4'
                    Margin='24,0,24,16'
                    Padding='0'
                    Background='@@COR_CARD@@'
                    BorderBrush='@@COR_BORDA_SUTIL@@'
                    BorderThickness='1'
                    CornerRadius='12'>
                <Grid Margin='22,18'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>  <!-- titulo -->
                        <RowDefinition Height='Auto'/>  <!-- linha divisoria -->
                        <RowDefinition Height='Auto'/>  <!-- cabecalho colunas -->
                        <RowDefinition Height='*'/>     <!-- lista -->
                    </Grid.RowDefinitions>

                    <TextBlock Grid.Row='0' Text='TAGS INSERIDAS POR TIPO'
                               Foreground='@@COR_TITULO@@'
                               FontFamily='Barlow, Segoe UI Variable Display, Segoe UI'
                               FontSize='13'
                               FontWeight='Bold'
                               Margin='0,0,0,14'/>

                    <Border Grid.Row='1' Height='1'
                            Background='@@COR_BORDA_SUTIL@@'
                            Margin='0,0,0,12'/>

                    <Grid Grid.Row='2' Margin='0,0,0,8'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='52'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='90'/>
                            <ColumnDefinition Width='80'/>
                        </Grid.ColumnDefinitions>
                        <TextBlock Grid.Column='0' Text='TIPO'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                   FontSize='10' FontWeight='SemiBold'/>
                        <TextBlock Grid.Column='2' Text='QUANTIDADE'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                   FontSize='10' FontWeight='SemiBold'
                                   TextAlignment='Right'/>
                        <TextBlock Grid.Column='3' Text='DISTRIBUIÇÃO'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Small, Segoe UI'
                                   FontSize='10' FontWeight='SemiBold'
                                   TextAlignment='Right'/>
                    </Grid>

                    <ScrollViewer Grid.Row='3' VerticalScrollBarVisibility='Auto'>
                        <StackPanel x:Name='ListaTags'/>
                    </ScrollViewer>
                </Grid>
            </Border>

            <!-- ════════════════════════ FOOTER ════════════════════════ -->
            <Border Grid.Row='5'
                    Background='@@COR_FUNDO_FOOTER@@'
                    BorderBrush='@@COR_BORDA_SUTIL@@'
                    BorderThickness='0,1,0,0'
                    CornerRadius='0,0,14,14'
                    Padding='24,14'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <!-- Conclusao -->
                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,28,0'>
                        <Path Data='M 5,3 L 5,5 M 19,3 L 19,5 M 3,8 L 21,8 M 4,5 L 20,5 A 1,1 0 0 1 21,6 L 21,20 A 1,1 0 0 1 20,21 L 4,21 A 1,1 0 0 1 3,20 L 3,6 A 1,1 0 0 1 4,5 Z'
                              Stroke='@@COR_DICA@@'
                              StrokeThickness='1.4'
                              Fill='Transparent'
                              StrokeStartLineCap='Round'
                              Width='16' Height='16'
                              Stretch='Uniform'
                              VerticalAlignment='Center'
                              Margin='0,0,8,0'/>
                        <TextBlock x:Name='TxtConclusao'
                                   Text='Conclusão: --'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
                                   FontSize='12'
                                   VerticalAlignment='Center'/>
                    </StackPanel>

                    <!-- Duracao -->
                    <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
                        <Path Data='M 12,2 A 10,10 0 1 1 12,22 A 10,10 0 1 1 12,2 M 12,7 L 12,12 L 16,14'
                              Stroke='@@COR_DICA@@'
                              StrokeThickness='1.4'
                              Fill='Transparent'
                              StrokeStartLineCap='Round'
                              Width='16' Height='16'
                              Stretch='Uniform'
                              VerticalAlignment='Center'
                              Margin='0,0,8,0'/>
                        <TextBlock x:Name='TxtDuracao'
                                   Text='Duração total: --'
                                   Foreground='@@COR_DICA@@'
                                   FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
                                   FontSize='12'
                                   VerticalAlignment='Center'/>
                    </StackPanel>

                    <!-- Botao Fechar -->
                    <Button x:Name='BtnFechar'
                            Grid.Column='4'
                            Content='Fechar'
                            Width='130' Height='40'
                            Background='@@COR_BOTAO@@'
                            Foreground='@@COR_TEXTO_BOTAO@@'
                            BorderThickness='0'
                            FontFamily='Inter, Segoe UI Variable Text, Segoe UI'
                            FontSize='13'
                            FontWeight='SemiBold'
                            Cursor='Hand'>
                        <Button.Template>
                            <ControlTemplate TargetType='Button'>
                                <Border x:Name='Bd'
                                        Background='{TemplateBinding Background}'
                                        CornerRadius='8'>
                                    <ContentPresenter HorizontalAlignment='Center'
                                                      VerticalAlignment='Center'/>
                                </Border>
                                <ControlTemplate.Triggers>
                                    <Trigger Property='IsMouseOver' Value='True'>
                                        <Setter TargetName='Bd' Property='Opacity' Value='0.88'/>
                                    </Trigger>
                                </ControlTemplate.Triggers>
                            </ControlTemplate>
                        </Button.Template>
                    </Button>
                </Grid>
            </Border>
        </Grid>
    </Border>
</Window>";

        /// <summary>
        /// Substitui placeholders @@TOKEN@@ do XAML template com tokens
        /// do ArtemisTheme baseados no tema atual. Chamado na ctor antes
        /// do <see cref="XamlReader.Load"/>.
        ///
        /// Tokens de marca estrutural (cores por tipo das tags)
        /// NAO sao em tokens — Tubos sempre azul, Conexoes sempre laranja,
        /// mesmos em ambos os temas. Bullets e fundos dos cards ficam hardcoded.
        /// </summary>
        private static string AplicarTemaNoXaml(string template)
        {
            // Chooses theme-dependent colours for tokens that ArtemisTheme has no property for;
            // every other token comes straight from ArtemisTheme hex properties.
            bool escuro = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro;
            // corLogoBg and corLogoFill only matter if the template contains @@COR_LOGO_BG@@ or
            // @@COR_LOGO_FILL@@; string.Replace on an absent token returns the text unchanged.
            string corLogoBg     = escuro ? "#1A2540" : "#DBEAFE";
            string corLogoFill   = escuro ? "#5B9BFF" : "#2563EB";
            // Both branches give the same value, so the success ring and check keep one green in
            // either theme while the soft fill behind them varies.
            string corSucesso    = escuro ? "#10B981" : "#10B981"; // verde consistente
            string corSucessoSoft= escuro ? "#10B98122" : "#D1FAE5";
            // Footer strip background, slightly off the window background so the bottom bar stands
            // apart from the cards above it.
            string corFundoFooter= escuro ? "#0A0A0E" : "#F9FAFB";
            // Label colour for the header text and the 'TEMPO TOTAL' caption, picked per theme to
            // keep medium contrast against both backgrounds.
            string corLabel      = escuro ? "#A0A6B5" : "#6B7280";  // mid contraste em ambos

            // Chained Replace calls substitute every occurrence of each token. The order does not
            // matter because no token is a prefix of another: '@@COR_FUNDO@@' ends in '@@', so it
            // cannot match inside '@@COR_FUNDO_FOOTER@@'. A new @@TOKEN@@ added to the XAML needs
            // a matching Replace here, or the parse in the constructor fails.
            return template
                .Replace("@@COR_FUNDO@@", Artemis.FrontEnd.Shared.ArtemisTheme.FundoJanelaHex)
                .Replace("@@COR_BORDA@@", Artemis.FrontEnd.Shared.ArtemisTheme.BordaHex)
                .Replace("@@COR_BORDA_SUTIL@@", Artemis.FrontEnd.Shared.ArtemisTheme.BordaSutilHex)
                .Replace("@@COR_CARD@@", Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardHex)
                .Replace("@@COR_TITULO@@", Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloHex)
                .Replace("@@COR_TEXTO@@", Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex)
                .Replace("@@COR_DICA@@", Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex)
                .Replace("@@COR_LABEL@@", corLabel)
                .Replace("@@COR_ACCENT@@", Artemis.FrontEnd.Shared.ArtemisTheme.AccentHex)
                .Replace("@@COR_BOTAO@@", Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex)
                .Replace("@@COR_TEXTO_BOTAO@@", Artemis.FrontEnd.Shared.ArtemisTheme.TextoSobreAcentoHex)
                .Replace("@@COR_LOGO_BG@@", corLogoBg)
                .Replace("@@COR_LOGO_FILL@@", corLogoFill)
                .Replace("@@COR_SUCESSO@@", corSucesso)
                .Replace("@@COR_SUCESSO_SOFT@@", corSucessoSoft)
                .Replace("@@COR_FUNDO_FOOTER@@", corFundoFooter);
        }

        /// <summary>
        /// Lê dados do BatchMetrics estático e popula os campos da modal.
        /// </summary>
        public void PreencherDeBatchMetrics()
        {
            // One try covers the whole fill: an exception stops the remaining steps, keeps
            // whatever was already written, and is only logged, so the window can still be shown.
            try
            {
                // TempoTotal is read once into the field so the header timer and footer duration
                // always agree.
                _duracaoTotal   = Artemis.BackEnd.Detalhamento.BatchMetrics.TempoTotal;
                // The completion time is the moment the report is filled, not a time stored by
                // BatchMetrics.
                _dataConclusao  = DateTime.Now;

                // Hours use (int)TotalHours rather than Hours so durations over a day keep
                // counting. For example, 1 day 2 h 5 min 9 s gives TotalHours ≈ 26.09, which shows
                // as '26:05:09'. D2 pads each part to two digits, while hours with three or more
                // digits simply widen.
                _txtTempo.Text = string.Format(
                    "{0:D2}:{1:D2}:{2:D2}",
                    (int)_duracaoTotal.TotalHours,
                    _duracaoTotal.Minutes,
                    _duracaoTotal.Seconds);

                // Both counts come from BatchMetrics, and the branches below treat failed as a
                // subset of processed.
                int processed = Artemis.BackEnd.Detalhamento.BatchMetrics.VistasProcessadas;
                int failed    = Artemis.BackEnd.Detalhamento.BatchMetrics.VistasComFalha;

                // Picks the headline from the failure count. With processed=10 and failed=0 it is
                // success; with processed=10 and failed=3 it shows warnings and '7 vista(s) ok, 3
                // com problema(s)'; with processed=3 and failed=3 it shows failure. An empty batch
                // (0 and 0) also lands in the success branch, as '0 vista(s) processada(s) com
                // sucesso'.
                if (failed == 0)
                {
                    // The title is null-checked while the subtitle is not; an exception from a
                    // missing subtitle would be caught by the outer handler.
                    if (_txtTitulo != null) _txtTitulo.Text = "Detalhamento concluído com sucesso!";
                    _txtSubtitulo.Text = processed + " vista(s) processada(s) com sucesso";
                }
                else if (processed - failed > 0)
                {
                    if (_txtTitulo != null) _txtTitulo.Text = "Detalhamento concluído com avisos";
                    _txtSubtitulo.Text = (processed - failed) + " vista(s) ok, " + failed + " com problema(s)";
                }
                else
                {
                    if (_txtTitulo != null) _txtTitulo.Text = "Detalhamento falhou";
                    _txtSubtitulo.Text = failed + " falha(s) em " + processed + " vista(s)";
                }

                // Vistas uses plain ToString with no thousands separator, while tags and
                // combinations go through FormatarMilhar.
                _txtVistas.Text      = processed.ToString();
                // FormatarMilhar uses pt-BR grouping, so 12345 becomes '12.345'. The overload (int
                // or long) is chosen by the type each BatchMetrics member returns.
                _txtTags.Text        = FormatarMilhar(Artemis.BackEnd.Detalhamento.BatchMetrics.TotalTags());
                _txtCombinacoes.Text = FormatarMilhar(Artemis.BackEnd.Detalhamento.BatchMetrics.CombinacoesTestadas);
                // The custom format quotes 'às' as a literal. '/' in a custom date format is the
                // current culture's date separator, so the separators follow the thread culture,
                // not pt-BR.
                _txtConclusao.Text   = "Conclusão: " + _dataConclusao.ToString("dd/MM/yyyy 'às' HH:mm");
                // Repeats the header's hh:mm:ss calculation from the same _duracaoTotal, so both
                // places show an identical string.
                _txtDuracao.Text     = "Duração total: " + string.Format(
                    "{0:D2}:{1:D2}:{2:D2}",
                    (int)_duracaoTotal.TotalHours,
                    _duracaoTotal.Minutes,
                    _duracaoTotal.Seconds);

                // Clearing first lets PreencherDeBatchMetrics run again on the same window without
                // stacking duplicate rows.
                _listaTags.Children.Clear();
                // The snapshot is used both as a key/value collection and through Count, and gives
                // one row per tag type.
                var snap = Artemis.BackEnd.Detalhamento.BatchMetrics.SnapshotTags();
                // Percentages are relative to TotalTags(), read separately from the snapshot;
                // CriarLinhaTag turns a zero total into a fraction of 0 instead of dividing by
                // zero.
                int total = Artemis.BackEnd.Detalhamento.BatchMetrics.TotalTags();

                // With no tag types recorded, a single hint line replaces the list and the method
                // returns early. The counters above are already filled by then.
                if (snap.Count == 0)
                {
                    // Built in code rather than in XAML, so the hint colour comes from
                    // ArtemisTheme at fill time through _FromHex.
                    var tb = new TextBlock
                    {
                        Text       = "Nenhum tipo de tag registrado.",
                        Foreground = _FromHex(Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex),
                        FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI"),
                        FontSize   = 13,
                        Margin     = new Thickness(0, 8, 0, 8)
                    };
                    _listaTags.Children.Add(tb);
                    return;
                }

                // Copies the snapshot into a list so it can be sorted without touching the source.
                var ordenado = new List<KeyValuePair<string, int>>(snap);
                // Sorts descending by count (b compared to a), so the largest type comes first.
                // List.Sort is unstable, so types with equal counts may appear in any order.
                ordenado.Sort((a, b) => b.Value.CompareTo(a.Value));

                // Each row is sized against the same total, so the percentage column adds up to
                // that total's share across types.
                foreach (var kv in ordenado)
                    _listaTags.Children.Add(CriarLinhaTag(kv.Key, kv.Value, total));
            }
            catch (Exception ex)
            {
                // Logs only the exception message with a '[Relatorio]' prefix. The nested try
                // keeps a failing logger from turning a fill error into a crash.
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [Relatorio] erro ao preencher: " + ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Linha de tipo de tag: bullet + nome + barra de progresso + qtd + %.
        /// Layout 4 colunas: [bullet 52px][barra flex][qtd 90px][% 80px].
        /// Barra usa Border com largura proporcional ao %, recalculada em SizeChanged.
        /// </summary>
        private UIElement CriarLinhaTag(string tipo, int qtd, int total)
        {
            // The same colour pair drives the bullet background, the icon stroke, the progress
            // fill and the quantity text, so one type reads as one colour across the row.
            var (corBullet, corBg) = CorPara(tipo);
            // _FromHex falls back to Gray for anything BrushConverter cannot parse, so a malformed
            // palette entry greys the row instead of throwing.
            var bulletBrush = _FromHex(corBullet);
            var bgBrush     = _FromHex(corBg);
            // Theme brushes are read on every call, so rows built in a later fill follow
            // ArtemisTheme.IsEscuro at that moment, unlike the XAML parts fixed at construction.
            var titleBrush  = _FromHex(Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloHex);
            var hintBrush   = _FromHex(Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex);
            // Track colour for the empty part of the progress bar, chosen per theme so it stays
            // visible on the card background.
            var barBgBrush  = _FromHex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#26262C" : "#E5E7EB");

            // Frac 0..1 — dimensiona a barra de progresso e o percentual
            double frac = total > 0 ? (double)qtd / total : 0;

            // The four column widths (52, star, 90, 80) match the header grid in XAML_TEMPLATE, so
            // TIPO, QUANTIDADE and DISTRIBUIÇÃO line up with the row cells; change both together.
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            // Column 0 (52 px) holds the 38 px bullet plus its gap. Column 1 takes the remaining
            // width for the name and bar, and columns 2 and 3 are fixed widths for the count and
            // percentage.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            // Bullet com icone estrutural por tipo sobre fundo soft.
            var bullet = new Border
            {
                Width = 38, Height = 38,
                CornerRadius = new CornerRadius(9),
                Background = bgBrush,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // The icon is stroked with the bullet colour and sits centred on the soft background
            // square.
            bullet.Child = _IconePorTipo(tipo, bulletBrush);
            // Grid.SetColumn only records an attached property; the element joins the grid later,
            // in the Children.Add calls at the end.
            Grid.SetColumn(bullet, 0);

            // Coluna central = nome (cima) + barra de progresso (baixo)
            var colBarra = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // Shows the tag type name exactly as received, so unknown types still get a labelled
            // row alongside the fallback colour and square icon.
            var txtNome = new TextBlock
            {
                Text = tipo,
                Foreground = titleBrush,
                FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The name goes above the bar inside a vertical StackPanel, which sits in the star
            // column with a 16 px right margin before the quantity.
            colBarra.Children.Add(txtNome);

            // Barra de progresso: Border bg + Border fill (width dinamica = frac*100%).
            // Como nao temos largura fixa em Auto/Star, usa SizeChanged pra recalcular.
            var barraContainer = new Border
            {
                Background = barBgBrush,
                CornerRadius = new CornerRadius(3),
                Height = 6,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The fill is left-aligned with no explicit width, so it stays at zero width until the
            // SizeChanged handler sets it. Both Borders share one Grid cell, so the fill overlays
            // the track from the left edge.
            var preench = new Border
            {
                Background = bulletBrush,
                CornerRadius = new CornerRadius(3),
                Height = 6,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Adding the track before the fill matters: in a Grid, later children draw on top, so
            // reversing the order would hide the fill under the track.
            var gridBarra = new Grid();
            gridBarra.Children.Add(barraContainer);
            // fracMin changes only the bar, never the printed percentage. For example, qtd=1 and
            // total=100 gives frac 0.01, shown as '1,0%', while the bar is drawn at 4 % (16 px on
            // a 400 px track). qtd=0 keeps 0, so an empty type shows no fill.
            gridBarra.Children.Add(preench);
            // Min 4% visual pra cores aparecerem mesmo com frac muito baixo
            double fracMin = frac < 0.04 && qtd > 0 ? 0.04 : frac;
            // The star column's width is known only after layout, so the fill width is recomputed
            // from the track's actual width on every size change, including the first layout pass.
            // The handler captures preench and fracMin for the life of the row.
            gridBarra.SizeChanged += (s, e) =>
            {
                // Width is track width times fraction. For example, a 420 px track with frac 0.25
                // gives a 105 px fill. The try guards against an invalid width reaching the
                // setter.
                try { preench.Width = e.NewSize.Width * fracMin; }
                catch { }
            };
            // The bar is added after the name so it sits 6 px below it (the name's bottom margin).
            colBarra.Children.Add(gridBarra);
            Grid.SetColumn(colBarra, 1);

            // The count is coloured with the type's bullet colour and right-aligned so numbers of
            // different lengths line up under QUANTIDADE.
            var txtQtd = new TextBlock
            {
                Text = FormatarMilhar(qtd),
                Foreground = bulletBrush,
                FontFamily = new System.Windows.Media.FontFamily("Barlow, Segoe UI Variable Display, Segoe UI"),
                FontSize = 17, FontWeight = FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(txtQtd, 2);

            // The percentage uses one decimal with pt-BR formatting, so the decimal mark is a
            // comma. For example, qtd 37 of total 120 gives frac 0.3083, shown as '30,8%'. A zero
            // total shows '0,0%'.
            var txtPct = new TextBlock
            {
                Text = (frac * 100).ToString("F1", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "%",
                Foreground = hintBrush,
                FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI"),
                FontSize = 14, FontWeight = FontWeights.Normal,
                TextAlignment = System.Windows.TextAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The last column is right-aligned under DISTRIBUIÇÃO.
            Grid.SetColumn(txtPct, 3);

            // Children are added only after all four have their column set. The order only affects
            // z-order, and the four sit in separate columns, so none of them overlap.
            grid.Children.Add(bullet);
            grid.Children.Add(colBarra);
            grid.Children.Add(txtQtd);
            grid.Children.Add(txtPct);
            // Returns the row grid; the caller appends it to ListaTags in sorted order.
            return grid;
        }

        /// <summary>
        /// Ícone estrutural por tipo de tag (Path Data + Stroke).
        /// Tipo desconhecido usa um quadrado simples.
        /// </summary>
        private UIElement _IconePorTipo(string tipo, System.Windows.Media.Brush stroke)
        {
            // Each known type gets its own outline icon. The case labels must match the CORES_TAG
            // keys exactly, or a type gets its palette colour with the default square, or the
            // reverse.
            string pathData;
            // The switch on a string compares ordinally and is case-sensitive, so spelling and
            // accents must match the names BatchMetrics reports.
            switch (tipo)
            {
                // Each path is drawn in a 24-unit box and later scaled to 20 px by
                // Stretch.Uniform, so the coordinates only need consistent proportions, not exact
                // pixels.
                case "Tubos":      pathData = "M 4,16 L 14,4 A 4,4 0 1 1 20,10 L 10,22 A 4,4 0 1 1 4,16 Z M 4,16 L 10,22"; break;
                case "Colunas":    pathData = "M 6,3 L 18,3 L 18,5 L 6,5 Z M 6,19 L 18,19 L 18,21 L 6,21 Z M 8,5 L 8,19 M 12,5 L 12,19 M 16,5 L 16,19"; break;
                case "Peças":      pathData = "M 12,3 L 21,7 L 21,17 L 12,21 L 3,17 L 3,7 Z M 3,7 L 12,11 L 21,7 M 12,11 L 12,21"; break;
                case "Conexões":   pathData = "M 4,12 L 20,12 M 12,4 L 12,12 M 8,8 L 16,8 M 8,16 L 16,16"; break;
                case "Acessórios": pathData = "M 4,8 L 12,12 L 4,16 Z M 20,8 L 12,12 L 20,16 Z M 12,4 L 12,20"; break;
                case "Cotas":      pathData = "M 3,12 L 21,12 M 3,9 L 3,15 M 21,9 L 21,15 M 6,11 L 6,13 M 9,11 L 9,13 M 12,11 L 12,13 M 15,11 L 15,13 M 18,11 L 18,13"; break;
                case "Fluxo":      pathData = "M 4,12 L 18,12 M 14,8 L 18,12 L 14,16"; break;
                case "Comprimento":pathData = "M 3,8 L 21,8 L 21,16 L 3,16 Z M 6,8 L 6,12 M 9,8 L 9,11 M 12,8 L 12,12 M 15,8 L 15,11 M 18,8 L 18,12"; break;
                // Unknown types, including names that differ only by case or accent, fall back to
                // a plain square.
                default:           pathData = "M 4,4 L 20,4 L 20,20 L 4,20 Z"; break;
            }
            // Geometry.Parse reads the path mini-language; a malformed string would throw here and
            // escape to PreencherDeBatchMetrics's catch, ending the list at that row.
            var p = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(pathData),
                Stroke = stroke,
                StrokeThickness = 1.6,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap   = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin     = System.Windows.Media.PenLineJoin.Round,
                Width  = 20, Height = 20,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            };
            // Fill is Transparent, so closed shapes show only their outline in the bullet colour.
            return p;
        }

        /// <summary>Cria SolidColorBrush a partir de hex com fallback Grey se inválido.</summary>
        private static System.Windows.Media.Brush _FromHex(string hex)
        {
            // BrushConverter accepts '#RRGGBB' and '#AARRGGBB' (the alpha-prefixed form used by
            // the soft success colour) as well as named colours. Any parse failure returns
            // Brushes.Gray, so a bad theme value greys the element instead of throwing.
            try { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!; }
            catch { return System.Windows.Media.Brushes.Gray; }
        }

        /// <summary>
        /// Groups thousands with the pt-BR separator, a dot: 1234567 becomes '1.234.567'. The
        /// format is fixed to pt-BR, regardless of the user's culture.
        /// </summary>
        private static string FormatarMilhar(int n)
            => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        /// <summary>
        /// The long overload formats the same way, so large counters are not narrowed to int before
        /// formatting.
        /// </summary>
        private static string FormatarMilhar(long n)
            => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        /// <summary>
        /// Shows the window modally and returns its dialog result: false when closed by either
        /// close button, because neither sets DialogResult.
        /// </summary>
        public bool? ShowDialog()
        {
            // Any exception from ShowDialog, such as calling it on a window that is already closed
            // or already shown, returns null instead of propagating, so callers must treat null as
            // 'not shown'.
            try { return _window.ShowDialog(); }
            catch { return null; }
        }
    }
}
