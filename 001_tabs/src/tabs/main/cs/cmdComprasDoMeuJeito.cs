/*
 * Shared helpers for the add-in: an external-event handler that runs whatever action was assigned
 * to it, two static managers that keep settings as key=value UTF-8 text files under the user's
 * ApplicationData Artemis folder, and a data class for name suggestions. NomenclaturaManager
 * stores each key with a name and an include flag written as "name|1" or "name|0", and copies the
 * old file into backups before each write. ParametrosManager layers per-category settings from its
 * file over built-in defaults. Apart from the files themselves, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.Acesso;

using RevitElement = Autodesk.Revit.DB.Element;

namespace ComprasDoMeuJeito
{
    #region Classe Auxiliar para Eventos Externos
    public class ArtemisRequestHandler : IExternalEventHandler
    {
        /// <summary>
        /// Must be set before the external event is raised; if it is null, Execute does nothing.
        /// </summary>
        public Action<UIApplication> ActionToExecute { get; set; }
        public void Execute(UIApplication app) {
            // Exceptions are caught and shown by message only, so they do not propagate out of
            // Execute.
            try { ActionToExecute?.Invoke(app); }
            catch (Exception ex) { TaskDialog.Show("ArtemisX - Erro", ex.Message); }
        }
        public string GetName() { return "ArtemisX Event Handler"; }
    }
    #endregion

    #region Persistência Nomenclatura
    public class EntradaNomenclatura
    {
        public string Nome { get; set; }
        public bool Incluir { get; set; } = true;
    }
    public static class NomenclaturaManager
    {
        /// <summary>
        /// Creates the folder on every call so callers can write at once; CreateDirectory does
        /// nothing if the folder already exists.
        /// </summary>
        public static string GetConfigPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_Nomenclatura.cfg");
        }

        /// <summary>
        /// Splits a status off the last '|': "Tubo 50mm|0" gives Nome "Tubo 50mm" and Incluir
        /// false. If the text after the pipe is not 0, 1, true or false, or the pipe is absent or
        /// last, the whole value stays the name and Incluir stays true, so earlier pipes may appear
        /// in names.
        /// </summary>
        private static EntradaNomenclatura _ParsearValor(string val)
        {
            bool incluir = true;
            string nome = val;

            int idx = val.LastIndexOf('|');
            if (idx >= 0 && idx < val.Length - 1)
            {
                string bStatus = val.Substring(idx + 1).Trim();
                if (bStatus == "0" || bStatus.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    incluir = false;
                    nome = val.Substring(0, idx).Trim();
                }
                else if (bStatus == "1" || bStatus.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    incluir = true;
                    nome = val.Substring(0, idx).Trim();
                }
            }

            return new EntradaNomenclatura { Nome = nome, Incluir = incluir };
        }

        /// <summary>
        /// Keys compare case-insensitively, so a later line whose key differs only in case
        /// overwrites the earlier one; blank lines and lines without '=' are skipped, and a missing
        /// file yields an empty dictionary.
        /// </summary>
        public static Dictionary<string, EntradaNomenclatura> CarregarComStatus()
        {
            var dict = new Dictionary<string, EntradaNomenclatura>(StringComparer.OrdinalIgnoreCase);
            string path = GetConfigPath();
            if (!File.Exists(path)) return dict;

            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && line.Contains("="))
                {
                    // Splits at the first '=', so the value may itself contain '='.
                    int eqIdx = line.IndexOf('=');
                    string key = line.Substring(0, eqIdx).Trim();
                    string val = line.Substring(eqIdx + 1).Trim();

                    var entrada = _ParsearValor(val);
                    dict[key] = entrada;
                }
            }
            return dict;
        }
        /// <summary>
        /// Before overwriting, the existing .bak is copied to .bak2 and the current file to .bak;
        /// backup failures are swallowed so the save still proceeds. The file is rewritten entirely
        /// from dict, so keys absent from dict are dropped.
        /// </summary>
        public static void SalvarComStatus(Dictionary<string, EntradaNomenclatura> dict)
        {
            string path = GetConfigPath();
            if (File.Exists(path))
            {
                try
                {
                    if (File.Exists(path + ".bak"))
                    {
                        try { File.Copy(path + ".bak", path + ".bak2", true); } catch { }
                    }
                    File.Copy(path, path + ".bak", true);
                }
                catch { }
            }

            var lines = dict.Select(kvp => $"{kvp.Key}={kvp.Value.Nome}|{(kvp.Value.Incluir ? 1 : 0)}");
            File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Name-only view for callers that ignore the include flag.
        /// </summary>
        public static Dictionary<string, string> CarregarDicionario()
        {
            var dictFull = CarregarComStatus();
            return dictFull.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Nome, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the file from the given names while keeping each key's previous Incluir flag;
        /// new keys default to true, and keys not in dict are removed.
        /// </summary>
        public static void SalvarDicionario(Dictionary<string, string> dict)
        {
            var dictFull = CarregarComStatus();
            var newDictFull = new Dictionary<string, EntradaNomenclatura>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in dict)
            {
                bool incluir = true;
                if (dictFull.TryGetValue(kvp.Key, out var entradaAntiga))
                {
                    incluir = entradaAntiga.Incluir;
                }
                newDictFull[kvp.Key] = new EntradaNomenclatura { Nome = kvp.Value, Incluir = incluir };
            }
            SalvarComStatus(newDictFull);
        }
        /// <summary>
        /// Merges an external file into the current entries: imported keys overwrite existing ones
        /// case-insensitively, other keys are kept, and values are parsed as in CarregarComStatus.
        /// </summary>
        public static void ImportarDicionario(string pathExterno)
        {
            var dictInterno = CarregarComStatus();
            var lines = File.ReadAllLines(pathExterno, System.Text.Encoding.UTF8);

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && line.Contains("="))
                {
                    int eqIdx = line.IndexOf('=');
                    string key = line.Substring(0, eqIdx).Trim();
                    string val = line.Substring(eqIdx + 1).Trim();

                    var entrada = _ParsearValor(val);
                    dictInterno[key] = entrada;
                }
            }
            SalvarComStatus(dictInterno);
        }

        public static void ExportarDicionario(string pathDestino)
        {
            // Throws if the config file has never been written, because File.Copy needs an
            // existing source.
            File.Copy(GetConfigPath(), pathDestino, true);
        }
    }

    public static class ParametrosManager
    {
        public static string GetConfigPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_ParametrosCategoria.cfg");
        }

        /// <summary>
        /// Starts from five categories mapped to "Automatico" and overlays file lines, so a file
        /// entry replaces a default and unknown keys are added. Keys use default case-sensitive
        /// comparison, unlike NomenclaturaManager.
        /// </summary>
        public static Dictionary<string, string> Carregar()
        {
            var dict = new Dictionary<string, string>
            {
                { "OST_PipeAccessory", "Automatico" },
                { "OST_PipeFitting", "Automatico" },
                { "OST_GenericModel", "Automatico" },
                { "OST_PlumbingFixtures", "Automatico" },
                { "OST_PipeCurves", "Automatico" }
            };

            string path = GetConfigPath();
            if (!File.Exists(path)) return dict;

            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            foreach (var line in lines)
            {
                if (line.Contains("="))
                {
                    // A split count of 2 keeps any further '=' in the value, e.g. "A=b=c" maps A
                    // to "b=c".
                    var parts = line.Split(new[] { '=' }, 2);
                    dict[parts[0].Trim()] = parts[1].Trim();
                }
            }
            return dict;
        }

        public static void Salvar(Dictionary<string, string> dict)
        {
            // Overwrites the whole file with exactly the given entries and keeps no backup.
            var lines = dict.Select(kvp => kvp.Key + "=" + kvp.Value);
            File.WriteAllLines(GetConfigPath(), lines, System.Text.Encoding.UTF8);
        }
    }
    #endregion

    #region Sugestão de Nome de Mercado
    /// <summary>
    /// One naming proposal: the original key with its family, type, diameter and angle, candidate
    /// names in Sugestoes, and the chosen name in NomeEscolhido.
    /// </summary>
    public class SugestaoNome
    {
        public string ChaveOriginal { get; set; }
        public string FamiliaOriginal { get; set; }
        public string TipoOriginal { get; set; }
        public string Diametro { get; set; }
        public string Angulo { get; set; }

        public List<string> Sugestoes { get; set; } = new List<string>();

        public string NomeEscolhido { get; set; }
    }
    #endregion

}
