using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    /// <summary>Nomes dos arquivos exportados a partir do padrão ({numero} - {nome_folha}).</summary>
    public static class ExportUtils
    {
        public const string PadraoInicial = "{numero} - {nome_folha}";

        /// <summary>Tokens que a janela de nomenclatura oferece. Outro {Nome} vira o parâmetro homônimo da prancha.</summary>
        public static readonly List<PatternToken> Tokens = new List<PatternToken>
        {
            new PatternToken { Value = "{numero}",     Display = "Número da prancha" },
            new PatternToken { Value = "{nome_folha}", Display = "Nome da folha" },
            new PatternToken { Value = "{revisao}",    Display = "Revisão atual" },
            new PatternToken { Value = "{projeto}",    Display = "Nome do projeto" },
            new PatternToken { Value = "{data}",       Display = "Data (dd-MM-aaaa)" },
        };

        public static string ResolvePattern(Document doc, string pattern, ViewSheet sheet)
        {
            if (string.IsNullOrWhiteSpace(pattern)) pattern = PadraoInicial;

            string r = pattern
                .Replace("{numero}", sheet?.SheetNumber ?? "")
                .Replace("{nome_folha}", sheet?.Name ?? "")
                .Replace("{revisao}", (sheet?.LookupParameter("Current Revision") ?? sheet?.LookupParameter("Revisão Atual"))?.AsString() ?? "")
                .Replace("{projeto}", NomeProjeto(doc))
                .Replace("{data}", DateTime.Now.ToString("dd-MM-yyyy"));

            // Os {...} restantes: o parâmetro homônimo da prancha (ou vazio)
            r = Regex.Replace(r, @"\{([^}]+)\}", m =>
            {
                var p = sheet?.LookupParameter(m.Groups[1].Value);
                return p != null && p.HasValue ? (p.AsString() ?? p.AsValueString() ?? "") : "";
            });

            // Espaços duplos e " - -" que sobram de tokens vazios
            r = Regex.Replace(r, @"\s+", " ");
            r = Regex.Replace(r, @" -( -)+ ", " - ");
            r = Regex.Replace(r.Trim(), @"^-\s+|\s+-$", "").Trim();
            return r.Length > 0 ? r : (sheet?.SheetNumber ?? "");
        }

        /// <summary>O título do documento sem a extensão .rvt (o Title a mostra quando o Windows mostra extensões).</summary>
        public static string NomeProjeto(Document doc) => Regex.Replace(doc?.Title ?? "", @"\.rvt$", "", RegexOptions.IgnoreCase).Trim();

        /// <summary>Nome de arquivo (sem extensão): o padrão resolvido sem caracteres inválidos, como na prévia da janela.</summary>
        public static string NomeArquivo(Document doc, string pattern, ViewSheet sheet) => Limpar(ResolvePattern(doc, pattern, sheet));

        public static string Limpar(string nome)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c, '_');
            return nome;
        }
    }
}
