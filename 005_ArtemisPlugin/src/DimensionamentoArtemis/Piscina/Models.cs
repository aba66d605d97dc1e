namespace DimensionamentoArtemis.Piscina
{
    /// <summary>Tipo de uso da piscina: afeta TDH pela NBR 10339.</summary>
    public enum TipoUsoPiscina
    {
        /// <summary>
        /// Coletivo and Clube share the same TDH, so the member, not its hours, identifies the use.
        /// </summary>
        Residencial,    // TDH 8h
        Coletivo,       // TDH 4h
        Hotel,          // TDH 6h
        Clube,          // TDH 4h
        Terapeutica     // TDH 1h
    }

    /// <summary>Tipo de filtro: areia, cartucho/elemento ou diatomácea.</summary>
    public enum TipoFiltro
    {
        Areia,
        CartuchoElemento,
        Diatomacea
    }
}
