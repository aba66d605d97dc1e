/*
 * Collects pool use, dimensions, filter type, recirculation cycle and heating temperature rise
 * from a calculation window. It passes them in one EntradaPiscina to PiscinaAction.Calcular and
 * prints the returned ResultadoPiscina as an aligned text block. The fields are built once in the
 * constructor and read again on each Executar run, so the form keeps the user's last values
 * between calculations.
 */
using System.Windows.Controls;
using DimensionamentoArtemis.Piscina;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Piscina: volume, recirculacao (NBR 10339), filtro, tubulacoes, bomba e carga termica.</summary>
    public class PiscinaModerna : JanelaCalculo
    {
        private readonly ComboBox _cbUso, _cbFiltro;
        private readonly TextBox _txtComp, _txtLarg, _txtProf, _txtCiclo, _txtDeltaT;

        public PiscinaModerna()
            : base("Dimensionamento de Piscina", "Volume, vazao de recirculacao (NBR 10339), filtragem, bomba e aquecimento.", "Calcular")
        {
            // The use and filter lists are filled straight from the enum values, which is what
            // lets Executar cast SelectedItem back to TipoUsoPiscina and TipoFiltro.
            _cbUso = CampoLista("Uso", System.Enum.GetValues(typeof(TipoUsoPiscina)));
            _txtComp = CampoNumero("Comprimento (m)", 8.0);
            _txtLarg = CampoNumero("Largura (m)", 4.0);
            _txtProf = CampoNumero("Profundidade media (m)", 1.5);
            _cbFiltro = CampoLista("Filtro", System.Enum.GetValues(typeof(TipoFiltro)));
            // Zero is passed on unchanged as CicloRecirculacaoH; the label gives it as the use's
            // default cycle, which is why the result prints CicloUsado rather than echoing this
            // input.
            _txtCiclo = CampoNumero("Ciclo de recirculacao (h; 0 = padrao do uso)", 0);
            _txtDeltaT = CampoNumero("Aquecimento ΔT (°C; 0 = sem aquecimento)", 0);
        }

        protected override void Executar()
        {
            ResultadoPiscina r = PiscinaAction.Calcular(new EntradaPiscina
            {
                Uso = (TipoUsoPiscina)_cbUso.SelectedItem,
                ComprimentoM = Numero(_txtComp),
                LarguraM = Numero(_txtLarg),
                ProfundidadeMediaM = Numero(_txtProf),
                Filtro = (TipoFiltro)_cbFiltro.SelectedItem,
                CicloRecirculacaoH = Numero(_txtCiclo),
                DeltaTemperaturaC = Numero(_txtDeltaT),
            });

            // Labels are padded to one width so the values line up; the cycle and filtration rate
            // are printed as returned, the rest with fixed decimals.
            Resultado.Text =
                $"Volume:                 {r.VolumeM3:0.00} m³\n" +
                $"Ciclo:                  {r.CicloUsado}\n" +
                $"Vazao de recirculacao:  {r.VazaoRecirculacaoM3H:0.00} m³/h ({r.VazaoRecirculacaoLMin:0.0} L/min)\n" +
                $"Taxa de filtragem:      {r.TaxaFiltragem}\n" +
                $"Area de filtro:         {r.AreaFiltroM2:0.000} m²\n" +
                $"DN succao:              {r.DiametroSuccaoMm:0} mm\n" +
                $"DN recalque:            {r.DiametroRecalqueMm:0} mm\n" +
                $"Potencia da bomba:      {r.PotenciaBombaCV:0.00} CV\n" +
                $"Carga termica:          {r.CargaTermicaKcalH:0} kcal/h";
        }
    }
}
