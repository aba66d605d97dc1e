/*
 * Fills {Name} placeholders in a template with fields from a CondicaoContext. Resolver finds
 * letter-only names in braces with a compiled regex that has a 50 ms timeout. TryResolverNome maps
 * each name, ignoring case, to a context field or a cleaned number, and unknown names are left
 * exactly as written. Any exception during replacement, such as a regex timeout, returns the
 * template unchanged.
 */
namespace ListaMateriaisCore.CondicoesAvancadas
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    public static class PlaceholderResolver
    {
        public static string Resolver(string template, CondicaoContext ctx)
        {
            // A null template becomes "", and an empty one is returned as is.
            if (string.IsNullOrEmpty(template)) return template ?? "";
            if (ctx == null) return template;
            // Without a '{' no placeholder can match, so the regex is skipped.
            if (template.IndexOf('{') < 0) return template;

            try
            {
                return _rxPlaceholder.Replace(template, m =>
                {
                    string chave;
                    if (TryResolverNome(m.Groups[1].Value, ctx, out chave))
                        return chave ?? "";
                    // Unknown names keep their braces, e.g. "{Foo}" stays "{Foo}" in the output.
                    return m.Value;
                });
            }
            catch
            {
                return template;
            }
        }

        private static bool TryResolverNome(string nome, CondicaoContext ctx, out string valor)
        {
            // Lowercasing makes "{NomeFamilia}" and "{nomefamilia}" resolve the same; known fields
            // that are null yield "".
            string n = (nome ?? "").ToLowerInvariant();
            switch (n)
            {
                case "nomefamilia":    valor = ctx.NomeFamilia ?? "";    return true;
                case "nometipo":       valor = ctx.NomeTipo ?? "";       return true;
                case "nomesistema":    valor = ctx.NomeSistema ?? "";    return true;
                case "descricao":      valor = ctx.Descricao ?? "";      return true;
                case "diametro":       valor = ctx.Diametro ?? "";       return true;
                case "angulo":         valor = ctx.Angulo ?? "";         return true;
                case "classerevit":    valor = ctx.ClasseRevit ?? "";    return true;
                case "categoria":      valor = ctx.Categoria ?? "";      return true;
                case "nomematerial":   valor = ctx.NomeMaterial ?? "";   return true;
                case "diametronum":
                    // A positive number within 0.001 of its truncated integer prints as that
                    // integer, e.g. 100.0004 gives "100". Otherwise it uses pt-BR with up to two
                    // decimals, e.g. 32.5 gives "32,5".
                    if (ctx.DiametroNum > 0)
                    {
                        int inteiro = (int)ctx.DiametroNum;
                        if (Math.Abs(ctx.DiametroNum - inteiro) < 0.001)
                            valor = inteiro.ToString(CultureInfo.InvariantCulture);
                        else
                            valor = ctx.DiametroNum.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
                        return true;
                    }
                    // tenta extrair numero da string Diametro
                    var m = Regex.Match(ctx.Diametro ?? "", @"[\d]+(?:[,\.]\d+)?");
                    valor = m.Success ? m.Value : "";
                    return true;
                case "angulolimpo":
                {
                    // remove sufixo graus
                    var mAng = Regex.Match(ctx.Angulo ?? "", @"\d+");
                    valor = mAng.Success ? mAng.Value : "";
                    return true;
                }
                default:
                    valor = null;
                    return false;
            }
        }

        /// <summary>
        /// Only ASCII letters are allowed inside the braces, so "{Nome_1}" or "{ nome }" never
        /// match. A match exceeding 50 ms throws, and Resolver's catch handles it.
        /// </summary>
        private static readonly Regex _rxPlaceholder = new Regex(@"\{([A-Za-z]+)\}", RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));
    }
}
