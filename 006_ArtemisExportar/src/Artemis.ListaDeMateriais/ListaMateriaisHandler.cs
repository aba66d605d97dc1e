/*
 * Declares an empty handler subclass of ArtemisRequestHandler and a plain data class for one
 * summarized material line.
 */
using ComprasDoMeuJeito;

namespace ListaMateriaisCore
{
    public class ListaMateriaisHandler : ArtemisRequestHandler { }

    public class ResumoLM
    {
        public string Descricao  { get; set; }
        public string Unidade    { get; set; }
        public double Quantidade { get; set; }
        public string Categoria  { get; set; }
        public string Angulo     { get; set; }
    }
}
