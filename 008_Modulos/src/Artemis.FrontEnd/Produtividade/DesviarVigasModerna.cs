/*
 * Reads a drop in millimetres, then hides itself while the user clicks a point on a pipe in the
 * Revit view. It passes the element, the clicked point and the drop to DesviarVigasAction.Aplicar
 * inside a transaction. The transaction is kept only when the result reports success, and the
 * result message is shown in the window before it reopens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ProdutividadeArtemis.DesviarVigas;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Desviar Vigas: com o rebaixamento escolhido, o usuário clica no tubo no ponto do desvio
    /// (a janela se esconde durante o clique) e o desvio é criado numa transação.</summary>
    public class DesviarVigasModerna : Window
    {
        private readonly UIDocument _uidoc;
        private TextBox _txtRebaixamento;
        private TextBlock _lblResultado;

        public DesviarVigasModerna(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _Montar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Desviar Vigas",
                "Rebaixa um trecho de tubo horizontal para passar sob uma viga.", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Desvio");
            _txtRebaixamento = JanelaProdutividade.Campo(cfg, "Rebaixamento (mm)", ProdutividadeUI.TextBoxNumerico("150"));
            _lblResultado = JanelaProdutividade.Texto("Clique em \"Selecionar tubo\" e depois no tubo, no ponto do desvio.");
            cfg.Children.Add(_lblResultado);

            Button btn = ProdutividadeUI.BotaoVerde("Selecionar tubo", 170);
            btn.Click += (s, e) => _Selecionar();
            rodape.Children.Add(btn);
        }

        private void _Selecionar()
        {
            // Hidden so the Revit view can take the click; ShowDialog at the end reopens the
            // window after a pick, a cancel or an error.
            Hide();
            try
            {
                // PointOnElement yields the clicked point as GlobalPoint, which is passed on as
                // the place of the offset. Pressing Esc raises OperationCanceledException, which
                // the first catch ignores so cancelling is silent.
                Reference r = _uidoc.Selection.PickObject(ObjectType.PointOnElement, "Clique no tubo, no ponto do desvio");
                Document doc = _uidoc.Document;
                ResultadoDesvio res;
                using (Transaction t = new Transaction(doc, "Artemis - Desviar Vigas"))
                {
                    t.Start();
                    res = DesviarVigasAction.Aplicar(doc, r.ElementId, r.GlobalPoint, JanelaProdutividade.Numero(_txtRebaixamento, 150.0));
                    // A failed result is rolled back so the model is left as it was, but its
                    // message is still shown below.
                    if (res.Sucesso) t.Commit(); else t.RollBack();
                }
                _lblResultado.Text = res.Mensagem;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
            ShowDialog();
        }
    }
}
