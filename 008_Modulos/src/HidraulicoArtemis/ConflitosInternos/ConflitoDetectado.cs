using Autodesk.Revit.DB;

namespace FurosArtemis.ConflitosInternos
{
    /// <summary>
    /// Resultado de uma colisão entre 2 tubos.
    /// </summary>
    public class ConflitoDetectado
    {
        /// <summary>
        /// TuboA always comes before TuboB in the scan order, so each pair appears only once.
        /// </summary>
        public ElementId TuboA;
        public ElementId TuboB;
        /// <summary>
        /// Midpoint of the two closest points on the pipe axes, in feet.
        /// </summary>
        public XYZ PontoConflito;
        /// <summary>Distância entre eixos (mm)</summary>
        public double DistanciaMm;
        /// <summary>Soma dos raios (mm)</summary>
        public double SomaRaiosMm;
        /// <summary>Profundidade de penetração (mm)</summary>
        public double Penetracao;
    }
}
