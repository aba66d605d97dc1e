/*
 * Builds the Varredura Final window, which configures and runs the final model sweep. Checkbox
 * states and field values start from a fresh ConfigVarredura, so the form opens with that class's
 * defaults. Executar reads every control into a new ConfigVarredura and passes it to
 * VarreduraFinalAction.Executar. It turns the returned RelatorioVarredura into text, shown both in
 * the report card and in the completion message. No transaction is opened here: the action
 * receives only the document and the configuration.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.BuchaLatao;
using ProdutividadeArtemis.Luvas;
using ProdutividadeArtemis.VarreduraFinal;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Varredura Final: escolhe as etapas, roda a varredura (cada etapa abre sua transação)
    /// e mostra o relatório etapa por etapa.</summary>
    public class VarreduraFinalModerna : Window
    {
        private readonly Document _doc;

        /// <summary>
        /// One checkbox per step. Each maps one to one onto a Rodar* field of ConfigVarredura in
        /// _Executar.
        /// </summary>
        private CheckBox _chkConflitos, _chkTracejar, _chkTransicoes, _chkInexistentes, _chkInclinacao, _chkLuvas, _chkBucha;
        private TextBox _txtInclinacao, _txtComprimento;
        private ComboBox _cbLuva, _cbBucha;
        private TextBlock _lblRelatorio;

        public VarreduraFinalModerna(Document doc)
        {
            _doc = doc;
            _Montar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Varredura Final",
                "Verifica (e, se marcado, corrige) o modelo antes da entrega.", out StackPanel rodape);
            // Used only to read default values, so the initial form matches a ConfigVarredura
            // built without settings.
            ConfigVarredura padrao = new ConfigVarredura();

            StackPanel ver = JanelaProdutividade.Card(corpo, "Verificações");
            _chkConflitos = JanelaProdutividade.Marcador("Conflitos internos entre tubos", padrao.RodarConflitosInternos);
            _chkTransicoes = JanelaProdutividade.Marcador("Transições entre materiais", padrao.RodarTransicoes);
            _chkInexistentes = JanelaProdutividade.Marcador("Elementos inexistentes", padrao.RodarInexistentes);
            ver.Children.Add(_chkConflitos);
            ver.Children.Add(_chkTransicoes);
            ver.Children.Add(_chkInexistentes);

            StackPanel cor = JanelaProdutividade.Card(corpo, "Correções (alteram o modelo)");
            _chkTracejar = JanelaProdutividade.Marcador("Tracejar tubos abaixo do nível nas plantas", padrao.RodarTracejarTubos);
            cor.Children.Add(_chkTracejar);
            _chkInclinacao = JanelaProdutividade.Marcador("Padronizar a inclinação dos tubos", padrao.RodarCorrigirInclinacoes);
            cor.Children.Add(_chkInclinacao);
            // The "0.##" format drops trailing zeros, for example 1.0 → "1" and 1.25 → "1.25".
            _txtInclinacao = JanelaProdutividade.Campo(cor, "Nova inclinação (%)", ProdutividadeUI.TextBoxNumerico(padrao.NovaInclinacaoPercent.ToString("0.##")));
            _chkLuvas = JanelaProdutividade.Marcador("Inserir luvas nos tubos longos", padrao.RodarLuvas);
            cor.Children.Add(_chkLuvas);
            _cbLuva = JanelaProdutividade.Campo(cor, "Tipo de luva", ProdutividadeUI.ComboBoxModerno());
            // The "0" format shows the default 6000.0 as "6000".
            _txtComprimento = JanelaProdutividade.Campo(cor, "Comprimento máximo do tubo (mm)", ProdutividadeUI.TextBoxNumerico(padrao.ComprimentoMaxLuvasMm.ToString("0")));
            _chkBucha = JanelaProdutividade.Marcador("Inserir buchas de latão nos pontos de consumo", padrao.RodarBucha);
            cor.Children.Add(_chkBucha);
            _cbBucha = JanelaProdutividade.Campo(cor, "Tipo de bucha", ProdutividadeUI.ComboBoxModerno());

            StackPanel rel = JanelaProdutividade.Card(corpo, "Relatório");
            _lblRelatorio = JanelaProdutividade.Texto("Marque as etapas e clique em Executar.");
            rel.Children.Add(_lblRelatorio);

            // Filling the type lists is wrapped on its own, so a failure reports the error, the
            // rest of the window still builds, and the Executar button is still added.
            try
            {
                foreach (FamilySymbol s in LuvasAction.ListarTiposLuva(_doc))
                    JanelaProdutividade.Item(_cbLuva, (s.Family?.Name ?? "") + " : " + s.Name, s.Id);
                foreach (FamilySymbol s in BuchaLatraoAction.ListarTiposBucha(_doc))
                    JanelaProdutividade.Item(_cbBucha, (s.Family?.Name ?? "") + " : " + s.Name, s.Id);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }

            Button btn = ProdutividadeUI.BotaoVerde("Executar", 160);
            btn.Click += (s, e) => _Executar();
            rodape.Children.Add(btn);
        }

        private void _Executar()
        {
            try
            {
                // Builds the configuration from the controls only, so an unchecked step is turned
                // off no matter what the defaults are.
                ConfigVarredura cfg = new ConfigVarredura
                {
                    RodarConflitosInternos = _chkConflitos.IsChecked == true,
                    RodarTracejarTubos = _chkTracejar.IsChecked == true,
                    RodarTransicoes = _chkTransicoes.IsChecked == true,
                    RodarInexistentes = _chkInexistentes.IsChecked == true,
                    RodarCorrigirInclinacoes = _chkInclinacao.IsChecked == true,
                    NovaInclinacaoPercent = JanelaProdutividade.Numero(_txtInclinacao, 1.0),
                    RodarLuvas = _chkLuvas.IsChecked == true,
                    TipoLuvaId = JanelaProdutividade.Selecionado(_cbLuva) as ElementId ?? ElementId.InvalidElementId,
                    ComprimentoMaxLuvasMm = JanelaProdutividade.Numero(_txtComprimento, 6000.0),
                    RodarBucha = _chkBucha.IsChecked == true,
                    TipoBuchaId = JanelaProdutividade.Selecionado(_cbBucha) as ElementId ?? ElementId.InvalidElementId,
                };
                RelatorioVarredura rel = VarreduraFinalAction.Executar(_doc, cfg);

                StringBuilder sb = new StringBuilder();
                foreach (RelatorioEtapa e in rel.Etapas)
                {
                    // Each step line reads, for example, "✔ Transições entre materiais: 3
                    // encontradas". A null Resumo prints "não executada".
                    sb.AppendLine((e.Executou ? "✔ " : "✖ ") + e.Nome + ": " + (e.Resumo ?? "não executada"));
                    // At most five warnings are listed per step.
                    foreach (string a in e.Avisos.Take(5)) sb.AppendLine("     • " + a);
                }
                // An empty step list leaves only this notice and the duration line.
                if (rel.Etapas.Count == 0) sb.AppendLine("Nenhuma etapa marcada.");
                // Duration is Fim minus Inicio, in seconds with one decimal, for example 2.34 s →
                // "2.3".
                sb.Append("Duração: " + (rel.Fim - rel.Inicio).TotalSeconds.ToString("0.0") + " s");
                // The same text fills the report card, which stays visible after the completion
                // message closes.
                _lblRelatorio.Text = sb.ToString();
                JanelaProdutividade.Concluido(sb.ToString());
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
