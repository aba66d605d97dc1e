/*
 * Sizes a hot-water system from a building type and occupancy. Calcular multiplies the daily
 * consumption per unit from CATALOGO by the quantity and turns it into a storage volume rounded up
 * to a commercial size. From that size it derives heater power, an expansion-vessel volume and two
 * pipe diameters. The private helpers are stateless lookups, so calls can come in any order.
 */
using System;
using System.Collections.Generic;

namespace DimensionamentoArtemis.AguaQuente
{
    public static class AguaQuenteAction
    {
        /// <summary>
        /// Catálogo NBR 7198:2020 para Sistemas de Água Quente.
        /// Consumo em L/dia, Unidade = pessoa ou leito.
        /// </summary>
        public static readonly List<TipoEdificacao> CATALOGO = new List<TipoEdificacao>
        {
            new TipoEdificacao { Nome = "Residência popular",  ConsumoLPorPessoaDia = 30,  Unidade = "pessoa" },
            new TipoEdificacao { Nome = "Residência média",    ConsumoLPorPessoaDia = 45,  Unidade = "pessoa" },
            new TipoEdificacao { Nome = "Residência luxo",     ConsumoLPorPessoaDia = 60,  Unidade = "pessoa" },
            new TipoEdificacao { Nome = "Apartamento",         ConsumoLPorPessoaDia = 60,  Unidade = "pessoa" },
            new TipoEdificacao { Nome = "Hotel popular",       ConsumoLPorPessoaDia = 80,  Unidade = "leito"  },
            new TipoEdificacao { Nome = "Hotel médio",         ConsumoLPorPessoaDia = 100, Unidade = "leito"  },
            new TipoEdificacao { Nome = "Hotel luxo",          ConsumoLPorPessoaDia = 150, Unidade = "leito"  },
            new TipoEdificacao { Nome = "Escola - alunos",     ConsumoLPorPessoaDia = 15,  Unidade = "aluno"  },
            new TipoEdificacao { Nome = "Hospital geral",      ConsumoLPorPessoaDia = 80,  Unidade = "leito"  },
            new TipoEdificacao { Nome = "Restaurante",         ConsumoLPorPessoaDia = 12,  Unidade = "refeição" },
            new TipoEdificacao { Nome = "Cozinha industrial",  ConsumoLPorPessoaDia = 25,  Unidade = "refeição" },
            new TipoEdificacao { Nome = "Quartel - tropa",     ConsumoLPorPessoaDia = 50,  Unidade = "pessoa" },
            new TipoEdificacao { Nome = "Vestiário",           ConsumoLPorPessoaDia = 25,  Unidade = "pessoa" },
        };

