/*
 * Turns Dictionary lines (key to current name) into reviewable proposals by evaluating each key
 * against the saved condition rules. A proposal is preselected for acceptance only when some
 * condition fired, and its details list which rules matched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ListaMateriaisCore.CondicoesAvancadas;
namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    public class PropostaAutoPreencher
    {
        public string Chave { get; set; }        // ex: "Beiral 1"
        public string NomeAntes { get; set; }
        public string NomeProposto { get; set; }
        /// <summary>
        /// Montar sets this from the engine result and also copies it into Aceitar as the initial
        /// choice.
        /// </summary>
        public bool CondicaoDispara { get; set; }
        public string Detalhes { get; set; }         // ex: "25% sobre Catalogo22 @ ≤3300mm"
        /// <summary>
        /// It starts equal to CondicaoDispara but is a separate settable property, so the two can
        /// diverge afterwards.
        /// </summary>
        public bool Aceitar { get; set; }

        // Uma proposta por linha do Dicionario (chave -> nome atual), avaliada pelas regras salvas.
        public static List<PropostaAutoPreencher> Montar(IEnumerable<KeyValuePair<string, string>> linhas)
        {
            // Rules are loaded once per Montar call, and one engine evaluates every line.
            var engine = new CondicoesEngine(CondicoesPersistenciaManager.Carregar());
            // ToList evaluates everything now, in the input order. Duplicate keys yield duplicate
            // proposals.
            return linhas.Select(l =>
            {
                // NomeProposto takes DescricaoComposta even when no condition fired. When
                // conditions do fire, Detalhes joins "condition -> category" pairs with commas.
                var r = engine.AvaliarChave(l.Key);
                return new PropostaAutoPreencher
                {
                    Chave = l.Key, NomeAntes = l.Value, NomeProposto = r.DescricaoComposta,
                    CondicaoDispara = r.AlgumaCondicaoDisparou, Aceitar = r.AlgumaCondicaoDisparou,
                    Detalhes = r.AlgumaCondicaoDisparou
                        ? "Regra: " + string.Join(", ", r.CondicoesQueDispararam.Select(c => c.CondicaoNome + " -> " + c.CategoriaNome))
                        : "Nenhuma regra casou"
                };
            }).ToList();
        }
    }
}
