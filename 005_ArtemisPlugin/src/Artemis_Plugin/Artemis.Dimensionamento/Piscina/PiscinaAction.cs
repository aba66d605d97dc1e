using System;
using System.Collections.Generic;

namespace DimensionamentoArtemis.Piscina
{
    public class EntradaPiscina
    {
        public TipoUsoPiscina Uso;
        /// <summary>Comprimento (m). Default 8.</summary>
        public double ComprimentoM = 8.0;
        /// <summary>Largura (m). Default 4.</summary>
        public double LarguraM = 4.0;
        /// <summary>Profundidade média (m). Default 1,5.</summary>
        public double ProfundidadeMediaM = 1.5;
        /// <summary>Tipo de filtro para cálculo da área de filtragem.</summary>
        public TipoFiltro Filtro;
        /// <summary>Ciclo de recirculação exigido (horas). 0 = padrão por uso.</summary>
        public double CicloRecirculacaoH;
        /// <summary>Variação de temperatura desejada (°C) para cálculo de carga térmica.</summary>
        public double DeltaTemperaturaC;
    }

    public class ResultadoPiscina
    {
        public double VolumeM3;
        public double VazaoRecirculacaoM3H;
        public double VazaoRecirculacaoLMin;
        public double AreaFiltroM2;
        public double DiametroSuccaoMm;
        public double DiametroRecalqueMm;
        public double PotenciaBombaCV;
        public double CargaTermicaKcalH;
        public string CicloUsado;
        public string TaxaFiltragem;
    }

    public static class PiscinaAction
    {
        /// <summary>
        /// Ciclos padrão NBR 10.339:2018 (horas para troca total).
        /// </summary>
        private static double _CicloPadraoH(TipoUsoPiscina uso)
        {
            switch (uso)
            {
                case TipoUsoPiscina.Residencial: return 8.0;
                case TipoUsoPiscina.Coletivo:    return 6.0;
                case TipoUsoPiscina.Hotel:       return 4.0;
                case TipoUsoPiscina.Clube:       return 5.0;
                case TipoUsoPiscina.Terapeutica: return 4.0;
                default: return 8.0;
            }
        }

        /// <summary>
        /// Taxa de filtragem por tipo de filtro (m³/m²/h).
        /// </summary>
        private static double _TaxaFiltragem(TipoFiltro f)
        {
            switch (f)
            {
                case TipoFiltro.Areia:            return 50.0;
                case TipoFiltro.CartuchoElemento: return 30.0;
                case TipoFiltro.Diatomacea:       return 25.0;
                default:                          return 50.0;
            }
        }

        /// <summary>
        /// Example: 8 × 4 × 1.5 m gives 48 m³. Residential use cycles it in 8 h, giving 6 m³/h or
        /// 100 L/min, and a sand filter then needs 6 / 50 = 0.12 m².
        /// </summary>
        public static ResultadoPiscina Calcular(EntradaPiscina e)
        {
            var r = new ResultadoPiscina();

            // Volume da piscina
            r.VolumeM3 = e.ComprimentoM * e.LarguraM * e.ProfundidadeMediaM;

            // Vazão de recirculação
            double ciclo = e.CicloRecirculacaoH > 0 ? e.CicloRecirculacaoH : _CicloPadraoH(e.Uso);
            // The number is formatted with the current culture.
            r.CicloUsado = ciclo + " h";
            r.VazaoRecirculacaoM3H  = r.VolumeM3 / ciclo;
            r.VazaoRecirculacaoLMin = r.VazaoRecirculacaoM3H * 1000.0 / 60.0;

            // Área de filtragem
            double taxa = _TaxaFiltragem(e.Filtro);
            r.TaxaFiltragem = taxa + " m³/m²/h (" + e.Filtro + ")";
            r.AreaFiltroM2 = r.VazaoRecirculacaoM3H / taxa;

            // Tubulações de sucção e recalque (NBR 10339)
            // V sucção ≤ 1,5 m/s ; V recalque ≤ 2,0 m/s
            r.DiametroSuccaoMm     = _DiametroPorVelocidade(r.VazaoRecirculacaoM3H, 1.5);
            r.DiametroRecalqueMm   = _DiametroPorVelocidade(r.VazaoRecirculacaoM3H, 2.0);

            // Potência aproximada da bomba em CV (altura total ~10 mca)
            double alturaTotalMca = 10.0;
            // Power in CV with Q in m³/h and head in mca is Q × H / 270, and the 1.0 is the pump
            // efficiency. 6 m³/h at 10 mca gives 0.22 CV.
            r.PotenciaBombaCV = (r.VazaoRecirculacaoM3H * alturaTotalMca) / (270.0 * 1.0);

            // Carga térmica (se ΔT informado)
            if (e.DeltaTemperaturaC > 0)
            {
                double massaKg = r.VolumeM3 * 1000.0;          // 1 m³ = 1000 kg
                double calKg   = 1.0;                          // cal/(g·°C) = kcal/(kg·°C) ~ 1
                double kcalDia = massaKg * calKg * e.DeltaTemperaturaC;
                // The energy to raise the whole volume by ΔT is spread over 24 h. The load stays 0
                // when ΔT is not positive.
                r.CargaTermicaKcalH = kcalDia / 24.0;          // kcal/h sobre 24h
            }

            return r;
        }

        private static double _DiametroPorVelocidade(double Q_m3h, double v_ms)
        {
            double Q_m3s = Q_m3h / 3600.0;
            // This is d² in m². With 6 m³/h of suction at 1.5 m/s it gives 37.6 mm, so DN 40.
            double A     = 4.0 * Q_m3s / (Math.PI * v_ms);
            double d_mm  = Math.Sqrt(A) * 1000.0;
            int[] DNs = { 32, 40, 50, 60, 75, 85, 110, 140, 160, 200, 250 };
            foreach (var dn in DNs) if (dn >= d_mm) return dn;
            // Above DN 250, the exact computed diameter is returned without rounding.
            return d_mm;
        }

        /// <summary>
        /// Tabela simplificada de ciclos sugeridos conforme tipo de uso.
        /// </summary>
        public static Dictionary<TipoUsoPiscina, double> TabelaCiclos()
        {
            var d = new Dictionary<TipoUsoPiscina, double>();
            // One entry per enum value. Any value without its own case gets the 8 h default.
            foreach (TipoUsoPiscina u in Enum.GetValues(typeof(TipoUsoPiscina)))
                d[u] = _CicloPadraoH(u);
            return d;
        }
    }
}
