using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Gerencia o fundo (template) dos PDFs gerados pelo Artemis Dados.
    ///
    /// Comportamento:
    /// - Por padrao, usa o FundoPdfPadrao.pdf embarcado na DLL (recurso embebido).
    /// - Se o BIM Manager configurar um CaminhoCustomizado valido em
    ///   %AppData%\Artemis\Artemis_FundoPdf.cfg, esse arquivo passa a ser usado.
    /// - Se o caminho customizado apontar para um arquivo inexistente, cai no padrao
    ///   embarcado (resiliencia: nunca quebra geracao do PDF).
    /// </summary>
    public static class FundoPdfManager
    {
        private const string NOME_RECURSO_EMBARCADO = "FundoPdfPadrao.pdf";

        /// <summary>
        /// Creates the %AppData%\Artemis folder as a side effect, even on read-only calls.
        /// </summary>
        public static string GetConfigPath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_FundoPdf.cfg");
        }

        /// <summary>
        /// The whole file, trimmed, is the path. A missing, blank or unreadable file gives null.
        /// </summary>
        public static string CarregarCaminhoCustomizado()
        {
            var path = GetConfigPath();
            if (!File.Exists(path)) return null;
            try
            {
                var raw = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null or blank deletes the file. A failed delete is ignored, so the old path stays in
        /// use. Write failures propagate to the caller.
        /// </summary>
        public static void SalvarCaminhoCustomizado(string caminho)
        {
            var path = GetConfigPath();
            if (string.IsNullOrWhiteSpace(caminho))
            {
                if (File.Exists(path)) { try { File.Delete(path); } catch { } }
                return;
            }
            File.WriteAllText(path, caminho.Trim(), System.Text.Encoding.UTF8);
        }

        public static void ResetarParaPadrao()
        {
            SalvarCaminhoCustomizado(null);
        }

        public static string DescricaoFundoAtual()
        {
            var caminho = CarregarCaminhoCustomizado();
            if (string.IsNullOrEmpty(caminho))
                return "Padrao (embarcado na DLL)";
            if (!File.Exists(caminho))
                return "Customizado nao encontrado: " + caminho + "  (usando padrao)";
            return "Customizado: " + Path.GetFileName(caminho);
        }

        public static bool TemCustomizadoValido()
        {
            var caminho = CarregarCaminhoCustomizado();
            return !string.IsNullOrEmpty(caminho) && File.Exists(caminho);
        }

        /// <summary>
        /// Abre o stream do fundo a ser usado pelo gerador.
        /// Tenta custom → fallback embarcado.
        /// </summary>
        public static Stream AbrirFundoStream()
        {
            // The caller owns the returned stream and must dispose it.
            var custom = CarregarCaminhoCustomizado();
            if (!string.IsNullOrEmpty(custom) && File.Exists(custom))
            {
                // An existing file that cannot be opened falls back to the embedded one.
                try { return File.OpenRead(custom); }
                catch { /* fallback */ }
            }

            // Cai no recurso embarcado, localizado pelo final do nome.
            var asm = Assembly.GetExecutingAssembly();
            var resources = asm.GetManifestResourceNames();
            // Matched by suffix because manifest names carry a namespace and folder prefix. If
            // several names match, the first in GetManifestResourceNames order is used.
            string alvo = resources.FirstOrDefault(n =>
                n.EndsWith(NOME_RECURSO_EMBARCADO, StringComparison.OrdinalIgnoreCase));
            // This is the only case that throws. The message lists the names actually embedded.
            if (alvo == null)
                throw new InvalidOperationException(
                    "Fundo PDF padrao nao foi encontrado embarcado na DLL.\n\n" +
                    "Recursos disponiveis no assembly:\n  - " +
                    (resources.Length == 0 ? "(nenhum)" : string.Join("\n  - ", resources)));

            var stream = asm.GetManifestResourceStream(alvo);
            if (stream == null)
                throw new InvalidOperationException("Nao foi possivel abrir o stream do recurso '" + alvo + "'.");
            return stream;
        }
    }
}
