namespace ProdutividadeArtemis.Renomear
{
    /// <summary>O que o Renomear altera: nome ou título da vista, número do detalhe na prancha, nome ou número da prancha.</summary>
    public enum AlvoRenomeacao
    {
        NomeVista,
        TituloNoCarimbo,
        DetalheNaPrancha,
        NomePrancha,
        NumeroPrancha
    }
}
