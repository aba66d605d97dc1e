/*
 * Reads a city's IDF coefficients and a storm duration, then prints the city's intensity formula
 * and the per-return-period lines that ChuvasIntensasAction.CalcularTabela gives for that
 * duration. It also prints a fixed grid of intensities for 5 to 60 minute storms across every
 * return period in TEMPOS_RETORNO.
 */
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
            // The grid always uses these five durations, whatever the user typed; m is indexed
            // [duration, return period], matching the two loops below.
            double[] duracoes = { 5, 10, 15, 30, 60 };
            double[,] m = ChuvasIntensasAction.CalcularMatriz(cidade, duracoes, ChuvasIntensasAction.TEMPOS_RETORNO);
            // The 8-character "t (min) " label matches each row's 7-wide duration plus one space,
            // and every header and value cell is 9 wide, so "TR 10" is right-aligned above its
            // column of one-decimal intensities.
            string matriz = "t (min) " + string.Concat(ChuvasIntensasAction.TEMPOS_RETORNO.Select(tr => $"{"TR " + tr,9}")) + "\n";
            for (int i = 0; i < duracoes.Length; i++)
            {
                matriz += $"{duracoes[i],7:0} ";
                for (int j = 0; j < ChuvasIntensasAction.TEMPOS_RETORNO.Length; j++) matriz += $"{m[i, j],9:0.0}";
                matriz += "\n";
            }

            Resultado.Text = cidade.Nome + "\n"
                           + $"i = {cidade.K} · TR^{cidade.a} / (t + {cidade.b})^{cidade.c}\n"
                           + "Duracao: " + duracao + " min\n\n"
                           + string.Join("\n", tabela.Select(l => l.Formatado))
                           + "\n\nIntensidades (mm/h) por duracao e tempo de retorno:\n" + matriz;
        }
    }
}
