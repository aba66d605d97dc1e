using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    /// <summary>
    /// Configuração de detalhamento importada de um arquivo: um preferencias .cfg (chave=valor), com o
    /// .rvt de modelos de vista ao lado (mesmo nome), ou um pacote .artemis/.zip com o .cfg e o .rvt,
    /// aberto numa pasta temporária que o chamador apaga no fim (TmpDirCleanup).
    /// </summary>
    public class ConfigImportada
    {
        public Dictionary<string, string> Valores { get; set; } = new Dictionary<string, string>();
        public string RvtSidecar { get; set; }
        public string TmpDirCleanup { get; set; }

        public static ConfigImportada Resolver(string caminho)
        {
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return null;
            string ext = Path.GetExtension(caminho).ToLowerInvariant();
            if (ext != ".artemis" && ext != ".zip")
            {
                string rvt = Path.ChangeExtension(caminho, ".rvt");
                return new ConfigImportada { Valores = LerCfg(caminho), RvtSidecar = File.Exists(rvt) ? rvt : null };
            }

            string tmp = Path.Combine(Path.GetTempPath(), "ArtemisConfig_" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(caminho, tmp);
            var arquivos = Directory.GetFiles(tmp, "*", SearchOption.AllDirectories).OrderBy(a => a).ToList();
            string cfg = arquivos.FirstOrDefault(a => a.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase));
            return new ConfigImportada
            {
                Valores = cfg != null ? LerCfg(cfg) : new Dictionary<string, string>(),
                RvtSidecar = arquivos.FirstOrDefault(a => a.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)),
                TmpDirCleanup = tmp
            };
        }

        // Linhas "chave=valor" do preferencias.cfg (comentários "#" e as demais são ignorados, como em ArtemisConfig).
        private static Dictionary<string, string> LerCfg(string arquivo)
        {
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var linha in File.ReadAllLines(arquivo, Encoding.UTF8))
            {
                int eq = linha.IndexOf('=');
                if (eq > 0 && !linha.TrimStart().StartsWith("#")) valores[linha.Substring(0, eq).Trim()] = linha.Substring(eq + 1).Trim();
            }
            return valores;
        }
    }
}
