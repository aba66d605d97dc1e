using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Copia APENAS os ViewTemplates indicados de um .rvt de origem para o documento alvo.
    /// Templates que já existem no alvo com o mesmo nome não são copiados.
    /// </summary>
    /// <example>nomesTemplates = ["INF — Planta Baixa", "DGV — Cortes"]</example>
    public static class ImportarTemplatesAction
    {
        /// <summary>
        /// Roda no contexto de API externa do Revit.
        ///     Retorna a quantidade de templates copiados para o doc,
        ///     desconsiderando os que já existiam por nome do lado do alvo.
        /// </summary>
        public static int Execute(
            Document docDestino,
            string caminhoRvtOrigem,
            IEnumerable<string> nomesTemplates)
        {
            if (docDestino == null)
                return 0;

            if (string.IsNullOrEmpty(caminhoRvtOrigem) || !File.Exists(caminhoRvtOrigem))
                return 0;

            // A null list is treated as empty, and blank names are dropped. Names differing only
            // in case collapse to one: ["A", "a", " "] yields 1.
            var unicos = new HashSet<string>(
                (nomesTemplates ?? Enumerable.Empty<string>())
                                .Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);
            if (unicos.Count == 0)
                return 0;

            // Já existe algum template atendendo ao nome desejado? Ou seja, idempotência
            // por nome (casing-insensitive). Nomes iguais aos de docDestino são "já feitos".
            var nomesJaNoDestino = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            var viewCollectorDest = new FilteredElementCollector(docDestino)
                .OfClass(typeof(View));
            foreach (var v in viewCollectorDest.Cast<View>())
            {
                if (v != null && v.IsTemplate && !string.IsNullOrEmpty(v.Name))
                    nomesJaNoDestino.Add(v.Name);
            }

            var aImportar = new HashSet<string>(unicos, StringComparer.OrdinalIgnoreCase);
            // If every requested name already exists as a template in the target, the source file
            // is never opened.
            aImportar.ExceptWith(nomesJaNoDestino);
            if (aImportar.Count == 0)
                return 0;

            Document docOrigem = null;
            try
            {
                var app = docDestino.Application;
                // Keeps any central-model link instead of detaching. Also allows opening a local
                // file created by another user.
                var abrir = new OpenOptions()
                {
                    DetachFromCentralOption = DetachFromCentralOption.DoNotDetach,
                    AllowOpeningLocalByWrongUser = true,
                };
                var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(caminhoRvtOrigem);
                docOrigem = app.OpenDocumentFile(modelPath, abrir);
                if (docOrigem == null)
                    return 0;

                var viewCollector = new FilteredElementCollector(docOrigem)
                    .OfClass(typeof(View));
                var candidatos = new List<ElementId>();
                foreach (var v in viewCollector.Cast<View>())
                {
                    // Contains uses aImportar's ignore-case comparer, so a source template's name
                    // may differ in case from the requested name.
                    if (v != null && v.IsTemplate && aImportar.Contains(v.Name))
                        candidatos.Add(v.Id);
                }

                if (candidatos.Count == 0)
                    return 0;

                using (var trans = new Transaction(docDestino,
                    "ArtemisX — Importar ViewTemplates"))
                {
                    trans.Start();
                    ElementTransformUtils.CopyElements(
                        docOrigem, candidatos,
                        docDestino, Transform.Identity,
                        new CopyPasteOptions());
                    trans.Commit();
                }

                // Returns the number of ids passed to CopyElements, not a count of elements
                // checked in the target.
                return candidatos.Count;
            }
            catch (Exception)
            {
                // Any failure returns 0. A transaction disposed without Commit rolls back, so
                // nothing partial stays in the target.
                return 0;
            }
            finally
            {
                // Runs on every exit, including the early returns. The source is closed without
                // saving, and a close error is ignored so it cannot replace the return value.
                try { if (docOrigem != null) docOrigem.Close(false); }
                catch { }
            }
        }
    }
}
