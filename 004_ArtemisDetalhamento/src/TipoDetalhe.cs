namespace CriarVistas
{
    /// <summary>
    /// Tipo de vista de detalhe a criar.
    /// </summary>
    public enum TipoDetalhe
    {
        /// <summary>
        /// Vista de corte.
        /// </summary>
        Corte,
        /// <summary>
        /// Vista tridimensional.
        /// </summary>
        Tridimensional
    }
}
