namespace ProdutividadeArtemis.CorrigirInexistentes
{
    /// <summary>Tipos de problema que a varredura de inexistentes encontra e o Corrigir trata.</summary>
    public enum TipoProblema
    {
        SistemaInexistente,
        SemMEPSystem,
        TipoInexistente,
        ParametroLixo,
        SimboloNulo
    }
}
