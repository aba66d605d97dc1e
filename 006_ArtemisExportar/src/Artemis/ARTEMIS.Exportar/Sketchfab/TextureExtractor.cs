using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Extrai o caminho do arquivo físico da textura difusa de um Material
    /// do Revit, navegando a estrutura de Asset aninhada.
    ///
    /// Hierarquia típica:
    ///   Material.AppearanceAssetId → AppearanceAssetElement
    ///     .GetRenderingAsset() → Asset raiz (geralmente SchemaType="GenericMaterial")
    ///       Os leaves (Bitmap, Tint, etc.) ficam em sub-assets ligados via
    ///       GetSingleConnectedAsset()
    ///         Sub-asset "UnifiedBitmap" → contém unifiedbitmap_Bitmap (path real)
    ///
    /// Estratégia de descoberta (de mais imediato pra mais profundo):
    ///   1. Busca direta `asset.FindByName("unifiedbitmap_Bitmap")` — funciona quando
    ///      o asset inspecionado já contém o leaf Bitmap.
    ///   2. Percorrer cada Property da raiz: se for Asset OU tiver sub-asset
    ///      conectado → chamar GetSingleConnectedAsset() e inspecionar o
    ///      sub-asset resultante. Recursivamente até profundidade limite.
    ///   3. Em cada Asset visitado, reavaliar tentativa 1.
    ///
    /// Resolução de caminho:
    ///   O bitmap path pode ser tanto caminho absoluto (user textures) quanto
    ///   nome genérico de arquivo (material library do Revit).
    ///   Se for relativo: tenta achar em %CommonProgramFiles%\Autodesk Shared\Materials\
    ///   (buscando recursivamente, ~6 níveis) antes de retornar null.
    ///
    /// Cache estático por id do Material — a resolução completa envolve descer
    /// pela árvore de Asset (cara).
    ///
    /// Falhas silenciosas: SDK pode lançar exceção em qualquer leitura. O
    /// resultado em qualquer caso é null (sem textura); o caller decide o
    /// fallback.
    /// </summary>
    public static class TextureExtractor
    {
        /// <summary>Limpa o cache de extracção. Útil pra testes ou múltiplas exportações.</summary>
        public static void LimparCache()
        {
            // Leaves _docDoCache set; the next call for another document clears the cache anyway.
            _cachePorMaterialId.Clear();
        }

        /// <summary>
        /// Obtém o caminho absoluto da textura difusa do material.
        ///
        /// Retorna null quando:
        ///   - doc ou mat é null
        ///   - material não tem AppearanceAsset (sem aparência)
        ///   - nenhum asset da árvore tem Bitmap
        ///   - o caminho do bitmap não existe no disco mesmo depois da busca na
        ///     material library
        /// </summary>
        public static string CaminhoTexturaDifusa(Document doc, Material mat)
        {
            if (doc == null || mat == null) return null;

            // Material ids are only unique within one document, so the cache is emptied when the
            // document changes or the cached one is no longer valid.
            if (_docDoCache == null || !_docDoCache.IsValidObject || !_docDoCache.Equals(doc))
            {
                _cachePorMaterialId.Clear();
                _docDoCache = doc;
            }

            long matId = ElementIdCompat.ValorId(mat.Id);
            // A cached empty string comes back as null, the same as a fresh miss.
            if (_cachePorMaterialId.TryGetValue(matId, out string cached))
                return string.IsNullOrEmpty(cached) ? null : cached;

            // Sentinel "" = "verificado, sem textura" — evita re-scan em cada consulta
            string resultado = null;

            try
            {
                ElementId appId = mat.AppearanceAssetId;
                if (appId != null && appId != ElementId.InvalidElementId)
                {
                    Element appEl = doc.GetElement(appId);
                    var assetEl = appEl as AppearanceAssetElement;
                    Asset asset = null;
                    try { asset = assetEl?.GetRenderingAsset(); }
                    catch { /* asset corrompido — skip */ }

                    if (asset != null)
                    {
                        string bitmapRaw = _ProcurarBitmapEmAsset(asset, 0);
                        // A null bitmap value resolves to null.
                        resultado = _ResolverCaminhoExistente(bitmapRaw);
                    }
                }
            }
            catch { /* leitura do asset pode lançar — segue sem textura */ }

            // Misses are cached too, so a texture file that appears later is not found until
            // LimparCache or a document change.
            _cachePorMaterialId[matId] = resultado ?? "";
            return resultado;
        }

        // ──────────────────────────────────────────────
        // Percorrimento da árvore de Asset
        // ──────────────────────────────────────────────

        // Profundidade máxima do percorrimento da árvore de sub-assets.
        private const int _PROFUNDIDADE_MAX_BUSCA = 5;

        private static string _ProcurarBitmapEmAsset(Asset asset, int profundidade)
        {
            // The root is depth 0, so at most six levels (0 to 5) are inspected.
            if (asset == null || profundidade > _PROFUNDIDADE_MAX_BUSCA) return null;

            // 1. Busca direta por nome — funciona quando o asset que
            //    contém o leaf Bitmap está sendo inspecionado.
            try
            {
                AssetPropertyString bitmapProp =
                    asset.FindByName("unifiedbitmap_Bitmap")
                        as AssetPropertyString;
                // An empty bitmap value counts as not found, and the search goes on into
                // sub-assets.
                if (bitmapProp != null && !string.IsNullOrEmpty(bitmapProp.Value))
                    return bitmapProp.Value;
            }
            catch { /* nome não existe — continue descendo */ }

            // 2. Itera propriedades: sub-Assets diretos e sub-assets ligados via
            //    GetSingleConnectedAsset.
            int size = 0;
            // If Size cannot be read, the properties cannot be walked, so this branch gives up.
            try { size = asset.Size; }
            catch { return null; }

            for (int i = 0; i < size; i++)
            {
                AssetProperty prop = null;
                try { prop = asset[i]; }
                catch { continue; }
                if (prop == null) continue;

                // 2a. Detecta se a propriedade é o próprio Asset
                Asset directSubAsset = prop as Asset;
                // Depth-first: the first bitmap found in any branch is returned, and the remaining
                // properties are not inspected.
                if (directSubAsset != null)
                {
                    string found = _ProcurarBitmapEmAsset(directSubAsset, profundidade + 1);
                    if (found != null) return found;
                }

                // 2b. Sub-asset conectado via GetSingleConnectedAsset
                try
                {
                    Asset connected = prop.GetSingleConnectedAsset();
                    if (connected != null)
                    {
                        string found = _ProcurarBitmapEmAsset(connected, profundidade + 1);
                        if (found != null) return found;
                    }
                }
                catch { /* prop não está conectado — normal */ }
            }

            return null;
        }

        // ──────────────────────────────────────────────
        // Resolução de caminho (absoluto ou nome genérico da material library)
        // ──────────────────────────────────────────────

        /// <summary>
        /// O valor do bitmap pode guardar múltiplos caminhos separados por "|".
        /// Quando existe caminho absoluto, retorna o primeiro que existe no disco.
        /// Se só temos nomes genéricos, tentamos resolver pela pasta da
        /// Autodesk Shared Materials. Valores puramente numéricos são ignorados.
        /// </summary>
        private static string _ResolverCaminhoExistente(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;

            // For example, with '123|wood.png', '123' is skipped as numeric in both passes. Then
            // wood.png is tried as a path and, failing that, in the library.
            var candidatos = raw.Split('|');

            // 1. Caminho absoluto com File.Exists (caso típico de user textures)
            foreach (var c in candidatos)
            {
                string trimmed = (c ?? "").Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                if (long.TryParse(trimmed, out _)) continue;  // ignora numéricos puros
                // A relative name is checked against the process's current directory here, before
                // the library search.
                if (File.Exists(trimmed)) return trimmed;
            }

            // 2. Nomes genéricos → busca na material library do Revit
            foreach (var c in candidatos)
            {
                string trimmed = (c ?? "").Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                if (long.TryParse(trimmed, out _)) continue;

                string resolved = _TentarResolverNaBiblioteca(trimmed);
                if (resolved != null) return resolved;
            }

            return null;
        }

        /// <summary>
        /// Procura o fileName na material library do Revit
        /// (&lt;CommonProgramFiles&gt;\Autodesk Shared\Materials).
        /// Usamos busca recursiva limitada com profundidade máxima de 6 níveis pra
        /// não travar em pastas com caches grandes.
        /// </summary>
        private static string _TentarResolverNaBiblioteca(string nomeArquivo)
        {
            try
            {
                // Rooted names are never searched in the library; only their existence decides.
                if (Path.IsPathRooted(nomeArquivo))
                {
                    return System.IO.File.Exists(nomeArquivo) ? nomeArquivo : null;
                }

                // Possíveis raízes da library Revit
                string[] raizes = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)
                        + @"\Autodesk Shared\Materials",
                    @"C:\Program Files\Common Files\Autodesk Shared\Materials",
                };

                // The environment-based root is tried before the fixed path, and the first root
                // with a match wins.
                foreach (var raiz in raizes)
                {
                    if (!Directory.Exists(raiz)) continue;
                    string found = _BuscaRecursiva(raiz, nomeArquivo, 6);
                    if (found != null) return found;
                }
            }
            catch { /* IO failure — skip silencioso */ }
            return null;
        }

        private static string _BuscaRecursiva(string dir, string fileName, int profundidadeMax)
        {
            // Called with 6 and counting down to 0 inclusive, so the start folder plus six
            // sublevels are searched.
            if (profundidadeMax < 0) return null;
            // An unreadable folder ends the search in that branch only; the caller still visits
            // its siblings.
            try
            {
                // Tenta na pasta atual
                string[] matches = Directory.GetFiles(dir, fileName);
                // GetFiles treats the name as a search pattern, so '*' or '?' in it match other
                // files. The first match is returned.
                foreach (var m in matches) return m;

                // Desce para subpastas
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    string found = _BuscaRecursiva(sub, fileName, profundidadeMax - 1);
                    if (found != null) return found;
                }
            }
            catch { /* access denied, etc — skip silencioso */ }
            return null;
        }

        // ──────────────────────────────────────────────
        // Cache estático (escopo: processo Revit, persistente entre exports)
        // ──────────────────────────────────────────────

        private static readonly Dictionary<long, string> _cachePorMaterialId = new Dictionary<long, string>();

        // Documento a que as entradas do cache pertencem
        private static Document _docDoCache;
    }
}
