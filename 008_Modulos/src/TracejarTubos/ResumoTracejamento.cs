/*
 * Holds counts of the views processed, pipes dashed and pipes reset, plus a warning list that
 * starts empty.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ProdutividadeArtemis.TracejarTubos
{
    public class ResumoTracejamento
    {
        public int VistasProcessadas;
        public int TubosTracejados;
        public int TubosResetados;
        public List<string> Avisos = new List<string>();
    }
}
