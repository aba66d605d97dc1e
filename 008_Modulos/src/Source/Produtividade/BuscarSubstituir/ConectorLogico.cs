namespace ProdutividadeArtemis.BuscarSubstituir
{
    /// <summary>Como uma condição se junta às anteriores (o conector da primeira não conta).</summary>
    public enum ConectorLogico
    {
        E,
        Ou,
    }
}
