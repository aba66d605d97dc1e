/*
 * Saves a backup copy of the active project once edits have stopped for a set time. Iniciar hooks
 * DocumentChanged, which stamps the change time and counts pending edits, and Idling, which runs
 * _TickIdle. Once DebounceSegundos have passed since the last edit, _SalvarBackup writes a
 * timestamped .rvt, resets the counter and prunes older copies down to MaxBackups. All state is
 * static and shared across documents, and Parar removes both handlers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProdutividadeArtemis.ModoProtecao
{
    /// <summary>
    /// Backup automatico a cada X segundos ocioso apos mudancas.
    /// Persistente entre comandos enquanto Revit aberto.
    /// </summary>
    public static class ModoProtecaoService
    {
        public static bool Ativo { get; private set; } = false;
        public static int DebounceSegundos { get; set; } = 30; // salvar apos 30s ocioso
        public static int MaxBackups { get; set; } = 10; // guarda apenas N arquivos rotativos
        public static DateTime UltimoSave { get; private set; } = DateTime.MinValue;
        public static int TotalSalvamentos { get; private set; } = 0;
        /// <summary>
        /// Shared by all open documents: an edit in one counts toward a backup of whichever
        /// document is active when the delay runs out.
        /// </summary>
        public static int AlteracoesPendentes { get; private set; } = 0;
        public static string PastaBackup { get; private set; } = "";
        public static string UltimoArquivo { get; private set; } = "";

        private static UIApplication _uiApp = null;
        private static DateTime _ultimaModificacao = DateTime.MinValue;
        /// <summary>
        /// The handlers are kept so that Parar can detach the same delegate instances.
        /// </summary>
        private static EventHandler<DocumentChangedEventArgs> _hChanged = null;
        private static EventHandler<IdlingEventArgs> _hIdling = null;

        public static void Iniciar(UIApplication uiApp)
        {
            // Prevents the handlers from being subscribed twice.
            if (Ativo) return;
            _uiApp = uiApp;
            _hChanged = (sender, args) =>
            {
                _ultimaModificacao = DateTime.Now;
                AlteracoesPendentes++;
            };
            uiApp.Application.DocumentChanged += _hChanged;
            _hIdling = (sender, args) =>
            {
                // Exceptions from a tick are swallowed here, so the Idling handler never lets them
                // out.
                try { _TickIdle(); } catch { }
            };
            uiApp.Idling += _hIdling;
            Ativo = true;
        }

        public static void Parar()
        {
            if (!Ativo) return;
            try { if (_hChanged != null) _uiApp.Application.DocumentChanged -= _hChanged; } catch { }
            try { if (_hIdling != null) _uiApp.Idling -= _hIdling; } catch { }
            _hChanged = null; _hIdling = null;
            Ativo = false;
        }

        /// <summary>
        /// With the default 30 s, an edit at t = 0 s makes a tick at t = 20 s return early, and the
        /// first tick after t = 30 s saves. Family, read-only or missing documents are skipped with
        /// the counter kept, so saving resumes once a project is active.
        /// </summary>
        private static void _TickIdle()
        {
            if (AlteracoesPendentes == 0) return;
            if (_ultimaModificacao == DateTime.MinValue) return;
            if ((DateTime.Now - _ultimaModificacao).TotalSeconds < DebounceSegundos) return;

            Document doc = _uiApp?.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument) return;
            if (doc.IsReadOnly) return;

            _SalvarBackup(doc);
        }

        private static void _SalvarBackup(Document doc)
        {
            try
            {
                string pasta = _PastaDeBackup(doc);
                if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                PastaBackup = pasta;

                string docName = Path.GetFileNameWithoutExtension(doc.Title);
                if (string.IsNullOrWhiteSpace(docName)) docName = "Projeto";
                // The sortable stamp lets _RotacionarBackups order files by name, with newer
                // stamps sorting later.
                string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                string fullPath = Path.Combine(pasta, docName + "__" + stamp + ".rvt");

                SaveAsOptions opts = new SaveAsOptions
                {
                    OverwriteExistingFile = true,
                    MaximumBackups = 1,
                    Compact = false
                };
                // SaveAs levaria o documento ativo para o backup (e os backups seguintes para dentro dele):
                // com o projeto já gravado, salva-o no lugar e copia o arquivo.
                if (File.Exists(doc.PathName)) { doc.Save(); File.Copy(doc.PathName, fullPath, true); }
                else doc.SaveAs(fullPath, opts);
                UltimoArquivo = fullPath;
                UltimoSave = DateTime.Now;
                TotalSalvamentos++;
                // Reached only on success. After a failure the counter stays above zero, so the
                // next idle tick past the delay tries again.
                AlteracoesPendentes = 0; // reset

                _RotacionarBackups(pasta, docName);
            }
            catch
            {
                // falha silenciosa -- modo protecao nao pode interromper o trabalho
            }
        }

        /// <summary>
        /// Sorting names in descending order puts the newest stamps first, so Skip(MaxBackups)
        /// keeps the newest copies. With MaxBackups at 10 and 12 matching files, the two oldest are
        /// deleted.
        /// </summary>
        private static void _RotacionarBackups(string pasta, string baseName)
        {
            try
            {
                List<string> arquivos = Directory.GetFiles(pasta, baseName + "__*.rvt")
                    .OrderByDescending(f => f).ToList();
                if (arquivos.Count <= MaxBackups) return;
                foreach (string extra in arquivos.Skip(MaxBackups))
                {
                    try { File.Delete(extra); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Backups go in a subfolder beside a saved project file. An unsaved project or any error
        /// falls back to a folder under the user's application data.
        /// </summary>
        private static string _PastaDeBackup(Document doc)
        {
            try
            {
                string path = doc.PathName;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    string parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(parent))
                        return Path.Combine(parent, "_Artemis_Backups");
                }
            }
            catch { }
            // fallback
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "ArtemisX", "Backups");
        }

        /// <summary>Lista todos os backups do projeto ativo.</summary>
        public static List<string> ListarBackupsDoDocAtual(UIApplication uiApp)
        {
            try
            {
                Document doc = uiApp?.ActiveUIDocument?.Document;
                if (doc == null) return new List<string>();
                string pasta = _PastaDeBackup(doc);
                if (!Directory.Exists(pasta)) return new List<string>();
                // Uses the same name pattern as rotation, newest first. A missing document, a
                // missing folder or any error gives an empty list.
                string baseName = Path.GetFileNameWithoutExtension(doc.Title);
                return Directory.GetFiles(pasta, baseName + "__*.rvt")
                    .OrderByDescending(f => f).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
