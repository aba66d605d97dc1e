/*
 * Shows and changes the state of the static ModoProtecaoService, which keeps its settings,
 * counters and on/off flag outside this window. _Alternar stops the service when it is running.
 * Otherwise it copies the two numeric fields into the service and starts it with the UI
 * application. _Atualizar then re-reads every value from the service, so the label, the button
 * text and the backup list follow the service rather than the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using ProdutividadeArtemis.ModoProtecao;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Modo Proteção: liga ou desliga os backups automáticos do modelo (depois de um tempo ocioso
    /// com alterações), mostra o estado e lista os backups do projeto ativo.</summary>
    public class ModoProtecaoModerna : Window
    {
        private readonly UIApplication _uiApp;

        private TextBox _txtDebounce, _txtMax;
        private TextBlock _lblEstado;
        private ListBox _lstBackups;
        private Button _btnLigar;

        public ModoProtecaoModerna(UIApplication uiApp)
        {
            _uiApp = uiApp;
            _Montar();
            _Atualizar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Modo Proteção",
                "Salva cópias de segurança do modelo enquanto você trabalha.", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Configuração");
            // Both fields are prefilled from the service's current settings, so reopening the
            // window shows the values last applied.
            _txtDebounce = JanelaProdutividade.Campo(cfg, "Salvar depois de quantos segundos ocioso",
                ProdutividadeUI.TextBoxNumerico(ModoProtecaoService.DebounceSegundos.ToString()));
            _txtMax = JanelaProdutividade.Campo(cfg, "Quantos backups guardar",
                ProdutividadeUI.TextBoxNumerico(ModoProtecaoService.MaxBackups.ToString()));

            StackPanel est = JanelaProdutividade.Card(corpo, "Estado");
            _lblEstado = JanelaProdutividade.Texto();
            est.Children.Add(_lblEstado);

            StackPanel bk = JanelaProdutividade.Card(corpo, "Backups do projeto ativo");
            _lstBackups = new ListBox { Height = 220, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            bk.Children.Add(_lstBackups);

            _btnLigar = ProdutividadeUI.BotaoVerde("Ativar", 160);
            _btnLigar.Click += (s, e) => _Alternar();
            rodape.Children.Add(_btnLigar);
        }

        private void _Alternar()
        {
            try
            {
                if (ModoProtecaoService.Ativo) ModoProtecaoService.Parar();
                else
                {
                    // Settings are copied only when starting, so edits made while the service runs
                    // take effect at the next start. The cast drops the fraction, turning 30.9
                    // into 30, and the current setting is the fallback.
                    ModoProtecaoService.DebounceSegundos = (int)JanelaProdutividade.Numero(_txtDebounce, ModoProtecaoService.DebounceSegundos);
                    ModoProtecaoService.MaxBackups = (int)JanelaProdutividade.Numero(_txtMax, ModoProtecaoService.MaxBackups);
                    ModoProtecaoService.Iniciar(_uiApp);
                }
                _Atualizar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Atualizar()
        {
            bool ativo = ModoProtecaoService.Ativo;
            // The button shows the action a click will take, not the current state.
            _btnLigar.Content = ativo ? "Desativar" : "Ativar";
            // DateTime.MinValue marks that no backup has been made yet, and then that line is left
            // out; an empty folder path drops its line too.
            _lblEstado.Text = (ativo ? "Ativo" : "Desativado")
                + "\nSalvamentos nesta sessão: " + ModoProtecaoService.TotalSalvamentos
                + "\nAlterações pendentes: " + ModoProtecaoService.AlteracoesPendentes
                + (ModoProtecaoService.UltimoSave == DateTime.MinValue ? "" : "\nÚltimo backup: " + ModoProtecaoService.UltimoSave.ToString("dd/MM/yyyy HH:mm:ss"))
                + (string.IsNullOrEmpty(ModoProtecaoService.PastaBackup) ? "" : "\nPasta: " + ModoProtecaoService.PastaBackup);

            _lstBackups.Items.Clear();
            // Each entry shows the file name without its folder, followed by the file's last write
            // time.
            foreach (string f in ModoProtecaoService.ListarBackupsDoDocAtual(_uiApp))
                _lstBackups.Items.Add(Path.GetFileName(f) + "    " + File.GetLastWriteTime(f).ToString("dd/MM/yyyy HH:mm"));
            if (_lstBackups.Items.Count == 0) _lstBackups.Items.Add("Nenhum backup deste projeto.");
        }
    }
}
