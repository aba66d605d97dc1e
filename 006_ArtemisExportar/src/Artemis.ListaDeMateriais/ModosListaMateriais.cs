namespace ListaMateriaisCore
{
    /// <summary>Como os tubos aparecem na lista (valores comentados em ListaMateriaisConfigManager.Salvar).</summary>
    public enum ModoTubos { Metros, Barras, Ambos }

    /// <summary>Quais secoes a lista traz: por pavimento, por pavimento com o total, ou so o total.</summary>
    public enum ModoSecoes { ApenasPavimento, PavimentoComTotal, ApenasTotal }

    /// <summary>Pavimentos em paginas/abas separadas ou num documento continuo com faixa.</summary>
    public enum ModoLayoutPavimentos { Separado, Continuo }
}
