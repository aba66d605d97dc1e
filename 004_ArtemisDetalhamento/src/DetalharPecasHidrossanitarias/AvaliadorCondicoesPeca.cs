/*
 * Picks, for a Revit element, the first configured piece condition whose rules the element
 * satisfies. PrimeiraQueCasa walks the conditions in list order. Avalia folds each condition's
 * rule results from left to right. AvaliaRegra reads the named parameter through ExtrairValor and
 * applies either a text operator or a numeric one, converting the rule's value to feet first. All
 * members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Artemis.FrontEnd.Familias.TagPeca;
using Autodesk.Revit.DB;

namespace DetalharPecasHidrossanitarias;

internal static class AvaliadorCondicoesPeca
{
    /// <summary>
    /// List order matters because the first match wins. It returns null when the element or list is
    /// null, or when nothing matches. Conditions with no rules or a blank TagFamiliaNome are
    /// skipped.
    /// </summary>
    public static CondicaoPeca? PrimeiraQueCasa(Element elem, IList<CondicaoPeca> condicoes)
    {
        if (elem == null || condicoes == null)
            return null;
        foreach (var c in condicoes)
        {
            if (c == null || c.Regras == null || c.Regras.Count == 0)
                continue;
            if (string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                continue;
            if (Avalia(elem, c))
                return c;
        }
        return null;
    }

    private static bool Avalia(Element elem, CondicaoPeca c)
    {
        // Rules fold left to right with no precedence: A, E B, OU C gives (A and B) or C. Any
        // connector other than "OU", including null, acts as AND. The first rule's connector is
        // ignored, and every rule is evaluated.
        bool acc = AvaliaRegra(elem, c.Regras[0]);
        for (int i = 1; i < c.Regras.Count; i++)
        {
            var r = c.Regras[i];
            bool ok = AvaliaRegra(elem, r);
            if (string.Equals(r.Conector, "OU", StringComparison.OrdinalIgnoreCase))
                acc = acc || ok;
            else
                acc = acc && ok;
        }
        return acc;
    }

    private static bool AvaliaRegra(Element elem, RegraPeca r)
    {
        if (r == null || string.IsNullOrEmpty(r.Parametro) || string.IsNullOrEmpty(r.Operador))
            return false;

        // An unreadable parameter makes the rule false, even for the negative operators "nao
        // contem" and "diferente de".
        if (!ExtrairValor(elem, r.Parametro, out string? strVal, out double? numVal))
            return false;

        string norm = (r.Valor ?? "").Trim();
        string op = r.Operador.Trim();

        // Operators must match exactly, case included, after trimming. Any other text yields
        // false.
        switch (op)
        {
            case "contem":
                // An empty rule value makes IndexOfCi return 0, so "contem" is true and "nao
                // contem" false for any readable parameter.
                return IndexOfCi(strVal, norm) >= 0;
            case "nao contem":
                return IndexOfCi(strVal, norm) < 0;
            case "e igual a":
                // The numeric path is used only when the parameter is numeric and the value
                // parses; otherwise the text is compared. Example: a stored 0.08333 ft against
                // "25.4" with unit "mm" gives 25.4 / 304.8 = 0.08333, which matches.
                if (numVal.HasValue && TryParseDouble(norm, out double eq))
                    return AproximadamenteIgual(numVal.Value, ParaFeet(eq, r.Unidade));
                return string.Equals(strVal ?? "", norm, StringComparison.OrdinalIgnoreCase);
            case "diferente de":
                if (numVal.HasValue && TryParseDouble(norm, out double diff))
                    return !AproximadamenteIgual(numVal.Value, ParaFeet(diff, r.Unidade));
                return !string.Equals(strVal ?? "", norm, StringComparison.OrdinalIgnoreCase);
            case "maior que":
                // The 1e-9 margin keeps a value equal to the limit from counting as greater. The
                // inclusive operators widen by the same margin.
                return numVal.HasValue && TryParseDouble(norm, out double gt) && numVal.Value > ParaFeet(gt, r.Unidade) + 1e-9;
            case "menor que":
                return numVal.HasValue && TryParseDouble(norm, out double lt) && numVal.Value < ParaFeet(lt, r.Unidade) - 1e-9;
            case "maior ou igual":
                return numVal.HasValue && TryParseDouble(norm, out double ge) && numVal.Value >= ParaFeet(ge, r.Unidade) - 1e-9;
            case "menor ou igual":
                return numVal.HasValue && TryParseDouble(norm, out double le) && numVal.Value <= ParaFeet(le, r.Unidade) + 1e-9;
            default:
                return false;
        }
    }

    /// <summary>
    /// Lê o valor como string e, quando aplicável, número em pés para comparações numéricas.
    /// </summary>
    private static bool ExtrairValor(Element elem, string nomeParametro, out string? strVal, out double? numVal)
    {
        strVal = null;
        numVal = null;
        // The three pseudo-names never fail; non-FamilyInstance elements compare against an empty
        // string.
        if (string.Equals(nomeParametro, "Nome da familia", StringComparison.OrdinalIgnoreCase))
        {
            if (elem is FamilyInstance fi)
                strVal = fi.Symbol?.Family?.Name ?? "";
            else
                strVal = "";
            return true;
        }

        if (string.Equals(nomeParametro, "Tipo da familia", StringComparison.OrdinalIgnoreCase))
        {
            if (elem is FamilyInstance fi2)
                strVal = fi2.Symbol?.Name ?? "";
            else
                strVal = "";
            return true;
        }

        // "Sistema" is read only when it stores text; any other storage is treated as empty.
        if (string.Equals(nomeParametro, "Sistema", StringComparison.OrdinalIgnoreCase))
        {
            var p = elem.LookupParameter("Sistema");
            if (p != null && p.StorageType == StorageType.String)
                strVal = p.AsString() ?? "";
            else
                strVal = "";
            return true;
        }

        Parameter? pr = null;
        try
        {
            pr = elem.LookupParameter(nomeParametro);
        }
        catch
        {
            pr = null;
        }

        if (pr == null || pr.Definition == null)
            return false;

        try
        {
            switch (pr.StorageType)
            {
                case StorageType.Double:
                {
                    double d = pr.AsDouble();
                    numVal = d;
                    // The text form uses the document's display formatting, with an invariant
                    // number as fallback.
                    strVal = pr.AsValueString() ?? d.ToString(CultureInfo.InvariantCulture);
                    return true;
                }
                case StorageType.Integer:
                {
                    int i = pr.AsInteger();
                    // Integers also pass through ParaFeet, so a unit on an integer rule rescales
                    // the rule's value.
                    numVal = i;
                    strVal = i.ToString(CultureInfo.InvariantCulture);
                    return true;
                }
                case StorageType.String:
                    strVal = pr.AsString() ?? "";
                    return true;
                case StorageType.ElementId:
                {
                    // An ElementId parameter is compared by the name of the element it points to.
                    var eid = pr.AsElementId();
                    Element? other = eid != null && eid != ElementId.InvalidElementId
                        ? elem.Document.GetElement(eid)
                        : null;
                    strVal = other?.Name ?? "";
                    return true;
                }
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    private static int IndexOfCi(string? hay, string needle)
    {
        if (hay == null)
            return -1;
        if (string.IsNullOrEmpty(needle))
            return 0;
        return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseDouble(string s, out double v)
    {
        // The first attempt rejects thousands separators, so "1,5" fails instead of reading as 15.
        // The second attempt turns it into "1.5".
        if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v))
            return true;
        if (double.TryParse(s?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v))
            return true;
        v = 0;
        return false;
    }

    private static bool AproximadamenteIgual(double a, double b)
    {
        // The tolerance is relative to b, with a floor of 1e-6. For b = 10 it is 1e-5.
        double eps = Math.Max(1e-6, Math.Abs(b) * 1e-6);
        return Math.Abs(a - b) <= eps;
    }

    private static double ParaFeet(double v, string unidade)
    {
        // An empty or unknown unit leaves the value as if it were already in feet, Revit's
        // internal length unit.
        switch ((unidade ?? "").Trim().ToLowerInvariant())
        {
            case "mm":
                return v / 304.8;
            case "cm":
                return v / 30.48;
            case "m":
                return v * 3.28083989501312;
            default:
                return v;
        }
    }
}
