using System.Linq;
using System.Windows.Controls;
using DimensionamentoArtemis.ChuvasIntensas;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Pluvial: intensidade pluviometrica (IDF da cidade, NBR 10844) por tempo de retorno.</summary>
    public class PluvialModerna : JanelaCalculo
    {
        private readonly ComboBox _cbCidade;
        private readonly TextBox _txtDuracao;

        public PluvialModerna()
            : base("Chuvas Intensas", "Intensidade pluviometrica pela equacao IDF de cada cidade (NBR 10844).", "Calcular")
        {
            _cbCidade = CampoLista("Cidade", ChuvasIntensasAction.CIDADES, "Nome");
            _txtDuracao = CampoNumero("Duracao da chuva (min)", 5);
        }

        protected override void Executar()
        {
            CidadeIDF cidade = (CidadeIDF)_cbCidade.SelectedItem;
            double duracao = Numero(_txtDuracao);
            var tabela = ChuvasIntensasAction.CalcularTabela(cidade, duracao);

            Resultado.Text = cidade.Nome + "\n"
                           + $"i = {cidade.K} · TR^{cidade.a} / (t + {cidade.b})^{cidade.c}\n"
                           + "Duracao: " + duracao + " min\n\n"
                           + string.Join("\n", tabela.Select(l => l.Formatado));
        }
    }
}
