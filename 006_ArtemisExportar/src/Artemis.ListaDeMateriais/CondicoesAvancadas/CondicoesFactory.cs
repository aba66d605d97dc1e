/*
 * Builds new configuration objects with defaults, ready for editing: empty conditions whose root
 * is an empty E group, rule leaves, and categories. Node and condition ids are the first 12 hex
 * characters of a new Guid, while categories get the full 32-character form.
 */
using System;
using System.Collections.Generic;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Helpers de criacao de objetos de configuracao em memoria — usados pelo UI do BIM Manager
    /// antes de serializar para o cfg. Mantem ids gerados sempre unicos e estaveis.
    /// </summary>
    public static class CondicoesFactory
    {
        private static string NovoId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

        public static Condicao NovaCondicaoVazia(string categoriaId)
        {
            // The empty E root evaluates to true, so once CategoriaId names an existing category,
            // this active condition fires for every element until rules are added.
            return new Condicao
            {
                Id            = NovoId(),
                Nome          = "Nova condicao",
                Ativa         = true,
                Prioridade    = 0,
                CategoriaId   = categoriaId,
                ValorAtribuido= "",
                Raiz = NovoGrupoRaiz()
            };
        }

        public static No NovoGrupoRaiz()
        {
            return new No
            {
                Id         = NovoId(),
                Tipo       = "Grupo",
                Composicao = TipoComposicao.E,
                Filhos     = new List<No>(),
                Negado     = false
            };
        }

        /// <summary>
        /// Only ValorTexto is set, so numeric operators still need ValorNum1 (and ValorNum2 for
        /// Entre) before CondicoesValidador accepts the rule. Matching is case-insensitive by
        /// default.
        /// </summary>
        public static No NovaRegra(CampoRegra campo, OperadorRegra op, string valor)
        {
            return new No
            {
                Id          = NovoId(),
                Tipo        = "Regra",
                Campo       = campo,
                Operador    = op,
                ValorTexto  = valor,
                IgnorarCase = true,
                Negado      = false
            };
        }

        public static Categoria NovaCategoria(string nome, int ordem)
        {
            // Separator is one space and the category is optional and not a fallback target, so it
            // adds nothing to the description until it gets a value.
            return new Categoria
            {
                Id                       = Guid.NewGuid().ToString("N"),
                Nome                     = nome,
                OrdemDescricao           = ordem,
                Separador                = " ",
                ValorPadrao              = "",
                Obrigatoria              = false,
                RecebeFallbackDicionario = false
            };
        }
    }
}
