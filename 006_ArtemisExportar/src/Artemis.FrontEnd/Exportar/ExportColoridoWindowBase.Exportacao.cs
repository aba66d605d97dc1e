/*
 * Builds the shared pieces of the colored-export window and runs the export itself. It has
 * factories for cards and count chips, the color-palette and save-file dialogs, file-name
 * suggestion, color conversion helpers and button templates parsed from XAML. _OnExportarClick
 * checks the path, the 3D view and the list for the active tab (0 means per system, anything else
 * per pipe type). It then locks the UI, opens a loading screen with an ordered list of steps, and
 * calls ExecutarPorSistema or ExecutarPorFamilia with a log callback whose messages move the
 * screen from step to step. Cleanup follows, then _OnExportacaoConcluida unlocks the UI through
 * _SetUiBloqueada, which also sets the _exportando flag that blocks a second export while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Artemis.Exportar.IFCColorido;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ========================================================================
        //  UI MODERNA — helpers de cards, chips e diálogos
        // ========================================================================

        /// <summary>Card padrao com borda suave e fundo de superficie.</summary>
        private Border _CriarCardModerno()
        {
            // One-pixel border, radius 8 and an 8-pixel bottom margin, so cards stacked in a panel
            // stay visually separated.
            var card = new Border
            {
                Background      = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush     = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(0, 0, 0, 8)
            };
            // Hover sutil
            card.MouseEnter += (s, e) =>
            {
                // On hover the border takes the secondary accent; the glow shadow is added only in
                // the dark theme, and a depth of 0 spreads it evenly around the card.
                card.BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioBrush;
                if (Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro)
                {
                    card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Artemis.FrontEnd.Shared.ArtemisTheme.AccentGlowColor,
                        BlurRadius = 10, ShadowDepth = 0, Opacity = 0.25
                    };
                }
            };
            // Restores the normal border and clears any effect, which is harmless for light-theme
            // cards that never received a shadow.
            card.MouseLeave += (s, e) =>
            {
                card.BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush;
                card.Effect = null;
            };
            return card;
        }

        /// <summary>Chip de contagem: fundo sutil, texto secundario.</summary>
        private Border _CriarChipContagem(int qtde)
        {
            // The background is picked from the theme once, when the chip is built, using one hex
            // color for dark and another for light.
            var chip = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
                    ? new SolidColorBrush(_Hex("#2A3050"))
                    : new SolidColorBrush(_Hex("#E8ECF8")),
                CornerRadius = new CornerRadius(10),
                Padding      = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Singular only for exactly 1, so 0 gives "0 tubos" and 1 gives "1 tubo".
            string plural = qtde == 1 ? "tubo" : "tubos";
            chip.Child = new TextBlock
            {
                Text = qtde + " " + plural,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                FontSize   = 10.5,
                FontWeight = FontWeights.SemiBold
            };
            return chip;
        }

        /// <summary>
        /// Abre a paleta de cores (PaletaCoresWindow) com esta janela como dona (modal).
        /// Retorna null se o usuario cancelar.
        /// </summary>
        private Autodesk.Revit.DB.Color _AbrirColorDialog(Autodesk.Revit.DB.Color corAtual)
        {
            // A null current color opens the palette at mid gray 128,128,128.
            byte r = corAtual?.Red   ?? 128;
            byte g = corAtual?.Green ?? 128;
            byte b = corAtual?.Blue  ?? 128;

            // The apply-to-all option is hidden here; Owner makes the palette modal over this
            // window. Only a true result counts as accepted, so cancelling or closing the window
            // returns null.
            var dlg = new PaletaCoresWindow(r, g, b, mostrarUsarParaTodos: false);
            dlg.Owner = this;
            bool? ok = dlg.ShowDialog();
            if (ok == true)
            {
                var (novR, novG, novB) = dlg.CorEscolhida;
                return new Autodesk.Revit.DB.Color(novR, novG, novB);
            }
            return null;
        }

        /// <summary>
        /// Versao com cascata — mostra a opcao "Aplicar a todos os tipos".
        /// Retorna (cor, aplicarParaTodos).
        /// </summary>
        private (Autodesk.Revit.DB.Color cor, bool aplicarParaTodos) _AbrirColorDialogComCascade(
            Autodesk.Revit.DB.Color corAtual)
        {
            // Same mid-gray default as _AbrirColorDialog when no color is set yet.
            byte r = corAtual?.Red   ?? 128;
            byte g = corAtual?.Green ?? 128;
            byte b = corAtual?.Blue  ?? 128;

            var dlg = new PaletaCoresWindow(r, g, b, mostrarUsarParaTodos: true);
            dlg.Owner = this;
            bool? ok = dlg.ShowDialog();
            if (ok == true)
            {
                var (novR, novG, novB) = dlg.CorEscolhida;
                // The apply-to-all flag travels with the color; on cancel the pair is (null,
                // false), so callers check the color for null before using the flag.
                return (new Autodesk.Revit.DB.Color(novR, novG, novB), dlg.AplicarParaTodos);
            }
            return (null, false);
        }

        private void _AbrirSaveDialog()
        {
            // FiltroSaveDialog is followed by a catch-all filter, and the suggested name is only
            // the starting point.
            var dlg = new SaveFileDialog
            {
                Filter     = FiltroSaveDialog + "|Todos (*.*)|*.*",
                DefaultExt = ExtensaoArquivo,
                AddExtension = true,
                FileName   = _SugerirNomeArquivo()
            };

            // If the text box already holds a path, the dialog opens in its folder (only when that
            // folder exists) and reuses its file name. Any exception from a malformed path is
            // swallowed, so the dialog still opens with the defaults.
            try
            {
                string atual = _txtCaminho.Text;
                if (!string.IsNullOrWhiteSpace(atual))
                {
                    string pasta = Path.GetDirectoryName(atual);
                    if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                        dlg.InitialDirectory = pasta;
                    if (!string.IsNullOrEmpty(atual))
                        dlg.FileName = Path.GetFileName(atual);
                }
            }
            catch { }

            // The text box is updated only when the user confirms; cancelling leaves the previous
            // path.
            if (dlg.ShowDialog(this) == true)
                _txtCaminho.Text = dlg.FileName;
        }

        private string _SugerirNomeArquivo()
        {
            // "Export" stays as the base when the title is blank or reading it throws. Example:
            // title "Projeto.rvt" gives "Projeto_Colorido" followed by ExtensaoArquivo.
            string nomeBase = "Export";
            try
            {
                string title = _doc.Title;
                if (!string.IsNullOrWhiteSpace(title))
                    nomeBase = Path.GetFileNameWithoutExtension(title);
            }
            catch { }
            return nomeBase + "_Colorido" + ExtensaoArquivo;
        }

        private string _CaminhoSugeridoInicial()
        {
            // If the desktop lookup or the combination throws, the bare suggested file name is
            // returned, which is a relative path.
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                return Path.Combine(desktop, _SugerirNomeArquivo());
            }
            catch
            {
                return _SugerirNomeArquivo();
            }
        }

        // ========================================================================
        //  EXPORT (compartilhado)
        // ========================================================================

        private void _OnExportarClick()
        {
            // Guard set by _SetUiBloqueada, so a second click during a run does nothing.
            if (_exportando) return;

            // A null Text becomes null after ?.Trim and is caught by the whitespace check.
            string caminho = _txtCaminho.Text?.Trim();
            if (string.IsNullOrWhiteSpace(caminho))
            {
                _StatusErro("Erro: informe um caminho de destino.");
                return;
            }
            try
            {
                // Only the folder has to exist; a bare file name has no folder part and passes.
                // Any exception while reading the folder is reported as an invalid path and stops
                // the export.
                string pasta = Path.GetDirectoryName(caminho);
                if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                {
                    _StatusErro("Erro: a pasta de destino nao existe: " + pasta);
                    return;
                }
            }
            catch (Exception ex)
            {
                _StatusErro("Caminho invalido: " + ex.Message);
                return;
            }

            // The export needs the 3D view this window was given; without it nothing runs.
            if (_view3D == null)
            {
                _StatusErro("Erro: a vista 3D de exportacao nao foi fornecida.");
                return;
            }

            // Tab 0 selects per-system mode, and the list of the active tab must not be empty.
            bool porSistema    = (_abaAtiva == 0);
            bool temRegistros  = porSistema ? _sistemas.Count > 0 : _tipos.Count > 0;
            if (!temRegistros)
            {
                _StatusErro("Nada a exportar: lista de " + (porSistema ? "sistemas" : "tipos de tubo") + " vazia.");
                return;
            }

            // The UI is locked before the long work. The empty Invoke at Render priority lets
            // pending rendering happen, so the status text shows before the synchronous export
            // keeps the UI thread busy.
            _SetUiBloqueada(true);
            _lblStatus.Text = "Exportando... (" + (porSistema ? "Por Sistema MEP" : "Por Família") + ")";
            if (_txtEmDesenvolvimento != null) _txtEmDesenvolvimento.Visibility = System.Windows.Visibility.Visible;
            this.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            // Rough estimate of one second per 60 tubes with a 15-second floor: 600 tubes gives
            // 15s, 3000 gives 50s, and 6000 gives 100, shown as "1 min 40s".
            int totalTubos = porSistema
                ? _sistemas.Sum(s => s.QtdeTubos)
                : _tipos.Sum(t => t.QtdeTubos);

            int estSeg    = Math.Max(15, totalTubos / 60);
            string titulo = string.Format("Exportando {0} ({1} tubos)",
                porSistema ? "Por Sistema MEP" : "Por Família", totalTubos);
            string tempo  = "Tempo estimado: " + _FormatarTempoSeg(estSeg);

            // ────────────────────────────────────────────────────────────────
            // Vistas da tela de carregamento, na ordem:
            //   1. "Criando materiais"
            //   2. uma por Sistema/TipoTubo
            //   3. "Exportando arquivo"
            //   4. "Revertendo projeto"
            //   5. "Finalizar"
            //
            // O callback de log (parametro onLog do ExecutarPor*) reporta progresso
            // granular — vamos usar isso pra avancar as vistas.
            // ────────────────────────────────────────────────────────────────
            var vistas = new List<string>();
            // These step names must match the strings passed to marcarTransicao and the
            // "Aplicando: " + name built in onLog; a per-item step is started only when a log line
            // names that item exactly.
            vistas.Add("Criando materiais");
            if (porSistema)
            {
                foreach (var s in _sistemas)
                    vistas.Add("Aplicando: " + (s.Nome ?? "(sem nome)"));
            }
            else
            {
                foreach (var t in _tipos)
                    vistas.Add("Aplicando: " + (t.Nome ?? "(sem nome)"));
            }
            vistas.Add("Exportando arquivo");
            vistas.Add("Revertendo projeto");
            vistas.Add("Finalizar");

            // The loading screen is optional. If creating or showing it throws, both references
            // stay null, the ?. calls below do nothing, and the export runs without it.
            TelaCarregamento.TelaCarregamentoPage tela = null;
            Window _telaWindow = null;
            try
            {
                tela = new TelaCarregamento.TelaCarregamentoPage(titulo, tempo);
                _telaWindow = tela.AbrirComoJanela();
                // The total equals the number of steps registered right after, one per entry in
                // vistas.
                tela.DefinirTotal(vistas.Count);
                tela.RegistrarVistas(vistas);
                tela.IniciarCronometroVivo();
            }
            catch { tela = null; _telaWindow = null; }

            bool ok = false;
            try
            {
                // Stopwatch por item pra medir tempo real de cada vista
                var swItem = Stopwatch.StartNew();
                // The set records finished steps (ignoring case) so none is concluded twice;
                // swItem restarts at each conclusion, so each step's time counts from when the
                // previous one ended.
                var concluidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string emProcessoAgora = null;

                // Marca a vista atualmente em execução como concluída registrando o tempo decorrido.
                // Depois inicia a próxima.
                Action<string> marcarTransicao = (proxima) =>
                {
                    // First closes the running step, reporting its seconds and advancing the bar,
                    // then starts proxima unless it is already finished. Example: while
                    // "Exportando arquivo" runs, calling with that same name concludes it and does
                    // not start it again. Any error is ignored so progress display cannot break
                    // the export.
                    try
                    {
                        if (emProcessoAgora != null && !concluidas.Contains(emProcessoAgora))
                        {
                            tela?.ConcluirVista(emProcessoAgora, swItem.Elapsed.TotalSeconds, false);
                            tela?.Avancar(emProcessoAgora);
                            concluidas.Add(emProcessoAgora);
                            swItem.Restart();
                        }
                        if (proxima != null && !concluidas.Contains(proxima))
                        {
                            tela?.IniciarVista(proxima);
                            emProcessoAgora = proxima;
                        }
                    }
                    catch { }
                };

                // Inicia a primeira
                marcarTransicao("Criando materiais");

                // Runs for each log message from the export: it mirrors the text in the status
                // label and on the loading screen.
                Action<string> onLog = (msg) =>
                {
                    _lblStatus.Text = msg;

                    try
                    {
                        tela?.AtualizarEtapaAtual(msg);

                        // Detecta inicio de processamento de um Sistema/TipoTubo pelo Colorizador
                        // Formato: "[Colorizador] 'Nome': ..."
                        if (msg != null && msg.StartsWith("[Colorizador] '"))
                        {
                            // Example: "[Colorizador] 'Rede A': ..." has its first quote at index
                            // 14; the text up to the next quote is "Rede A", giving step
                            // "Aplicando: Rede A". Repeated lines for the item already running
                            // cause no transition and do not reset its timer.
                            int ini = msg.IndexOf('\'');
                            int fim = msg.IndexOf('\'', ini + 1);
                            if (ini >= 0 && fim > ini)
                            {
                                string nomeItem = msg.Substring(ini + 1, fim - ini - 1);
                                string vistaEsperada = "Aplicando: " + nomeItem;
                                if (emProcessoAgora != vistaEsperada)
                                    marcarTransicao(vistaEsperada);
                            }
                        }
                        // Detecta inicio da exportacao do arquivo
                        else if (msg != null && (msg.IndexOf("Gravando", StringComparison.OrdinalIgnoreCase) >= 0
                              || msg.StartsWith("[IFC] Exportado")
                              || msg.IndexOf("doc.Export", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            // "Gravando" or "doc.Export" anywhere (ignoring case), or the "[IFC]
                            // Exportado" prefix, moves the screen to the file-export step.
                            marcarTransicao("Exportando arquivo");
                        }
                    }
                    catch { }

                    // Repaint after each message so the label and screen update while the export
                    // holds the UI thread.
                    this.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                };

                // The mode chooses the export routine and list, and its boolean return is the
                // success flag used below.
                if (porSistema)
                    ok = ExecutarPorSistema(_doc, _view3D, _sistemas, caminho, onLog);
                else
                    ok = ExecutarPorFamilia(_doc, _view3D, _tipos, caminho, onLog);

                // Ao fim da exportacao, conclui todas as vistas que faltam
                // (mesmo que o log não tenha detectado todas as transições)
                try
                {
                    // Forces the rest of the sequence even if the log missed transitions: each
                    // call closes the running step and starts the next, and steps already finished
                    // are skipped. "Finalizar" is only started by marcarTransicao, so the check
                    // below concludes it.
                    marcarTransicao("Exportando arquivo");
                    marcarTransicao("Revertendo projeto");
                    marcarTransicao("Finalizar");
                    if (emProcessoAgora != null && !concluidas.Contains(emProcessoAgora))
                    {
                        tela?.ConcluirVista(emProcessoAgora, swItem.Elapsed.TotalSeconds, false);
                        tela?.Avancar(emProcessoAgora);
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // An exception from the export shows in the status and counts as a failure, and
                // the cleanup below still runs.
                _lblStatus.Text = "Excecao: " + ex.Message;
                ok = false;
            }

            // Cleanup runs after success, failure or exception alike: the banner is hidden and the
            // screen and its window are closed, each guarded on its own.
            if (_txtEmDesenvolvimento != null) _txtEmDesenvolvimento.Visibility = System.Windows.Visibility.Collapsed;
            try  { tela?.Encerrar(); }      catch { }
            try  { _telaWindow?.Close(); }  catch { }

            // Unlocks the UI and reports the result.
            _OnExportacaoConcluida(ok, caminho);
        }

        private void _OnExportacaoConcluida(bool ok, string caminho)
        {
            // Unlocking comes first, so the window is usable again whatever the outcome.
            _SetUiBloqueada(false);

            if (ok)
            {
                _lblStatus.Text = "Exportação concluida — " + caminho;
                // Explorer opens only when the checkbox is ticked and the folder exists; any
                // failure to launch it is ignored.
                if (_chkAbrirPasta.IsChecked == true)
                {
                    try
                    {
                        string pasta = Path.GetDirectoryName(caminho);
                        if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                            Process.Start("explorer.exe", pasta);
                    }
                    catch { }
                }
            }
            else
            {
                _lblStatus.Text = "Exportação falhou. Tente novamente.";
            }
        }

        private void _StatusErro(string msg)
        {
            // The null check allows error reporting before the label has been built.
            if (_lblStatus != null) _lblStatus.Text = msg;
        }

        /// <summary>
        /// Examples: 45 gives "45s", 120 gives "2 min", and 100 gives "1 min 40s".
        /// </summary>
        private static string _FormatarTempoSeg(int seg)
        {
            if (seg < 60) return seg + "s";
            int min = seg / 60;
            int s2 = seg % 60;
            if (s2 == 0) return min + " min";
            return min + " min " + s2 + "s";
        }

        private void _SetUiBloqueada(bool bloqueada)
        {
            // The flag always mirrors the lock, so unlocking lets _OnExportarClick run again.
            _exportando = bloqueada;

            // Each control is null-checked, so locking works even if only part of the layout
            // exists.
            if (_btnExportar  != null) _btnExportar.IsEnabled  = !bloqueada;
            if (_btnBrowse    != null) _btnBrowse.IsEnabled    = !bloqueada;
            if (_txtCaminho   != null) _txtCaminho.IsEnabled   = !bloqueada;
            if (_tabSistema   != null) _tabSistema.IsEnabled   = !bloqueada;
            if (_tabFamilia   != null) _tabFamilia.IsEnabled   = !bloqueada;
            if (_listaHost    != null) _listaHost.IsEnabled    = !bloqueada;
            if (_cboFonteCores != null) _cboFonteCores.IsEnabled = !bloqueada;
            if (_btnImportarPerfil != null) _btnImportarPerfil.IsEnabled = !bloqueada;

            // The label swap expects a StackPanel with a TextBlock as its second child; any other
            // button content is left unchanged.
            var btnInner = _btnExportar?.Content as StackPanel;
            if (btnInner != null && btnInner.Children.Count >= 2)
            {
                var txt = btnInner.Children[1] as TextBlock;
                if (txt != null)
                    txt.Text = bloqueada ? "Exportando..." : "Exportar";
            }
        }

        private void _AtualizarContagem()
        {
            // Both list sizes are read, but the tube total and the wording follow the active tab
            // only.
            int nSis = _sistemas.Count;
            int nTip = _tipos.Count;
            int nTub = _abaAtiva == 0
                ? _sistemas.Sum(s => s.QtdeTubos)
                : _tipos.Sum(t => t.QtdeTubos);

            _lblContagem.Text = _abaAtiva == 0
                ? nSis + " sistemas / " + nTub + " tubos a serem processados"
                : nTip + " tipos de tubo / " + nTub + " tubos a serem processados";
        }

        /// <summary>
        /// Maps two-letter system codes to display names; lookup ignores case.
        /// </summary>
        private static readonly Dictionary<string, string> SIGLA_TO_NOME_SIS = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AF", "Água Fria" },
            { "AQ", "Água Quente" },
            { "EG", "Esgoto" },
            { "PL", "Pluvial" },
            { "CV", "Ventilação" },
            { "RC", "Recirculação" },
            { "ES", "Esgoto Sabão" },
            { "DR", "Irrigação/Drenagem" },
        };

        /// <summary>Classe auxiliar para a dropdown de fonte de cores.</summary>
        private class FonteCoresItem
        {
            /// <summary>
            /// ToString returns Label, so a ComboBox with no item template displays this text.
            /// </summary>
            public string Label;
            public View Vista;
            public bool UsarPrefs;
            public bool UsarColorizacaoTab;
            public override string ToString() { return Label; }
        }

        /// <summary>Grupo de uma família com seus tipos ordenados.</summary>
        private class GrupoFamiliaTipos
        {
            public string Familia;
            public List<TipoTuboInfo> Tipos = new List<TipoTuboInfo>();
            /// <summary>
            /// Recomputed on every read from the current Tipos list.
            /// </summary>
            public int QtdeTotalTubos { get { return Tipos.Sum(t => t.QtdeTubos); } }
            /// <summary>Cor de referência da família: a do primeiro tipo com cor.</summary>
            public Autodesk.Revit.DB.Color CorReferencia => Tipos.Select(t => t.CorEscolhida).FirstOrDefault(c => c != null);

            /// <summary>
            /// Agrega os SistemasUsando de todos os tipos da família
            /// (contagem de tubos por sistema MEP).
            /// </summary>
            public Dictionary<string, int> SistemasUsando()
            {
                // Merges the per-type counts, skipping types with no data and adding up names that
                // differ only in case. Example: {"AF":3} and {"af":2} become one key "AF" with 5,
                // keeping the first casing seen.
                var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in Tipos)
                {
                    if (t.SistemasUsando == null) continue;
                    foreach (var kv in t.SistemasUsando)
                    {
                        if (!dict.ContainsKey(kv.Key)) dict[kv.Key] = 0;
                        dict[kv.Key] += kv.Value;
                    }
                }
                return dict;
            }
        }

        // ========================================================================
        //  AUXILIARES
        // ========================================================================

        private static class _WpfColors
        {
            /// <summary>
            /// Fallback color when a Revit color is null.
            /// </summary>
            public static readonly System.Windows.Media.Color Gray = System.Windows.Media.Color.FromRgb(128, 128, 128);
        }

        /// <summary>Cria o ControlTemplate de cantos arredondados explicitamente com binding do parent.</summary>
        private ControlTemplate _BotaoRoundedTemplate(double raio)
        {
            // Invariant culture keeps the dot as the decimal separator, since the XAML parser
            // would reject a comma such as "4,5". Each call parses and returns a new template.
            string raioStr = raio.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate TargetType='Button' " +
                "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                "  <Border Background='{TemplateBinding Background}' " +
                "BorderBrush='{TemplateBinding BorderBrush}' " +
                "BorderThickness='{TemplateBinding BorderThickness}' " +
                "CornerRadius='" + raioStr + "' " +
                "SnapsToDevicePixels='True' " +
                "Padding='{TemplateBinding Padding}'>" +
                "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "  </Border>" +
                "</ControlTemplate>");
        }

        /// <summary>Template SEM borda para botões flat (sem contorno).</summary>
        private ControlTemplate _TemplateBotaoFlat()
        {
            // Only Background and Padding are bound, so any BorderBrush or BorderThickness set on
            // the button has no visible effect. The content follows the button's content alignment
            // properties.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate TargetType='Button' " +
                "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                "  <Border Background='{TemplateBinding Background}' " +
                "Padding='{TemplateBinding Padding}'>" +
                "    <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' " +
                "VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>" +
                "  </Border>" +
                "</ControlTemplate>");
        }

        /// <summary>
        /// Moves each channel toward white by the given fraction: 0 leaves the color as is and 1
        /// gives white. Example: R 100 with 0.5 gives 100 + 155 × 0.5 = 177.5, and the cast
        /// truncates it to 177.
        /// </summary>
        private static System.Windows.Media.Color _LightenColor(System.Windows.Media.Color c, double amount)
        {
            byte r = (byte)Math.Min(255, c.R + (255 - c.R) * amount);
            byte g = (byte)Math.Min(255, c.G + (255 - c.G) * amount);
            byte b = (byte)Math.Min(255, c.B + (255 - c.B) * amount);
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }

        private static System.Windows.Media.Color _Hex(string hex)
        {
            // ConvertFromString returns a boxed object, cast here to Color; callers pass "#RRGGBB"
            // strings.
            var c = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            return (System.Windows.Media.Color)c;
        }

        private static System.Windows.Media.Color _RevitToWpf(Autodesk.Revit.DB.Color c)
        {
            // A null Revit color becomes mid gray instead of failing.
            if (c == null) return _WpfColors.Gray;
            return System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue);
        }
    }
}
