using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Aplica preferências temporárias no arquivo de preferências e permite restaurar o backup.
    /// - AplicarTemporariamente(): remove as linhas das chaves temporárias, anexa "Chave=Valor" ao fim do arquivo,
    ///   depois ArtemisConfig.Recarregar()
    /// - Restaurar(): regrava o arquivo original exatamente como estava
    /// </summary>
    public class ConfigTemporaria
    {
        // Caminho fixo no %APPDATA%\Artemis\preferencias.cfg
        private static readonly string PREF_DIR  = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis");
        private static readonly string PREF_PATH = Path.Combine(PREF_DIR, "preferencias.cfg");

        /// <summary>
        /// Restaurar does nothing while this is null.
        /// </summary>
        private List<string>           _backupLinhas;   // null = nada aplicado
        private Dictionary<string, string> _temporario;

        /// <summary>
        /// Cria ConfigTemporaria a partir de um Dictionary&lt;string,string&gt; de chaves→valores.
        /// </summary>
        public ConfigTemporaria(Dictionary<string, string> valoresTemporarios)
        {
            // A null argument becomes an empty set, so applying rewrites the file with no lines
            // removed.
            _temporario = valoresTemporarios ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Aplica os valores temporários:
        /// 1) Guarda o conteúdo atual do arquivo
        /// 2) Descarta as linhas das chaves que serão sobrescritas
        /// 3) Anexa cada chave temporária ao fim
        /// 4) Grava o arquivo e recarrega as preferências
        /// </summary>
        public void AplicarTemporariamente()
        {
            // 1) Backup do conteúdo atual
            _backupLinhas = new List<string>();
            if (File.Exists(PREF_PATH))
            {
                // A missing file gives an empty backup.
                foreach (string linha in File.ReadAllLines(PREF_PATH, Encoding.UTF8))
                    _backupLinhas.Add(linha);
            }

            // 2) Mantém apenas as linhas que não serão sobrescritas
            var chavesExistentes = new HashSet<string>(_temporario.Keys, StringComparer.OrdinalIgnoreCase);
            var novasLinhas = new List<string>();

            foreach (string linha in _backupLinhas)
            {
                int eq = linha.IndexOf('=');
                // eq > 0 keeps lines without '=' or starting with '=' verbatim, so comments and
                // blank lines survive.
                if (eq > 0)
                {
                    // Trimmed and case-insensitive, so " Escala = 50" is dropped when the
                    // temporary key is "escala".
                    string chave = linha.Substring(0, eq).Trim();
                    if (chavesExistentes.Contains(chave))
                        continue;           // já terá o valor temporário escrito abaixo
                }
                novasLinhas.Add(linha);
            }

            // 3) Adiciona linhas temporárias
            foreach (var kv in _temporario)
            {
                // Temporary entries always go after every kept line, in dictionary order, with key
                // and value unmodified.
                novasLinhas.Add(kv.Key + "=" + kv.Value);
            }

            // 4) Grava e recarrega
            Directory.CreateDirectory(PREF_DIR);
            File.WriteAllLines(PREF_PATH, novasLinhas, Encoding.UTF8);
            // Reloads after writing so the in-memory settings match the file.
            Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
        }

        /// <summary>
        /// Restaura o conteúdo original guardado em AplicarTemporariamente().
        /// </summary>
        public void Restaurar()
        {
            if (_backupLinhas == null) return;

            Directory.CreateDirectory(PREF_DIR);
            File.WriteAllLines(PREF_PATH, _backupLinhas, Encoding.UTF8);
            Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
            // Cleared so a second Restaurar call does nothing.
            _backupLinhas = null;
        }
    }
}
