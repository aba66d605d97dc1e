/*
 * Supplies commercial nominal diameters per pipe material, estimates each one's internal diameter
 * from a stepped wall-thickness table, and picks a size for a given flow. SuggestDiameter derives
 * the internal diameter needed to keep velocity at or below the limit. It then walks the
 * material's ascending diameter list and returns the first nominal size whose internal diameter is
 * large enough, or the largest size if none is. GetInternalDiameter subtracts twice the wall
 * thickness given by _GetWallThickness, whose step bounds line up with the diameter lists.
 */
using System;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Tabela de diametros nominais comerciais padronizados (ABNT NBR).
    /// Fornece diameteros discretos validos para cada tipo de material.
    /// </summary>
    public static class NominalDiameterTable
    {
        /// <summary>
        /// Retorna os diametros nominais disponiveis para um material (mm).
        /// </summary>
        public static double[] GetAvailableDiameters(PipeMaterial material)
        {
            // Each call builds a new array, so a caller may modify the result without affecting
            // later calls. The lists are ascending, which SuggestDiameter relies on to return the
            // smallest adequate size.
            switch (material)
            {
                case PipeMaterial.PVC_Soldavel:
                    return new double[] { 20, 25, 32, 40, 50, 60, 75, 85, 110 };

                case PipeMaterial.PVC_Normal:
                    return new double[] { 40, 50, 75, 100, 150, 200, 250, 300 };

                case PipeMaterial.PVC_Reforcado:
                    return new double[] { 40, 50, 75, 100, 150, 200, 250, 300 };

                case PipeMaterial.CPVC:
                    return new double[] { 15, 22, 28, 35, 42, 54, 73, 89 };

                case PipeMaterial.PPR:
                    return new double[] { 20, 25, 32, 40, 50, 63, 75, 90, 110 };

                case PipeMaterial.Cobre:
                    return new double[] { 15, 22, 28, 35, 42, 54, 66, 79, 104 };

                case PipeMaterial.AcoGalvanizado:
                    return new double[] { 15, 20, 25, 32, 40, 50, 65, 80, 100 };

                case PipeMaterial.Inox:
                    return new double[] { 15, 22, 28, 35, 42, 54, 76, 89 };

                case PipeMaterial.PEAD:
                    return new double[] { 20, 25, 32, 40, 50, 63, 75, 90, 110 };

                default:
                    // Materials without their own case get this generic list, and their wall
                    // thickness is then 10% of nominal.
                    return new double[] { 20, 25, 32, 40, 50, 75, 100 };
            }
        }

        /// <summary>
        /// Retorna o diametro interno efetivo (mm) para um material
        /// a partir do diametro nominal, descontando parede do tubo.
        /// </summary>
        public static double GetInternalDiameter(PipeMaterial material, double nominalDiameter)
        {
            double wallThickness = _GetWallThickness(material, nominalDiameter);
            double internalD = nominalDiameter - 2.0 * wallThickness;
            // If the wall estimate consumes the whole bore, the result falls back to 80% of
            // nominal. PPR at nominal 5 gives 5 - 2×3.4 = -1.8, so 4.0 is returned.
            return internalD > 0 ? internalD : nominalDiameter * 0.8;
        }

        /// <summary>
        /// Sugere o diametro ideal baseado na vazao e velocidade maxima.
        /// </summary>
        public static double SuggestDiameter(double flowRateLs, double maxVelocityMs, PipeMaterial material)
        {
            // Non-positive flow or velocity returns the smallest size. A zero velocity would
            // otherwise make the required diameter infinite.
            if (flowRateLs <= 0 || maxVelocityMs <= 0)
                return GetAvailableDiameters(material)[0];

            // The formula comes from Q = v·πD²/4. Flow is converted from L/s to m³/s, and the
            // diameter comes out in metres before conversion to mm. For 1.0 L/s at 3.0 m/s, D =
            // √(4×0.001/(π×3)) ≈ 0.0206 m, about 20.6 mm.
            double qM3s = flowRateLs / 1000.0;
            double requiredDInt = Math.Sqrt(4.0 * qM3s / (Math.PI * maxVelocityMs)) * 1000.0;

            var available = GetAvailableDiameters(material);
            // With PVC_Soldavel, 20.6 mm is not met by nominal 20 (20 - 2×1.5 = 17 mm) but is met
            // by 25 (25 - 2×1.7 = 21.6 mm), so 25 is returned.
            foreach (double nd in available)
            {
                double dInt = GetInternalDiameter(material, nd);
                if (dInt >= requiredDInt)
                    return nd;
            }

            // When no size is big enough, the largest is returned even though its internal
            // diameter is below the required one, so the velocity limit is exceeded.
            return available[available.Length - 1];
        }

        /// <summary>
        /// Retorna a espessura da parede do tubo (mm) para um material e diametro nominal.
        /// Valores aproximados de acordo com as normas ABNT.
        /// </summary>
        private static double _GetWallThickness(PipeMaterial material, double nominalDiameter)
        {
            // Each case is a step function with inclusive upper bounds, and a size between steps
            // takes the next step's value. For example, PVC_Soldavel at 22 mm uses the ≤25 step,
            // 1.7 mm. Sizes above the last bound get the final value.
            switch (material)
            {
                case PipeMaterial.PVC_Soldavel:
                    if (nominalDiameter <= 20) return 1.5;
                    if (nominalDiameter <= 25) return 1.7;
                    if (nominalDiameter <= 32) return 2.0;
                    if (nominalDiameter <= 40) return 2.4;
                    if (nominalDiameter <= 50) return 3.0;
                    if (nominalDiameter <= 60) return 3.3;
                    if (nominalDiameter <= 75) return 3.8;
                    if (nominalDiameter <= 85) return 4.3;
                    return 5.3;

                case PipeMaterial.PVC_Normal:
                    if (nominalDiameter <= 40) return 1.2;
                    if (nominalDiameter <= 50) return 1.5;
                    if (nominalDiameter <= 75) return 1.8;
                    if (nominalDiameter <= 100) return 2.2;
                    if (nominalDiameter <= 150) return 3.0;
                    if (nominalDiameter <= 200) return 3.5;
                    if (nominalDiameter <= 250) return 4.5;
                    return 5.5;

                case PipeMaterial.PVC_Reforcado:
                    if (nominalDiameter <= 40) return 1.8;
                    if (nominalDiameter <= 50) return 2.2;
                    if (nominalDiameter <= 75) return 2.8;
                    if (nominalDiameter <= 100) return 3.2;
                    if (nominalDiameter <= 150) return 4.0;
                    if (nominalDiameter <= 200) return 4.9;
                    if (nominalDiameter <= 250) return 6.1;
                    return 7.3;

                case PipeMaterial.CPVC:
                    if (nominalDiameter <= 15) return 1.6;
                    if (nominalDiameter <= 22) return 2.1;
                    if (nominalDiameter <= 28) return 2.4;
                    if (nominalDiameter <= 35) return 2.8;
                    if (nominalDiameter <= 42) return 3.2;
                    if (nominalDiameter <= 54) return 3.8;
                    if (nominalDiameter <= 73) return 5.0;
                    return 6.0;

                case PipeMaterial.PPR:
                    if (nominalDiameter <= 20) return 3.4;
                    if (nominalDiameter <= 25) return 4.2;
                    if (nominalDiameter <= 32) return 5.4;
                    if (nominalDiameter <= 40) return 6.7;
                    if (nominalDiameter <= 50) return 8.3;
                    if (nominalDiameter <= 63) return 10.5;
                    if (nominalDiameter <= 75) return 12.5;
                    if (nominalDiameter <= 90) return 15.0;
                    return 18.3;

                case PipeMaterial.Cobre:
                    if (nominalDiameter <= 15) return 0.50;
                    if (nominalDiameter <= 22) return 0.60;
                    if (nominalDiameter <= 28) return 0.70;
                    if (nominalDiameter <= 35) return 0.80;
                    if (nominalDiameter <= 42) return 0.90;
                    if (nominalDiameter <= 54) return 1.10;
                    if (nominalDiameter <= 66) return 1.20;
                    if (nominalDiameter <= 79) return 1.50;
                    return 1.80;

                case PipeMaterial.AcoGalvanizado:
                    if (nominalDiameter <= 15) return 2.8;
                    if (nominalDiameter <= 20) return 2.8;
                    if (nominalDiameter <= 25) return 3.4;
                    if (nominalDiameter <= 32) return 3.4;
                    if (nominalDiameter <= 40) return 3.7;
                    if (nominalDiameter <= 50) return 3.9;
                    if (nominalDiameter <= 65) return 4.1;
                    if (nominalDiameter <= 80) return 4.5;
                    return 5.2;

                // The final value of this case covers both 76 and 89 from the Inox diameter list.
                case PipeMaterial.Inox:
                    if (nominalDiameter <= 15) return 1.0;
                    if (nominalDiameter <= 22) return 1.0;
                    if (nominalDiameter <= 28) return 1.2;
                    if (nominalDiameter <= 35) return 1.2;
                    if (nominalDiameter <= 42) return 1.5;
                    if (nominalDiameter <= 54) return 1.5;
                    return 2.0;

                case PipeMaterial.PEAD:
                    if (nominalDiameter <= 20) return 2.0;
                    if (nominalDiameter <= 25) return 2.3;
                    if (nominalDiameter <= 32) return 3.0;
                    if (nominalDiameter <= 40) return 3.7;
                    if (nominalDiameter <= 50) return 4.6;
                    if (nominalDiameter <= 63) return 5.8;
                    if (nominalDiameter <= 75) return 6.8;
                    if (nominalDiameter <= 90) return 8.2;
                    return 10.0;

                default:
                    // Generic fallback of 10% of nominal, which makes GetInternalDiameter return
                    // 80% of nominal.
                    return nominalDiameter * 0.10;
            }
        }
    }
}
