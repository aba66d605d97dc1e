using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.BuchaLatao
{
    public class BuchaConfig
    {
        /// <summary>Id do FamilySymbol escolhido na UI.</summary>
        public ElementId TipoBuchaId;
        /// <summary>Se true, ajusta o sentido (FacingFlipped) das buchas existentes nos pontos finais.</summary>
        public bool AjustarSentidoExistentes;
    }

    /// <summary>
    /// Counters and warnings gathered over one run. Avisos starts as an empty list, so callers can
    /// append to it without a null check.
    /// </summary>
    public class ResumoBucha
    {
        public int PontosDetectados;
        public int BuchasInseridas;
        public int BuchasReorientadas;
        public List<string> Avisos = new List<string>();
    }

    public class PontoFinal
    {
        public XYZ Ponto;
        public ElementId TuboId;
        public ElementId PecaId;          // válvula / joelho / tee que serve do ponto
        public double DiametroMm;
    }
}
