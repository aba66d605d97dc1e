using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Ação para sugerir tipo de família baseada em palavras-chave
    /// </summary>
    public static class SugerirTipoAction
    {
        /// <summary>
        /// Palavras-chave para cada disciplina técnica
        /// </summary>
        private static readonly Dictionary<string, string[]> Keywords = new Dictionary<string, string[]>
        {
            { "Ventilacao", new[] { "ventila", "vent" } },
            { "Pluvial", new[] { "pluvial" } },
            { "Esgoto", new[] { "esgoto", "sanitario" } },
            { "Agua Quente", new[] { "quente", "aq" } },
            { "Agua Fria", new[] { "fria", "af" } }
        };

        /// <summary>
        /// Sugere o melhor tipo de conector baseado na disciplina e nos tipos disponíveis
        /// Retorna o tipo sugerido, ou null se não encontrar correspondência
        /// </summary>
        /// <param name="disciplina">Disciplina técnica do sistema (ex: "Ventilacao", "Pluvial")</param>
        /// <param name="tipos">Lista de tipos disponíveis na família</param>
        public static string Execute(string disciplina, List<string> tipos)
        {
            // The discipline lookup is exact and case-sensitive. An unknown discipline returns
            // null.
            if (!Keywords.TryGetValue(disciplina, out string[] palavras))
                return null;

            // Primeira passagem: procura palavra-chave junto com "sobe"
            foreach (var palavra in palavras)
            {
                // Keyword order outranks list order. With "Agua Fria" and ["AF Desce", "AF Sobe"],
                // the first pass returns "AF Sobe".
                foreach (var tipo in tipos)
                {
                    if (tipo.ToLower().Contains(palavra) && tipo.ToLower().Contains("sobe"))
                        return tipo;
                }
            }

            // Segunda passagem: procura apenas a palavra-chave
            foreach (var palavra in palavras)
            {
                foreach (var tipo in tipos)
                {
                    // This is a substring match with no "sobe" needed. So "vent" also matches any
                    // type containing it.
                    if (tipo.ToLower().Contains(palavra))
                        return tipo;
                }
            }

            // Returned when no type contains any keyword of the discipline.
            return null;
        }
    }
}
