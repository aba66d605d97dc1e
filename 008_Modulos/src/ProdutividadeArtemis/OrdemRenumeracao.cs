namespace ProdutividadeArtemis
{
    /// <summary>Ordem em que Renumerar Colunas e Renumerar Conexões percorrem os elementos.</summary>
    public enum OrdemRenumeracao
    {
        XY,
        YX,
        PorNivel
    }
}
