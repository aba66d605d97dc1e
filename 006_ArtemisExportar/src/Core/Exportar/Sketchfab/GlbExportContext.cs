using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Material = Autodesk.Revit.DB.Material;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Context para o <see cref="CustomExporter"/> que captura a tesselação do modelo Revit
    /// e acumula em buckets de material. Cada bucket vira uma primitiva na mesh GLB e
    /// herda cor + metallic do material Revit, dos overrides da vista ou dos overrides de vínculo.
    /// </summary>
    public class GlbExportContext : IExportContext
    {
        private readonly Document _doc;
        private readonly View3D _vista;
        private readonly Action<string> _onLog;
        private readonly bool _incluirVinculos;
        private readonly Stack<Transform> _txStack = new Stack<Transform>();

        private byte _curR = 180, _curG = 180, _curB = 180, _curA = 255;
        private float _curMetallic = 0f;       // 0..1
        private float _curRoughness = 0.8f;    // 0..1
        private string _curTexturaCaminho;     // null = sem textura
        public double VolumeMinElementoM3 { get; set; } = 0.0;
        private Element _elementoAtual;
        private long _curElementoId = -1;       // ElementId do elemento atual (-1 = desconhecido)
        private long _curMaterialId = -1;
        private bool _corTravadaPorElemento;

        // Suporte a vínculos: guarda link atual + overrides correspondentes.
        private long _linkInstanceIdAtual = -1;
        private Document _linkDocAtual;
        private byte[] _linkCorGeralAtual;
        // Set true em OnMaterial quando o material do polymesh é de um vínculo
        // marcado como invisível. OnPolymesh checa e descarta a geometria
        // até o próximo material.
        private bool _skipProximoPolymesh = false;

        internal Dictionary<int, GlbMeshBuilder> Meshes = new Dictionary<int, GlbMeshBuilder>();

        public GlbExportContext(Document doc, View3D vista, Action<string> onLog, bool incluirVinculos = false)
        {
            _doc = doc;
            _vista = vista;
            _onLog = onLog ?? (_ => { });
            _incluirVinculos = incluirVinculos;
            _txStack.Push(Transform.Identity);
        }

        // ---- IExportContext -----------------------------------------------

        public bool Start() => true;
        public void Finish() { }
        public bool IsCanceled() => false;

        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            _curElementoId = elementId != null ? elementId.ValorId() : -1;

            // Se estamos dentro de um vínculo aprovado, o doc da geometria é do
            // link, NÃO do host. Resolver via _doc retornaria null e quebraria o
            // override por categoria.
            if (_linkInstanceIdAtual != -1 && _linkDocAtual != null)
            {
                _elementoAtual = _linkDocAtual.GetElement(elementId);
                if (_FiltroVolumePulaElemento(_elementoAtual)) return RenderNodeAction.Skip;
                if (_PulaPorCategoria(_elementoAtual)) return RenderNodeAction.Skip;
                if (_elementoAtual?.Category != null)
                {
                    byte[] corCat = LinkOverrideStore.GetCorCategoria(
                        _linkInstanceIdAtual, _elementoAtual.Category.Name);
                    if (corCat != null)
                    {
                        _curR = corCat[0]; _curG = corCat[1]; _curB = corCat[2]; _curA = 255;
                        _corTravadaPorElemento = true;
                        return RenderNodeAction.Proceed;
                    }
                }
                _corTravadaPorElemento = false;
                return RenderNodeAction.Proceed;
            }

            _elementoAtual = _doc.GetElement(elementId);
            if (_FiltroVolumePulaElemento(_elementoAtual)) return RenderNodeAction.Skip;
            if (_PulaPorCategoria(_elementoAtual)) return RenderNodeAction.Skip;
            _corTravadaPorElemento = _ResolverCorElemento(_elementoAtual);
            return RenderNodeAction.Proceed;
        }

        // Volume da bounding box convertido de pés cúbicos para metros cúbicos.
        private bool _FiltroVolumePulaElemento(Element e)
        {
            if (VolumeMinElementoM3 <= 0) return false;
            if (e == null) return false;
            try
            {
                BoundingBoxXYZ bb = null;
                try { bb = e.get_BoundingBox(_vista); } catch { }
                if (bb == null) bb = e.get_BoundingBox(null);
                if (bb == null) return false;
                double larguraM = (bb.Max.X - bb.Min.X);
                double profM = (bb.Max.Y - bb.Min.Y);
                double alturaM = (bb.Max.Z - bb.Min.Z);
                if (larguraM <= 0 || profM <= 0 || alturaM <= 0) return false;
                double volumeM3 = larguraM * profM * alturaM * 0.02831685;
                return volumeM3 < VolumeMinElementoM3;
            }
            catch { return false; }
        }

        // Pula anotações e elementos de referência (planos de referência, câmeras,
        // caixa de corte, elevações, níveis, eixos e cortes), que não têm geometria
        // útil no GLB.
        private static bool _PulaPorCategoria(Element e)
        {
            var cat = e?.Category;
            if (cat == null) return false;
            try { if (cat.CategoryType == CategoryType.Annotation) return true; } catch { }
            BuiltInCategory bic;
            try { bic = cat.BicOf(); } catch { return false; }
            switch (bic)
            {
                case BuiltInCategory.OST_CLines:
                case BuiltInCategory.OST_Cameras:
                case BuiltInCategory.OST_SectionBox:
                case BuiltInCategory.OST_Elev:
                case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Grids:
                case BuiltInCategory.OST_Sections:
                    return true;
                default:
                    return false;
            }
        }

        public void OnElementEnd(ElementId elementId)
        {
            _elementoAtual = null;
            _curElementoId = -1;
            _corTravadaPorElemento = false;
            _curR = 180; _curG = 180; _curB = 180; _curA = 255;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            Transform tx = node.GetTransform();
            _txStack.Push(_txStack.Peek().Multiply(tx));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            if (_txStack.Count > 1) _txStack.Pop();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            if (!_incluirVinculos) return RenderNodeAction.Skip;

            Transform tx = node.GetTransform();
            _txStack.Push(_txStack.Peek().Multiply(tx));
            try
            {
                ElementId linkSymId = node.SymbolId;
                var linkInst = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .FirstOrDefault(i => i.GetTypeId() == linkSymId && i.GetTotalTransform().AlmostEqual(tx));
                if (linkInst != null)
                {
                    _linkInstanceIdAtual = linkInst.Id.ValorId();
                    _linkDocAtual = linkInst.GetLinkDocument();
                    _linkCorGeralAtual = LinkOverrideStore.GetCorGeral(_linkInstanceIdAtual);
                }
            }
            catch { }
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            if (!_incluirVinculos) return;
            if (_txStack.Count > 1) _txStack.Pop();
            _linkInstanceIdAtual = -1;
            _linkDocAtual = null;
            _linkCorGeralAtual = null;
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
        public void OnFaceEnd(FaceNode node) { }

        public void OnMaterial(MaterialNode node)
        {
            _skipProximoPolymesh = false;
            // Reset PBR + textura por material — cada MaterialNode é um bucket novo
            // no GLB, e a textura de um não pode ir pro bucket do seguinte.
            _curMetallic = 0f;
            _curRoughness = 0.8f; // default geral
            _curTexturaCaminho = null;

            // Id numérico do material (-1 quando ausente).
            _curMaterialId = node.MaterialId != null && node.MaterialId != ElementId.InvalidElementId
                ? node.MaterialId.ValorId()
                : -1;

            // Override geral do vínculo tem precedência sobre tudo.
            if (_linkInstanceIdAtual != -1 && _linkCorGeralAtual != null)
            {
                _curR = _linkCorGeralAtual[0];
                _curG = _linkCorGeralAtual[1];
                _curB = _linkCorGeralAtual[2];
                _curA = 255;
                return;
            }

            // Override granular por material dentro de um vínculo: se houver cor
            // salva pra esse material na instância, usa ela COM PRECEDÊNCIA sobre
            // a cor por categoria.
            if (_linkInstanceIdAtual != -1 && _linkDocAtual != null
                && node.MaterialId != ElementId.InvalidElementId)
            {
                try
                {
                    Material matL = _linkDocAtual.GetElement(node.MaterialId) as Material;
                    string nomeL = matL?.Name;
                    if (!string.IsNullOrEmpty(nomeL))
                    {
                        // Visibilidade primeiro — material marcado invisível nos overrides
                        // do vínculo não é exportado. Marca skip pra OnPolymesh descartar
                        // a geometria.
                        if (!LinkOverrideStore.GetVisivelMaterial(_linkInstanceIdAtual, nomeL))
                        {
                            _skipProximoPolymesh = true;
                            return;
                        }
                        float[] pbrL = LinkOverrideStore.GetPbrMaterial(_linkInstanceIdAtual, nomeL);
                        if (pbrL != null) { _curMetallic = pbrL[0]; _curRoughness = pbrL[1]; }
                        byte[] matCorL = LinkOverrideStore.GetCorMaterial(_linkInstanceIdAtual, nomeL);
                        if (matCorL != null)
                        {
                            _curR = matCorL[0]; _curG = matCorL[1]; _curB = matCorL[2]; _curA = 255;
                            return;
                        }
                        // Sem cor granular: resolve a cor pelo próprio material no doc do vínculo.
                        _AplicarCorMaterialELinkado(matL, node, _linkDocAtual);
                        return;
                    }
                }
                catch { }
            }

            // Cor já resolvida por elemento: preserva a cor que _ResolverCorElemento gravou.
            if (_corTravadaPorElemento)
            {
                // Ainda assim capturamos a textura do material do elemento.
                if (node.MaterialId != ElementId.InvalidElementId)
                {
                    try
                    {
                        if (_doc.GetElement(node.MaterialId) is Material matT)
                            _curTexturaCaminho = TextureExtractor.CaminhoTexturaDifusa(_doc, matT);
                    }
                    catch { }
                }
                return;
            }

            try
            {
                // Resolve a cor pelo material Revit; sem material, usa a cor do nó.
                if (node.MaterialId != ElementId.InvalidElementId)
                {
                    if (_doc.GetElement(node.MaterialId) is Material mat)
                    {
                        _AplicarCorMaterialELinkado(mat, node, _doc);
                        return;
                    }
                }

                Autodesk.Revit.DB.Color rc = node.Color;
                if (rc.IsValid)
                {
                    _curR = rc.Red;
                    _curG = rc.Green;
                    _curB = rc.Blue;
                    _curA = (byte)Math.Max(0, Math.Min(255, 255 - (int)(node.Transparency * 255)));
                }
            }
            catch { }
        }

        // Resolve a cor do material no doc dono do elemento iterado (host ou vínculo):
        // Material.Color (quando não é preto puro) → AppearanceAsset → Node.Color.
        private void _AplicarCorMaterialELinkado(Material mat, MaterialNode node, Document docDono)
        {
            if (mat == null) return;

            byte r = 180, g = 180, b = 180;
            bool resolvida = false;

            try
            {
                // 1) Cor intrínseca do material Revit.
                // Material.Color default no Revit é (0,0,0); preto puro é ignorado
                // pra cair no próximo fallback (AppearanceAsset → Node.Color).
                if (mat.Color != null && mat.Color.IsValid)
                {
                    if (mat.Color.Red != 0 || mat.Color.Green != 0 || mat.Color.Blue != 0)
                    {
                        r = mat.Color.Red; g = mat.Color.Green; b = mat.Color.Blue;
                        resolvida = true;
                    }
                }
            }
            catch { }

            // 2) AppearanceAsset do material.
            if (!resolvida)
            {
                byte[] assetCor = _CorDoAppearanceAsset(docDono, mat);
                if (assetCor != null)
                {
                    r = assetCor[0]; g = assetCor[1]; b = assetCor[2];
                    resolvida = true;
                }
            }

            // 3) Node.Color como último recurso antes do default cinza, se for válida.
            if (!resolvida && node.Color != null && node.Color.IsValid)
            {
                r = node.Color.Red; g = node.Color.Green; b = node.Color.Blue;
            }

            _curR = r; _curG = g; _curB = b;
            _curA = (byte)Math.Max(0, Math.Min(255, 255 - (int)(node.Transparency * 255)));

            // Caminho da textura difusa do material (null se não houver).
            try { _curTexturaCaminho = TextureExtractor.CaminhoTexturaDifusa(docDono, mat); }
            catch { _curTexturaCaminho = null; }
        }

        // Extrai (R,G,B) do Asset visual (Generic/Physical). Material.Color pode ficar em
        // (0,0,0) mesmo com asset colorido; o asset é a fonte que o renderer usa pra display.
        private static byte[] _CorDoAppearanceAsset(Document doc, Material mat)
        {
            try
            {
                if (doc == null || mat == null) return null;
                ElementId assetId = mat.AppearanceAssetId;
                if (assetId == null || assetId == ElementId.InvalidElementId) return null;
                AppearanceAssetElement ase = doc.GetElement(assetId) as AppearanceAssetElement;
                Autodesk.Revit.DB.Visual.Asset asset = null;
                try { asset = ase?.GetRenderingAsset(); } catch { }
                if (asset == null) return null;

                // Ordem de busca da "cor principal".
                string[] tentativas = new[]
                {
                    "generic_diffuse",
                    "concrete_color",
                    "masonry_cmu_color",
                    "metal_color",
                    "wood_color",
                    "plastic_color",
                    "glass_color",
                    "stone_color",
                    "ceramic_color",
                };

                foreach (string slot in tentativas)
                {
                    try
                    {
                        AssetProperty prop = ((Autodesk.Revit.DB.Visual.AssetProperties)asset).FindByName(slot);
                        if (!(prop is AssetPropertyDoubleArray4d col)) continue;
                        IList<double> vals = col.GetValueAsDoubles();
                        if (vals == null || vals.Count < 3) continue;
                        byte r = (byte)Math.Max(0, Math.Min(255, vals[0] * 255.0));
                        byte g = (byte)Math.Max(0, Math.Min(255, vals[1] * 255.0));
                        byte b = (byte)Math.Max(0, Math.Min(255, vals[2] * 255.0));
                        // Cor preta pura não é informativa — tenta o próximo slot.
                        if (r + g + b == 0) continue;
                        return new[] { r, g, b };
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public void OnRPC(RPCNode node) { }
        public void OnLight(LightNode node) { }

        public void OnPolymesh(PolymeshTopology polymesh)
        {
            // Material do vínculo marcado como invisível — descarta inteiro.
            if (_skipProximoPolymesh) return;
            if (polymesh == null) return;
            if (polymesh.NumberOfPoints == 0 || polymesh.NumberOfFacets == 0) return;

            int key = _HashMaterial(_curR, _curG, _curB, _curA, _curMetallic, _curRoughness,
                _curTexturaCaminho, _curElementoId, _curMaterialId);
            if (!Meshes.TryGetValue(key, out var mb))
            {
                mb = new GlbMeshBuilder
                {
                    CorKey = key,
                    ElementoId = _curElementoId,
                    R = _curR, G = _curG, B = _curB, A = _curA,
                    Metallic = _curMetallic,
                    Roughness = _curRoughness,
                    TexturaCaminho = _curTexturaCaminho
                };
                Meshes[key] = mb;
            }

            Transform tx = _txStack.Peek();
            IList<XYZ> points = polymesh.GetPoints();
            int nPts = points.Count;

            // Normais por vértice no frame GLB. Com uma normal por ponto, cada uma é
            // convertida pelo transform; com uma por faceta, cada canto de faceta vira um
            // vértice com a normal dela; em outros layouts usa a primeira normal pra
            // todos os pontos; sem normais (ou em caso de erro) usa +Y.
            Vector3D[] normaisPorVertice = new Vector3D[nPts];
            Vector3D[] normaisPorFaceta = null;
            IList<PolymeshFacet> facets = polymesh.GetFacets();
            try
            {
                IList<XYZ> normais = polymesh.GetNormals();
                DistributionOfNormals dist = polymesh.DistributionOfNormals;

                if (normais != null && normais.Count > 0)
                {
                    if (dist == DistributionOfNormals.AtEachPoint && normais.Count >= nPts)
                    {
                        // Uma normal por ponto.
                        for (int i = 0; i < nPts; i++)
                            normaisPorVertice[i] = _NormalParaY(tx.OfVector(normais[i]));
                    }
                    else if (dist == DistributionOfNormals.OnEachFacet && normais.Count >= facets.Count)
                    {
                        // Uma normal por faceta.
                        normaisPorFaceta = new Vector3D[facets.Count];
                        for (int i = 0; i < facets.Count; i++)
                            normaisPorFaceta[i] = _NormalParaY(tx.OfVector(normais[i]));
                    }
                    else
                    {
                        // Outros layouts — usa a primeira
                        // normal pra todos os pontos.
                        XYZ nXyz = tx.OfVector(normais[0]);
                        Vector3D n0 = _NormalParaY(nXyz);
                        for (int i = 0; i < nPts; i++) normaisPorVertice[i] = n0;
                    }
                }
                else
                {
                    for (int i = 0; i < nPts; i++)
                        normaisPorVertice[i] = new Vector3D(0, 1, 0);
                }
            }
            catch
            {
                for (int i = 0; i < nPts; i++)
                    normaisPorVertice[i] = new Vector3D(0, 1, 0);
            }

            // UVs do bucket atual — só usados se presentes pra todos os pontos e o material tiver textura.
            IList<UV> uvs = null;
            try { uvs = polymesh.GetUVs(); } catch { uvs = null; }
            bool temUv = uvs != null && uvs.Count >= nPts && mb.TexturaCaminho != null;

            // Dedup por (posição, normal). Com normal por faceta, o laço corre os cantos das facetas.
            int nVert = normaisPorFaceta != null ? 3 * facets.Count : nPts;
            uint[] idx = new uint[nVert];
            for (int k = 0; k < nVert; k++)
            {
                int i = normaisPorFaceta == null ? k
                    : k % 3 == 0 ? facets[k / 3].V1 : k % 3 == 1 ? facets[k / 3].V2 : facets[k / 3].V3;
                XYZ p = tx.OfPoint(points[i]);
                // Revit em pés → GLB em metros, com swap pra Y-up (mão direita).
                const double FT_M = 0.3048;
                float gx = (float)(p.X * FT_M);
                float gy = (float)(p.Z * FT_M);
                float gz = (float)(-p.Y * FT_M);

                Vector3D n = normaisPorFaceta != null ? normaisPorFaceta[k / 3] : normaisPorVertice[i];
                float u = 0f, v = 0f;
                if (temUv)
                {
                    u = (float)uvs[i].U;
                    v = (float)uvs[i].V;
                }
                long hash = _HashVertice(gx, gy, gz, (float)n.X, (float)n.Y, (float)n.Z);

                uint gIdx;
                if (mb.VertexDedupCache.TryGetValue(hash, out gIdx))
                {
                    idx[k] = gIdx;
                }
                else
                {
                    uint novo = (uint)(mb.Positions.Count / 3);
                    mb.Positions.Add(gx); mb.Positions.Add(gy); mb.Positions.Add(gz);
                    mb.Normals.Add((float)n.X); mb.Normals.Add((float)n.Y); mb.Normals.Add((float)n.Z);
                    if (mb.TexturaCaminho != null) { mb.UVs.Add(u); mb.UVs.Add(v); }
                    mb.VertexDedupCache[hash] = novo;
                    idx[k] = novo;
                }
            }

            for (int i = 0; i < facets.Count; i++)
            {
                PolymeshFacet f = facets[i];
                bool porFaceta = normaisPorFaceta != null;
                mb.Indices.Add(idx[porFaceta ? 3 * i : f.V1]);
                // Mantém winding: o swap de eixos é uma rotação própria (mão-direita GLB)
                mb.Indices.Add(idx[porFaceta ? 3 * i + 1 : f.V2]);
                mb.Indices.Add(idx[porFaceta ? 3 * i + 2 : f.V3]);
            }
        }

        // ---- helpers ------------------------------------------------------

        /// <summary>
        /// Converte uma normal Revit (Z-up, direita) pro frame GLB (Y-up, direita) e normaliza.
        /// Z-up → Y-up: gx = X, gy = Z, gz = -Y (mesma conversão de posição no resto do pipeline).
        /// </summary>
        private static Vector3D _NormalParaY(Autodesk.Revit.DB.XYZ n)
        {
            double nx = n.X, ny = n.Z, nz = -n.Y;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 1e-9) { nx /= len; ny /= len; nz /= len; }
            else { nx = 0; ny = 1; nz = 0; }
            return new Vector3D(nx, ny, nz);
        }

        /// <summary>
        /// Hash FNV-1a de um vértice em coordenadas GLB. Posição é quantizada a 1e-4m (0.1 mm) e
        /// normal a 1/127 (suficiente pra distinguir faces diferentes sem precisar de mais bits).
        /// </summary>
        private static long _HashVertice(float x, float y, float z, float nx, float ny, float nz)
        {
            int hx = (int)Math.Round(x * 10000f);
            int hy = (int)Math.Round(y * 10000f);
            int hz = (int)Math.Round(z * 10000f);
            int hnx = (int)Math.Round(nx * 127f);
            int hny = (int)Math.Round(ny * 127f);
            int hnz = (int)Math.Round(nz * 127f);
            unchecked
            {
                long h = (long)14695981039346656037L;
                h = (h ^ (uint)hx) * 1099511628211L;
                h = (h ^ (uint)hy) * 1099511628211L;
                h = (h ^ (uint)hz) * 1099511628211L;
                h = (h ^ (uint)hnx) * 1099511628211L;
                h = (h ^ (uint)hny) * 1099511628211L;
                h = (h ^ (uint)hnz) * 1099511628211L;
                return h;
            }
        }

        private static void _AddNormalY(GlbMeshBuilder mb, XYZ n)
        {
            Vector3D nc = _NormalParaY(n);
            mb.Normals.Add((float)nc.X);
            mb.Normals.Add((float)nc.Y);
            mb.Normals.Add((float)nc.Z);
        }

        /// <summary>
        /// Resolve a cor do elemento via OverrideGraphicSettings da vista ou via
        /// material do tipo (MaterialId / material estrutural).
        /// Retorna true se conseguiu resolver e setou _curR/G/B. Retorna false e
        /// preserva a cor existente quando nada é encontrado.
        /// </summary>
        // Após isso, OnMaterial pula resoluções de cor que sobrescreveriam estes valores.
        private bool _ResolverCorElemento(Element e)
        {
            if (e == null) return false;
            try
            {
                OverrideGraphicSettings ogs = _vista.GetElementOverrides(e.Id);
                if (ogs != null)
                {
                    Autodesk.Revit.DB.Color c = ogs.SurfaceForegroundPatternColor;
                    if (c != null && c.IsValid)
                    {
                        _curR = c.Red; _curG = c.Green; _curB = c.Blue; _curA = 255;
                        return true;
                    }
                    Autodesk.Revit.DB.Color lc = ogs.ProjectionLineColor;
                    if (lc != null && lc.IsValid)
                    {
                        _curR = lc.Red; _curG = lc.Green; _curB = lc.Blue; _curA = 255;
                        return true;
                    }
                }

                ElementId matId = ElementId.InvalidElementId;
                Element elType = _doc.GetElement(e.GetTypeId());
                if (elType != null)
                {
                    Parameter mp = elType.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                    if (mp != null && mp.HasValue) matId = mp.AsElementId();
                    if (matId == ElementId.InvalidElementId)
                    {
                        Parameter mp2 = elType.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (mp2 != null && mp2.HasValue) matId = mp2.AsElementId();
                    }
                }
                if (matId != ElementId.InvalidElementId)
                {
                    Material mat = _doc.GetElement(matId) as Material;
                    if (mat != null && mat.Color != null && mat.Color.IsValid
                        && (mat.Color.Red != 0 || mat.Color.Green != 0 || mat.Color.Blue != 0))
                    {
                        _curR = mat.Color.Red; _curG = mat.Color.Green; _curB = mat.Color.Blue; _curA = 255;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Hash estável: combina cor + metallic + roughness + textura em um Dictionary key.
        /// Quantização de float: 1 unidade = 1/255 — distingue PBRs sem virar visualmente idêntico,
        /// raros materiais com metallic 0.234 vs 0.236 não exigem mesh separado.
        /// Caminho de textura é parte do hash: cada material com textura diferente vira bucket próprio;
        /// materiais sem textura não entram com termo de textura no hash.
        /// </summary>
        private static int _HashMaterial(byte r, byte g, byte b, byte a, float metallic, float roughness, string texturaCaminho, long elementoId, long materialId)
        {
            int pm = (int)(Math.Max(0f, Math.Min(1f, metallic)) * 255f);
            int pr = (int)(Math.Max(0f, Math.Min(1f, roughness)) * 255f);
            int h = (r << 24) | (g << 16) | (b << 8) | a;
            h = h * 31 + pm;
            h = h * 31 + pr;
            if (!string.IsNullOrEmpty(texturaCaminho)) h = h * 31 + texturaCaminho.GetHashCode();
            // Identidade do elemento-dono + material-dono no hash. Dois tubos adjacentes
            // que compartilham exatamente (cor, metallic, roughness, textura) ficariam
            // colados num mesmo bucket SEM isso. Com isso cada (elemento, material)
            // recebe bucket próprio.
            if (elementoId != -1)
            {
                h = h * 31 + (int)(elementoId & 0xFFFFFFFF);
                h = h * 31 + (int)((elementoId >> 32) & 0xFFFFFFFF);
            }
            if (materialId != -1)
            {
                h = h * 31 + (int)(materialId & 0xFFFFFFFF);
                h = h * 31 + (int)((materialId >> 32) & 0xFFFFFFFF);
            }
            return h;
        }
    }
}
