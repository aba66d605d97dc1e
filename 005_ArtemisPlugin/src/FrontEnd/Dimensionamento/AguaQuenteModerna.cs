/*
 * Hot-water sizing form: the constructor builds one selection list and nine numeric fields, and
 * Executar reads them back into a new EntradaAguaQuente. It hands that input to
 * AguaQuenteAction.Calcular and prints the result into Resultado. The field references are set
 * once in the constructor and are the only state the two methods share.
 */
using System.Windows.Controls;
using DimensionamentoArtemis.AguaQuente;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Agua quente: consumo, boiler, trocador, vaso de expansao e diametros (NBR 7198).</summary>
    public class AguaQuenteModerna : JanelaCalculo
    {
        private readonly ComboBox _cbTipo;
        private readonly TextBox _txtQtd, _txtTempAQ, _txtTempEntrada, _txtTempAmb, _txtTempMax, _txtTempoAq, _txtFator, _txtPIni, _txtPMax;

        public AguaQuenteModerna()
            : base("Dimensionamento de Agua Quente", "Boiler, trocador e vaso de expansao (NBR 7198).", "Calcular")
        {
            // This instance only seeds the initial field values, so the form opens with the
            // calculation's own defaults.
            var e = new EntradaAguaQuente();
            // The list shows each CATALOGO item by its Nome. Executar casts the selection back to
            // TipoEdificacao, so the catalog items must be of that type.
            _cbTipo = CampoLista("Tipo de edificacao", AguaQuenteAction.CATALOGO, "Nome");
            // The quantity starts at 4 and has no default in EntradaAguaQuente.
            _txtQtd = CampoNumero("Quantidade (pessoas, leitos, refeicoes...)", 4);
            _txtTempAQ = CampoNumero("Temperatura da agua quente (°C)", e.TempAQ);
            _txtTempEntrada = CampoNumero("Temperatura de entrada (°C)", e.TempEntrada);
            _txtTempAmb = CampoNumero("Temperatura ambiente (°C)", e.TempAmbiente);
            _txtTempMax = CampoNumero("Temperatura maxima de operacao (°C)", e.TempMaxOper);
            _txtTempoAq = CampoNumero("Tempo de aquecimento (h)", e.TempoAquecimentoH);
            _txtFator = CampoNumero("Fator de volume de reserva", e.FatorVolumeReserva);
            _txtPIni = CampoNumero("Pressao inicial (mca)", e.PressaoInicialMCA);
            _txtPMax = CampoNumero("Pressao maxima (mca)", e.PressaoMaxMCA);
        }

        protected override void Executar()
        {
            var tipo = (TipoEdificacao)_cbTipo.SelectedItem;
            // Quantidade goes through an (int) cast, which truncates toward zero, so 4.9 becomes
            // 4. Every other field is passed as a double.
            ResultadoAguaQuente r = AguaQuenteAction.Calcular(new EntradaAguaQuente
            {
                Tipo = tipo,
                Quantidade = (int)Numero(_txtQtd),
                TempAQ = Numero(_txtTempAQ),
                TempEntrada = Numero(_txtTempEntrada),
                TempAmbiente = Numero(_txtTempAmb),
                TempMaxOper = Numero(_txtTempMax),
                TempoAquecimentoH = Numero(_txtTempoAq),
                FatorVolumeReserva = Numero(_txtFator),
                PressaoInicialMCA = Numero(_txtPIni),
                PressaoMaxMCA = Numero(_txtPMax),
            });

            // The header line comes from the selected catalog entry and the remaining lines from
            // the result. The spaces after each label line the values up.
            Resultado.Text =
                $"{tipo.Nome}: {tipo.ConsumoLPorPessoaDia} L/dia por {tipo.Unidade}\n\n" +
                $"Consumo diario:          {r.ConsumoDiarioL:0} L\n" +
                $"Volume do boiler:        {r.VolumeBoilerL:0} L (comercial {r.VolumeBoilerComercialL:0} L)\n" +
                $"Potencia do trocador:    {r.PotenciaTrocadorKW:0.00} kW ({r.PotenciaTrocadorKCalH:0} kcal/h)\n" +
                $"Agua no sistema (est.):  {r.VolumeAguaSistemaEstimadoL:0} L\n" +
                $"Vaso de expansao:        {r.VolumeVasoExpansaoL:0.0} L\n" +
                $"DN succao/barrilete:     {r.DiametroSuccaoMm:0} mm\n" +
                $"DN distribuicao:         {r.DiametroDistribuicaoMm:0} mm";
        }
    }
}
