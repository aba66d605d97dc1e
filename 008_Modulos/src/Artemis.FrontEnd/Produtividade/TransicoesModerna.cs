/*
 * Builds the Transições window, which swaps connections between pipes of different materials for a
 * chosen adapter fitting. _Carregar detects the transitions, groups them by material pair and adds
 * one checkbox per group, checked by default. Each checkbox's Tag is read back as its
 * GrupoTransicao. _Aplicar collects the items of the checked groups and replaces them in one
 * transaction. It then calls _Carregar again, so the list shows only the transitions that remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Transicoes;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Transições: lista as conexões entre tubos de materiais diferentes, agrupadas por par de
    /// materiais, e troca as dos grupos marcados pelo adaptador escolhido.</summary>
    public class TransicoesModerna : Window
    {
        private readonly Document _doc;

        /// <summary>
        /// Holds only the group checkboxes. _Aplicar scans it with OfType&lt;CheckBox&gt; and casts
        /// each Tag to GrupoTransicao.
        /// </summary>
        private StackPanel _stkGrupos;
        private ComboBox _cbAdaptador;
        private TextBlock _lblResumo;

        public TransicoesModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Carregar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Transições entre Materiais",
                "Troca as conexões entre materiais diferentes por um adaptador de transição.", out StackPanel rodape);

            StackPanel grp = JanelaProdutividade.Card(corpo, "Transições detectadas");
            _lblResumo = JanelaProdutividade.Texto();
            grp.Children.Add(_lblResumo);
            _stkGrupos = new StackPanel();
            grp.Children.Add(_stkGrupos);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Adaptador");
            _cbAdaptador = JanelaProdutividade.Campo(cfg, "Tipo de conexão a aplicar", ProdutividadeUI.ComboBoxModerno());

            Button btn = ProdutividadeUI.BotaoVerde("Aplicar", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        private void _Carregar()
        {
            try
            {
                List<TransicaoDetectada> itens = TransicoesAction.DetectarTransicoes(_doc);
                List<GrupoTransicao> grupos = TransicoesAction.Agrupar(itens);
                // For example, "12 transição(ões) em 3 combinação(ões) de materiais", counting
                // detected items before and after grouping.
                _lblResumo.Text = itens.Count + " transição(ões) em " + grupos.Count + " combinação(ões) de materiais.";
                // Clearing first keeps a reload after _Aplicar from doubling the checkboxes.
                _stkGrupos.Children.Clear();
                foreach (GrupoTransicao g in grupos)
                    _stkGrupos.Children.Add(JanelaProdutividade.Marcador(g.Rotulo, true, g));
                // The adapter list is filled only on the first load, so reloading after _Aplicar
                // keeps the user's chosen adapter.
                if (_cbAdaptador.Items.Count == 0)
                    foreach (FamilySymbol s in TransicoesAction.ListarAdaptadores(_doc))
                        JanelaProdutividade.Item(_cbAdaptador, (s.Family?.Name ?? "") + " : " + s.Name, s.Id);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Aplicar()
        {
            try
            {
                // The "as ElementId" cast yields null when nothing is selected, and the next line
                // stops before any transaction opens.
                ElementId tipo = JanelaProdutividade.Selecionado(_cbAdaptador) as ElementId;
                if (tipo == null) { MessageBox.Show("Escolha o tipo de conexão.", "ArtemisX"); return; }
                // Flattens the items of every checked group into one list. Unchecked groups add
                // nothing, and with no group checked the list is empty.
                List<TransicaoDetectada> itens = _stkGrupos.Children.OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .SelectMany(c => ((GrupoTransicao)c.Tag).Itens)
                    .ToList();
                int trocados;
                using (Transaction t = new Transaction(_doc, "Artemis - Transicoes"))
                {
                    t.Start();
                    // All swaps share one transaction, so an exception rolls back every swap made
                    // in this run.
                    trocados = TransicoesAction.Aplicar(_doc, itens, tipo);
                    t.Commit();
                }
                JanelaProdutividade.Concluido(trocados + " de " + itens.Count + " conexão(ões) trocada(s).");
                // Detects again on the changed model, so the swapped connections drop out of the
                // groups and the counts.
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
