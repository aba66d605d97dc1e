/*
 * Holds a named condition built from parameter rules and converts it to one delimited text line
 * and back. Serializar writes five pipe-separated fields, joining rules with commas and each
 * rule's four parts with colons, and Desserializar splits them in that order. Percent-escaping the
 * text parts keeps delimiters inside values from breaking the split.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.FrontEnd.Familias.FamiliasGerais;

public class CondicaoViewer
{
    public string Nome { get; set; } = "";
    public string TagFamiliaNome { get; set; } = "";
    public string TagTipoNome { get; set; } = "";
    public List<RegraViewer> Regras { get; set; } = new();
    public string OperadorLogico { get; set; } = "E";

    public string Serializar()
    {
        // A rule with Parametro "Altura", Operador ">", Valor "3" and a null Conector becomes
        // "Altura:%3E:3:E".
        string rulesStr = string.Join(",", Regras.Select(r =>
            Uri.EscapeDataString(r.Parametro) + ":" + Uri.EscapeDataString(r.Operador) + ":" + Uri.EscapeDataString(r.Valor) + ":" + Uri.EscapeDataString(r.Conector ?? "E")
        ));
        return Uri.EscapeDataString(Nome) + "|" +
               Uri.EscapeDataString(TagFamiliaNome) + "|" +
               OperadorLogico + "|" +
               rulesStr + "|" +
               Uri.EscapeDataString(TagTipoNome ?? "");
    }

    public static CondicaoViewer? Desserializar(string s)
    {
        try
        {
            var parts = s.Split('|');
            // Text with fewer than three fields yields null, as does any exception caught below.
            if (parts.Length < 3) return null;
            var c = new CondicaoViewer { Nome = Uri.UnescapeDataString(parts[0]), TagFamiliaNome = Uri.UnescapeDataString(parts[1]), OperadorLogico = parts[2] };
            if (parts.Length > 3 && !string.IsNullOrEmpty(parts[3]))
            {
                foreach (var rStr in parts[3].Split(','))
                {
                    var rp = rStr.Split(':');
                    // Entries with fewer than three colon parts are dropped, and a missing fourth
                    // part falls back to connector "E".
                    if (rp.Length >= 3)
                        c.Regras.Add(new RegraViewer { Parametro = Uri.UnescapeDataString(rp[0]), Operador = Uri.UnescapeDataString(rp[1]), Valor = Uri.UnescapeDataString(rp[2]), Conector = rp.Length > 3 ? Uri.UnescapeDataString(rp[3]) : "E" });
                }
            }
            // Text with only four fields leaves TagTipoNome as its empty default.
            if (parts.Length > 4) c.TagTipoNome = Uri.UnescapeDataString(parts[4]);
            return c;
        }
        catch { return null; }
    }
}

public class RegraViewer
{
    public string Parametro { get; set; } = "";
    public string Operador { get; set; } = "";
    public string Valor { get; set; } = "";
    public string Conector { get; set; } = "E";
}
