/*
 * Data holders for hot-water sizing with no logic of their own: TipoEdificacao pairs a name and
 * unit with a per-person daily consumption, EntradaAguaQuente carries a building type, a quantity,
 * and temperature, heating-time, reserve-factor and pressure inputs that start at the defaults
 * shown, and ResultadoAguaQuente holds the sized volumes, powers and diameters.
 */
namespace DimensionamentoArtemis.AguaQuente
{
    public class TipoEdificacao
    {
        public string Nome;
        public double ConsumoLPorPessoaDia;
        public string Unidade;
    }

    public class EntradaAguaQuente
    {
        public TipoEdificacao Tipo;
        public int Quantidade;
        public double TempAQ = 60;
        public double TempEntrada = 20;
        public double TempAmbiente = 25;
        public double TempMaxOper = 80;
        public double TempoAquecimentoH = 2;
        public double FatorVolumeReserva = 0.5;
        public double PressaoInicialMCA = 30;
        public double PressaoMaxMCA = 50;
    }

    public class ResultadoAguaQuente
    {
        public double ConsumoDiarioL;
        public double VolumeBoilerL;
        public double VolumeBoilerComercialL;
        public double PotenciaTrocadorKW;
        public double PotenciaTrocadorKCalH;
        public double VolumeVasoExpansaoL;
        public double VolumeAguaSistemaEstimadoL;
        public double DiametroSuccaoMm;
        public double DiametroDistribuicaoMm;
    }
}
