using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Carrega no projeto as famílias (.rfa) de [pasta-base]\familias\ e da própria pasta-base
    /// do pacote aplicado, mantendo uma cópia no cache local de famílias.
    /// </summary>
    public static class ImportarFamiliasPacoteAction
    {
        /// <summary>
        /// Executa a importação em lote de todas as .rfa do pacote.
        /// Para cada .rfa: copia primeiro para o cache %APPDATA%\Artemis\Familias\ e chama doc.LoadFamily a partir
        /// da cópia em cache (quando a cópia não existe, usa o original do pacote). Falha individual de uma
        /// família NÃO aborta as demais. Retorna a quantidade de famílias carregadas com sucesso.
        /// </summary>
        public static int Execute(Document docDestino, string pastaPacote)
        {
            if (docDestino == null)
                return 0;

            if (string.IsNullOrEmpty(pastaPacote) || !Directory.Exists(pastaPacote))
                return 0;

            // Fontes: subpasta [pasta-base]\familias\ e a própria pasta-base.
            // SearchOption.TopDirectoryOnly evita subpastas.
            var rfas = new List<string>();
            // The subfolder is listed before the base folder. A file name found in both is
            // processed twice. Each pass overwrites the cache copy and then loads from it.
            string subpastaFamilias = Path.Combine(pastaPacote, "familias");
            if (Directory.Exists(subpastaFamilias))
            {
                // Enumeration errors are swallowed, so an unreadable folder just adds no files.
                try { rfas.AddRange(Directory.GetFiles(subpastaFamilias, "*.rfa", SearchOption.TopDirectoryOnly)); }
                catch { }
            }
            try { rfas.AddRange(Directory.GetFiles(pastaPacote, "*.rfa", SearchOption.TopDirectoryOnly)); }
            catch { }

            if (rfas.Count == 0)
                return 0;

            // Caminho do cache — mesmo cálculo de ImportarFamiliaAction.
            string cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "Familias");
            try { Directory.CreateDirectory(cacheDir); }
            catch (Exception) { /* se não criar, LoadFamily usa o original */ }

            int carregadas = 0;
            foreach (string rfaOrigem in rfas)
            {
                // Skips a file that was removed after it was listed.
                if (!File.Exists(rfaOrigem))
                    continue;

                string nomeArquivo = Path.GetFileName(rfaOrigem);
                string caminhoEmCache = Path.Combine(cacheDir, nomeArquivo);

                try
                {
                    // If this copy fails, an older cached file with the same name may remain. That
                    // older file is what gets loaded below.
                    File.Copy(rfaOrigem, caminhoEmCache, true);
                }
                catch (Exception)
                {
                    /* mantém o que já existia no cache; segue com o que tiver */
                }

                // Usa a cópia em cache quando existe; senão, o original do pacote.
                string fonte = File.Exists(caminhoEmCache) ? caminhoEmCache : rfaOrigem;

                // Transação com try separado por família — falha de uma não aborta o lote.
                try
                {
                    using (Transaction trans = new Transaction(docDestino,
                        "ArtemisX — Importar Familia '" + Path.GetFileNameWithoutExtension(nomeArquivo) + "'"))
                    {
                        trans.Start();

                        Family familiaCarregada;
                        bool sucesso = docDestino.LoadFamily(fonte,
                            new FamilyLoadOptions(),
                            out familiaCarregada);

                        // Only a true return is committed and counted. A false is rolled back, and
                        // the batch continues with the next file.
                        if (sucesso)
                        {
                            trans.Commit();
                            carregadas++;
                        }
                        else
                        {
                            trans.RollBack();
                        }
                    }
                }
                catch (Exception)
                {
                    /* Falha isolada desta família: ignora e continua com as demais. */
                }
            }

            // Counts successful loads only. It can be lower than the number of files found,
            // including zero.
            return carregadas;
        }
    }
}
