/*
 * Keeps the user's support-center progress (onboarding state, last seen version and tutorial,
 * finished tutorials and tours, votes and achievements) as flat key=value lines in a UTF-8 file
 * under the roaming AppData folder. Every public member goes through _Get or _Set, which load the
 * whole file into the shared _dados dictionary on first use; each _Set writes the complete
 * dictionary back at once. Keys are a prefix plus an id, and booleans are stored as the text
 * "true" or "false".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Artemis.FrontEnd.Suporte.Persistencia
{
    /// <summary>
    /// Persiste progresso do usuário em
    /// %AppData%\Artemis\suporte_progresso.cfg (formato INI).
    /// </summary>
    public static class ProgressoUsuario
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// In-memory copy of the file; null until the first access.
        /// </summary>
        private static Dictionary<string, string> _dados;
        /// <summary>
        /// Set when the last read threw. While it is set, _Salvar writes nothing and the next
        /// access reads the file again.
        /// </summary>
        private static bool _leituraFalhou;
        private static string _Path => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "suporte_progresso.cfg");

        // ── Onboarding ──────────────────────────────────────────────

        public static bool OnboardingVisto
        {
            get => _GetBool("onboarding_visto", false);
            set => _Set("onboarding_visto", value ? "true" : "false");
        }

        public static string UltimaVersaoVista
        {
            get => _Get("ultima_versao_vista", "");
            set => _Set("ultima_versao_vista", value);
        }

        public static string UltimoTutorialAberto
        {
            get => _Get("ultimo_tutorial", "");
            set => _Set("ultimo_tutorial", value);
        }

        // ── Tutoriais concluídos ───────────────────────────────────

        public static bool TutorialConcluido(string id)
            => _GetBool("tutorial_concluido_" + id, false);

        public static void MarcarTutorialConcluido(string id)
            => _Set("tutorial_concluido_" + id, "true");

        public static int TotalConcluidos()
        {
            _CarregarSeNecessario();
            // Counts only keys whose value is exactly "true"; a value edited by hand to "True" or
            // "1" is not counted.
            return _dados.Keys.Count(k =>
                k.StartsWith("tutorial_concluido_") && _dados[k] == "true");
        }

        // ── Tours concluídos ────────────────────────────────────────

        public static bool TourFeito(string id) => _GetBool("tour_feito_" + id, false);
        public static void MarcarTourFeito(string id) => _Set("tour_feito_" + id, "true");

        // ── Helpful votes ───────────────────────────────────────────

        public static int VotoTutorial(string id) => _GetInt("voto_tutorial_" + id, 0);
        /// <summary>
        /// Votes are stored as plain integers, and a stored value that does not parse reads back as
        /// 0.
        /// </summary>
        public static void VotarTutorial(string id, int voto) => _Set("voto_tutorial_" + id, voto.ToString());

        public static int VotoFAQ(string id) => _GetInt("voto_faq_" + id, 0);
        public static void VotarFAQ(string id, int voto) => _Set("voto_faq_" + id, voto.ToString());

        // ── Conquistas (manuais) ────────────────────────────────────

        public static bool ConquistaDesbloqueada(string id) => _GetBool("conquista_" + id, false);
        /// <summary>
        /// Skips the write when the achievement is already unlocked, sparing a rewrite of the file.
        /// </summary>
        public static void DesbloquearConquista(string id) { if (!ConquistaDesbloqueada(id)) _Set("conquista_" + id, "true"); }

        // ── I/O ─────────────────────────────────────────────────────

        private static void _CarregarSeNecessario()
        {
            lock (_lock)
            {
                // Reads only on first use or after a failed read.
                if (_dados != null && !_leituraFalhou) return;
                // Values set while the previous read had failed are kept and laid over the freshly
                // read data in finally, so they are not lost.
                var pendentes = _dados;
                _dados = new Dictionary<string, string>();
                _leituraFalhou = false;
                try
                {
                    // No file yet: start empty; the finally block still restores any pending
                    // values.
                    if (!File.Exists(_Path)) return;
                    foreach (var linha in File.ReadAllLines(_Path, Encoding.UTF8))
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;
                        if (linha.StartsWith("#")) continue;
                        var pos = linha.IndexOf('=');
                        // Lines without '=', or starting with it, are ignored. Text after the
                        // first '=' is the value, so "a=b=c" stores "b=c" under "a".
                        if (pos <= 0) continue;
                        var k = linha.Substring(0, pos).Trim();
                        var v = linha.Substring(pos + 1).Trim();
                        // A duplicate key keeps the value from its last line.
                        _dados[k] = v;
                    }
                }
                catch { /* usa defaults por ora; nova leitura na próxima chamada */ _leituraFalhou = true; }
                finally
                {
                    if (pendentes != null)
                        foreach (var kv in pendentes) _dados[kv.Key] = kv.Value;
                }
            }
        }

        private static void _Salvar()
        {
            // Refuses to write after a failed read, so an existing file that could not be read is
            // not replaced with defaults.
            if (_leituraFalhou) return;
            try
            {
                var dir = Path.GetDirectoryName(_Path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The whole file is rewritten with two header comments, which the loader skips
                // because they start with '#'.
                var linhas = new List<string>
                {
                    "# Progresso do usuario na Central de Suporte ArtemisX",
                    "# Gerado automaticamente — nao editar manualmente",
                };
                foreach (var kv in _dados)
                    linhas.Add(kv.Key + "=" + kv.Value);
                // Write errors are swallowed; the change stays in memory and reaches disk with the
                // next successful save.
                File.WriteAllLines(_Path, linhas, Encoding.UTF8);
            }
            catch { }
        }

        private static string _Get(string chave, string padrao)
        {
            _CarregarSeNecessario();
            return _dados.TryGetValue(chave, out var v) ? v : padrao;
        }

        private static bool _GetBool(string chave, bool padrao)
            => _Get(chave, padrao ? "true" : "false") == "true";

        private static int _GetInt(string chave, int padrao)
            => int.TryParse(_Get(chave, padrao.ToString()), out var n) ? n : padrao;

        private static void _Set(string chave, string valor)
        {
            _CarregarSeNecessario();
            // The lock spans both the update and the save, so each save writes a consistent
            // dictionary.
            lock (_lock) { _dados[chave] = valor; _Salvar(); }
        }
    }
}
