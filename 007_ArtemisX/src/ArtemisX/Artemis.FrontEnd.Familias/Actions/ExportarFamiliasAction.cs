using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para exportar familias como arquivos .rfa para uma pasta.
/// Cada familia editavel e' reaberta no editor, salva-se como .rfa na
/// pasta de destino e o editor e' fechado sem salvar.
/// </summary>
public static class ExportarFamiliasAction
{
    /// <summary>
    /// Exporta a lista de familias (por nome) como .rfa em uma pasta.
    /// </summary>
    /// <param name="doc">Documento corrente.</param>
    /// <param name="nomesFamilias">Nomes exatos das familias a exportar.</param>
    /// <param name="pastaDestino">Pasta onde exportar.</param>
    /// <returns>Lista com caminhos dos .rfa gerados com sucesso.</returns>
    public static List<string> Execute(
        Document doc,
        IEnumerable<string> nomesFamilias,
        string pastaDestino)
    {
        // Returns only paths confirmed on disk. The list is empty for a null doc, an empty folder,
        // no valid names, a failed folder creation or no matching family.
        var sucessos = new List<string>();
        if (doc == null || string.IsNullOrEmpty(pastaDestino)) return sucessos;

        // Blank names are dropped, duplicates collapse and matching ignores letter case.
        var nomesAlvo = new HashSet<string>(
            (nomesFamilias ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)),
            StringComparer.OrdinalIgnoreCase);

        if (nomesAlvo.Count == 0) return sucessos;

        try
        {
            Directory.CreateDirectory(pastaDestino);
        }
        catch { return sucessos; }

        // Coleta as familias do documento uma vez so
        var familias = new List<Family>();
        try
        {
            foreach (Family f in new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>())
            {
                if (f == null) continue;
                if (nomesAlvo.Contains(f.Name))
                    familias.Add(f);
            }
        }
        catch (Exception)
        {
            return sucessos;
        }

        if (familias.Count == 0) return sucessos;

        foreach (var fam in familias)
        {
            Document editDoc = null;
            try
            {
                // Non-editable families are skipped silently and are absent from the result.
                if (!fam.IsEditable) continue;

                editDoc = doc.EditFamily(fam);
                if (editDoc == null) continue;

                // Nome do arquivo: nome da familia + .rfa, sanitizado
                string nomeArq = _NomeArquivoSeguro(fam.Name) + ".rfa";
                string destino = Path.Combine(pastaDestino, nomeArq);

                var saveOpts = new SaveAsOptions
                {
                    OverwriteExistingFile = true,
                    Compact = true,
                };
                editDoc.SaveAs(destino, saveOpts);
                editDoc.Close(false);
                // Cleared so the catch does not close the same document a second time.
                editDoc = null;

                // Success is confirmed by the file existing, not just by SaveAs returning.
                if (File.Exists(destino))
                    sucessos.Add(destino);
            }
            catch (Exception)
            {
                // Falha individual: tenta fechar e segue
                try { editDoc?.Close(false); } catch { }
            }
        }

        return sucessos;
    }

    /// <summary>
    /// Remove caracteres invalidos do Windows do nome do arquivo.
    /// </summary>
    private static string _NomeArquivoSeguro(string nome)
    {
        // A null or empty name maps to "familia".
        if (string.IsNullOrEmpty(nome)) return "familia";
        char[] invalidos = Path.GetInvalidFileNameChars();
        var chars = nome.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalidos, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }
}
