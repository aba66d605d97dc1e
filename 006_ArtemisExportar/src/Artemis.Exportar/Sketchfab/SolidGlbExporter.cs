/*
 * Converts the solid and mesh geometry of the elements shown in a Revit 3D view, and optionally of
 * its linked models, into vertex and index buffers grouped in Meshes. Export collects elements
 * through a category filter, drops tiny ones by bounding-box volume, and hands each one to
 * _ProcessarElemento. That method picks a color override and walks the geometry tree through
 * instances down to faces. Each face is triangulated, given its color by _ResolverMaterialFinal,
 * converted from feet to metres with Revit Z mapped to glTF Y, deduplicated by a quantized hash
 * and appended to a GlbMeshBuilder keyed by a material hash. While a link is processed, three
 * fields hold its document, instance id and general color, and every color decision reads them, so
 * they must be set before the link's loop and cleared after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Export only adds to Meshes, so calling it twice on one instance merges both runs into the
    /// same builders.
    /// </summary>
    internal class SolidGlbExporter
    {
        private readonly Document _doc;
        private readonly View3D _vista;
        private readonly Action<string> _onLog;
        /// <summary>
        /// When true, Export walks every RevitLinkInstance in the document after the host elements.
        /// </summary>
        private readonly bool _incluirVinculos;

        /// <summary>
        /// Output keyed by _HashMaterial; element id and material id are part of the key, so faces
        /// land in the same builder when they come from the same element and material and resolve
        /// to the same color, PBR values and texture.
        /// </summary>
        public Dictionary<int, GlbMeshBuilder> Meshes = new Dictionary<int, GlbMeshBuilder>();
        /// <summary>
        /// Link context: non-null only while _ProcessarVinculo is iterating a link's elements.
        /// </summary>
        private Document _linkDocAtual = null;
        /// <summary>
        /// General color of the current link from LinkOverrideStore; when set, it colors every
        /// element of that link.
        /// </summary>
        private byte[] _linkCorGeralAtual;
        /// <summary>
        /// The value -1 marks host processing; _ProcessarElemento and _ResolverMaterialFinal branch
        /// on it to choose between link overrides and host view colors.
        /// </summary>
        private long _linkInstanceIdAtual = -1;

        /// <summary>
        /// Volume mínimo de um elemento (em m³, pela bounding box alinhada aos eixos)
        /// para ser exportado. 0 = sem filtro (padrão, mantém o comportamento antigo).
        /// Elementos menores que esse limiar são pulados ainda na fase de coleta,
        /// antes de tocar em qualquer solid/malha. Ajuda muito em obras grandes/heavy,
        /// onde centenas de parafusos, conectores e elementos sub-milimétricos quase
        /// não contribuem visualmente mas pesam demais na exportação e no GLB gerado.
        /// </summary>
        public double VolumeMinElementoM3 { get; set; } = 0.0;

        public SolidGlbExporter(Document doc, View3D vista, Action<string> onLog, bool incluirVinculos)
        {
            _doc = doc;
            _vista = vista;
            // A null callback is replaced by a no-op, so the many _onLog calls need no null check.
            _onLog = onLog ?? (_ => { });
            _incluirVinculos = incluirVinculos;
        }

        /// <summary>
        /// Runs the host pass and then, if enabled, the link pass; failures of single elements, of
        /// collection and of links are logged or swallowed instead of ending the export.
        /// </summary>
        public void Export()
        {
            _onLog("SolidGlbExporter: coletando elementos relevantes...");

            // Itera todos os elementos na vista atual filtrando categorias 3D relevantes
            // Usamos constantes de categoria como ints para evitar problemas de compilação
            // com membros obsoletos da API em versões diferentes
            int processados = 0;
            try
            {
                ElementMulticategoryFilter filtro = _CategoriasFiltro();

                // Passing the view id limits the collector to elements visible in that view;
                // ToList materializes them so the total is known for progress.
                var colElementos = new FilteredElementCollector(_doc, _vista.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(filtro)
                    .ToList();

                int totalEl = colElementos.Count;
                _onLog($"Host: {totalEl} elementos 3D na vista.");
                // Example: 3000 elements give max(50, 150) = 150, so about 20 progress lines; 400
                // elements give 50, so 8 lines.
                int stepLog = Math.Max(50, totalEl / 20);
                int nEl = 0;
                foreach (var el in colElementos)
                {
                    nEl++;
                    // nEl is incremented before the volume check, so skipped elements still
                    // advance the progress count.
                    if (_FiltroVolumePula(el)) continue;
                    try
                    {
                        // Host geometry is already in model coordinates, so the identity transform
                        // is passed; links pass their instance transform instead.
                        _ProcessarElemento(el, _doc, Transform.Identity);
                        processados++;
                    }
                    catch
                    {
                        // Elemento que falhar na extração de geometria é ignorado
                        // sem abortar o export inteiro
                    }
                    // Every 200 elements the WPF dispatcher is given a chance to handle pending
                    // work so the interface stays responsive during a long export.
                    if (nEl % 200 == 0) _PumpUI();
                    // Example: element 150 of 3000 logs "Host: 150/3000 (5%)"; the division is
                    // done in double, so nothing is truncated before the multiply.
                    if (nEl % stepLog == 0) { int pct = (int)(100.0 * nEl / totalEl); _onLog($"Host: {nEl}/{totalEl} ({pct}%)"); }
                }
            }
            catch (Exception ex)
            {
                // Falha na coleta inicial não aborta o restante
                _onLog($"Aviso: falha iterando host: {ex.Message}");
            }

            // processados counts host elements whose processing did not throw; volume-skipped
            // elements and link elements are not counted.
            _onLog($"Host concluido: {processados} elementos exportados.");

            if (_incluirVinculos)
            {
                try
                {
                    var links = new FilteredElementCollector(_doc)
                        .OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>()
                        .ToList();

                    foreach (var li in links)
                    {
                        try
                        {
                            // The category id is a raw integer; when that category is hidden in
                            // the view every link is skipped, and when the instance itself is
                            // hidden only that link is skipped. If either check throws, the empty
                            // catch lets the link be processed anyway.
                            if (_vista.GetCategoryHidden(new ElementId((BuiltInCategory)(-2001352)))) continue;
                            if (li.IsHidden(_vista)) continue;
                        }
                        catch { }
                        // An exception thrown outside the inner try of _ProcessarVinculo reaches
                        // the outer catch and stops the remaining links.
                        _ProcessarVinculo(li);
                    }
                }
                catch (Exception ex)
                {
                    _onLog($"Aviso: falha em vinculos: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Monta o filtro de categorias 3D usado na coleta de elementos do host e
        /// dos vínculos. Extraído como método para evitar reconstruir a lista de
        /// categorias duas vezes (uma para o host, outra para cada link).
        /// </summary>
        private static ElementMulticategoryFilter _CategoriasFiltro()
        {
            // Each call builds a fresh filter from the raw integers in _CATEGORIAS_3D, cast to
            // BuiltInCategory.
            var categorias = new List<BuiltInCategory>();
            foreach (int bic in _CATEGORIAS_3D)
                categorias.Add((BuiltInCategory)bic);
            return new ElementMulticategoryFilter(categorias);
        }

        private void _PumpUI()
        {
            try
            {
                // Application.Current is null when no WPF application object exists, in which case
                // nothing is pumped.
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp != null)
                    disp.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Aplica o filtro de volume mínimo: usa a bounding box alinhada aos eixos
        /// (menos precisa que a geometria real do solid) como estimativa barata
        /// de volume. Se a bbox nem for válida (elemento sem dimensão, ex: ponto),
        /// ou se o filtro estiver zerado, deixa o elemento passar sempre — assim o
        /// padrão (limiar em 0) continua exportando tudo como antes.
        /// Tenta a bbox do ponto de vista (já clipada pelo corte da vista)
        /// e cai para a bbox-mundo se for nula.
        /// </summary>
        private bool _FiltroVolumePula(Element e)
        {
            if (VolumeMinElementoM3 <= 0.0) return false; // filtro desligado
            if (e == null) return false;
            try
            {
                BoundingBoxXYZ bb = null;
                // The view overload may throw or return null; the null argument then asks for the
                // model bounding box.
                try { bb = e.get_BoundingBox(_vista); } catch { }
                if (bb == null) bb = e.get_BoundingBox(null);
                if (bb == null) return false; // sem bbox, não dá pra estimar — não pula
                // Cubic feet to cubic metres (0.3048 cubed), since Revit lengths are in feet.
                const double FT3_PARA_M3 = 0.02831685;
                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                double dz = bb.Max.Z - bb.Min.Z;
                // A flat box has zero volume and would always fall under the limit, so it is kept
                // instead.
                if (dx <= 0 || dy <= 0 || dz <= 0) return false;
                double volM3 = dx * dy * dz * FT3_PARA_M3;
                // Example: a 0.5 x 0.2 x 0.1 ft box is 0.01 ft³, about 0.000283 m³; with
                // VolumeMinElementoM3 = 0.001 the element is skipped.
                return volM3 < VolumeMinElementoM3;
            }
            catch { return false; }
        }

        private void _ProcessarVinculo(RevitLinkInstance li)
        {
            Document docLink = li.GetLinkDocument();
            // A link with no loaded document returns before any context field is touched.
            if (docLink == null) return;

            // Contexto de override do vínculo ativo durante a coleta dos seus elementos
            _linkInstanceIdAtual = ElementIdCompat.ValorId(li.Id);
            // The context must be set before the loop, because _ProcessarElemento and
            // _ResolverMaterialFinal read it for each element of this link.
            _linkDocAtual = docLink;
            _linkCorGeralAtual = LinkOverrideStore.GetCorGeral(_linkInstanceIdAtual);

            // The total transform maps link coordinates into host coordinates and becomes the root
            // transform for every element of this link.
            Transform linkTx = li.GetTotalTransform();

            // Exporta apenas as categorias 3D obtidas das mesmas constantes do host
            try
            {
                var filtro = _CategoriasFiltro();

                // This collector gets no view id, so link elements come from the whole link
                // document, limited only by the category and volume filters.
                var colEl = new FilteredElementCollector(docLink)
                    .WhereElementIsNotElementType()
                    .WherePasses(filtro)
                    .ToList();

                int totalEl = colEl.Count;
                _onLog($"Link [{li.Name ?? "?"}]: {totalEl} elementos 3D.");
                int stepLog = Math.Max(50, totalEl / 20);
                int nEl = 0;
                foreach (var el in colEl)
                {
                    nEl++;
                    if (_FiltroVolumePula(el)) continue;
                    try
                    {
                        // No success count is kept here, so the host total logged earlier never
                        // includes link elements.
                        _ProcessarElemento(el, docLink, linkTx);
                    }
                    catch { }
                    if (nEl % 200 == 0) _PumpUI();
                    if (nEl % stepLog == 0) { int pct = (int)(100.0 * nEl / totalEl); _onLog($"Link: {nEl}/{totalEl} ({pct}%)"); }
                }
            }
            catch (Exception ex)
            {
                _onLog($"Aviso: falha em element do link: {ex.Message}");
            }

            // Resetting the id to -1 restores host behavior; this code sits after the catch, so it
            // runs even when collection fails inside the try.
            _linkInstanceIdAtual = -1;
            _linkDocAtual = null;
            _linkCorGeralAtual = null;
        }

        /// <summary>
        /// Resolves the color override for one element, fetches its fine-detail geometry and walks
        /// it; an element without geometry returns without touching Meshes.
        /// </summary>
        private void _ProcessarElemento(Element el, Document docDono, Transform parentTx)
        {
            if (el == null) return;

            byte[] corOverride = null;
            bool corTravada = false;

            // Priority: link general color, then the link's per-category color looked up by
            // category name, then for host elements the view override. corTravada tells
            // _ResolverMaterialFinal to use the override instead of the material color.
            if (_linkInstanceIdAtual != -1 && _linkCorGeralAtual != null)
            {
                corOverride = _linkCorGeralAtual;
                corTravada = true;
            }
            else if (_linkInstanceIdAtual != -1 && el.Category != null)
            {
                var corCat = LinkOverrideStore.GetCorCategoria(_linkInstanceIdAtual, el.Category.Name);
                if (corCat != null)
                {
                    corOverride = corCat;
                    corTravada = true;
                }
            }
            else if (_linkInstanceIdAtual == -1)
            {
                // Elemento do HOST: respeita a cor do objeto desenhado na vista.
                // Prioridade: override explícito de elemento, depois override de filtro
                // de parâmetro (ParameterFilterElement) que inclua a categoria deste
                // elemento; se nenhum, sem override (segue padrão material/cinza).
                var corVisualizacao = _ResolverCorVista(el);
                if (corVisualizacao != null)
                {
                    // Color channels are bytes, copied into the same three-byte RGB layout that
                    // LinkOverrideStore colors use.
                    corOverride = new byte[] { corVisualizacao.Red, corVisualizacao.Green, corVisualizacao.Blue };
                    corTravada = true;
                }
            }

            // Obtém a geometria via Options em nível de detalhe fino
            GeometryElement geoEl = null;
            try
            {
                // Fine detail asks for the most detailed representation; references are not needed
                // because only triangles are read, and hidden objects are left out.
                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Fine
                };
                geoEl = el.get_Geometry(opts);
            }
            catch
            {
                // Elemento sem geometria visível (e.g. DirectShape vazio) — ignora
                return;
            }

            if (geoEl == null) return;

            // The walk starts at parentTx, and nested instances compose their transforms onto it.
            _WalkGeometryElement(geoEl, parentTx, el, docDono, corOverride, corTravada);
        }

        /// <summary>
        /// Descobre a cor de visualização do elemento na vista atual (ativa):
        /// primeiro o override de elemento (SurfaceForegroundPatternColor, depois
        /// ProjectionLineColor), depois os filtros (ParameterFilterElement) visíveis na vista
        /// cuja coleção de categorias inclua a categoria deste elemento. A cor só é usada
        /// se não for null e não for (0,0,0) — preto sem proveniência intencional é tratado
        /// como ausência de override, seguindo o material/cinza padrão.
        /// </summary>
        private Color _ResolverCorVista(Element e)
        {
            try
            {
                // Element overrides are read first, so an explicit per-element color wins over any
                // filter.
                var overrideElemento = _vista.GetElementOverrides(e.Id);
                if (overrideElemento != null)
                {
                    var cores = new[]
                    {
                        overrideElemento.SurfaceForegroundPatternColor,
                        overrideElemento.ProjectionLineColor,
                    };
                    foreach (var c in cores)
                    {
                        if (c == null) continue;
                        // Surface pattern color is tried before projection line color, and pure
                        // black counts as unset. Example: surface (0,0,0) and line (255,0,0) gives
                        // red.
                        if (c.IsValid && !(c.Red == 0 && c.Green == 0 && c.Blue == 0))
                            return c;
                    }
                }

                var categoriaElementoId = e.Category?.Id;
                // Without a category no filter can match, so element overrides were the only
                // source.
                if (categoriaElementoId == null) return null;

                Color encontrada = null;
                // Filters are visited in the order GetFilters returns them; the first one that
                // applies and has a usable color wins.
                foreach (ElementId filterId in _vista.GetFilters())
                {
                    var filtroElem = _doc.GetElement(filterId) as ParameterFilterElement;
                    if (filtroElem == null) continue;

                    try
                    {
                        // If visibility cannot be read, the filter is still considered.
                        if (!_vista.GetFilterVisibility(filterId)) continue;
                    }
                    catch { }

                    try
                    {
                        var catsFiltro = filtroElem.GetCategories();
                        bool contemCategoria = false;
                        foreach (var catId in catsFiltro)
                        {
                            if (catId == categoriaElementoId) { contemCategoria = true; break; }
                        }
                        if (!contemCategoria) continue;
                    }
                    catch { continue; }

                    // Se o filtro exigir regra que o elemento não atende,
                    // o Revit considera o filtro não aplicado a ele.
                    try
                    {
                        var regra = filtroElem.GetElementFilter();
                        // The rule is tested against the host document, which matches this method
                        // being reached only while no link is active.
                        if (regra != null && !regra.PassesFilter(_doc, e.Id)) continue;
                    }
                    catch { continue; }

                    var overrideFiltro = _vista.GetFilterOverrides(filterId);
                    if (overrideFiltro == null) continue;

                    var coresFiltro = new[]
                    {
                        overrideFiltro.SurfaceForegroundPatternColor,
                        overrideFiltro.ProjectionLineColor,
                    };
                    foreach (var c in coresFiltro)
                    {
                        if (c == null) continue;
                        if (c.IsValid && !(c.Red == 0 && c.Green == 0 && c.Blue == 0))
                        {
                            encontrada = c;
                            break;
                        }
                    }
                    if (encontrada != null) break;
                }

                return encontrada;
            }
            catch
            {
                // Any API failure means no view color, so the element falls back to its material
                // or grey.
                return null;
            }
        }

        /// <summary>
        /// Recursive walk: solids go to face triangulation, instances recurse with a composed
        /// transform, and loose meshes go straight to the buffer step; other geometry types are
        /// ignored.
        /// </summary>
        private void _WalkGeometryElement(
            GeometryElement geo,
            Transform tx,
            Element el,
            Document docDono,
            byte[] corOverride,
            bool corTravada)
        {
            foreach (GeometryObject go in geo)
            {
                if (go is Solid solid)
                {
                    // Solids with no faces or non-positive volume are skipped before any
                    // triangulation.
                    if (solid.Faces.Size == 0 || solid.Volume <= 0) continue;
                    _ProcessarSolid(solid, tx, el, docDono, corOverride, corTravada);
                    continue;
                }

                if (go is GeometryInstance gi)
                {
                    // Symbol geometry is in the symbol's own coordinates;
                    // tx.Multiply(gi.Transform) applies the instance transform first, then the
                    // current one.
                    GeometryElement symGeo = gi.GetSymbolGeometry();
                    if (symGeo == null) continue;
                    Transform nestedTx = tx.Multiply(gi.Transform);
                    _WalkGeometryElement(symGeo, nestedTx, el, docDono, corOverride, corTravada);
                    continue;
                }

                // Mesh fora de solid — trata via método auxiliar
                if (go is Autodesk.Revit.DB.Mesh mesh)
                {
                    // An invalid material id is passed for loose meshes, so their color comes from
                    // the override or the grey default.
                    _ProcessarMeshDireta(
                        mesh,
                        tx, el, docDono, corOverride, corTravada,
                        ElementId.InvalidElementId);
                }
            }
        }

        private void _ProcessarSolid(Solid solid, Transform tx, Element el,
            Document docDono, byte[] corOverride, bool corTravada)
        {
            foreach (Face face in solid.Faces)
            {
                Autodesk.Revit.DB.Mesh mesh = null;
                try
                {
                    // Level of detail 1.0 is the finest triangulation on the API's 0 to 1 scale.
                    mesh = face.Triangulate(1.0);
                }
                catch { continue; }

                // A face that fails to triangulate or yields no triangles is skipped alone; the
                // rest of the solid continues.
                if (mesh == null || mesh.NumTriangles == 0) continue;

                // Each face becomes its own mesh, so normals are smoothed only within a face;
                // along an edge between non-coplanar faces the normals differ and the vertices
                // stay split, giving hard edges.
                _ProcessarMeshDireta(mesh, tx, el, docDono, corOverride, corTravada, face.MaterialElementId);
            }
        }

        /// <summary>
        /// Appends one triangle mesh to the builder chosen by its resolved appearance: smooth
        /// normals, transformed and converted vertices, deduplication, then indices written through
        /// the remap.
        /// </summary>
        private void _ProcessarMeshDireta(
            Autodesk.Revit.DB.Mesh mesh,
            Transform tx,
            Element el,
            Document docDono,
            byte[] corOverride,
            bool corTravada,
            ElementId materialId)
        {
            if (mesh == null) return;

            int vertexCount = mesh.Vertices.Count;
            int numTris = mesh.NumTriangles;
            if (vertexCount == 0 || numTris == 0) return;

            // Determina cor e material final
            byte mR, mG, mB, mA;
            float metallic, roughness;
            string tex;
            bool pula;
            _ResolverMaterialFinal(el, docDono, materialId, corOverride, corTravada,
                out mR, out mG, out mB, out mA, out metallic, out roughness, out tex, out pula);
            // pula is set only when a link hides this material; the whole mesh is then dropped.
            if (pula) return;

            // Auxilia na indexação
            var elPrincipalId = el.Id;
            long elementoId = elPrincipalId != null ? ElementIdCompat.ValorId(elPrincipalId) : -1;
            long materialIdValor = (materialId != null && materialId != ElementId.InvalidElementId) ? ElementIdCompat.ValorId(materialId) : -1;
            // Element and material ids in the key keep separate builders per element and material
            // even when their colors coincide.
            int matHash = _HashMaterial(mR, mG, mB, mA, metallic, roughness, tex, elementoId, materialIdValor);

            GlbMeshBuilder builder;
            // The first mesh with a key creates the builder with its appearance; later meshes with
            // the same key only append geometry.
            if (!Meshes.TryGetValue(matHash, out builder))
            {
                builder = new GlbMeshBuilder
                {
                    CorKey = matHash,
                    ElementoId = elementoId,
                    R = mR, G = mG, B = mB, A = mA,
                    Metallic = metallic,
                    Roughness = roughness,
                    TexturaCaminho = tex
                };
                Meshes[matHash] = builder;
            }

            // Normais por vértice: acumuladas das normais das faces de cada triângulo adjacente,
            // depois normalizadas — resultado: sombreamento suave
            var vertNormals = new XYZ[vertexCount];
            for (int i = 0; i < vertexCount; i++) vertNormals[i] = XYZ.Zero;

            // Face normals are normalized before summing, so each adjacent triangle counts equally
            // regardless of area; degenerate triangles add nothing here but are still written as
            // indices below.
            for (int t = 0; t < numTris; t++)
            {
                var tri = mesh.get_Triangle(t);
                int i0 = (int)tri.get_Index(0), i1 = (int)tri.get_Index(1), i2 = (int)tri.get_Index(2);
                XYZ p0 = mesh.Vertices[i0], p1 = mesh.Vertices[i1], p2 = mesh.Vertices[i2];
                XYZ fNormal = (p1 - p0).CrossProduct(p2 - p0);
                if (fNormal.GetLength() < 1e-12) continue;
                fNormal = fNormal.Normalize();
                vertNormals[i0] = vertNormals[i0] + fNormal;
                vertNormals[i1] = vertNormals[i1] + fNormal;
                vertNormals[i2] = vertNormals[i2] + fNormal;
            }

            // remap translates this mesh's vertex indices into indices in the builder's shared
            // buffers.
            uint[] remap = new uint[vertexCount];

            for (int vi = 0; vi < vertexCount; vi++)
            {
                XYZ pLocal = mesh.Vertices[vi];
                // Normals are summed in local space and transformed below with OfVector, which
                // applies rotation but not translation.
                XYZ pWorld = tx.OfPoint(pLocal);

                // Revit (feet) → glTF (metros): x*0.3048, y_gltf = z_rv, z_gltf = -y_rv
                float x = (float)(pWorld.X * 0.3048);
                // Example: Revit point (10, 20, 5) ft becomes (3.048, 1.524, -6.096) m.
                float y = (float)(pWorld.Z * 0.3048);
                float z = (float)(-pWorld.Y * 0.3048);

                XYZ n = vertNormals[vi];
                // A vertex used only by degenerate triangles has no summed normal; BasisY stands
                // in before the transform.
                if (n.GetLength() < 1e-9) n = XYZ.BasisY;
                else n = n.Normalize();
                XYZ nWorld = tx.OfVector(n);
                double nx = nWorld.X, ny = nWorld.Z, nz = -nWorld.Y;
                double nLen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Renormalizing after the transform keeps unit length if the transform scales; a
                // zero result falls back to +Y in glTF space.
                if (nLen > 1e-9) { nx /= nLen; ny /= nLen; nz /= nLen; }
                else { nx = 0; ny = 1; nz = 0; }

                // The cache lives in the builder, so equal positions with different normals stay
                // separate vertices, while equal ones from earlier meshes in the same builder are
                // reused.
                long dedup = _HashVertice(x, y, z, (float)nx, (float)ny, (float)nz);
                uint newIdx;
                if (builder.VertexDedupCache.TryGetValue(dedup, out newIdx))
                {
                    remap[vi] = newIdx;
                }
                else
                {
                    // Positions holds three floats per vertex, so the next index is its count
                    // divided by three.
                    newIdx = (uint)(builder.Positions.Count / 3);
                    builder.Positions.Add(x);
                    builder.Positions.Add(y);
                    builder.Positions.Add(z);
                    builder.Normals.Add((float)nx);
                    builder.Normals.Add((float)ny);
                    builder.Normals.Add((float)nz);
                    builder.VertexDedupCache[dedup] = newIdx;
                    remap[vi] = newIdx;
                }
            }

            for (int ti = 0; ti < numTris; ti++)
            {
                var tri = mesh.get_Triangle(ti);
                int a = (int)tri.get_Index(0);
                int b = (int)tri.get_Index(1);
                int c = (int)tri.get_Index(2);
                builder.Indices.Add(remap[a]);
                builder.Indices.Add(remap[b]); // mesma ordem do Revit: a rotação de eixos preserva o winding
                builder.Indices.Add(remap[c]);
            }
        }

        /// <summary>
        /// Sets final color, alpha, PBR values, texture and skip flag for one face through a
        /// cascade: locked override, then link material overrides, then the material itself; each
        /// earlier step that applies returns.
        /// </summary>
        private void _ResolverMaterialFinal(
            Element el,
            Document docDono,
            ElementId materialId,
            byte[] corOverride,
            bool corTravada,
            out byte r, out byte g, out byte b, out byte a,
            out float metallic, out float roughness,
            out string tex,
            out bool pula)
        {
            // Defaults: mid grey, opaque, non-metallic and rough; they remain wherever no branch
            // below overrides them.
            r = 180; g = 180; b = 180; a = 255;
            metallic = 0f; roughness = 0.8f;
            tex = null;
            pula = false;

            if (corTravada && corOverride != null)
            {
                // With a locked override alpha stays 255 and PBR stays default; only the diffuse
                // texture path is still taken from the material.
                r = corOverride[0]; g = corOverride[1]; b = corOverride[2];
                if (materialId != null && materialId != ElementId.InvalidElementId)
                {
                    try
                    {
                        var mat = docDono.GetElement(materialId) as Autodesk.Revit.DB.Material;
                        if (mat != null) tex = TextureExtractor.CaminhoTexturaDifusa(docDono, mat);
                    }
                    catch { }
                }
                return;
            }

            // Link materials are looked up by name in LinkOverrideStore; a missing or unnamed
            // material, or any exception, falls through to the general branch below.
            if (_linkInstanceIdAtual != -1 && materialId != null && materialId != ElementId.InvalidElementId)
            {
                try
                {
                    var mat = docDono.GetElement(materialId) as Autodesk.Revit.DB.Material;
                    string nome = mat != null ? mat.Name : null;
                    if (!string.IsNullOrEmpty(nome))
                    {
                        // A hidden link material sets pula, so _ProcessarMeshDireta drops the
                        // face.
                        if (!LinkOverrideStore.GetVisivelMaterial(_linkInstanceIdAtual, nome)) { pula = true; return; }
                        var pbr = LinkOverrideStore.GetPbrMaterial(_linkInstanceIdAtual, nome);
                        // pbr[0] is metallic and pbr[1] roughness; they apply even when the color
                        // later comes from the material.
                        if (pbr != null) { metallic = pbr[0]; roughness = pbr[1]; }
                        var corManual = LinkOverrideStore.GetCorMaterial(_linkInstanceIdAtual, nome);
                        if (corManual != null)
                        {
                            r = corManual[0]; g = corManual[1]; b = corManual[2];
                            // A manual color returns before _AplicarCorMaterial, so neither alpha
                            // nor texture is read from the material.
                            return;
                        }
                        _AplicarCorMaterial(mat, docDono, ref r, ref g, ref b, ref a, ref tex);
                        return;
                    }
                }
                catch { }
            }

            // Host faces without a locked color, and link faces that fell through, take the
            // material's own color.
            if (materialId != null && materialId != ElementId.InvalidElementId)
            {
                try
                {
                    var mat = docDono.GetElement(materialId) as Autodesk.Revit.DB.Material;
                    if (mat != null) _AplicarCorMaterial(mat, docDono, ref r, ref g, ref b, ref a, ref tex);
                }
                catch { }
            }
        }

        private void _AplicarCorMaterial(Autodesk.Revit.DB.Material mat, Document docDono,
            ref byte r, ref byte g, ref byte b, ref byte a, ref string tex)
        {
            try
            {
                var col = mat.Color;
                // Black is treated as unset, as with view colors.
                if (col != null && col.IsValid && !(col.Red == 0 && col.Green == 0 && col.Blue == 0))
                {
                    r = col.Red; g = col.Green; b = col.Blue;
                    // Transparency runs 0 to 100 in integer arithmetic; example: 40 gives 255 -
                    // 10200/100 = 153. The clamp keeps out-of-range values within a byte.
                    a = (byte)Math.Max(0, Math.Min(255, 255 - mat.Transparency * 255 / 100));
                }
            }
            catch { }

            try
            {
                var assetId = mat.AppearanceAssetId;
                if (assetId != null && assetId != ElementId.InvalidElementId)
                {
                    var appAsset = docDono.GetElement(assetId) as AppearanceAssetElement;
                    Asset asset = null;
                    try { asset = appAsset?.GetRenderingAsset(); } catch { }
                    if (asset != null)
                    {
                        var assetCor = _CorDoAsset(asset);
                        // The asset color is used only while RGB still equals the 180 grey
                        // default, that is when the material color was black or invalid, or
                        // happened to be exactly that grey.
                        if (assetCor != null && r == 180 && g == 180 && b == 180)
                        { r = assetCor[0]; g = assetCor[1]; b = assetCor[2]; }
                    }
                }
            }
            catch { }

            // The texture path is always overwritten here, with null if the lookup fails.
            try { tex = TextureExtractor.CaminhoTexturaDifusa(docDono, mat); }
            catch { tex = null; }
        }

        /// <summary>
        /// Procura a cor difusa no asset de renderização, testando as propriedades
        /// de cor dos esquemas de material mais comuns. Retorna null se nenhuma
        /// cor não-preta for encontrada.
        /// </summary>
        private static byte[] _CorDoAsset(Asset asset)
        {
            // Names are tried in order and the first non-black color wins, so an asset with
            // several of them takes the earliest.
            var nomesPropriedade = new[]
            {
                "generic_diffuse", "concrete_color", "masonry_cmu_color", "metal_color",
                "wood_color", "plastic_color", "glass_color", "stone_color", "ceramic_color"
            };
            foreach (string nome in nomesPropriedade)
            {
                try
                {
                    var prop = asset.FindByName(nome) as AssetPropertyDoubleArray4d;
                    if (prop == null) continue;
                    var valores = prop.GetValueAsDoubles();
                    if (valores == null || valores.Count < 3) continue;
                    // Asset colors are doubles from 0 to 1; clamping after scaling keeps, for
                    // example, 1.02 at 255 instead of wrapping.
                    byte cr = (byte)Math.Max(0.0, Math.Min(255.0, valores[0] * 255.0));
                    byte cg = (byte)Math.Max(0.0, Math.Min(255.0, valores[1] * 255.0));
                    byte cb = (byte)Math.Max(0.0, Math.Min(255.0, valores[2] * 255.0));
                    // An all-black value is treated as absent and the next name is tried.
                    if (cr + cg + cb > 0) return new byte[] { cr, cg, cb };
                }
                catch { }
            }
            return null;
        }

        private static int _HashMaterial(byte r, byte g, byte b, byte a, float metallic, float roughness,
            string texturaCaminho, long elementoId, long materialId)
        {
            // Example: metallic 0.5 maps to 127 and roughness 0.8 to 204.
            int met = (int)(Math.Max(0f, Math.Min(1f, metallic)) * 255f);
            int rou = (int)(Math.Max(0f, Math.Min(1f, roughness)) * 255f);
            // RGBA is packed one byte each into the seed; r << 24 can set the sign bit, which does
            // no harm to the mixing.
            int h = r << 24 | g << 16 | b << 8 | a;
            h = h * 31 + met;
            h = h * 31 + rou;
            // A null or empty path adds nothing, so it hashes the same as no texture.
            if (!string.IsNullOrEmpty(texturaCaminho))
                h = h * 31 + texturaCaminho.GetHashCode();
            if (elementoId != -1)
            {
                // Both 32-bit halves of each id are mixed in so ids above 32 bits still change the
                // key; -1 ids are left out.
                h = h * 31 + (int)(elementoId & 0xFFFFFFFFL);
                h = h * 31 + (int)((elementoId >> 32) & 0xFFFFFFFFL);
            }
            if (materialId != -1)
            {
                h = h * 31 + (int)(materialId & 0xFFFFFFFFL);
                h = h * 31 + (int)((materialId >> 32) & 0xFFFFFFFFL);
            }
            return h;
        }

        /// <summary>
        /// Hash FNV-1a de posição (quantizada a 0,1 mm) e normal (quantizada a 1/127),
        /// usado para deduplicar vértices dentro de um mesmo builder.
        /// </summary>
        private static long _HashVertice(float x, float y, float z, float nx, float ny, float nz)
        {
            const long FNV_OFFSET = unchecked((long)0xcbf29ce484222325UL);
            const long FNV_PRIME = 1099511628211L;

            // Positions are in metres, so multiplying by 10000 quantizes to 0.1 mm; example: x =
            // 1.23456 becomes 12346.
            int qx = (int)Math.Round((double)(x * 10000f));
            int qy = (int)Math.Round((double)(y * 10000f));
            int qz = (int)Math.Round((double)(z * 10000f));
            // Normal components from -1 to 1 become integers from -127 to 127; example: 0.7071
            // becomes 90.
            int qnx = (int)Math.Round((double)(nx * 127f));
            int qny = (int)Math.Round((double)(ny * 127f));
            int qnz = (int)Math.Round((double)(nz * 127f));

            long h = FNV_OFFSET;
            // Casting to uint before the XOR zero-extends negative values instead of filling the
            // upper 32 bits with ones.
            h = (h ^ (uint)qx) * FNV_PRIME;
            h = (h ^ (uint)qy) * FNV_PRIME;
            h = (h ^ (uint)qz) * FNV_PRIME;
            h = (h ^ (uint)qnx) * FNV_PRIME;
            h = (h ^ (uint)qny) * FNV_PRIME;
            h = (h ^ (uint)qnz) * FNV_PRIME;
            return h;
        }

        /// <summary>
        /// Raw integer BuiltInCategory values read only by _CategoriasFiltro; as a HashSet, a
        /// repeated value would count once.
        /// </summary>
        private static readonly HashSet<int> _CATEGORIAS_3D = new HashSet<int>
        {
            -2008044,
            -2008049,
            -2008055,
            -2001160,
            -2008000,
            -2008010,
            -2008016,
            -2008013,
            -2008123,
            -2008122,
            -2008050,
            -2008020,
            -2001140,
            -2001040,
            -2001060,
            -2001120,
            -2008132,
            -2008128,
            -2008130,
            -2008126,
            -2008099,
            -2000011,
            -2000032,
            -2000035,
            -2000038,
            -2000023,
            -2000014,
            -2000120,
            -2000180,
            -2000080,
            -2001000,
            -2000151,
            -2003400,
            -2001330,
            -2001320,
            -2001300,
            -2000100,
            -2001260,
            -2001340,
            -2001180,
            -2001220,
            -2001360,
            -2001354,
            -2001336,
            -2009000,
            -2009003,
            -2009009,
            -2008208,
            -2008193,
            -2008212,
        };
    }
}
