/*
 * Decides, for one material context, which value each configured category receives and joins those
 * values into one description. Active conditions are sorted by priority (higher first, then by
 * name). Each condition's rule tree is evaluated recursively by AvaliarNo and AvaliarRegra, and
 * the first condition that fires for a category wins it. Winning values, then category defaults,
 * then the material name as dictionary fallback fill a per-category map, which
 * MontarDescricaoFinal joins in OrdemDescricao order. When a trail is requested, every node
 * appends an indented line to a per-condition text log.
 */
namespace ListaMateriaisCore.CondicoesAvancadas
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public class CondicoesEngine
    {
        /// <summary>
        /// Deepest node level evaluated: the root is level 0, so levels 0 through 8 are read and
        /// anything deeper evaluates to false. CondicoesValidador uses the same limit.
        /// </summary>
        public const int MAX_PROFUNDIDADE = 8;

        private readonly ConfiguracaoAvancada _cfg;
        /// <summary>
        /// Compiled regexes for the Regex operator, keyed by case mode plus pattern; one entry is
        /// added per distinct pattern and kept for the engine's lifetime.
        /// </summary>
        private readonly Dictionary<string, Regex> _regexCache;
        /// <summary>
        /// Reads a named custom parameter from ElementoRaw for ParametroCustom rules; without a
        /// resolver, or without an element, those rules see an empty string.
        /// </summary>
        private readonly Func<object, string, string> _resolvedorParametroCustom;   // fornecido pelo chamador
        /// <summary>
        /// Category lookup by Id, built once in the constructor, so a category added to the config
        /// afterwards cannot be the target of a firing condition.
        /// </summary>
        private readonly Dictionary<string, Categoria> _catPorId;

        public CondicoesEngine(ConfiguracaoAvancada cfg, Func<object, string, string> resolvedorParametroCustom = null)
        {
            // A null config becomes an empty one, and missing lists are filled in on the passed
            // object itself, so later loops never test them for null.
            _cfg = cfg ?? new ConfiguracaoAvancada();
            if (_cfg.Condicoes == null)  _cfg.Condicoes  = new List<Condicao>();
            if (_cfg.Categorias == null) _cfg.Categorias = new List<Categoria>();
            _regexCache = new Dictionary<string, Regex>(StringComparer.Ordinal);
            _resolvedorParametroCustom = resolvedorParametroCustom;
            _catPorId = new Dictionary<string, Categoria>(StringComparer.Ordinal);
            // Categories with a null or empty Id are left out; for a duplicated Id the first one
            // in list order is kept.
            foreach (var c in _cfg.Categorias)
                if (c != null && !string.IsNullOrEmpty(c.Id) && !_catPorId.ContainsKey(c.Id))
                    _catPorId[c.Id] = c;
        }

        /// <summary>
        /// Both entry points share AvaliarInterno; only the trail version fills TrilhaAvaliacao and
        /// TrilhaCondicoesNaoDisparadas, and it also disables short-circuiting so every child is
        /// logged.
        /// </summary>
        public ResultadoAvaliacao Avaliar(CondicaoContext ctx) => AvaliarInterno(ctx, registrarTrilha: false);
        public ResultadoAvaliacao AvaliarComTrilha(CondicaoContext ctx) => AvaliarInterno(ctx, registrarTrilha: true);

        /// <summary>
        /// Evaluates a bare dictionary key without a Revit element, filling only family, type,
        /// diameter and angle from ChaveDicionarioParser. For example "* Tubo || Tubo Isol || (DN
        /// 75)" gives NomeFamilia "Tubo", NomeTipo "Tubo Isol", Diametro "(DN 75)" and DiametroNum
        /// 75. NomeMaterial is empty, so the dictionary fallback never applies here, and
        /// ElementoRaw is null, so ParametroCustom rules read "".
        /// </summary>
        public ResultadoAvaliacao AvaliarChave(string chaveOriginal)
        {
            var parseada = ChaveDicionarioParser.Parsear(chaveOriginal);
            var ctx = new CondicaoContext
            {
                NomeMaterial  = "",
                NomeFamilia   = parseada.NomeFamilia ?? "",
                NomeTipo      = parseada.NomeTipo ?? "",
                NomeSistema   = "",
                Descricao     = "",
                Diametro      = parseada.Diametro ?? "",
                DiametroNum   = parseada.DiametroNum,
                Angulo        = parseada.Angulo ?? "",
                AnguloNum     = parseada.AnguloNum,
                Comprimento   = 0,
                ClasseRevit   = "",
                Categoria     = "",
                ElementoRaw   = null
            };
            return Avaliar(ctx);
        }

        private ResultadoAvaliacao AvaliarInterno(CondicaoContext ctx, bool registrarTrilha)
        {
            var resultado = new ResultadoAvaliacao();
            // A null context returns an empty result whose DescricaoComposta stays null; no
            // category defaults are applied.
            if (ctx == null) return resultado;

            // Ordena condicoes ativas por prioridade DESC, desempate alfabetico ASC.
            var ordenadas = _cfg.Condicoes
                .Where(c => c != null && c.Ativa)
                .OrderByDescending(c => c.Prioridade)
                .ThenBy(c => c.Nome ?? "")
                .ToList();

            // CategoriaId -> condicao vencedora
            var vencedoraPorCategoria = new Dictionary<string, Condicao>(StringComparer.Ordinal);
            // Trail text of each winning condition, keyed by condition Id, so it can be attached
            // to its CondicaoDisparada after the loop.
            var trilhasPorCondicao = new Dictionary<string, string>(StringComparer.Ordinal);

            // Every active condition is evaluated, even when its category already has a winner,
            // and only the first to fire in priority order is kept. Example: conditions with
            // priorities 10 and 5 both target category X and both fire, so the priority-10 value
            // is used and the other's trail is dropped.
            foreach (var cond in ordenadas)
            {
                // Conditions without a category, or pointing to a category Id unknown to
                // _catPorId, are skipped without evaluation and leave no trail.
                if (string.IsNullOrEmpty(cond.CategoriaId)) continue;
                if (!_catPorId.ContainsKey(cond.CategoriaId)) continue;

                var trilha = registrarTrilha ? new StringBuilder() : null;
                if (registrarTrilha)
                    trilha.Append("Condicao: ").Append(cond.Nome ?? "?")
                          .Append(" (prio=").Append(cond.Prioridade).Append(")").AppendLine();

                // A null Raiz makes AvaliarNo return false, so such a condition never fires.
                bool disparou = AvaliarNo(cond.Raiz, ctx, 0, trilha, registrarTrilha);
                if (disparou)
                {
                    // Vencedora eh a primeira por prioridade DESC, ja que ordenadas
                    if (!vencedoraPorCategoria.ContainsKey(cond.CategoriaId))
                    {
                        vencedoraPorCategoria[cond.CategoriaId] = cond;
                        if (registrarTrilha)
                            trilhasPorCondicao[cond.Id ?? ""] = trilha.ToString();
                    }
                }
                else if (registrarTrilha)
                {
                    // Trails of non-firing conditions are kept as plain text in evaluation order.
                    // A condition that fired but lost its category to a higher priority appears in
                    // neither list.
                    resultado.TrilhaCondicoesNaoDisparadas.Add(trilha.ToString());
                }
            }

            // Resolve placeholders dos valores atribuidos vencedores
            foreach (var kv in vencedoraPorCategoria)
            {
                var cond = kv.Value;
                var cat = _catPorId[kv.Key];
                // The winning ValorAtribuido is passed through PlaceholderResolver with the same
                // context before it is stored; a null value is treated as empty.
                string valor = PlaceholderResolver.Resolver(cond.ValorAtribuido ?? "", ctx);
                resultado.AtribuicoesPorCategoriaId[kv.Key] = valor;

                var disparo = new CondicaoDisparada
                {
                    CondicaoId      = cond.Id,
                    CondicaoNome    = cond.Nome,
                    CategoriaAlvo   = cat.Id,
                    CategoriaNome   = cat.Nome,
                    ValorAtribuido  = valor
                };
                if (registrarTrilha)
                {
                    var key = cond.Id ?? "";
                    if (trilhasPorCondicao.ContainsKey(key))
                        disparo.TrilhaAvaliacao = trilhasPorCondicao[key];
                }
                // One entry per won category, so AlgumaCondicaoDisparou is true as soon as any
                // category has a winner.
                resultado.CondicoesQueDispararam.Add(disparo);
            }

            // Valor padrao das categorias que ficaram sem atribuicao
            foreach (var cat in _cfg.Categorias)
            {
                if (cat == null || string.IsNullOrEmpty(cat.Id)) continue;
                // Categories already won keep their value. The others get ValorPadrao resolved
                // through placeholders, and an empty ValorPadrao leaves the category with no entry
                // at all.
                if (resultado.AtribuicoesPorCategoriaId.ContainsKey(cat.Id)) continue;
                if (!string.IsNullOrEmpty(cat.ValorPadrao))
                    resultado.AtribuicoesPorCategoriaId[cat.Id] = PlaceholderResolver.Resolver(cat.ValorPadrao, ctx);
            }

            // Se existe NomeMaterial, atribui na primeira categoria marcada com RecebeFallbackDicionario, caso ela ainda nao tenha valor
            if (!string.IsNullOrWhiteSpace(ctx.NomeMaterial) && _cfg.UsarFallbackDicionario)
            {
                // Only the first category flagged RecebeFallbackDicionario is considered. It gets
                // the raw NomeMaterial, not passed through placeholders, only when neither a
                // condition nor a non-empty ValorPadrao filled it. If that first flagged category
                // is taken, no other flagged category is tried.
                var catFallback = _cfg.Categorias?.FirstOrDefault(c => c != null && c.RecebeFallbackDicionario);
                if (catFallback != null && !string.IsNullOrEmpty(catFallback.Id)
                    && !resultado.AtribuicoesPorCategoriaId.ContainsKey(catFallback.Id))
                {
                    resultado.AtribuicoesPorCategoriaId[catFallback.Id] = ctx.NomeMaterial;
                }
            }

            // Built from the final map, so defaults and fallback values appear in the description
            // alongside condition values.
            resultado.DescricaoComposta = MontarDescricaoFinal(resultado.AtribuicoesPorCategoriaId, ctx);
            return resultado;
        }

        // ------------------------------------------------------------------
        // AvaliarNo recursivo com depth cap
        // ------------------------------------------------------------------
        private bool AvaliarNo(No no, CondicaoContext ctx, int prof, StringBuilder trilha, bool registrar)
        {
            // A null node, such as a null child in Filhos or a missing root, counts as false
            // before any negation is applied.
            if (no == null) return false;
            // Too-deep nodes return false without reading their children. In an E group this makes
            // the whole group false; in an OU group the branch simply never counts.
            if (prof > MAX_PROFUNDIDADE)
            {
                if (registrar) AppendTrilha(trilha, prof, "[profundidade > " + MAX_PROFUNDIDADE + "] -> false");
                return false;
            }

            bool resultado;
            var tipo = (no.Tipo ?? "").Trim();

            if (tipo == "Regra")
            {
                resultado = AvaliarRegra(no, ctx, trilha, registrar, prof);
            }
            else if (tipo == "Grupo")
            {
                // A missing Composicao is read as E.
                var comp = no.Composicao ?? TipoComposicao.E;
                if (registrar) AppendTrilha(trilha, prof, "Grupo " + comp + (no.Negado ? " [NEG]" : "") + ":");

                // An empty E group is true, so a new condition from CondicoesFactory fires for
                // every element until rules are added; an empty OU group is false.
                if (no.Filhos == null || no.Filhos.Count == 0)
                {
                    // grupo vazio: E -> true (vacuo), OU -> false
                    resultado = comp == TipoComposicao.E;
                }
                else if (comp == TipoComposicao.E)
                {
                    resultado = true;
                    foreach (var f in no.Filhos)
                    {
                        if (!AvaliarNo(f, ctx, prof + 1, trilha, registrar))
                        {
                            resultado = false;
                            // Without a trail the loop stops at the first false child. With a
                            // trail it continues so every child's line is logged, and the result
                            // is the same.
                            if (!registrar) break; // short-circuit
                        }
                    }
                }
                else
                {
                    resultado = false;
                    foreach (var f in no.Filhos)
                    {
                        if (AvaliarNo(f, ctx, prof + 1, trilha, registrar))
                        {
                            resultado = true;
                            // Mirror of the E case: stops at the first true child unless a trail
                            // is being recorded.
                            if (!registrar) break;
                        }
                    }
                }
            }
            else
            {
                // Tipo is matched exactly after trimming, so "regra" or "grupo" in another case
                // lands here and evaluates to false.
                if (registrar) AppendTrilha(trilha, prof, "[No tipo invalido: '" + tipo + "'] -> false");
                resultado = false;
            }

            // Negation is applied here, once, for both node kinds, which is why AvaliarRegra
            // returns its raw result.
            if (no.Negado) resultado = !resultado;

            if (registrar) AppendTrilha(trilha, prof, "=> " + (resultado ? "true" : "false"));
            return resultado;
        }

        private bool AvaliarRegra(No regra, CondicaoContext ctx, StringBuilder trilha, bool registrar, int prof)
        {
            // A null Campo or Operador returns false. AvaliarNo then still applies Negado, so a
            // negated incomplete rule ends up true.
            if (regra.Campo == null || regra.Operador == null)
            {
                if (registrar) AppendTrilha(trilha, prof, "[regra incompleta] -> false");
                return false;
            }

            var op = regra.Operador.Value;
            bool ignorarCase = regra.IgnorarCase;

            bool bruto;
            string descricaoValores;

            // Operadores numericos usam ValorNum
            if (op == OperadorRegra.Maior || op == OperadorRegra.Menor ||
                op == OperadorRegra.IgualNum || op == OperadorRegra.Entre)
            {
                double? vExtraido = ExtrairValorNumerico(regra, ctx);
                if (!vExtraido.HasValue)
                {
                    if (registrar) AppendTrilha(trilha, prof, "Regra " + regra.Campo + " " + op + ": valor nao numerico -> false");
                    // Returning Negado means AvaliarNo's later flip always ends at false: an
                    // unparseable value fails the rule whether it is negated or not.
                    return regra.Negado; // se nao parsear, nega seria trivialmente true; preferimos false -> resultado final = false(ou true se negado)
                }

                double v = vExtraido.Value;
                // A missing ValorNum1 or ValorNum2 compares as 0.
                double v1 = regra.ValorNum1 ?? 0;
                double v2 = regra.ValorNum2 ?? 0;

                switch (op)
                {
                    case OperadorRegra.Maior:    bruto = v >  v1; break;
                    case OperadorRegra.Menor:    bruto = v <  v1; break;
                    // Equality allows a 1e-9 tolerance so values that differ only by
                    // floating-point noise from parsing still match.
                    case OperadorRegra.IgualNum: bruto = Math.Abs(v - v1) < 1e-9; break;
                    // Bounds may come in either order and are inclusive: with ValorNum1 10 and
                    // ValorNum2 5, extracted values 5, 7 and 10 all count as inside.
                    case OperadorRegra.Entre:    bruto = v >= Math.Min(v1, v2) && v <= Math.Max(v1, v2); break;
                    default: bruto = false; break;
                }

                descricaoValores = "Regra " + regra.Campo + " " + op + " " + Fmt(v1) + (op == OperadorRegra.Entre ? "-" + Fmt(v2) : "") + " | extraido=" + Fmt(v) + " -> " + bruto;
            }
            else
            {
                string vTexto = ExtrairValorTexto(regra, ctx) ?? "";
                string alvo  = regra.ValorTexto ?? "";

                // Case-insensitive mode lowercases both sides with invariant rules and then
                // compares ordinally. An empty ValorTexto makes Contem, ComecaCom and TerminaCom
                // true and NaoContem false.
                string a = ignorarCase ? vTexto.ToLowerInvariant() : vTexto;
                string b = ignorarCase ? alvo.ToLowerInvariant()  : alvo;

                switch (op)
                {
                    case OperadorRegra.Contem:      bruto = a.Contains(b); break;
                    case OperadorRegra.NaoContem:   bruto = !a.Contains(b); break;
                    case OperadorRegra.Igual:       bruto = string.Equals(a, b, StringComparison.Ordinal); break;
                    case OperadorRegra.Diferente:   bruto = !string.Equals(a, b, StringComparison.Ordinal); break;
                    case OperadorRegra.ComecaCom:   bruto = a.StartsWith(b, StringComparison.Ordinal); break;
                    case OperadorRegra.TerminaCom:  bruto = a.EndsWith(b, StringComparison.Ordinal); break;
                    case OperadorRegra.Regex:
                        try
                        {
                            // The pattern is the original ValorTexto and the subject is the
                            // original, not lowercased, text; case folding comes from
                            // RegexOptions.IgnoreCase instead.
                            var rx = ObterRegex(alvo, ignorarCase);
                            bruto = rx.IsMatch(vTexto);
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            if (registrar) AppendTrilha(trilha, prof, "Regra Regex: TIMEOUT (>100ms) -> false");
                            bruto = false;
                        }
                        catch
                        {
                            // Any other failure, such as an invalid pattern throwing while it is
                            // built, makes the rule false without a trail line of its own.
                            bruto = false;
                        }
                        break;
                    default: bruto = false; break;
                }

                descricaoValores = "Regra " + regra.Campo + " " + op + " '" + alvo + "' | extraido='" + vTexto + "' -> " + bruto;
            }

            // final only feeds the trail line; the returned value stays raw.
            bool final = regra.Negado ? !bruto : bruto;
            if (registrar) AppendTrilha(trilha, prof, descricaoValores + (regra.Negado ? " [NEG -> " + final + "]" : ""));
            return bruto; // a negacao da regra e aplicada uma vez so, em AvaliarNo
        }

        private string ExtrairValorTexto(No regra, CondicaoContext ctx)
        {
            switch (regra.Campo ?? default(CampoRegra))
            {
                case CampoRegra.NomeMaterial:    return ctx.NomeMaterial ?? "";
                case CampoRegra.NomeFamilia:     return ctx.NomeFamilia ?? "";
                case CampoRegra.NomeTipo:        return ctx.NomeTipo ?? "";
                case CampoRegra.NomeSistema:     return ctx.NomeSistema ?? "";
                case CampoRegra.Descricao:       return ctx.Descricao ?? "";
                case CampoRegra.Diametro:        return ctx.Diametro ?? "";
                case CampoRegra.Angulo:          return ctx.Angulo ?? "";
                // Comprimento is formatted with up to three decimals and a dot, so 2.5 becomes
                // "2.5" and 3 becomes "3"; text operators compare against that form.
                case CampoRegra.Comprimento:     return ctx.Comprimento.ToString("0.###", CultureInfo.InvariantCulture);
                case CampoRegra.ClasseRevit:     return ctx.ClasseRevit ?? "";
                case CampoRegra.Categoria:       return ctx.Categoria ?? "";
                case CampoRegra.ParametroCustom:
                    // Exceptions and null returns from the resolver both become "".
                    if (_resolvedorParametroCustom == null || ctx.ElementoRaw == null) return "";
                    try { return _resolvedorParametroCustom(ctx.ElementoRaw, regra.NomeParametroCustom ?? "") ?? ""; }
                    catch { return ""; }
                default: return "";
            }
        }

        private double? ExtrairValorNumerico(No regra, CondicaoContext ctx)
        {
            // Comprimento is used as stored and is never null, so numeric rules on it always
            // evaluate.
            if (regra.Campo == CampoRegra.Comprimento) return ctx.Comprimento;
            if (regra.Campo == CampoRegra.Diametro)
            {
                // A stored 0 is treated as not parsed and the text is re-read. For example,
                // Diametro "DN75 - 110mm" with DiametroNum 0 gives 75, the first number found.
                if (ctx.DiametroNum != 0) return ctx.DiametroNum;
                return ParsearNumero(ctx.Diametro);
            }
            if (regra.Campo == CampoRegra.Angulo)
            {
                if (ctx.AnguloNum != 0) return ctx.AnguloNum;
                return ParsearNumero(ctx.Angulo);
            }
            // Other fields are read as text and their first number is taken; text with no digits
            // gives null.
            return ParsearNumero(ExtrairValorTexto(regra, ctx));
        }

        /// <summary>
        /// Unlike the key parser's pattern, this one accepts a leading sign, so "-5mm" reads as -5;
        /// a comma decimal separator is also allowed.
        /// </summary>
        private static readonly Regex _rxNum = new Regex(@"[-+]?\d+([\.,]\d+)?", RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));

        private static double? ParsearNumero(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            try
            {
                var m = _rxNum.Match(s);
                if (!m.Success) return null;
                // The comma is turned into a dot before invariant parsing, so "1,5" reads as 1.5.
                string v = m.Value.Replace(',', '.');
                if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double r))
                    return r;
            }
            catch { /* regex timeout ou outra: null */ }
            return null;
        }

        // ------------------------------------------------------------------
        // Composicao da descricao final
        // ------------------------------------------------------------------
        private string MontarDescricaoFinal(Dictionary<string, string> atribuicoes, CondicaoContext ctx)
        {
            // Defensive checks; the constructor already guarantees that Categorias is non-null.
            if (atribuicoes == null || _cfg.Categorias == null) return "";

            // Categories are ordered by OrdemDescricao; categories sharing a value keep their list
            // order.
            var ordenado = _cfg.Categorias
                .Where(c => c != null && !string.IsNullOrEmpty(c.Id))
                .OrderBy(c => c.OrdemDescricao)
                .ToList();

            var sb = new StringBuilder();
            foreach (var cat in ordenado)
            {
                string val;
                // An empty assigned value counts as missing. Optional categories without a value
                // are skipped together with their separator, while mandatory ones add an empty
                // value plus separator. With space separators, values "A", a mandatory empty one
                // and "B" give "A  B" with a double space.
                if (!atribuicoes.TryGetValue(cat.Id, out val) || string.IsNullOrEmpty(val))
                {
                    if (!cat.Obrigatoria) continue;
                    val = ""; // obrigatoria sem valor -> string vazia
                }

                sb.Append(val);

                // The separator follows its own category's value, falls back to one space when
                // null, and is also passed through placeholders.
                string sep = cat.Separador ?? " ";
                sb.Append(PlaceholderResolver.Resolver(sep, ctx));
            }

            string texto = sb.ToString();
            // Apenas trim no final.
            return texto.TrimEnd();
        }

        // ------------------------------------------------------------------
        // Utils
        // ------------------------------------------------------------------
        private Regex ObterRegex(string padrao, bool ignoreCase)
        {
            // The i:/s: prefix keeps case-sensitive and case-insensitive compilations of the same
            // pattern apart.
            string chave = (ignoreCase ? "i:" : "s:") + padrao;
            Regex rx;
            if (_regexCache.TryGetValue(chave, out rx)) return rx;

            var opts = RegexOptions.Compiled;
            if (ignoreCase) opts |= RegexOptions.IgnoreCase;
            // Each match is limited to 100 ms, and exceeding it throws RegexMatchTimeoutException,
            // which AvaliarRegra turns into false. An invalid pattern throws here before caching,
            // so it is rebuilt on every evaluation.
            rx = new Regex(padrao, opts, TimeSpan.FromMilliseconds(100));
            _regexCache[chave] = rx;
            return rx;
        }

        private static void AppendTrilha(StringBuilder sb, int prof, string txt)
        {
            if (sb == null) return;
            // Two spaces of indentation per depth level make the trail show the tree shape.
            sb.Append(new string(' ', Math.Max(0, prof) * 2));
            sb.AppendLine(txt);
        }

        /// <summary>
        /// Invariant formatting with at most three decimals keeps trail numbers independent of the
        /// user's culture.
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
