/*
 * Lets the user choose a coupling type and a maximum pipe length, and shows how many pipes exceed
 * that length and how many couplings already exist. It runs LuvasAction.Executar in one
 * transaction with a LuvaConfig built from the controls. The summary is recomputed at
 * construction, whenever the length field loses focus, and after each run, so it follows the
 * current length.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Luvas;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Luvas: divide os tubos mais longos que o comprimento máximo e insere a luva escolhida
    /// em cada divisão; opcionalmente acerta o sentido das luvas existentes.</summary>
    public class LuvasModerna : Window
    {
        private readonly Document _doc;

        private ComboBox _cbTipo;
        private TextBox _txtComprimento;
        private CheckBox _chkSentido;
        private TextBlock _lblResumo;

        public LuvasModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Contar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Luvas",
                "Insere luvas nos tubos maiores que a barra comercial.", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Configuração");
            _cbTipo = JanelaProdutividade.Campo(cfg, "Tipo de luva", ProdutividadeUI.ComboBoxModerno());
            _txtComprimento = JanelaProdutividade.Campo(cfg, "Comprimento máximo do tubo (mm)", ProdutividadeUI.TextBoxNumerico("6000"));
            // Recounts when the user leaves the length field, so the summary matches the typed
            // limit before anything is inserted.
            _txtComprimento.LostFocus += (s, e) => _Contar();
            _chkSentido = JanelaProdutividade.Marcador("Ajustar o sentido das luvas existentes", true);
            cfg.Children.Add(_chkSentido);
            _lblResumo = JanelaProdutividade.Texto();
            cfg.Children.Add(_lblResumo);

            try
            {
                foreach (FamilySymbol s in LuvasAction.ListarTiposLuva(_doc))
                    JanelaProdutividade.Item(_cbTipo, (s.Family?.Name ?? "") + " : " + s.Name, s.Id);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }

            Button btn = ProdutividadeUI.BotaoVerde("Inserir Luvas", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        /// <summary>
        /// A failure is written into the label instead of a dialog, so the constructor still
        /// completes.
        /// </summary>
        private void _Contar()
        {
            try
            {
                // 6000 is the fallback, the same as the field's initial value.
                double mm = JanelaProdutividade.Numero(_txtComprimento, 6000.0);
                int longos = LuvasAction.ColetarTubosLongos(_doc, mm).Count;
                int existentes = LuvasAction.ColetarLuvasExistentes(_doc).Count;
                // The limit is shown rounded to whole millimetres, e.g. 6000.4 as 6000.
                _lblResumo.Text = longos + " tubo(s) acima de " + mm.ToString("0") + " mm; " + existentes + " luva(s) já no modelo.";
            }
            catch (Exception ex) { _lblResumo.Text = ex.Message; }
        }

        private void _Aplicar()
        {
            try
            {
                // An empty type selection becomes InvalidElementId, and the length is read again
                // here rather than taken from the last count.
                LuvaConfig cfg = new LuvaConfig
                {
                    TipoLuvaId = JanelaProdutividade.Selecionado(_cbTipo) as ElementId ?? ElementId.InvalidElementId,
                    ComprimentoMaxMm = JanelaProdutividade.Numero(_txtComprimento, 6000.0),
                    AjustarSentido = _chkSentido.IsChecked == true,
                };
                ResumoLuvas r;
                // Disposing the transaction without Commit, as when Executar throws, rolls back
                // the inserted couplings.
                using (Transaction t = new Transaction(_doc, "Artemis - Luvas"))
                {
                    t.Start();
                    r = LuvasAction.Executar(_doc, cfg);
                    t.Commit();
                }
                string msg = r.TubosLongos + " tubo(s) longo(s)\n" + r.LuvasInseridas + " luva(s) inserida(s)\n" + r.LuvasReorientadas + " luva(s) reorientada(s)";
                // At most eight warnings are listed.
                if (r.Avisos.Count > 0) msg += "\n\nAvisos:\n  • " + string.Join("\n  • ", r.Avisos.Take(8));
                JanelaProdutividade.Concluido(msg);
                // Recounts so the summary shows the state after insertion.
                _Contar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
