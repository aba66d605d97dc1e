/*
 * Converts a named piece condition and its rules to a single pipe-separated string and back.
 * Names, tags and rule fields are percent-escaped so that separators inside them cannot split the
 * string, and Desserializar reads the fields by position in the order Serializar writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.FrontEnd.Familias.TagPeca;

public class CondicaoPeca
{
    public string Nome { get; set; } = "";
    public string TagFamiliaNome { get; set; } = "";
    public string TagTipoNome { get; set; } = "";
    public List<RegraPeca> Regras { get; set; } = new();
    public string OperadorLogico { get; set; } = "E";

    public string Serializar()
    {
        // Each rule becomes five colon-joined fields, with rules joined by commas; for example
        // Parametro "A", Operador "=", Valor "1" with null unit and connector gives "A:%3D:1::E".
        var rs = string.Join(",", Regras.Select(r =>
            Uri.EscapeDataString(r.Parametro) + ":" +
            Uri.EscapeDataString(r.Operador) + ":" +
            Uri.EscapeDataString(r.Valor) + ":" +
            Uri.EscapeDataString(r.Unidade ?? "") + ":" +
            Uri.EscapeDataString(r.Conector ?? "E")));
        
        // Formato: Nome|FamiliaTag|Operador|Regras|TipoTag
        return Uri.EscapeDataString(Nome) + "|" +
               Uri.EscapeDataString(TagFamiliaNome) + "|" +
               OperadorLogico + "|" + rs + "|" +
               Uri.EscapeDataString(TagTipoNome ?? "");
    }

    public static CondicaoPeca Desserializar(string s)
    {
        // Any exception, such as one from a null input, becomes a null result.
        try
        {
            var p = s.Split('|');
            // The name, family tag and operator are required; with fewer fields no partial
            // condition is built.
            if (p.Length < 3) return null;
            
            var c = new CondicaoPeca
            {
                Nome = Uri.UnescapeDataString(p[0]), 
                TagFamiliaNome = Uri.UnescapeDataString(p[1]),
                OperadorLogico = p[2]
            };
            
            if (p.Length > 3 && !string.IsNullOrEmpty(p[3]))
            {
                foreach (var rg in p[3].Split(','))
                {
                    var ps = rg.Split(':');
                    // Entries with fewer than three parts are dropped without notice.
                    if (ps.Length >= 3)
                        c.Regras.Add(new RegraPeca
                        {
                            Parametro = Uri.UnescapeDataString(ps[0]),
                            Operador = Uri.UnescapeDataString(ps[1]),
                            Valor = Uri.UnescapeDataString(ps[2]),
                            Unidade = ps.Length > 3 ? Uri.UnescapeDataString(ps[3]) : "",
                            Conector = ps.Length > 4 ? Uri.UnescapeDataString(ps[4]) : "E"
                        });
                }
            }
            
            // The type tag is optional, so a four-field string leaves TagTipoNome empty.
            if (p.Length > 4) c.TagTipoNome = Uri.UnescapeDataString(p[4]);
            
            return c;
        }
        catch { return null; }
    }
}
