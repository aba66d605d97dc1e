using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Classifica o tipo de cada item colocado em prancha.
    /// </summary>
    public enum PlaceableType
    {
        PlantaBaixa,
        PlantaForro,
        PlantaArea,
        Elevacao,
        Corte,
        Vista3D,
        Detalhe,
        Legenda,
        Tabela,
        ListaMateriais,
        /// <summary>
        /// Catch-all for any placed item that fits none of the kinds above.
        /// </summary>
        Outro
    }
}
