namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>Campo do elemento que a regra le (os campos de CondicaoContext).</summary>
    public enum CampoRegra
    {
        NomeFamilia, NomeTipo, Diametro, Angulo, Comprimento, NomeSistema,
        NomeMaterial, Categoria, ClasseRevit, Descricao, ParametroCustom
    }

    /// <summary>Comparacao da regra: texto (Igual..Regex) ou numero (IgualNum..Entre).</summary>
    public enum OperadorRegra
    {
        Igual, Diferente, Contem, NaoContem, ComecaCom, TerminaCom, Regex,
        IgualNum, Maior, Menor, Entre
    }

    /// <summary>Composicao dos filhos de um grupo.</summary>
    public enum TipoComposicao { E, OU }
}
