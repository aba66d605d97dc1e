/*
 * Builds the Tracejar Tubos window, which runs TracejarTubosAction.Aplicar on the document inside
 * a single transaction and shows the counts it returns. The one option decides whether the dashed
 * pattern is also removed from the other pipes. If the action throws, the transaction is disposed
 * without Commit, so nothing is kept, and the error is shown instead of the summary.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.TracejarTubos;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Tracejar Tubos: aplica o tracejado, em todas as plantas, aos tubos abaixo do nível
    /// (fora esgoto, pluvial e ventilação).</summary>
    public class TracejarTubosModerna : Window
    {
        private readonly Document _doc;
        private CheckBox _chkRemover;

        public TracejarTubosModerna(Document doc)
        {
            _doc = doc;
            _Montar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Tracejar Tubos",
                "Traceja nas plantas os tubos que passam abaixo do nível (mais de 15 cm).", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Opções");
            cfg.Children.Add(JanelaProdutividade.Texto("Sistemas de esgoto, pluvial, ventilação, drenagem e gordura não são tracejados."));
            // Starts unchecked, so by default pipes outside the criteria keep their current
            // pattern.
            _chkRemover = JanelaProdutividade.Marcador("Remover o tracejado dos demais tubos", false);
            cfg.Children.Add(_chkRemover);

            Button btn = ProdutividadeUI.BotaoVerde("Tracejar", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        private void _Aplicar()
        {
            try
            {
                ResumoTracejamento r;
                using (Transaction t = new Transaction(_doc, "Artemis - Tracejar Tubos"))
                {
                    t.Start();
                    // IsChecked is a nullable bool, and "== true" makes both unchecked and
                    // indeterminate count as false.
                    r = TracejarTubosAction.Aplicar(_doc, _chkRemover.IsChecked == true);
                    t.Commit();
                }
                string msg = r.VistasProcessadas + " planta(s)\n" + r.TubosTracejados + " tubo(s) tracejado(s)\n" + r.TubosResetados + " tubo(s) sem tracejado";
                // Only the first eight warnings are listed, so a long list cannot swell the
                // completion message.
                if (r.Avisos.Count > 0) msg += "\n\nAvisos:\n  • " + string.Join("\n  • ", r.Avisos.Take(8));
                JanelaProdutividade.Concluido(msg);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
