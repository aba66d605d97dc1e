/*
 * Scans the model with CorrigirInexistentesAction, lists each problem's description, and corrects
 * the stored problems. The fix uses the system and pipe type chosen in two combos plus two option
 * checkboxes. _Varrer replaces _problemas on construction, on "Varrer de novo" and after every
 * correction, so Corrigir receives the problems from the latest scan. The correction runs in one
 * transaction, and the summary reports fixed and failed counts with up to eight warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ProdutividadeArtemis.CorrigirInexistentes;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Corrigir Inexistentes: varre o modelo, lista os problemas e corrige com o sistema e o tipo
    /// escolhidos, limpando parâmetros lixo e apagando órfãos se marcado.</summary>
    public class CorrigirInexistentesModerna : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Problems from the latest scan, passed unchanged to Corrigir.
        /// </summary>
        private List<ProblemaDetectado> _problemas = new List<ProblemaDetectado>();

        private TextBlock _lblResumo;
        private ListBox _lstProblemas;
        private ComboBox _cbSistema, _cbTipo;
        private CheckBox _chkLimpar, _chkDeletar;

        public CorrigirInexistentesModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Varrer();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Corrigir Inexistentes",
                "Encontra e corrige sistemas, tipos e valores inexistentes no modelo.", out StackPanel rodape);

            StackPanel lst = JanelaProdutividade.Card(corpo, "Problemas encontrados");
            _lblResumo = JanelaProdutividade.Texto();
            lst.Children.Add(_lblResumo);
            _lstProblemas = new ListBox { Height = 260, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            lst.Children.Add(_lstProblemas);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Correção");
            _cbSistema = JanelaProdutividade.Campo(cfg, "Sistema a usar nos tubos sem sistema", ProdutividadeUI.ComboBoxModerno());
            _cbTipo = JanelaProdutividade.Campo(cfg, "Tipo a usar nos elementos de tipo inexistente", ProdutividadeUI.ComboBoxModerno());
            _chkLimpar = JanelaProdutividade.Marcador("Limpar parâmetros com valor lixo", true);
            _chkDeletar = JanelaProdutividade.Marcador("Apagar elementos órfãos (sem tipo)", false);
            cfg.Children.Add(_chkLimpar);
            cfg.Children.Add(_chkDeletar);

            // Both combos are filled in one try block, so a failure while listing systems also
            // leaves the pipe-type combo unfilled.
            try
            {
                // Each combo starts with a "(não corrigir)" entry carrying InvalidElementId, which
                // is the value sent when the user chooses not to correct that kind of problem.
                JanelaProdutividade.Item(_cbSistema, "(não corrigir)", ElementId.InvalidElementId);
                foreach (PipingSystemType s in CorrigirInexistentesAction.ListarSistemasDisponiveis(_doc))
                    JanelaProdutividade.Item(_cbSistema, s.Name, s.Id);
                JanelaProdutividade.Item(_cbTipo, "(não corrigir)", ElementId.InvalidElementId);
                foreach (PipeType t in CorrigirInexistentesAction.ListarPipeTypesDisponiveis(_doc))
                    JanelaProdutividade.Item(_cbTipo, t.Name, t.Id);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }

            Button btnVarrer = ProdutividadeUI.BotaoPrimario("Varrer de novo", 160);
            btnVarrer.Click += (s, e) => _Varrer();
            Button btn = ProdutividadeUI.BotaoVerde("Corrigir", 160);
            btn.Click += (s, e) => _Corrigir();
            rodape.Children.Add(btnVarrer);
            rodape.Children.Add(btn);
        }

        private void _Varrer()
        {
            try
            {
                // The list is replaced, not merged, so problems that no longer show up are dropped
                // from the next correction.
                _problemas = CorrigirInexistentesAction.Varrer(_doc);
                _lblResumo.Text = _problemas.Count + " problema(s).";
                _lstProblemas.Items.Clear();
                // Only the description text is listed; the ProblemaDetectado objects themselves
                // stay in _problemas.
                foreach (ProblemaDetectado p in _problemas) _lstProblemas.Items.Add(p.Descricao);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Corrigir()
        {
            try
            {
                ResumoCorrecao r;
                // If Corrigir throws, Commit is never reached and disposing the transaction rolls
                // back any partial change.
                using (Transaction t = new Transaction(_doc, "Artemis - Corrigir Inexistentes"))
                {
                    t.Start();
                    // The as casts give null when nothing is selected, and InvalidElementId when
                    // the "(não corrigir)" entry is chosen; both are passed on unchanged.
                    r = CorrigirInexistentesAction.Corrigir(_doc, _problemas,
                        JanelaProdutividade.Selecionado(_cbSistema) as ElementId,
                        JanelaProdutividade.Selecionado(_cbTipo) as ElementId,
                        _chkLimpar.IsChecked == true, _chkDeletar.IsChecked == true);
                    t.Commit();
                }
                string msg = r.Corrigidos + " corrigido(s), " + r.Falhas + " falha(s).";
                if (r.Avisos.Count > 0) msg += "\n\nAvisos:\n  • " + string.Join("\n  • ", r.Avisos.Take(8));
                JanelaProdutividade.Concluido(msg);
                // Rescans so the list and _problemas hold what the action still reports after the
                // correction.
                _Varrer();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
