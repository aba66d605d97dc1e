/*
 * Groups the model's slopable pipes with CorrigirInclinacaoAction and shows each group as a
 * checkbox with its current slopes. On apply, it writes one new percentage to every pipe of the
 * checked groups inside a transaction. Afterwards _Carregar rebuilds the list so the summaries
 * show the new slopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.CorrigirInclinacao;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Corrigir Inclinação: lista os grupos de tubos (sistema, tipo, diâmetro) com as inclinações
    /// encontradas e aplica a nova inclinação aos grupos marcados.</summary>
    public class CorrigirInclinacaoModerna : Window
    {
        private readonly Document _doc;

        private StackPanel _stkGrupos;
        private TextBox _txtInclinacao;

        public CorrigirInclinacaoModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Carregar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Corrigir Inclinação",
                "Padroniza a inclinação dos tubos por sistema, tipo e diâmetro.", out StackPanel rodape);

            StackPanel grp = JanelaProdutividade.Card(corpo, "Grupos de tubos");
            _stkGrupos = new StackPanel();
            grp.Children.Add(_stkGrupos);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Nova inclinação");
            _txtInclinacao = JanelaProdutividade.Campo(cfg, "Inclinação (%)", ProdutividadeUI.TextBoxNumerico("1"));

            Button btn = ProdutividadeUI.BotaoVerde("Aplicar", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        private void _Carregar()
        {
            try
            {
                _stkGrupos.Children.Clear();
                // _Aplicar later casts each checked box's Tag to GrupoInclinacao, so the group
                // object itself is the third argument here.
                foreach (GrupoInclinacao g in CorrigirInclinacaoAction.ColetarGrupos(_doc))
                    _stkGrupos.Children.Add(JanelaProdutividade.Marcador(
                        g.Rotulo + "  —  " + g.TotalTubos + " tubo(s): " + g.ResumoInclinacoes(), false, g));
                // The placeholder is a TextBlock, so the CheckBox filter in _Aplicar skips it.
                if (_stkGrupos.Children.Count == 0)
                    _stkGrupos.Children.Add(JanelaProdutividade.Texto("Nenhum tubo inclinável no modelo."));
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Aplicar()
        {
            try
            {
                // 1.0 is the fallback value, matching the field's initial "1".
                double pct = JanelaProdutividade.Numero(_txtInclinacao, 1.0);
                // Flattens every id list under every slope of every checked group. A group holding
                // 1% -> [a, b] and 2% -> [c] contributes a, b and c.
                List<ElementId> ids = _stkGrupos.Children.OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .SelectMany(c => ((GrupoInclinacao)c.Tag).InclinacoesPercentual.Values.SelectMany(v => v))
                    .ToList();
                if (ids.Count == 0) { MessageBox.Show("Marque ao menos um grupo.", "ArtemisX"); return; }
                int n;
                // If AplicarInclinacao throws, Commit is never reached and disposing the
                // transaction rolls the change back.
                using (Transaction t = new Transaction(_doc, "Artemis - Corrigir Inclinacao"))
                {
                    t.Start();
                    n = CorrigirInclinacaoAction.AplicarInclinacao(_doc, ids, pct);
                    t.Commit();
                }
                // "0.##" prints at most two decimals, so 1.5 shows as 1.5 and 2 as 2.
                JanelaProdutividade.Concluido(n + " tubo(s) com inclinação de " + pct.ToString("0.##") + "%.");
                _Carregar();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
