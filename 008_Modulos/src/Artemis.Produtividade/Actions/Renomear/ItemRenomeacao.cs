/*
 * Holds one element's current and proposed names for a rename, plus a detail text.
 */
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Renomear
{
    public class ItemRenomeacao
    {
        public ElementId ElementoId;
        public string NomeAtual;
        public string NomeNovo;
        public string Detalhe;
    }
}
