using System;
using System.Collections.Generic;

namespace DimensionamentoArtemis.Equivalencia
{
    /// <summary>
    /// Equivalência entre tubos pluviais circulares baseada na proporcionalidade de áreas
    /// com expoente 8/3 (relação Manning, área ∝ D^(8/3)). Útil para converter múltiplas
    /// descidas pequenas em uma descida grande equivalente.
    /// </summary>
    public static class EquivalenciaPluvialAction
    {
        /// <summary>Diâmetros nominais disponíveis no mercado brasileiro (mm).</summary>
        public static readonly int[] DIAMETROS_PADRAO = { 50, 75, 100, 125, 150, 200, 250, 300, 400, 500 };

        /// <summary>
        /// Equivalência exata e arredondada para numero inteiro de tubos.
        /// </summary>
        /// <param name="diametroOrigemMm">DN do tubo origem (ex: 100)</param>
        /// <param name="quantidadeOrigem">quantidade de tubos origem (ex: 4)</param>
        /// <param name="diametroDestinoMm">DN do tubo destino (ex: 200)</param>
        /// <returns>(exato, arredondado)</returns>
        public static (double exato, int arredondado) Calcular(int diametroOrigemMm, int quantidadeOrigem, int diametroDestinoMm)
        {
            if (diametroOrigemMm <= 0 || diametroDestinoMm <= 0)
                throw new ArgumentException("Diametros devem ser maiores que zero.");

            // equivalente exato = quantidadeOrigem * (Dorigem/Ddestino)^(8/3)
            double one = (double)diametroOrigemMm / diametroDestinoMm;
            // 2.6666666666666665 is 8/3 as a double. Example: 4 tubes of 100 mm into 200 mm gives
            // 4 × 0.5^(8/3) ≈ 0.63, rounded up to 1.
            double exato = quantidadeOrigem * Math.Pow(one, 2.6666666666666665);
            // Rounded up, since a fractional remainder still needs a whole tube. A zero quantity
            // stays 0.
            int arredondado = (int)Math.Ceiling(exato);
            return (exato, arredondado);
        }

        /// <summary>
        /// Vazão máxima de tubo pluvial PVC com Manning (n = 0,011).
        /// Q = (1/n) * A * R^(2/3) * I^(1/2)
        /// R = D/4 (raio hidraulico para seção plena circular)
        /// A = π*D²/4
        /// </summary>
        /// <param name="diametroMm">DN (mm)</param>
        /// <param name="inclinacaoMm">i (mm/mm)</param>
        /// <param name="n">coeficiente de rugosidade (PVC = 0,011)</param>
        /// <returns>vazão em L/s</returns>
        public static double VazaoTuboCheio(double diametroMm, double inclinacaoMm, double n = 0.011)
        {
            double d = diametroMm / 1000.0;
            double A = Math.PI * d * d / 4.0;
            double R = d / 4.0;
            double i = inclinacaoMm;
            // Q here is the full-pipe velocity in m/s; the area and the factor 1000 are applied on
            // return to give L/s. Example: 100 mm at i = 0.01 gives about 0.78 m/s, or 6.1 L/s.
            double Q = (1.0 / n) * Math.Pow(R, 2.0 / 3.0) * Math.Pow(i, 0.5);
            return Q * A * 1000.0;
        }

        /// <summary>
        /// Constrói tabela completa: para cada DN destino possível, mostra a quantidade
        /// necessária (com fator 8/3) para uma Origem conhecida.
        /// </summary>
        public static List<LinhaEquivalencia> TabelaCompleta(int diametroOrigemMm, int quantidadeOrigem)
        {
            var l = new List<LinhaEquivalencia>();
            foreach (var d in DIAMETROS_PADRAO)
            {
                // Only the origin DN is skipped. Smaller DNs stay in the table and come out
                // needing more tubes than the origin.
                if (d == diametroOrigemMm) continue;
                var r = Calcular(diametroOrigemMm, quantidadeOrigem, d);
                l.Add(new LinhaEquivalencia
                {
                    DiametroMm = d,
                    Exato      = r.exato,
                    Arredondado = r.arredondado
                });
            }
            return l;
        }
    }

    public class LinhaEquivalencia
    {
        public int    DiametroMm;
        public double Exato;
        public int    Arredondado;

        public string TextoFormatado => string.Format(
            "DN {0} mm  →  {1,5:0.00}   (≈ {2} tubos)", DiametroMm, Exato, Arredondado);
    }
}
