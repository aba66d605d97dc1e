namespace Artemis.FrontEnd.Familias.TagPeca;

/// <summary>Uma regra de uma CondicaoPeca: parâmetro, operador, valor, unidade e conector com a regra anterior.</summary>
public class RegraPeca
{
    public string Parametro { get; set; } = "";
    public string Operador { get; set; } = "";
    public string Valor { get; set; } = "";
    public string Unidade { get; set; } = "";
    public string Conector { get; set; } = "E";
}
