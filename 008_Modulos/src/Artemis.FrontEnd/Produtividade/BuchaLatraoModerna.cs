/*
 * Lets the user pick a bushing type, shows how many end points BuchaLatraoAction detects, and on
 * confirm runs the insertion inside one Revit transaction. _Montar fills the type list. _Contar
 * fills the summary label once at construction. _Aplicar builds a BuchaConfig from the controls,
 * runs BuchaLatraoAction.Executar, and shows the detected, inserted and reoriented counts it
 * returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.BuchaLatao;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Bucha de Latão: insere a bucha escolhida nos pontos onde um tubo chega a um aparelho
    /// sanitário; opcionalmente acerta o sentido das buchas existentes.</summary>
    public class BuchaLatraoModerna : Window
    {
        private readonly Document _doc;

        private ComboBox _cbTipo;
        private CheckBox _chkSentido;
        private TextBlock _lblResumo;

        public BuchaLatraoModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Contar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Bucha de Latão",
                "Insere buchas de latão nos pontos de consumo.", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Configuração");
            _cbTipo = JanelaProdutividade.Campo(cfg, "Tipo de bucha", ProdutividadeUI.ComboBoxModerno());
            _chkSentido = JanelaProdutividade.Marcador("Ajustar o sentido das buchas existentes", true);
            cfg.Children.Add(_chkSentido);
            _lblResumo = JanelaProdutividade.Texto();
            cfg.Children.Add(_lblResumo);

            try
            {
                // Each item is labelled "family : type" and carries the type's ElementId as its
                // value; a type with no family gets an empty family part.
                foreach (FamilySymbol s in BuchaLatraoAction.ListarTiposBucha(_doc))
                    JanelaProdutividade.Item(_cbTipo, (s.Family?.Name ?? "") + " : " + s.Name, s.Id);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }

            Button btn = ProdutividadeUI.BotaoVerde("Inserir Buchas", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        private void _Contar()
        {
            // An error here goes into the label text rather than a dialog, so a failed count does
            // not stop the window from opening.
            try { _lblResumo.Text = BuchaLatraoAction.DetectarPontosFinais(_doc).Count + " ponto(s) de consumo ligado(s) a aparelhos."; }
            catch (Exception ex) { _lblResumo.Text = ex.Message; }
        }

        private void _Aplicar()
        {
            try
            {
                // With no type selected, the as cast yields null and InvalidElementId is passed on
                // instead.
                BuchaConfig cfg = new BuchaConfig
                {
                    TipoBuchaId = JanelaProdutividade.Selecionado(_cbTipo) as ElementId ?? ElementId.InvalidElementId,
                    AjustarSentidoExistentes = _chkSentido.IsChecked == true,
                };
                ResumoBucha r;
                // Model changes must happen inside a started transaction. If Executar throws,
                // Commit is skipped and disposing the transaction rolls the changes back.
                using (Transaction t = new Transaction(_doc, "Artemis - Bucha de Latao"))
                {
                    t.Start();
                    r = BuchaLatraoAction.Executar(_doc, cfg);
                    t.Commit();
                }
                string msg = r.PontosDetectados + " ponto(s) detectado(s)\n" + r.BuchasInseridas + " bucha(s) inserida(s)\n" + r.BuchasReorientadas + " bucha(s) reorientada(s)";
                // Only the first eight warnings are listed, each on its own bulleted line.
                if (r.Avisos.Count > 0) msg += "\n\nAvisos:\n  • " + string.Join("\n  • ", r.Avisos.Take(8));
                JanelaProdutividade.Concluido(msg);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
