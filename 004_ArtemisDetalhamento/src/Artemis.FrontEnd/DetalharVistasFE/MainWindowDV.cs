/*
 * Hosts a DetalhamentoConfigPage inside a borderless WPF window whose layout is parsed from a XAML
 * string filled with theme values. The caller builds the object, calls ShowDialog, and after the
 * dialog closes reads the public properties: whether to run, the selected views, the view-template
 * overrides, the run's configuration and any imported .rvt. The "Detalhar" handler collects all of
 * these, may delete details in the document right away, and then closes the window.
 * LimparTmpImportado removes the temporary folder that an imported configuration brought along, so
 * the caller should call it once it has finished with RvtSidecarImportado.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarVistas.DetalhamentoConfig;
using Artemis.FrontEnd.RelatorioDetalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Janela do Detalhar Vistas: a seção Detalhamento da MainWindowCV (DetalhamentoConfigPage, com o modelo
    /// de vista de cada vista) numa janela só. "Detalhar" guarda o que o comando lê — vistas, modelos de vista,
    /// configuração desta execução e o .rvt de modelos que veio com ela — e fecha; "Cancelar" só fecha.
    /// </summary>
    public class MainWindowDV
    {
        private readonly Document _doc;
        private readonly DetalhamentoConfigPage _pagina;
        private Window _window;
        private CheckBox _chkApagar;
        /// <summary>
        /// Temporary folder of an imported configuration. It is set only in _Detalhar and cleared
        /// by LimparTmpImportado.
        /// </summary>
        private string _tmpDirImportado;

        /// <summary>
        /// Stays false unless _Detalhar finishes. It also stays false when the window is closed
        /// through the title-bar button, or when "Detalhar" returns early because no view is
        /// marked.
        /// </summary>
        public bool ExecutarDetalhamento { get; private set; }
        public List<ElementId> VistasSelecionadas { get; private set; } = new List<ElementId>();
        public Dictionary<long, string> OverridesModeloVista { get; private set; } = new Dictionary<long, string>();
        public RelatorioDetalhamentoWindow TelaPreAberta { get; private set; }
        public ConfigTemporaria ConfigTemporaria { get; private set; }
        public string RvtSidecarImportado { get; private set; }
        /// <summary>
        /// Filled only from an imported configuration: the distinct, non-blank values of keys that
        /// start with "tmpl_".
        /// </summary>
        public List<string> NomesTemplatesImportados { get; private set; } = new List<string>();

        public MainWindowDV(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _pagina = new DetalhamentoConfigPage(doc, uidoc, null, true);
            // _Build runs first so that _window exists before the page can call these callbacks.
            // The callbacks read the field when they are invoked, and reopening uses ShowDialog,
            // so the window comes back modal.
            _Build();
            _pagina.OnHideWindow = () => _window.Hide();
            _pagina.OnShowWindow = () => _window.ShowDialog();
        }

        public void ShowDialog() => _window.ShowDialog();

        public void LimparTmpImportado()
        {
            // Does nothing without a folder. Delete failures are swallowed, and both fields are
            // cleared either way, so a second call is a no-op.
            if (string.IsNullOrEmpty(_tmpDirImportado)) return;
            try { Directory.Delete(_tmpDirImportado, true); } catch { }
            _tmpDirImportado = null;
            RvtSidecarImportado = null;
        }

        private void _Build()
        {
            // WindowStyle None with AllowsTransparency removes the system frame, which is why the
            // XAML carries its own title bar, close host and rounded Border. BtnCinza and BtnVerde
            // must be defined in ArtemisStyles.ResourcesXaml, or the StaticResource lookups fail
            // when the string is parsed.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='ArtemisX - Detalhar Vistas'
        Width='1000' Height='640'
        WindowStartupLocation='CenterScreen'
        ResizeMode='CanResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'
        UseLayoutRounding='True'>
    <Window.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Window.Resources>
    <Border CornerRadius='12' BorderBrush='" + ArtemisTheme.BordaHex + @"' BorderThickness='1' Background='" + ArtemisTheme.FundoJanelaHex + @"'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>
            <DockPanel Grid.Row='0' Name='barraTitulo' Margin='18,12,10,4' Background='Transparent'>
                <ContentControl Name='hostFechar' DockPanel.Dock='Right'/>
                <TextBlock Text='Detalhar Vistas' FontSize='16' FontWeight='Bold' Foreground='" + ArtemisTheme.TextoTituloHex + @"' VerticalAlignment='Center'/>
            </DockPanel>
            <ContentControl Grid.Row='1' Name='hostPagina'/>
            <DockPanel Grid.Row='2' Margin='18,6,18,14'>
                <StackPanel DockPanel.Dock='Right' Orientation='Horizontal'>
                    <Button Name='btnCancelar' Content='Cancelar' Style='{StaticResource BtnCinza}' Width='110' Height='34' Margin='0,0,8,0'/>
                    <Button Name='btnDetalhar' Content='Detalhar' Style='{StaticResource BtnVerde}' Width='130' Height='34'/>
                </StackPanel>
                <CheckBox Name='chkApagarDetalhes' VerticalAlignment='Center' Foreground='" + ArtemisTheme.TextoCorpoHex + @"'
                          Content='Apagar os detalhes existentes das vistas marcadas antes de detalhar'/>
            </DockPanel>
        </Grid>
    </Border>
</Window>";
            // The theme is applied to the string before parsing; the named elements are then found
            // with FindName and wired up.
            _window = (Window)XamlReader.Parse(ArtemisStyles.AplicarTema(xaml));
            ((ContentControl)_window.FindName("hostPagina")).Content = _pagina.GetContent();
            ((ContentControl)_window.FindName("hostFechar")).Content = TitleBarButtons.CriarFechar(() => _window.Close());
            ((FrameworkElement)_window.FindName("barraTitulo")).MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };
            // Kept as a field because _Detalhar reads its state later.
            _chkApagar = (CheckBox)_window.FindName("chkApagarDetalhes");
            ((Button)_window.FindName("btnCancelar")).Click += (s, e) => { ExecutarDetalhamento = false; _window.Close(); };
            ((Button)_window.FindName("btnDetalhar")).Click += (s, e) => _Detalhar();
        }

        private void _Detalhar()
        {
            // At least one view must be marked; otherwise the user is told and the window stays
            // open, with nothing else collected.
            VistasSelecionadas = _pagina.ObterVistasSelecionadas();
            if (VistasSelecionadas.Count == 0)
            {
                MessageBox.Show("Marque ao menos uma vista para detalhar.", "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OverridesModeloVista = _pagina.ObterOverridesModeloVista();

            // IsChecked is a nullable bool, so only an explicit check triggers the delete. The
            // delete runs immediately on the selected views; if it fails, a warning is shown and
            // detailing still proceeds.
            if (_chkApagar.IsChecked == true)
            {
                try { ApagarDetalhesAction.Execute(_doc, VistasSelecionadas); }
                catch (Exception ex)
                {
                    MessageBox.Show("Falha ao apagar detalhes: " + ex.Message, "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Configuração desta execução: ajustes "só desta vez" ou a importada (com os modelos do .rvt dela).
            if (_pagina.ValoresTemporarios != null)
            {
                // Values set "only this time" take precedence, so an imported configuration is
                // resolved only when there are none.
                ConfigTemporaria = new ConfigTemporaria(_pagina.ValoresTemporarios);
            }
            else
            {
                var importada = _pagina.ResolverConfigImportada();
                if (importada != null)
                {
                    ConfigTemporaria = new ConfigTemporaria(importada.Valores);
                    RvtSidecarImportado = importada.RvtSidecar;
                    _tmpDirImportado = importada.TmpDirCleanup;
                    // With values {tmpl_a: "X", tmpl_b: "X", tmpl_c: " "}, the list becomes ["X"]:
                    // the blank value is dropped and the duplicate is merged.
                    NomesTemplatesImportados = importada.Valores
                        .Where(kv => kv.Key.StartsWith("tmpl_", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(kv.Value))
                        .Select(kv => kv.Value).Distinct().ToList();
                }
            }

            // The report window is only created here, before closing; this class does not show it.
            TelaPreAberta = new RelatorioDetalhamentoWindow();
            ExecutarDetalhamento = true;
            // Closing ends ShowDialog, and the caller then reads the properties set above.
            _window.Close();
        }
    }
}
