/*
 * Keeps an advanced-conditions configuration as indented UTF-8 JSON in an "Artemis" folder under
 * the user's application data, and also exports it to and imports it from arbitrary paths.
 * Carregar never throws: a missing file, an unreadable file or a root of the wrong type all yield
 * a freshly built tutorial configuration with three categories and three example conditions.
 * Salvar keeps up to two backups before overwriting, while Importar reports problems as
 * exceptions. Both read paths replace null Categorias or Condicoes with empty lists, so callers
 * can iterate them without null checks. Every read and write goes through the same serializer
 * factory, so exported and saved files share one format.
 */
namespace ListaMateriaisCore.CondicoesAvancadas
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    // Persistencia de ConfiguracaoAvancada em JSON.
    // Arquivo: %AppData%\Artemis\Artemis_CondicoesAvancadas.json
    // Backup:  %AppData%\Artemis\Artemis_CondicoesAvancadas.json.bak
    public static class CondicoesPersistenciaManager
    {
        private const string NOME_ARQUIVO = "Artemis_CondicoesAvancadas.json";

        public static string GetConfigPath()
        {
            // The folder is created on every path lookup, including from Carregar and Resetar, and
            // CreateDirectory does nothing if it already exists.
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, NOME_ARQUIVO);
        }

        public static ConfiguracaoAvancada Carregar()
        {
            string path = GetConfigPath();
            // The tutorial configuration is only returned here, not written, so the file first
            // appears when Salvar is called.
            if (!File.Exists(path)) return CriarConfiguracaoTutorial();

            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var ds = NovoSerializer();
                    // The "as" cast turns a JSON root of another type into null, which is treated
                    // like a missing file.
                    var cfg = ds.ReadObject(stream) as ConfiguracaoAvancada;
                    if (cfg == null) return CriarConfiguracaoTutorial();
                    if (cfg.Categorias == null) cfg.Categorias = new List<Categoria>();
                    if (cfg.Condicoes == null)  cfg.Condicoes  = new List<Condicao>();
                    return cfg;
                }
            }
            catch
            {
                // Any read failure, such as malformed JSON or a locked file, lands here. The
                // broken file stays on disk until the next Salvar moves it to .bak and overwrites
                // it.
                return CriarConfiguracaoTutorial();
            }
        }

        public static void Salvar(ConfiguracaoAvancada cfg)
        {
            // A null configuration is ignored and the existing file and backups stay untouched.
            if (cfg == null) return;
            string path = GetConfigPath();

            if (File.Exists(path))
            {
                try
                {
                    // The order keeps two generations: the old .bak moves to .bak2 first, then the
                    // current file becomes .bak. After saves A, B and C, the file holds C, .bak
                    // holds B and .bak2 holds A. Backup failures are swallowed so they never block
                    // the write.
                    if (File.Exists(path + ".bak"))
                        try { File.Copy(path + ".bak", path + ".bak2", true); } catch { }
                    File.Copy(path, path + ".bak", true);
                }
                catch { }
            }

            // Runs even if the backups failed; exceptions from the write itself reach the caller.
            EscreverJsonIndentado(cfg, path);
        }

        public static void Exportar(ConfiguracaoAvancada cfg, string path)
        {
            if (cfg == null) return;
            // Unlike Salvar, no backup is made, and an existing file at the target path is
            // overwritten.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Caminho de exportacao vazio.", nameof(path));
            EscreverJsonIndentado(cfg, path);
        }

        public static ConfiguracaoAvancada Importar(string path)
        {
            // A blank path is reported as FileNotFoundException too, not ArgumentException.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Arquivo de importacao nao encontrado.", path);

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var ds = NovoSerializer();
                var cfg = ds.ReadObject(stream) as ConfiguracaoAvancada;
                // Only a wrong root type is converted here; deserialization errors from ReadObject
                // on malformed JSON propagate unchanged.
                if (cfg == null) throw new InvalidDataException("Arquivo nao contem ConfiguracaoAvancada valida.");
                if (cfg.Categorias == null) cfg.Categorias = new List<Categoria>();
                if (cfg.Condicoes == null)  cfg.Condicoes  = new List<Condicao>();
                return cfg;
            }
        }

        public static void Resetar()
        {
            string path = GetConfigPath();
            if (File.Exists(path))
            {
                // A failed delete is swallowed, so the old file may remain; after a successful
                // delete, Carregar returns the tutorial configuration again.
                try { File.Delete(path); } catch { }
            }
        }

        private static DataContractJsonSerializer NovoSerializer()
        {
            // Simple dictionary format writes dictionaries as JSON objects keyed by property name
            // instead of arrays of Key/Value pairs; reading and writing must agree on this, hence
            // the shared factory.
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            return new DataContractJsonSerializer(typeof(ConfiguracaoAvancada), settings);
        }

        private static void EscreverJsonIndentado(ConfiguracaoAvancada cfg, string path)
        {
            string pasta = Path.GetDirectoryName(path);
            // For a bare file name GetDirectoryName returns an empty string, and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);

            var ds = NovoSerializer();
            // UTF8 sem BOM
            var utf8NoBom = new UTF8Encoding(false);

            // FileMode.Create truncates an existing file. Because ownsStream is true, disposing
            // the writer also closes the stream.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, utf8NoBom, /*ownsStream*/ true, /*indent*/ true, /*indentChars*/ "  "))
            {
                ds.WriteObject(writer, cfg);
                writer.Flush();
            }
        }

        private static ConfiguracaoAvancada CriarConfiguracaoTutorial()
        {
            // Built in memory only, with SchemaVersion 1 and the dictionary fallback switched on.
            var cfg = new ConfiguracaoAvancada { SchemaVersion = 1, UsarFallbackDicionario = true };

            // Categories get ordem 0, 1 and 2. Only Material is mandatory and receives the
            // dictionary fallback.
            var catMaterial = CondicoesFactory.NovaCategoria("Material", ordem: 0);
            catMaterial.RecebeFallbackDicionario = true;
            catMaterial.Separador = " ";
            catMaterial.Obrigatoria = true;

            var catTipoPeca = CondicoesFactory.NovaCategoria("TipoPeca", ordem: 1);
            catTipoPeca.Separador = " ";

            var catDiametro = CondicoesFactory.NovaCategoria("Diametro", ordem: 2);
            catDiametro.Separador = "";

            cfg.Categorias.Add(catMaterial);
            cfg.Categorias.Add(catTipoPeca);
            cfg.Categorias.Add(catDiametro);

            // Exemplo 1: PVC marrom esgoto
            var cNomePvc = CondicoesFactory.NovaCondicaoVazia(catMaterial.Id);
            cNomePvc.Nome = "PVC marrom (esgoto)";
            cNomePvc.Prioridade = 100;
            cNomePvc.ValorAtribuido = "PVC Marrom";
            cNomePvc.Raiz.Composicao = TipoComposicao.E;
            // Both rules hang under a root with composition E and match text with Contem on
            // material name and system name.
            cNomePvc.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeMaterial, OperadorRegra.Contem, "pvc"));
            cNomePvc.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeSistema, OperadorRegra.Contem, "esgoto"));
            cfg.Condicoes.Add(cNomePvc);

            // Exemplo 2: tipo de peca joelho 90 por familia
            var cTipoJoelho = CondicoesFactory.NovaCondicaoVazia(catTipoPeca.Id);
            cTipoJoelho.Nome = "Joelho 90";
            cTipoJoelho.Prioridade = 50;
            cTipoJoelho.ValorAtribuido = "Joelho 90";
            // Unlike the first example, this root uses OU over family name and type name.
            cTipoJoelho.Raiz.Composicao = TipoComposicao.OU;
            cTipoJoelho.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeFamilia, OperadorRegra.Contem, "joelho 90"));
            cTipoJoelho.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeTipo,   OperadorRegra.Contem, "joelho 90"));
            cfg.Condicoes.Add(cTipoJoelho);

            // Exemplo 3: numero DN>=100
            var cDn100 = CondicoesFactory.NovaCondicaoVazia(catDiametro.Id);
            cDn100.Nome = "Diametro grande (>= 100mm)";
            cDn100.Prioridade = 10;
            cDn100.ValorAtribuido = "DN100+";
            cDn100.Raiz.Composicao = TipoComposicao.E;
            // The numeric threshold goes into ValorNum1 (99.9) and ValorTexto is explicitly
            // cleared, so this rule carries only a number for the Maior comparison on Diametro.
            var regraDn = CondicoesFactory.NovaRegra(CampoRegra.Diametro, OperadorRegra.Maior, null);
            regraDn.ValorTexto = null;
            regraDn.ValorNum1 = 99.9;
            cDn100.Raiz.Filhos.Add(regraDn);
            cfg.Condicoes.Add(cDn100);

            return cfg;
        }
    }
}
