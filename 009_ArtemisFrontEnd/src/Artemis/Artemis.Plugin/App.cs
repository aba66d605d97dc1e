/*
 * Sets the add-in up inside Revit. On startup it makes sure a per-user manifest and a copy of the
 * assembly exist, so Revit loads the add-in next time. It then builds the ArtemisX ribbon tab and
 * starts a repeating session check. The Login, Orçar and Suporte panels are built here; the other
 * panels come from module classes, and RibbonHelper layout settings are applied once and again on
 * every Sessao.SessaoMudou. Sessao is the shared state: its status drives the Login label, the
 * AcessoManager restrictions and the timer's warnings. The timer is stopped and disposed on
 * shutdown.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Timers;
using Artemis.Acesso;

namespace Artemis
{
    /// <summary>
    /// Revit creates this class from the manifest written in _GerenciarAutoCarregamento, whose
    /// FullClassName is Artemis.App. Renaming or moving the class breaks auto-loading unless that
    /// string changes too.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// One-shot timer, re-armed after each validation. It stays null until
        /// _IniciarValidacaoPeriodica runs.
        /// </summary>
        private System.Timers.Timer _validacaoTimer;

        /// <summary>
        /// Each step has its own try, so a failure in one does not stop the later ones. The method
        /// returns Succeeded even when a step fails.
        /// </summary>
        public Autodesk.Revit.UI.Result OnStartup(
            Autodesk.Revit.UI.UIControlledApplication application)
        {
            // -----------------------------------------------------
            // 0) AUTO-CARREGAR PLUGIN NO PRÓXIMO REVIT (Addins)
            // -----------------------------------------------------
            // Gerencia o arquivo {version}\Artemis.addin + subpasta
            // Artemis\ do usuario atual:
            // - Rodando da copia em Addins\Artemis: apenas garante o .addin.
            // - Rodando de outro lugar: copia o dll atual e cria addin
            //   apontando para la. Plugin auto-carrega ao iniciar Revit.
            // -----------------------------------------------------
            try { _GerenciarAutoCarregamento(application); } catch { }

            // Every panel and RibbonHelper call below uses this same tab name.
            string tabName = "ArtemisX";
            // Any exception, such as when a tab with this name already exists, is ignored so the
            // existing tab can still be used.
            try { application.CreateRibbonTab(tabName); } catch { }

            // Despite the name, this is the full path of the running assembly file, not a folder.
            // PushButtonData needs that path to find the command classes.
            string dllFolder = Assembly.GetExecutingAssembly().Location;
            // The theme is read once here. The icons built from it are not reloaded later in this
            // class.
            bool isDark = UIThemeManager.CurrentTheme == UITheme.Dark;

            // If a module call that has no try of its own throws, the exception leaves
            // _BuildRibbon_Producao and is dropped here. The panels after that point and the
            // layout settings are then not applied.
            try { _BuildRibbon_Producao(application, tabName, dllFolder, isDark); } catch { }

            // Started after the ribbon exists, because its warnings relate to features on that
            // ribbon.
            try { _IniciarValidacaoPeriodica(); } catch { }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(
            Autodesk.Revit.UI.UIControlledApplication application)
        {
            // The null-conditional covers a startup that never reached timer creation. Stop comes
            // before Dispose so no new Elapsed is raised.
            _validacaoTimer?.Stop();
            _validacaoTimer?.Dispose();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// The first check runs 180 s after startup, not immediately. With AutoReset off, the next
        /// check starts 180 s after the previous one finishes: a validation taking 5 s gives about
        /// 185 s between starts.
        /// </summary>
        private void _IniciarValidacaoPeriodica()
        {
            // Valida a sessao a cada 180s. O timer nao re-arma via AutoReset:
            // e religado ao fim de cada validacao.
            _validacaoTimer = new System.Timers.Timer(180_000);

            // The handler runs on a thread-pool thread, so the MessageBox calls below run off
            // Revit's UI thread.
            _validacaoTimer.Elapsed += async (s, e) =>
            {
                // Stopping first keeps a slow validation from overlapping the next tick.
                _validacaoTimer.Stop();
                try
                {
                    // Returning here still runs the finally block, so the timer keeps ticking
                    // while logged out and resumes checks after a later login.
                    if (!Sessao.EstaLogado) return;
                    // ValidarAsync updates Sessao.Status and MensagemUltimoErro, which the
                    // branches below read.
                    await Sessao.ValidarAsync().ConfigureAwait(false);

                    // Encerrada and a Deslogado status whose last error is TOKEN_INVALIDO both
                    // show the same session-ended message. Any other status shows nothing.
                    if (Sessao.Status == StatusSessao.Bloqueado)
                    {
                        MessageBox.Show(
                            "Assinatura vencida ou cancelada. Os recursos do plugin foram desativados.\n\n" +
                            "Renove sua assinatura para continuar usando.",
                            "Assinatura Vencida ou Cancelada",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (Sessao.Status == StatusSessao.Encerrada ||
                             (Sessao.Status == StatusSessao.Deslogado &&
                              Sessao.MensagemUltimoErro == "TOKEN_INVALIDO"))
                    {
                        MessageBox.Show(
                            "Sua sessão foi encerrada porque outro dispositivo entrou com a mesma conta.\n\n" +
                            "Faça login novamente para continuar usando o ArtemisX.",
                            "Sessão Encerrada",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch { }
                finally
                {
                    // Restarts the one-shot timer after success, an early return or an exception.
                    if (_validacaoTimer != null)
                        _validacaoTimer.Start();
                }
            };
            // Must be set before Start. Otherwise the timer would re-arm itself while the handler
            // is still awaiting.
            _validacaoTimer.AutoReset = false;
            // Start arms the timer. It does not run a validation now.
            _validacaoTimer.Start();
        }

        // -----------------------------------------------------
        // 1) MONTAGEM DA FAIXA ARTEMISX (painéis + botões)
        // -----------------------------------------------------
        // Registra o painel Login + todo o ribbon de uso geral.
        private void _BuildRibbon_Producao(
            Autodesk.Revit.UI.UIControlledApplication app,
            string tab,
            string dll,
            bool isDark)
        {
            // -------------------- LOGIN (sempre) --------------------
            RibbonPanel panelLogin = GetOrCreateRibbonPanel(app, tab, "Login");

            // Login.Usuario is a command class looked up inside the assembly at dll.
            var btnLogin = new PushButtonData(
                "cmdLogin",
                "    Login    ",
                dll,
                "Login.Usuario")
            {
                ToolTip = "Realize login para acessar todas as funcionalidades do plugin!",
                Image = _Img(isDark, "LoginIcon16"),
                LargeImage = _Img(isDark, "LoginIcon32")
            };

            // The returned RibbonItem is kept so its text can change after the panel is built.
            RibbonItem ribbonLogin = panelLogin.AddItem(btnLogin);

            // The lambda captures ribbonLogin and stays subscribed for the whole Revit session.
            Sessao.SessaoMudou += () =>
            {
                // Blocked users also see the plan label, so they can reach their plan even though
                // features are disabled.
                ribbonLogin.ItemText = (Sessao.EstaLogado || Sessao.Status == StatusSessao.Bloqueado)
                    ? "    Meu    \n    Plano    "
                    : "    Login    ";
            };

            // -------------------- helper de imagem --------------------
            Func<bool, string, ImageSource> pngFn = (dark, n) => _Img(dark, n);

            // -------------------- 1) DETALHAMENTO --------------------
            new Artemis.Detalhamento.DetalhamentoModule()
                .RegistrarRibbon(app, tab, dll, isDark, pngFn);

            // -------------------- 2) DIMENSIONAMENTO --------------------
            try
            {
                // Only this module and Produtividade report errors in a TaskDialog and let the
                // remaining panels still be registered.
                new Artemis.Dimensionamento.DimensionamentoModule()
                    .RegistrarRibbon(app, tab, dll, isDark, pngFn);
            }
            catch (System.Exception dimEx)
            {
                // The full exception text, stack trace included, is shown to the user.
                TaskDialog.Show("ArtemisX", "Erro ao registrar Dimensionamento:\n" + dimEx.ToString());
            }

            // -------------------- 3) PRODUTIVIDADE & SEGURANCA --------------------
            try
            {
                // Same handling as Dimensionamento: the error is shown and ribbon building
                // continues.
                new Artemis.Produtividade.ProdutividadeModule()
                    .RegistrarRibbon(app, tab, dll, isDark, pngFn);
            }
            catch (System.Exception prodEx)
            {
                TaskDialog.Show("ArtemisX", "Erro ao registrar Produtividade:\n" + prodEx.ToString());
            }

            // -------------------- 4) CLASHES --------------------
            new Artemis.Clashes.ClashesModule()
                .RegistrarRibbon(app, tab, dll, isDark, pngFn);

            // -------------------- 5) EXPORTAR --------------------
            new Artemis.Exportar.ExportarModule()
                .RegistrarRibbon(app, tab, dll, isDark, pngFn);

            // -------------------- 6) ORÇAR --------------------
            RibbonPanel panelOrcar = GetOrCreateRibbonPanel(app, tab, "Orçar");

            // Compras do Meu Jeito — exporta os materiais para o site.
            var btnCompras = new PushButtonData(
                "cmdComprasDoMeuJeito",
                "  Compras do\nMeu Jeito  ",
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dll), "Artemis.Carrinho.dll"),
                "ComprasDoMeuJeito.OrcarPorPavimento")
            {
                ToolTip = "Exporte os materiais para o site Compras do Meu Jeito e ja levante o orçamento dos materiais!",
                Image = _Img(isDark, "ComprasIcon16"),
                LargeImage = _Img(isDark, "ComprasIcon32")
            };
            // The button is registered under the key botao_compras, so the AcessoManager.Atualizar
            // call at the end of this method can apply its restriction. Its command lives in
            // Artemis.Carrinho.dll, found next to the main assembly.
            AcessoManager.Registrar(panelOrcar.AddItem(btnCompras), "botao_compras");

            // -------------------- 7) SUPORTE --------------------
            RibbonPanel panelSuporte = GetOrCreateRibbonPanel(app, tab, "Suporte");

            // Botão para abrir tela de Suporte
            var btnSuporte = new PushButtonData(
                "cmdSuporte",
                "    Suporte    ",
                dll,
                "Suporte.Comando")
            {
                ToolTip = "Abra a tela de suporte (site, whatsapp ou e-mail)",
                Image = _Img(isDark, "SuporteIcon16"),
                LargeImage = _Img(isDark, "SuporteIcon32")
            };
            // Unlike the Orçar button, this button is not registered with AcessoManager.
            panelSuporte.AddItem(btnSuporte);

            // -------------------- CONFIGURAÇÕES FINAIS --------------------
            try
            {
                // Aplica tudo de uma vez
                RibbonHelper.AplicarConfiguracoes(app, () =>
                {
                    // Ocultar títulos dos painéis
                    RibbonHelper.OcultarTitulo(tab, "Login");
                    // Titles are hidden only for the three small panels. Module panels keep their
                    // titles.
                    RibbonHelper.OcultarTitulo(tab, "Orçar");
                    RibbonHelper.OcultarTitulo(tab, "Suporte");

                    // Padding de 15px nos painéis grandes (Login + Ribbon)
                    RibbonHelper.AdicionarPaddingPainel(tab, "Login", 15);
                    // Large panels get padding 15 and spacing 10. The one-button panels below get
                    // 10 and 1.
                    RibbonHelper.EspacarEntreBotoes(tab, "Login", 10);

                    // These panel names must match the names the module classes give their panels
                    // exactly, or the calls find no panel.
                    RibbonHelper.AdicionarPaddingPainel(tab, "Detalhamento", 15);
                    RibbonHelper.EspacarEntreBotoes(tab, "Detalhamento", 10);
                    RibbonHelper.AdicionarPaddingPainel(tab, "Dimensionamento", 15);
                    RibbonHelper.EspacarEntreBotoes(tab, "Dimensionamento", 10);
                    RibbonHelper.AdicionarPaddingPainel(tab, "Clashes", 15);
                    RibbonHelper.EspacarEntreBotoes(tab, "Clashes", 10);
                    RibbonHelper.AdicionarPaddingPainel(tab, "Exportar", 15);
                    RibbonHelper.EspacarEntreBotoes(tab, "Exportar", 10);
                    RibbonHelper.AdicionarPaddingPainel(tab, "Produtividade e Segurança", 15);
                    RibbonHelper.EspacarEntreBotoes(tab, "Produtividade e Segurança", 10);

                    // Padding menor nos painéis de 1 botão (Orçar + Suporte)
                    RibbonHelper.AdicionarPaddingPainel(tab, "Orçar", 10);
                    // Spacing 1 is used because these panels hold a single button.
                    RibbonHelper.EspacarEntreBotoes(tab, "Orçar", 1);

                    RibbonHelper.AdicionarPaddingPainel(tab, "Suporte", 10);
                    RibbonHelper.EspacarEntreBotoes(tab, "Suporte", 1);

                    // Impedir drag para outras guias do Ribbon
                    RibbonHelper.ImpedirDrag(tab, "Login");
                    // Every panel on the tab is listed here, the same eight names as in
                    // TravarOrdemPaineis below.
                    RibbonHelper.ImpedirDrag(tab, "Detalhamento");
                    RibbonHelper.ImpedirDrag(tab, "Dimensionamento");
                    RibbonHelper.ImpedirDrag(tab, "Produtividade e Segurança");
                    RibbonHelper.ImpedirDrag(tab, "Clashes");
                    RibbonHelper.ImpedirDrag(tab, "Exportar");
                    RibbonHelper.ImpedirDrag(tab, "Orçar");
                    RibbonHelper.ImpedirDrag(tab, "Suporte");

                    // Travar ordem dos paineis — so permite arrastar DENTRO do
                    // mesmo painel. Login primeiro; resto na ordem visual.
                    RibbonHelper.TravarOrdemPaineis(app, tab,
                        new[] {
                            "Login","Detalhamento","Dimensionamento",
                            "Produtividade e Segurança","Clashes","Exportar",
                            "Orçar","Suporte"
                        });

                    // Largura mínima de painéis (mostra texto dos botões sempre)
                    RibbonHelper.SetarLarguraMinima(tab, "Detalhamento", 520);
                    // These minimum widths appear three times: here, in the persistent block and
                    // in the SessaoMudou handler. A change must be made in all three places to
                    // stay consistent.
                    RibbonHelper.SetarLarguraMinima(tab, "Dimensionamento", 480);
                    RibbonHelper.SetarLarguraMinima(tab, "Clashes", 280);
                    RibbonHelper.SetarLarguraMinima(tab, "Exportar", 280);
                    RibbonHelper.SetarLarguraMinima(tab, "Produtividade e Segurança", 780);
                });
            }
            catch { }

            // Aplica os ajustes de layout/labels de forma persistente
            try
            {
                // The same label and width settings go through AplicarConfiguracoesPersistente,
                // with 5 passed here and 3 in the session handler.
                RibbonHelper.AplicarConfiguracoesPersistente(app, 5,
                    () =>
                {
                    // Forces button text on for every module panel. MostrarTextoEm then targets
                    // individual command ids from the modules.
                    RibbonHelper.MostrarTextoPainelTodo(tab, "Detalhamento");
                    RibbonHelper.MostrarTextoPainelTodo(tab, "Dimensionamento");
                    RibbonHelper.MostrarTextoPainelTodo(tab, "Clashes");
                    RibbonHelper.MostrarTextoPainelTodo(tab, "Exportar");
                    RibbonHelper.MostrarTextoPainelTodo(tab, "Produtividade e Segurança");
                    // This id list is repeated in the SessaoMudou handler. A button added to a
                    // module needs its id in both lists.
                    RibbonHelper.MostrarTextoEm(
                        "cmdRenumerarColunas", "cmdRenumerarConexoes", "cmdPreferenciasDetalhamento", "cmdEsgoto", "cmdPluvial", "cmdPiscina", "cmdAguaQuente", "cmdMemorialDescritivo", "cmdMemorialCalculo", "cmdConflitosInternos", "cmdDesviarVigas", "cmdMaterialListHub", "cmdExportarIFCColorido", "cmdExportarSketchfab", "cmdVersoes", "cmdVarreduraFinal", "cmdBuscarSubstituir", "cmdLuvas", "cmdTransicoes", "cmdCorrigirInclinacao", "cmdBuchaLatao", "cmdRenomear", "cmdCorrigirInexistentes");
                    // Same values as in the one-shot block above.
                    RibbonHelper.SetarLarguraMinima(tab, "Detalhamento", 520);
                    RibbonHelper.SetarLarguraMinima(tab, "Dimensionamento", 480);
                    RibbonHelper.SetarLarguraMinima(tab, "Clashes", 280);
                    RibbonHelper.SetarLarguraMinima(tab, "Exportar", 280);
                    RibbonHelper.SetarLarguraMinima(tab, "Produtividade e Segurança", 780);
                });
            }
            catch { }

            // Reaplica após SessaoMudou — restritos que renderizaram sem texto
            // ficam corretos sem esperar o Revit.
            Artemis.Acesso.Sessao.SessaoMudou += () =>
            {
                // Runs on every session change, so the settings are applied again after each
                // login, logout or status change.
                try
                {
                    // An exception here is dropped, leaving the previous layout in place.
                    RibbonHelper.AplicarConfiguracoesPersistente(app, 3,
                        () =>
                        {
                            // Same panel list as the startup persistent block.
                            RibbonHelper.MostrarTextoPainelTodo(tab, "Detalhamento");
                            RibbonHelper.MostrarTextoPainelTodo(tab, "Dimensionamento");
                            RibbonHelper.MostrarTextoPainelTodo(tab, "Clashes");
                            RibbonHelper.MostrarTextoPainelTodo(tab, "Exportar");
                            RibbonHelper.MostrarTextoPainelTodo(tab, "Produtividade e Segurança");
                            // Must stay identical to the id list in the startup block.
                            RibbonHelper.MostrarTextoEm(
                                "cmdRenumerarColunas", "cmdRenumerarConexoes", "cmdPreferenciasDetalhamento", "cmdEsgoto", "cmdPluvial", "cmdPiscina", "cmdAguaQuente", "cmdMemorialDescritivo", "cmdMemorialCalculo", "cmdConflitosInternos", "cmdDesviarVigas", "cmdMaterialListHub", "cmdExportarIFCColorido", "cmdExportarSketchfab", "cmdVersoes", "cmdVarreduraFinal", "cmdBuscarSubstituir", "cmdLuvas", "cmdTransicoes", "cmdCorrigirInclinacao", "cmdBuchaLatao", "cmdRenomear", "cmdCorrigirInexistentes");
                            // Same widths as the two earlier blocks.
                            RibbonHelper.SetarLarguraMinima(tab, "Detalhamento", 520);
                            RibbonHelper.SetarLarguraMinima(tab, "Dimensionamento", 480);
                            RibbonHelper.SetarLarguraMinima(tab, "Clashes", 280);
                            RibbonHelper.SetarLarguraMinima(tab, "Exportar", 280);
                            RibbonHelper.SetarLarguraMinima(tab, "Produtividade e Segurança", 780);
                        });
                }
                catch { }
            };

            // Acessa os dados da sessão depois do ribbon montar
            try { var _ = Artemis.Acesso.Sessao.Dados; } catch { }

            // Aplica restrições de acesso nos botões de todos os painéis
            AcessoManager.Atualizar();

            // Atualiza texto do RibbonItem de login (Revit captura texto inicial;
            // sem isso fica "Login" mesmo após autorização).
            ribbonLogin.ItemText = (Sessao.EstaLogado || Sessao.Status == StatusSessao.Bloqueado)
                ? "Meu\nPlano"
                : "    Login    ";
        }


        // -----------------------------------------------------
        // 2) IMAGENS DOS BOTÕES
        // -----------------------------------------------------
        private static BitmapImage _Img(bool isDark, string name)
        {
            // Resource pack com tamanho escolhido pelo nome:
            //   *32 -> 32x32, *64 -> 64x64, *96 -> 96x96, *16 -> 16x16
            // DecodePixelWidth decodifica no tamanho alvo.
            string uri = $"pack://application:,,,/Hidráulico;component/Imagens/{name}{(isDark ? "Dark" : "")}.png";

            // The size is picked by substring and checked in order 96, 64, 16. For example,
            // LoginIcon16 gives 16, and LoginIcon32 matches none of them and falls to 32.
            int decodeW;
            if (name.Contains("96")) decodeW = 96;
            else if (name.Contains("64")) decodeW = 64;
            else if (name.Contains("16")) decodeW = 16;
            else decodeW = 32;

            // The resource name gets a Dark suffix in dark theme, so LoginIcon16 becomes
            // LoginIcon16Dark.png. Both files must exist in the resource assembly.
            try
            {
                // DecodePixelWidth and CacheOption only take effect between BeginInit and EndInit.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(uri, UriKind.Absolute);
                bmp.DecodePixelWidth = decodeW;
                // OnLoad decodes the whole image during EndInit, so no stream is held afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // A frozen bitmap is immutable and can be used from threads other than the one
                // that created it.
                if (bmp.CanFreeze) bmp.Freeze();
                return bmp;
            }
            catch
            {
                // Fallback without the target decode size. It loads the same URI, so a missing
                // resource can still throw here.
                return new BitmapImage(new Uri(uri));
            }
        }

        // -----------------------------------------------------
        // 3) MÉTODO AUXILIAR
        // -----------------------------------------------------
        private RibbonPanel GetOrCreateRibbonPanel(
            Autodesk.Revit.UI.UIControlledApplication app,
            string tabName,
            string panelName)
        {
            // Checks existing panels first, so a second call with the same name reuses the panel
            // instead of creating a duplicate.
            var panels = app.GetRibbonPanels(tabName);
            foreach (var p in panels)
                if (p.Name == panelName)
                    return p;

            // Reached only when no panel on the tab has this exact, case-sensitive name.
            return app.CreateRibbonPanel(tabName, panelName);
        }

        // -----------------------------------------------------
        // 4) AUTO-CARREGAMENTO DO PLUGIN NO PROXIMO REVIT
        // -----------------------------------------------------
        // Detecta se o plugin esta rodando da copia em
        // {User Revit Addins}\{version}\Artemis\ ou de outro lugar,
        // e cria/atualiza essa pasta e o .addin conforme.
        // -----------------------------------------------------
        private static void _GerenciarAutoCarregamento(UIControlledApplication application)
        {
            try
            {
                // For a version number V, files go to
                // %AppData%\Autodesk\Revit\Addins\V\Artemis.addin and to the Artemis subfolder
                // next to it.
                string revitVersion = application.ControlledApplication.VersionNumber;
                string addinDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "Revit", "Addins", revitVersion);
                string addinFile = Path.Combine(addinDir, "Artemis.addin");

                // Location is the path the assembly was loaded from. It is compared with the
                // expected installed copy below.
                string currentDll = Assembly.GetExecutingAssembly().Location;
                string artemisSubDir = Path.Combine(addinDir, "Artemis");
                string artemisDllCopy = Path.Combine(artemisSubDir, "Artemis.dll");

                // The comparison ignores case because Windows paths do.
                bool rodandoDoArtemisSub = string.Equals(
                    currentDll, artemisDllCopy, StringComparison.OrdinalIgnoreCase);

                // The manifest always points at the copy in the Artemis subfolder, never at the
                // current location. That is why the branch below must place the DLL there.
                string manifest = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                    "<RevitAddIns>\r\n" +
                    "  <AddIn Type=\"Application\">\r\n" +
                    "    <Name>ArtemisX</Name>\r\n" +
                    "    <Assembly>" + artemisDllCopy + "</Assembly>\r\n" +
                    "    <FullClassName>Artemis.App</FullClassName>\r\n" +
                    "    <AddInId>BC048D7B-B49A-40FA-9077-35A91DE43E7F</AddInId>\r\n" +
                    "    <VendorId>Norvovio</VendorId>\r\n" +
                    "    <VendorDescription>ArtemisX - Plugin MEP Hidrossanitario</VendorDescription>\r\n" +
                    "  </AddIn>\r\n" +
                    "</RevitAddIns>";

                // True when Revit loaded the installed copy. Then only the manifest is rewritten,
                // which overwrites any existing one.
                if (rodandoDoArtemisSub)
                {
                    // Rodando da copia instalada: apenas garante o .addin pronto.
                    Directory.CreateDirectory(artemisSubDir);
                    // Runs on every startup, which restores the manifest if it was deleted.
                    File.WriteAllText(addinFile, manifest);
                }
                else
                {
                    // Rodando de outro lugar: recria tudo — apaga subpasta antiga,
                    // copia o DLL atual, escreve o .addin apontando para o lugar certo.
                    try
                    {
                        // Old files are removed first so nothing stale from an earlier copy stays
                        // in the subfolder. Failure is tolerated and the copies below overwrite
                        // instead.
                        if (File.Exists(addinFile)) File.Delete(addinFile);
                        if (Directory.Exists(artemisSubDir))
                            Directory.Delete(artemisSubDir, recursive: true);
                    }
                    catch { /* Revit pode estar bloqueando algum file */ }

                    // The folder must exist before the manifest and the DLL are written into it.
                    Directory.CreateDirectory(artemisSubDir);
                    // The manifest is written before the copy, so if copying fails it points at a
                    // missing or older DLL.
                    File.WriteAllText(addinFile, manifest);
                    try
                    {
                        // The current assembly is always saved as Artemis.dll, whatever its own
                        // file name, to match the manifest.
                        File.Copy(currentDll, artemisDllCopy, overwrite: true);
                        // The debug symbols are copied only when they sit beside the current DLL.
                        string currentPdb = Path.ChangeExtension(currentDll, ".pdb");
                        string copyPdb = Path.ChangeExtension(artemisDllCopy, ".pdb");
                        if (File.Exists(currentPdb))
                            File.Copy(currentPdb, copyPdb, overwrite: true);

                        // Copia os DLLs irmaos (Artemis.*.dll, Hidráulico.dll, PDFsharp da Lista de Materiais) da mesma pasta.
                        var src = Path.GetDirectoryName(currentDll);
                        // GetDirectoryName returns null only for a root path. In that case no
                        // sibling files are copied.
                        if (src != null)
                        {
                            // The current DLL is skipped because it was already copied as
                            // Artemis.dll above.
                            foreach (var f in Directory.GetFiles(src, "*.dll").Where(d => !string.Equals(d, currentDll, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Siblings keep their file names and land flat in the subfolder.
                                var dest = Path.Combine(artemisSubDir, Path.GetFileName(f));
                                // A failed copy, such as a locked file, skips only that file.
                                try { File.Copy(f, dest, overwrite: true); } catch { }
                            }
                            // Conteudo da Central de Suporte (IndiceLoader le ao lado do Artemis.dll).
                            var conteudo = Path.Combine(src, "Conteudo");
                            // The folder structure is kept: src\Conteudo\a\b.txt becomes
                            // Artemis\Conteudo\a\b.txt.
                            if (Directory.Exists(conteudo))
                                foreach (var f in Directory.GetFiles(conteudo, "*", SearchOption.AllDirectories))
                                {
                                    var dest = Path.Combine(artemisSubDir, Path.GetRelativePath(src, f));
                                    // The target folder is created before each copy, because
                                    // nested folders under Conteudo may not exist yet.
                                    try { Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(f, dest, overwrite: true); } catch { }
                                }
                        }
                    }
                    catch { /* fallback: plugin pode nao auto-carregar; usuario ainda consegue carregar manual */ }
                }
            }
            catch { }
        }
    }
}
