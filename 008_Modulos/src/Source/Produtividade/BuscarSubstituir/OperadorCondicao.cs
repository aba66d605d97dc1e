namespace ProdutividadeArtemis.BuscarSubstituir
{
    /// <summary>Como o valor do parâmetro é comparado ao valor da condição (texto, sem distinguir maiúsculas).</summary>
    public enum OperadorCondicao
    {
        Igual,
        Diferente,
        Contem,
        NaoContem,
        ComecaCom,
        TerminaCom,
    }
}
