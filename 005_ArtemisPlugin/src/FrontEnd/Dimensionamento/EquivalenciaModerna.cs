/*
 * Pluvial equivalence form that reads a source DN, a tube count and a destination DN, and passes
 * them to EquivalenciaPluvialAction.Calcular. The slope field only feeds the two full-pipe flow
 * figures from VazaoTuboCheio. TabelaCompleta lists the equivalences for the source pipes, one
 * line each.
 */
using System.Linq;
using System.Windows.Controls;
using DimensionamentoArtemis.Equivalencia;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Equivalencia pluvial: quantos tubos de um DN equivalem a N tubos de outro (D^8/3).</summary>
    public class EquivalenciaModerna : JanelaCalculo
    {
        private readonly ComboBox _cbOrigem, _cbDestino;
        private readonly TextBox _txtQtd, _txtInclinacao;

        public EquivalenciaModerna()
            : base("Equivalencia Pluvial", "Equivalencia entre descidas pluviais pela relacao de Manning (D^8/3).", "Calcular")
        {
            _cbOrigem = CampoLista("DN de origem (mm)", EquivalenciaPluvialAction.DIAMETROS_PADRAO);
            // Executar casts SelectedItem back with (int), so the list items are expected to be
            // ints like this 100.
            _cbOrigem.SelectedItem = 100;
            _txtQtd = CampoNumero("Quantidade de tubos de origem", 4);
            _cbDestino = CampoLista("DN de destino (mm)", EquivalenciaPluvialAction.DIAMETROS_PADRAO);
            _cbDestino.SelectedItem = 200;
            _txtInclinacao = CampoNumero("Inclinacao para a vazao a tubo cheio (m/m)", 0.01);
        }

        protected override void Executar()
        {
            int origem = (int)_cbOrigem.SelectedItem;
            int qtd = (int)Numero(_txtQtd);
            int destino = (int)_cbDestino.SelectedItem;
            // The slope is never passed to Calcular, so changing it alters only the flow line, not
            // the equivalence.
            double i = Numero(_txtInclinacao);

            // r.exato is printed with two decimals, and r.arredondado is printed as a whole number
            // of tubes.
            var r = EquivalenciaPluvialAction.Calcular(origem, qtd, destino);
            Resultado.Text =
                $"{qtd} x DN {origem}  ≡  {r.exato:0.00} x DN {destino}  (≈ {r.arredondado} tubos)\n\n" +
                $"Vazao a tubo cheio (i = {i}): DN {origem} = {EquivalenciaPluvialAction.VazaoTuboCheio(origem, i):0.0} L/s; " +
                $"DN {destino} = {EquivalenciaPluvialAction.VazaoTuboCheio(destino, i):0.0} L/s\n\n" +
                $"Tabela para {qtd} x DN {origem}:\n" +
                string.Join("\n", EquivalenciaPluvialAction.TabelaCompleta(origem, qtd).Select(l => "  " + l.TextoFormatado));
        }
    }
}
