/*
 * Evaluates four-parameter IDF rainfall curves per city. CidadeIDF holds K, a, b and c and
 * computes the intensity for one return period and duration. CIDADES is a fixed catalogue of these
 * curves. The static helpers call Calcular over a list of return periods, or over a grid of
 * durations and periods, and return ResultadoIDF rows or a plain 2-D array, keeping no state
 * between calls.
 */
using System;
using System.Collections.Generic;

namespace DimensionamentoArtemis.ChuvasIntensas
{
    /// <summary>
    /// Parâmetros da equação IDF de 4 parâmetros por cidade:
    ///   i = K * TR^a / (t + b)^c
    /// onde TR em anos, t em minutos, i em mm/h.
    /// </summary>
    public class CidadeIDF
    {
        public string Nome;
        public double K;
        public double a;
        public double b;
        public double c;

        public double Calcular(double TR_anos, double t_min)
        {
            // Returns 0 instead of raising a zero or negative base to the power c.
            if (t_min + b <= 0) return 0;
            // Example: São Paulo, TR 10 years, 10 min gives 1747.9 × 10^0.181 / 25^0.890 ≈ 1747.9
            // × 1.517 / 17.55 ≈ 151 mm/h.
            return K * Math.Pow(TR_anos, a) / Math.Pow(t_min + b, c);
        }
    }

    public static class ChuvasIntensasAction
    {
        /// <summary>
        /// Catálogo de cidades brasileiras com parâmetros IDF de literatura técnica.
        /// Fonte consolidada (Pfafstetter, IPT, NBR 10844 e boletins regionais).
        /// </summary>
        public static readonly List<CidadeIDF> CIDADES = new List<CidadeIDF>
        {
            new CidadeIDF { Nome = "São Paulo (Estação IAG/USP)",   K = 1747.9, a = 0.181, b = 15.0, c = 0.890 },
            new CidadeIDF { Nome = "Rio de Janeiro (Praça XV)",     K = 1239.0, a = 0.150, b = 20.0, c = 0.740 },
            new CidadeIDF { Nome = "Belo Horizonte (Pampulha)",     K = 1447.0, a = 0.165, b = 20.0, c = 0.870 },
            new CidadeIDF { Nome = "Curitiba",                      K = 5950.0, a = 0.217, b = 26.0, c = 1.150 },
            new CidadeIDF { Nome = "Porto Alegre",                  K = 1297.9, a = 0.171, b = 11.6, c = 0.850 },
            new CidadeIDF { Nome = "Brasília",                      K = 1574.7, a = 0.207, b = 11.0, c = 0.884 },
            new CidadeIDF { Nome = "Salvador",                      K = 1131.0, a = 0.193, b = 14.0, c = 0.795 },
            new CidadeIDF { Nome = "Fortaleza",                     K = 1308.3, a = 0.169, b = 11.0, c = 0.792 },
            new CidadeIDF { Nome = "Recife",                        K = 1239.6, a = 0.149, b = 9.0,  c = 0.793 },
            new CidadeIDF { Nome = "Goiânia",                       K = 1109.0, a = 0.190, b = 11.0, c = 0.811 },
            new CidadeIDF { Nome = "Manaus",                        K = 1019.0, a = 0.180, b = 10.0, c = 0.700 },
            new CidadeIDF { Nome = "Belém",                         K = 1264.0, a = 0.197, b = 6.4,  c = 0.751 },
            new CidadeIDF { Nome = "Florianópolis",                 K = 4181.5, a = 0.207, b = 17.5, c = 1.030 },
            new CidadeIDF { Nome = "Vitória",                       K = 1289.0, a = 0.146, b = 15.0, c = 0.778 },
            new CidadeIDF { Nome = "Campo Grande",                  K = 1376.0, a = 0.182, b = 14.0, c = 0.829 },
            new CidadeIDF { Nome = "Maringá",                       K = 1727.0, a = 0.179, b = 26.0, c = 0.860 },
            new CidadeIDF { Nome = "Londrina",                      K = 3320.4, a = 0.215, b = 22.0, c = 1.013 },
            new CidadeIDF { Nome = "Joinville",                     K = 5232.0, a = 0.212, b = 22.0, c = 1.090 },
            new CidadeIDF { Nome = "Padrão NBR 10844 (150 mm/h, 5min)", K = 1100.0, a = 0.150, b = 11.0, c = 0.800 },
        };

        /// <summary>
        /// Return periods in years used by CalcularTabela, which produces one row for each, in this
        /// order.
        /// </summary>
        public static readonly int[] TEMPOS_RETORNO = { 1, 5, 10, 25, 50, 100 };

        /// <summary>
        /// cidade must not be null. duracaoMin goes straight to Calcular, so a duration with t + b
        /// ≤ 0 yields intensity 0 in every row.
        /// </summary>
        public static List<ResultadoIDF> CalcularTabela(CidadeIDF cidade, double duracaoMin)
        {
            var lista = new List<ResultadoIDF>();
            foreach (var tr in TEMPOS_RETORNO)
            {
                double i = cidade.Calcular(tr, duracaoMin);
                lista.Add(new ResultadoIDF { TR_anos = tr, Duracao_min = duracaoMin, Intensidade_mm_h = i });
            }
            return lista;
        }

        public static double[,] CalcularMatriz(CidadeIDF cidade, double[] duracoes, int[] tempos)
        {
            // Rows follow duracoes and columns follow tempos, so m[i, j] is the intensity for
            // duracoes[i] minutes at tempos[j] years.
            var m = new double[duracoes.Length, tempos.Length];
            for (int i = 0; i < duracoes.Length; i++)
                for (int j = 0; j < tempos.Length; j++)
                    m[i, j] = cidade.Calcular(tempos[j], duracoes[i]);
            return m;
        }
    }

    public class ResultadoIDF
    {
        public int    TR_anos;
        public double Duracao_min;
        public double Intensidade_mm_h;

        /// <summary>
        /// Right-aligns TR in 3 characters and the intensity in 7 characters with two decimals, so
        /// rows line up in a fixed-width list.
        /// </summary>
        public string Formatado => string.Format("TR {0,3} anos  →  i = {1,7:0.00} mm/h",
                                                 TR_anos, Intensidade_mm_h);
    }
}
