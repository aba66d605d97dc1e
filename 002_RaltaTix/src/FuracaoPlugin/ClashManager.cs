/*
 * Declares the enumerations for conflict resolution, hole shape and target element category.
 */
namespace FuracaoPlugin
{
    public enum ConflictResolution { ManterOriginal, Substituir, CriarShaft }

    public enum HoleShape { Rectangular, Circular }

    public enum TargetCategory { Vigas, Lajes, Ambos }
}