        public static ResultadoAguaQuente Calcular(EntradaAguaQuente e)
        {
            var r = new ResultadoAguaQuente();
            // A null input, a null Tipo or a quantity of zero or less returns a fresh result
            // object without computing anything.
            if (e?.Tipo == null || e.Quantidade <= 0) return r;

            // Consumo diário total (L/dia)
            r.ConsumoDiarioL = e.Tipo.ConsumoLPorPessoaDia * e.Quantidade;

            // Volume do boiler/reservatório com fator de segurança
            r.VolumeBoilerL = r.ConsumoDiarioL * e.FatorVolumeReserva;
            // Example: 4 people at 45 L/day give 180 L. With a reserve factor of 1.0, that 180 L
            // rounds up to the 200 L commercial size.
            r.VolumeBoilerComercialL = _ProximoComercial(r.VolumeBoilerL);

            // Potência do trocador de calor (kcal/h)
            double deltaT = e.TempAQ - e.TempEntrada;
            // Heat needed to raise the stored volume by deltaT in TempoAquecimentoH hours, at 1
            // kcal per litre per °C. For 200 L, 20 to 60 °C and 2 h this gives 200 × 40 / 2 = 4000
            // kcal/h, and 4000 / 860 ≈ 4.65 kW.
            r.PotenciaTrocadorKCalH = (r.VolumeBoilerComercialL * 1.0 * deltaT) / e.TempoAquecimentoH;
            r.PotenciaTrocadorKW    = r.PotenciaTrocadorKCalH / 860.0;

            // Vaso de expansão (NBR 5626 / RTQns)
            double vBeta = _CoefExpansaoAgua(e.TempAmbiente);
            double vT    = _CoefExpansaoAgua(e.TempMaxOper);
            double volAgua = r.VolumeBoilerComercialL * 1.10; // estimativa 10% de água no sistema
            r.VolumeAguaSistemaEstimadoL = volAgua;

            // The vessel is sized only when a maximum pressure is given and the initial pressure
            // is below it. Otherwise VolumeVasoExpansaoL keeps whatever value the new result
            // object had.
            if (e.PressaoMaxMCA > 0 && e.PressaoInicialMCA < e.PressaoMaxMCA)
            {
                double pA = e.PressaoInicialMCA + 10.33; // pressão absoluta (mca)
                double pF = e.PressaoMaxMCA    + 10.33;
                // Both pressures are made absolute by adding 10.33 mca. For example, 10 and 30 mca
                // give 1 − 20.33 / 40.33 ≈ 0.50. An efficiency of 0.01 or less skips the vessel.
                double eficiencia = 1.0 - pA / pF;
                if (eficiencia > 0.01)
                    r.VolumeVasoExpansaoL = volAgua * (vT - vBeta) / eficiencia;
            }

            // Diâmetros das tubulações de água quente por velocidade
            double vazSegTubo = r.ConsumoDiarioL / 8.0 / 3600.0; // L/s equivalente
            // Daily consumption is spread over 8 hours and converted to L/s. For example, 180
            // L/day gives 0.00625 L/s, which rounds up to DN 15 at either velocity.
            r.DiametroSuccaoMm     = _DiametroPorVelocidade(vazSegTubo, 1.0); // 1 m/s barrilete
            r.DiametroDistribuicaoMm = _DiametroPorVelocidade(vazSegTubo, 2.0); // 2 m/s ramais

            return r;
        }

        // Coeficiente de expansão da água β
        private static double _CoefExpansaoAgua(double tempC)
        {
            var tabela = new[] { (4.0, 0.0), (20.0, 0.0018), (40.0, 0.0078), (60.0, 0.017), (80.0, 0.029), (100.0, 0.043) };
            if (tempC <= tabela[0].Item1) return tabela[0].Item2;
            if (tempC >= tabela[tabela.Length - 1].Item1) return tabela[tabela.Length - 1].Item2;
            for (int i = 1; i < tabela.Length; i++)
            {
                if (tempC <= tabela[i].Item1)
                {
                    double t0 = tabela[i - 1].Item1, t1 = tabela[i].Item1;
                    double b0 = tabela[i - 1].Item2, b1 = tabela[i].Item2;
                    // Linear interpolation between neighbouring rows. For example, 50 °C gives
                    // 0.0078 + (0.017 − 0.0078) × 10 / 20 = 0.0124.
                    return b0 + (b1 - b0) * (tempC - t0) / (t1 - t0);
                }
            }
            // Reached only when tempC is NaN, because every other value is caught by the bounds or
            // by the loop.
            return 0.020;
        }

        private static int _DiametroPorVelocidade(double Q_lps, double v_ms)
        {
            double Q_m3s = Q_lps / 1000.0;
            // 4Q/(πv) is the squared diameter in m², so its square root times 1000 is the diameter
            // in mm.
            double A     = 4.0 * Q_m3s / (Math.PI * v_ms);
            double d_mm  = Math.Sqrt(A) * 1000.0;
            // Arredonda para DN comercial seguinte
            int[] DNs = { 15, 20, 25, 32, 40, 50, 60, 75, 85, 100, 150 };
            foreach (var dn in DNs) if (dn >= d_mm) return dn;
            // Above DN 150 the raw diameter is rounded up to a whole millimetre, not to a listed
            // DN.
            return (int)Math.Ceiling(d_mm);
        }

        private static double _ProximoComercial(double v)
        {
            int[] tipicos = { 50, 100, 150, 200, 300, 400, 500, 600, 800, 1000, 1500, 2000, 3000, 5000 };
            foreach (var t in tipicos)
                if (t >= v) return t;
            // Volumes above 5000 L round up to a multiple of 500; for example, 5200 gives 5500.
            return Math.Ceiling(v / 500.0) * 500.0;
        }
    }
}
