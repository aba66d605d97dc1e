/*
 * Checks a ConfiguracaoAvancada and returns every problem found as a message list, which is empty
 * when nothing is wrong. Categories are checked first so their Ids can be collected. Then each
 * condition's CategoriaId is matched against those Ids, and its rule tree is walked recursively by
 * ValidarNo with the same depth limit as CondicoesEngine. Duplicate priorities are reported in the
 * same list with an "AVISO:" prefix, so callers must tell warnings from errors by that text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Validador de configuracao — roda no save do BIM Manager e no load defensivo do Host.
    /// Bloqueia configs malformadas (operador faltando numero, profundidade excessiva, categoria orfa).
    /// </summary>
    public static class CondicoesValidador
    {
        /// <summary>
        /// Same value as CondicoesEngine.MAX_PROFUNDIDADE; keeping them equal means a tree that
        /// validates is also evaluated to its full depth.
        /// </summary>
        private const int MAX_PROFUNDIDADE = 8;

        public static System.Collections.Generic.List<string> Validar(ConfiguracaoAvancada cfg)
        {
            var erros = new System.Collections.Generic.List<string>();
            // A null config returns at once with a single message.
            if (cfg == null) { erros.Add("Configuracao nula."); return erros; }

            // Categorias
            var idsCategorias = new System.Collections.Generic.HashSet<string>();
            if (cfg.Categorias != null)
            {
                // i counts list positions including null entries, so messages refer to the index
                // in Categorias.
                int i = 0;
                foreach (var c in cfg.Categorias)
                {
                    if (c == null) { erros.Add("Categoria #" + i + " nula."); i++; continue; }
                    if (string.IsNullOrWhiteSpace(c.Nome))
                        erros.Add("Categoria #" + i + " sem nome.");
                    if (string.IsNullOrWhiteSpace(c.Id))
                        erros.Add("Categoria '" + (c.Nome ?? "?") + "' sem Id.");
                    else if (!idsCategorias.Add(c.Id))
                        erros.Add("Categoria '" + c.Nome + "' tem Id duplicado.");
                    i++;
                }
            }

            // Condicoes
            if (cfg.Condicoes != null)
            {
                int i = 0;
                var prioridades = new System.Collections.Generic.Dictionary<int, int>();
                foreach (var c in cfg.Condicoes)
                {
                    if (c == null) { erros.Add("Condicao #" + i + " nula."); i++; continue; }
                    string rotuloCond = "Condicao '" + (c.Nome ?? "?") + "'";

                    // idsCategorias holds only the Ids collected above, so a null Categorias list
                    // makes every condition's CategoriaId invalid.
                    if (string.IsNullOrWhiteSpace(c.CategoriaId) || !idsCategorias.Contains(c.CategoriaId))
                        erros.Add(rotuloCond + " sem CategoriaId valido.");

                    if (c.Raiz == null)
                    {
                        erros.Add(rotuloCond + " sem Raiz (arvore de regras vazia).");
                    }
                    else
                    {
                        ValidarNo(c.Raiz, rotuloCond, 0, erros);
                    }

                    // detecta prioridade duplicada (alerta, nao erro)
                    int p = c.Prioridade;
                    // Counts conditions per priority, inactive ones included; a count above 1
                    // becomes a warning after the loop.
                    if (prioridades.ContainsKey(p)) prioridades[p]++;
                    else                            prioridades[p] = 1;
                    i++;
                }
                foreach (var kv in prioridades)
                    if (kv.Value > 1)
                        erros.Add("AVISO: Prioridade " + kv.Key + " usada por " + kv.Value + " condicoes (pode dar ordem instavel).");
            }

            return erros;
        }

        private static void ValidarNo(No no, string rotuloCond, int prof, System.Collections.Generic.List<string> erros)
        {
            // Null children pass here without a message, while CondicoesEngine evaluates a null
            // node as false.
            if (no == null) return;
            // Descent stops past the limit, so each too-deep branch adds one message.
            if (prof > MAX_PROFUNDIDADE)
            {
                erros.Add(rotuloCond + ": profundidade da arvore excede " + MAX_PROFUNDIDADE + ".");
                return;
            }
            string tipo = (no.Tipo ?? "").Trim();

            if (tipo == "Regra")
            {
                if (!no.Campo.HasValue)        erros.Add(rotuloCond + ": regra sem Campo definido.");
                if (!no.Operador.HasValue)     erros.Add(rotuloCond + ": regra sem Operador definido.");

                // Validacoes operador x valor
                if (no.Operador.HasValue)
                {
                    var op = no.Operador.Value;
                    // Text operators need a non-empty ValorTexto, numeric ones need ValorNum1, and
                    // Entre also needs ValorNum2. ValorNum2 is not checked for other operators.
                    bool exigeTexto = op == OperadorRegra.Contem || op == OperadorRegra.NaoContem ||
                                      op == OperadorRegra.Igual  || op == OperadorRegra.Diferente ||
                                      op == OperadorRegra.ComecaCom || op == OperadorRegra.TerminaCom ||
                                      op == OperadorRegra.Regex;
                    bool exigeNum1 = op == OperadorRegra.Maior || op == OperadorRegra.Menor ||
                                     op == OperadorRegra.IgualNum || op == OperadorRegra.Entre;
                    if (exigeTexto && string.IsNullOrEmpty(no.ValorTexto))  erros.Add(rotuloCond + ": operador " + op + " exige ValorTexto.");
                    if (exigeNum1 && !no.ValorNum1.HasValue)                erros.Add(rotuloCond + ": operador " + op + " exige ValorNum1.");
                    if (op == OperadorRegra.Entre && !no.ValorNum2.HasValue) erros.Add(rotuloCond + ": operador Entre exige ValorNum2.");
                    if (op == OperadorRegra.Regex && !string.IsNullOrEmpty(no.ValorTexto))
                    {
                        // The pattern is compiled only so syntax errors surface as messages; the
                        // object is discarded.
                        try { new System.Text.RegularExpressions.Regex(no.ValorTexto); }
                        catch (Exception rex) { erros.Add(rotuloCond + ": regex invalido — " + rex.Message); }
                    }
                }
                // Parametro custom exige nome
                if (no.Campo.HasValue && no.Campo.Value == CampoRegra.ParametroCustom &&
                    string.IsNullOrWhiteSpace(no.NomeParametroCustom))
                    erros.Add(rotuloCond + ": ParametroCustom sem NomeParametroCustom.");
            }
            else if (tipo == "Grupo")
            {
                // Children are walked even when Composicao is missing, so all nested problems are
                // reported in one pass.
                if (!no.Composicao.HasValue) erros.Add(rotuloCond + ": grupo sem Composicao (E/OU).");
                if (no.Filhos != null)
                    foreach (var f in no.Filhos)
                        ValidarNo(f, rotuloCond, prof + 1, erros);
            }
            else
            {
                erros.Add(rotuloCond + ": No com Tipo invalido ('" + tipo + "').");
            }
        }
    }
}
