using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Exporta ViewTemplates selecionados em um documento Revit novo (.rvt) salvo
/// num caminho especifico.
///
/// O caminho de saida deve ser decidido antes de chamar.
/// </summary>
public static class ExportarTemplatesAction
{
    /// <summary>
    /// Copia os templates indicados do documento <paramref name="doc"/> para
    /// um NOVO projeto Revit salvo em <paramref name="caminhoRvt"/>.
    /// </summary>
    /// <param name="doc">Documento de origem (projeto atual com templates).</param>
    /// <param name="nomesTemplates">Nomes dos ViewTemplates a exportar.
    /// Templates que nao existirem em <paramref name="doc"/> sao ignorados.</param>
    /// <param name="caminhoRvt">Caminho completo do .rvt a criar (ex:
    /// C:\Users\User\Desktop\Templates_Artemis.rvt).</param>
    /// <returns>True se exportou os templates com sucesso.</returns>
    public static bool Execute(
        Document doc,
        IEnumerable<string> nomesTemplates,
        string caminhoRvt)
    {
        // Returns false without creating anything for a null doc or an empty path.
        if (doc == null || string.IsNullOrEmpty(caminhoRvt)) return false;

        var nomesAlvo = new HashSet<string>(
            (nomesTemplates ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)),
            StringComparer.OrdinalIgnoreCase);

        if (nomesAlvo.Count == 0)
            return false;

        // Coleta IDs dos templates alvo no doc original
        var idsParaCopiar = new List<ElementId>();
        // Only view templates whose names match, ignoring case, are copied. Unknown names are
        // ignored, and the result is false only when none match.
        foreach (View v in new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>())
        {
            if (v == null) continue;
            if (!v.IsTemplate) continue;
            if (!nomesAlvo.Contains(v.Name)) continue;
            idsParaCopiar.Add(v.Id);
        }

        if (idsParaCopiar.Count == 0)
            return false;

        // Garante que a pasta de destino existe
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(caminhoRvt) ?? "");

        // Cria documento novo a partir do template default do usuario.
        // Usa NewProjectDocument para ter um doc limpo e nao relacionado
        // ao projeto Revit aberto (importante pra nao misturar elementos).
        Document novoDoc = null;
        // Exceptions before this try, such as from creating the folder, are not caught here and
        // reach the caller.
        try
        {
            var app = doc.Application;
            // Pega o template de projeto default. Se nao houver, desiste.
            var templatePath = app.DefaultProjectTemplate;
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath))
            {
                return false; // sem template, nao da pra criar
            }

            // The new document is separate from doc, so it needs its own transaction. doc is only
            // read by CopyElements.
            novoDoc = app.NewProjectDocument(templatePath);
            if (novoDoc == null) return false;

            // Copia os ViewTemplates para o novo doc.
            using (var t = new Transaction(novoDoc, "ArtemisX — Copiar ViewTemplates"))
            {
                t.Start();

                // Transform.Identity applies no move to the copied elements.
                ElementTransformUtils.CopyElements(
                    doc,
                    idsParaCopiar,
                    novoDoc,
                    Transform.Identity,
                    new CopyPasteOptions());

                t.Commit();
            }

            // Salva no caminho escolhido. Overwrite true pra re-export
            // sem prompt do Revit.
            var saveOpts = new SaveAsOptions
            {
                OverwriteExistingFile = true,
                Compact = true,
            };

            novoDoc.SaveAs(caminhoRvt, saveOpts);
            // Closed after saving; the caller receives only the file, not an open document.
            novoDoc.Close(false);

            return true;
        }
        catch (Exception)
        {
            // On any failure the new document is closed unsaved and false is returned.
            try { novoDoc?.Close(false); } catch { }
            return false;
        }
    }
}
