using System.Collections.Generic;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    // ─────────────────────────────────────────────────────────────
    // Contexto de avaliacao: tudo o que as regras podem inspecionar
    // do material vindo do ModelPath do Revit + parsing da chave.
    // ─────────────────────────────────────────────────────────────
    public class CondicaoContext
    {
        // Do nome do material (ChaveDicionario) ja parseada
        public string NomeMaterial  { get; set; }
        public string NomeFamilia   { get; set; }
        public string NomeTipo      { get; set; }
        public string NomeSistema   { get; set; }
        public string Descricao     { get; set; }
        public string Diametro      { get; set; }   // string original ex: 50mm (DN50)
        /// <summary>
        /// CondicoesEngine reads 0 as "not parsed" and parses Diametro again.
        /// </summary>
        public double DiametroNum   { get; set; }   // numerico: 50
        public string Angulo        { get; set; }   // ex: 90
        /// <summary>
        /// Same rule as DiametroNum: 0 makes the engine parse Angulo again.
        /// </summary>
        public double AnguloNum     { get; set; }
        public double Comprimento   { get; set; }   // metros

        // Do Revit
        public string ClasseRevit   { get; set; }   // ex: Autodesk.Revit.DB.Pipe
        public string Categoria     { get; set; }   // BuiltInCategory string

        // Opcional, para acesso a parametros custom (DuctLining, InsulLining, etc...)
        internal object ElementoRaw { get; set; }
    }

    // ─────────────────────────────────────────────────────────────
    // Registro de uma condicao que disparou durante a avaliacao.
    // ─────────────────────────────────────────────────────────────
    public class CondicaoDisparada
    {
        public string CondicaoId      { get; set; }
        public string CondicaoNome    { get; set; }
        public string CategoriaAlvo   { get; set; }
        public string CategoriaNome   { get; set; }
        public string ValorAtribuido  { get; set; }
        /// <summary>
        /// Filled only by AvaliarComTrilha; otherwise it stays null.
        /// </summary>
        public string TrilhaAvaliacao { get; set; }
    }

    // ─────────────────────────────────────────────────────────────
    // Resultado da avaliacao: lista de atribuicoes por categoria
    // + descricao ja composta + lista de qual condicao disparou cada campo
    // (util para depuracao no painel de BIM Manager).
    // ─────────────────────────────────────────────────────────────
    public class ResultadoAvaliacao
    {
        /// <summary>Descricao composta pronta para uso na coluna Descricao do CSV.</summary>
        public string DescricaoComposta { get; set; }

        /// <summary>
        /// Mapeamento {CategoriaId -> valor atribuido pela condicao vencedora}.
        /// Categoria sem entrada aqui = usa fallback do dicionario (se RecebeFallbackDicionario)
        /// ou ValorPadrao da categoria.
        /// </summary>
        public Dictionary<string, string> AtribuicoesPorCategoriaId { get; set; }

        /// <summary>Lista textual de quais condicoes dispararam — para trilha de auditoria.</summary>
        public List<CondicaoDisparada> CondicoesQueDispararam { get; set; }

        /// <summary>Trilha das condicoes consultadas que NAO dispararam (util em debug).</summary>
        public List<string> TrilhaCondicoesNaoDisparadas { get; set; }

        /// <summary>
        /// False when categories got values only from ValorPadrao or from the dictionary fallback.
        /// </summary>
        public bool AlgumaCondicaoDisparou
        {
            get { return CondicoesQueDispararam != null && CondicoesQueDispararam.Count > 0; }
        }

        /// <summary>
        /// The collections start empty, so callers need no null checks after an evaluation.
        /// DescricaoComposta stays null until it is set.
        /// </summary>
        public ResultadoAvaliacao()
        {
            // Keys use the default ordinal string comparison, which matches the engine's category
            // index.
            AtribuicoesPorCategoriaId      = new Dictionary<string, string>();
            CondicoesQueDispararam         = new List<CondicaoDisparada>();
            TrilhaCondicoesNaoDisparadas   = new List<string>();
        }
    }
}
