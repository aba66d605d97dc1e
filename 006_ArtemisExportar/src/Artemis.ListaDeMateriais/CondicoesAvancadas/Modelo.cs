using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    // ─────────────────────────────────────────────────────────────
    // No  — nó da árvore de regras. Pode ser Regra (folha) ou Grupo (E/OU)
    // ─────────────────────────────────────────────────────────────
    [DataContract]
    public class No
    {
        [DataMember(EmitDefaultValue = false)] public string          Id                 { get; set; }
        /// <summary>
        /// Compared after Trim and case-sensitively, so "regra" is rejected as invalid.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string          Tipo               { get; set; } // "Regra" | "Grupo"

        // Regras (folhas)
        [DataMember(EmitDefaultValue = false)] public CampoRegra?     Campo              { get; set; }
        [DataMember(EmitDefaultValue = false)] public string          NomeParametroCustom{ get; set; }
        [DataMember(EmitDefaultValue = false)] public OperadorRegra?  Operador           { get; set; }
        [DataMember(EmitDefaultValue = false)] public string          ValorTexto         { get; set; }
        [DataMember(EmitDefaultValue = false)] public double?         ValorNum1          { get; set; }
        [DataMember(EmitDefaultValue = false)] public double?         ValorNum2          { get; set; }
        /// <summary>
        /// With EmitDefaultValue = false, false is not written. It reads back as true only if the
        /// deserializer runs the constructor, and DataContractSerializer does not run it.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool            IgnorarCase        { get; set; }

        // Grupos (compostos)
        [DataMember(EmitDefaultValue = false)] public TipoComposicao? Composicao         { get; set; }
        /// <summary>
        /// Can still be null after deserialization or assignment. Both the engine and the validator
        /// handle null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public List<No>        Filhos             { get; set; }

        // Negacao aplicavel a qualquer no (grupo ou regra)
        [DataMember(EmitDefaultValue = false)] public bool            Negado             { get; set; }

        /// <summary>
        /// These defaults apply to nodes built in code.
        /// </summary>
        public No()
        {
            IgnorarCase = true;
            Filhos      = new List<No>();
        }
    }

    // ─────────────────────────────────────────────────────────────
    // Condicao  — uma regra completa que dispara uma atribuicao
    // ─────────────────────────────────────────────────────────────
    [DataContract]
    public class Condicao
    {
        [DataMember(EmitDefaultValue = false)] public string Id            { get; set; }
        [DataMember(EmitDefaultValue = false)] public string Nome          { get; set; }
        /// <summary>
        /// False is omitted on save. Whether it reads back as false depends on the constructor
        /// running, as with No.IgnorarCase.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool   Ativa         { get; set; }
        /// <summary>Maior prioridade ganha em caso de conflito (ex: duas categorias atribuiriam valor).</summary>
        [DataMember(EmitDefaultValue = false)] public int    Prioridade    { get; set; }
        [DataMember(EmitDefaultValue = false)] public No     Raiz          { get; set; }
        /// <summary>Categoria destino — por Id estavel (sobrevive a renomeacao).</summary>
        [DataMember(EmitDefaultValue = false)] public string CategoriaId   { get; set; }
        /// <summary>
        /// May contain placeholders, which PlaceholderResolver resolves per material.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string ValorAtribuido{ get; set; }

        public Condicao() { Ativa = true; }
    }

    // ─────────────────────────────────────────────────────────────
    // Categoria  — nova categoria gerenciada pelo BIM Manager
    // ─────────────────────────────────────────────────────────────
    [DataContract]
    public class Categoria
    {
        [DataMember(EmitDefaultValue = false)] public string Id                       { get; set; }
        [DataMember(EmitDefaultValue = false)] public string Nome                     { get; set; }
        /// <summary>Posicao na descricao composta (menor numero = mais a esquerda).</summary>
        [DataMember(EmitDefaultValue = false)] public int    OrdemDescricao           { get; set; }
        /// <summary>Separador usado antes deste token na descricao. Default: " ".</summary>
        [DataMember(EmitDefaultValue = false)] public string Separador                { get; set; }
        /// <summary>Valor quando nenhuma condicao casa e nao ha fallback do dicionario.</summary>
        [DataMember(EmitDefaultValue = false)] public string ValorPadrao              { get; set; }
        /// <summary>
        /// Only affects MontarDescricaoFinal: a required category with no value adds just its
        /// separator.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool   Obrigatoria              { get; set; }
        /// <summary>
        /// Se TRUE, esta categoria recebe o ModeloPadrao do dicionario
        /// quando todas as condicoes falham. Default FALSE (a maioria nao deve herdar).
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool   RecebeFallbackDicionario { get; set; }

        /// <summary>
        /// A null Separador also falls back to a space in CondicoesEngine.
        /// </summary>
        public Categoria() { Separador = " "; }
    }

    // ─────────────────────────────────────────────────────────────
    // Estrutura persistida por projeto
    // ─────────────────────────────────────────────────────────────
    [DataContract]
    public class ConfiguracaoAvancada
    {
        /// <summary>
        /// New objects start at 1. A 0 would be omitted on save.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public int                 SchemaVersion       { get; set; }
        [DataMember(EmitDefaultValue = false)] public List<Categoria>     Categorias          { get; set; }
        [DataMember(EmitDefaultValue = false)] public List<Condicao>      Condicoes           { get; set; }
        /// <summary>
        /// Same serialization rule: false is omitted and reads back as true only if this
        /// constructor runs.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool                UsarFallbackDicionario { get; set; }

        public ConfiguracaoAvancada()
        {
            SchemaVersion          = 1;
            Categorias             = new List<Categoria>();
            Condicoes              = new List<Condicao>();
            UsarFallbackDicionario = true;
        }
    }
}
