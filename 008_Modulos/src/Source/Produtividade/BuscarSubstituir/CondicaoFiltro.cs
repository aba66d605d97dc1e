/*
 * Holds one filter condition as plain settable data: a parameter name, a comparison operator, a
 * value text and a logical connector.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProdutividadeArtemis.BuscarSubstituir
{
    public class CondicaoFiltro
    {
        public string Parametro { get; set; }
        public OperadorCondicao Operador { get; set; }
        public string Valor { get; set; }
        public ConectorLogico Conector { get; set; }
    }
}
