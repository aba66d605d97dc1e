namespace DimensionamentoArtemis.Esgoto
{
    /// <summary>
    /// Tipo de trecho de esgoto sanitario para o dimensionamento UHC.
    /// </summary>
    public enum TipoTrechoEsgoto
    {
        /// <summary>Ramal de descarga do aparelho ate o sub-coletor.</summary>
        Ramal,
        /// <summary>Sub-coletor que recebe varios ramais e os encaminha ao coletor predial.</summary>
        SubColetor,
        /// <summary>Coletor predial — recebe sub-coletores e encaminha ao caixa de inspeção externo.</summary>
        ColetorPredial,
        /// <summary>Tubo de queda (vertical) que conecta andares ao coletor predial.</summary>
        TuboQueda,
    }
}
