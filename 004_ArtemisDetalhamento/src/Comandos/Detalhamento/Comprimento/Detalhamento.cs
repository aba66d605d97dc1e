using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharComprimentoDeTubo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        private Document       _doc;
        private UIDocument     _uidoc;
        private View           _view;
        private int            _escala;
        private XYZ            _right;
        private XYZ            _up;
        private FamilySymbol   _symComprimento;   // tipo de tag resolvido na Fase 0

        // Parâmetros de filtragem dos tubos
        private const double Z_VERTICAL_LIMITE = 0.7;
        /// <summary>
        /// Sheet millimetres, scaled through MmP. At scale 100 this is 1 m of model length.
        /// </summary>
        private const double MIN_LEN_TELA_MM   = 10.0;

        // Margem extra ao redor da tag na detecção de colisão (folha mm).
        private const double MARGEM_MM = 0.0;

        // Threshold ao longo da linha do tubo abaixo do qual a ponta da leader fica visualmente
        // alinhada com o tubo e o leader line some (folha mm).
        private const double LEADER_ALONG_THRESHOLD_MM = 2.0;

        // Cache da dimensão medida da tag no Pré-dimension (por id do tipo de tag → TypeId do pipe).
        // Guarda tupla (w, h, headU, headV) em coordenadas UV em unidades internas.
        private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.Dictionary<long, (double w, double h, double headU, double headV)>> _cacheDimMedido = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Dictionary<long, (double, double, double, double)>>();

        // Obstáculos mapeados na Fase 2.
        private readonly System.Collections.Generic.List<ObstaculoRect> _obstaculos = new System.Collections.Generic.List<ObstaculoRect>();

        // AABBs (uMin, vMin, uMax, vMax) das tags já planejadas.
        private readonly System.Collections.Generic.List<(double, double, double, double)> _tagsColocadas = new System.Collections.Generic.List<(double, double, double, double)>();

        // Categorias físicas que a tag deve contornar.
        private static readonly BuiltInCategory[] CATS_FISICO =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FabricationHangers,
        };

        // Categorias de anotação que a tag deve contornar.
        private static readonly BuiltInCategory[] CATS_ANOTACAO =
        {
            BuiltInCategory.OST_Dimensions, // Cotas
            BuiltInCategory.OST_GenericAnnotation, // Anotacoes genericas
            BuiltInCategory.OST_Lines, // Linhas de modelo/detalhe
        };

        // Candidatos de t na curva (parâmetro normalizado ao longo do tubo, [0..1]).
        // Mais próximos do centro primeiro; o planejador testa os dois lados do tubo por candidato antes de avançar.
        private static readonly double[] T_CANDIDATOS = { 0.5, 0.3, 0.7, 0.1, 0.9, 0.05, 0.95 };

        /// <summary>
        /// Plan for one tag in view UV coordinates. UTag/VTag is the planned box centre, and
        /// UPipe/VPipe is the point on the pipe it was built from. RefPt is that same point in 3D
        /// and gives the depth for PtDeUv.
        /// </summary>
        private class Plano
        {
            public Element Pipe;
            public FamilySymbol Sym;
            public double UTag, VTag;
            public double UPipe, VPipe;
            public XYZ RefPt;
            public double AabbHalfU, AabbHalfV;
            public double TagW, TagH;
            // Direcao do pipe em UV unitario.
            // Usados pelo InserirTags para decidir se a leader eh perpendicular ao pipe.
            public double DuDir, DvDir;
            // Offset do centro do bounding box medido (Pré-dimension) em relacao ao TagHeadPosition.
            public double HeadOffU, HeadOffV;
        }

        // Marcador de obstáculo detectado. Para tubos e dutos usamos OBB (caixa orientada pelo
        // modelo); para os demais usamos AABB com cos=1, sin=0 (mesma
        // fórmula SAT confinada a um caso). hU+hV são half-extents na direção principal e
        // perpendicular; cos/sin é o ângulo do primeiro eixo. id é o ElementId para excluir auto-colisão.
        private struct ObstaculoRect
        {
            public double cU, cV;
            public double hU, hV;       // half-extents em UV
            public double cosA, sinA;   // ângulo do eixo principal (U'); cosA=1 => AABB puro
            public long id;             // ElementId do obstáculo; 0 para tags planejadas

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
                => new ObstaculoRect { cU=(uMin+uMax)*0.5, cV=(vMin+vMax)*0.5,
                                       hU=(uMax-uMin)*0.5, hV=(vMax-vMin)*0.5,
                                       cosA=1.0, sinA=0.0, id=id };

            // cU,cV = centro; hLen,hWid = half-extents em coords "em linha" e "perpendicular";
            // angRad = ângulo da direção "em linha" no plano de projeção.
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid,
                                                double angRad, long id)
                => new ObstaculoRect { cU=cU, cV=cV, hU=hLen, hV=hWid,
                                       cosA=System.Math.Cos(angRad), sinA=System.Math.Sin(angRad), id=id };
        }

        /// <summary>
        /// Runs the phases in a fixed order. Planning needs the measured sizes and the obstacle
        /// map, and the measuring transaction is rolled back before the obstacles are mapped, so
        /// the throwaway tags never show up as obstacles.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc   = _uidoc.Document;
            // A failed reload is ignored, and the command goes on with whatever configuration
            // values are already loaded.
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }

            View activeView = _uidoc.ActiveView;
            if (activeView == null || activeView.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Comprimento de Tubo",
                    "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Cancelled;
            }

            _view    = activeView;
            _escala  = activeView.Scale;
            _right   = activeView.RightDirection;
            _up      = activeView.UpDirection;

            // --- Fase 0: resolver FamilySymbol pelo nome configurado ---
            _symComprimento = ResolverSymbolComprimento();
            // Every early exit here and below returns Succeeded with no dialog, so an unknown tag
            // family or a view with no eligible pipes ends the command silently.
            if (_symComprimento == null) return Result.Succeeded;

            // --- Fase 1: coletar tubos horizontais ---
            var tubos = ColetarTubosHorizontais();
            if (tubos.Count == 0) return Result.Succeeded;

            // --- Fase 1b: filtrar tubos que ja tem tag do mesmo tipo ---
            var tubosSemTag = FiltrarJaTagueados(tubos);
            if (tubosSemTag.Count == 0) return Result.Succeeded;

            // --- Ativar o FamilySymbol (idempotente, evita erro em documento com tag nunca usada) ---
            AtivarSymbol();

            // --- Fase 1d: Pré-dimension (coloca tag genérica, mede BBox, desfaz) ---
            // Cria uma tag descartável no centro de um pipe de cada tipo, força regenerate e mede a bounding
            // box real — usada depois na detecção de colisão para dimensionar a tag verdadeira.
            MedirTagSizes(tubosSemTag);

            // --- Fase 2: mapear obstáculos do plano ---
            MapearObstaculos();

            // --- Fase 3: planejar posição de cada tag (greedy, ignora colisão com próprio pipe) ---
            var planos = new System.Collections.Generic.List<Plano>();
            // Plans are built in collector order, and each plan reserves its box for the pipes
            // after it, so earlier pipes get the better spots.
            foreach (var pipe in tubosSemTag)
            {
                var plano = PlanejarTag(pipe);
                if (plano != null) planos.Add(plano);
            }

            // --- Fase 4: transação única para todas as tags (com pós-ajuste AABB) ---
            InserirTags(planos);
            return Result.Succeeded;
        }

        // ================================================================
        // Fase 0 — Resolução do tipo de tag
        // ================================================================

        private FamilySymbol ResolverSymbolComprimento()
        {
            string nomeFamilia = Artemis.FrontEnd.Shared.ArtemisConfig.TagComprimentoFamilia;
            List<string> tipos = Artemis.FrontEnd.Shared.ArtemisConfig.TagComprimentoTipos;
            // Returns null when no family name or no usable type name is configured, which ends
            // the command.
            if (string.IsNullOrWhiteSpace(nomeFamilia) || tipos == null || tipos.Count == 0) return null;

            // Only the first non-blank type name in the list is used. Any later names are ignored.
            string nomeTipo = tipos.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            if (string.IsNullOrWhiteSpace(nomeTipo)) return null;

            Element tag = null;
            // Family and type names are compared case-insensitively. An exact family and type
            // match returns at once. Otherwise the first symbol of that family in collector order
            // is kept as a fallback.
            foreach (FamilySymbol sym in new FilteredElementCollector(_doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_PipeTags)
                        .Cast<FamilySymbol>())
            {
                try
                {
                    string fam  = sym.Family?.Name;
                    string tipo = null;
                    // The type name is read from SYMBOL_NAME_PARAM first and falls back to Name
                    // when that is empty.
                    try { tipo = sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
                    if (string.IsNullOrEmpty(tipo))
                    {
                        try { tipo = sym.Name; } catch { }
                    }

                    if (!string.Equals(fam, nomeFamilia, System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (tag == null) tag = sym;
                    if (string.Equals(tipo, nomeTipo, System.StringComparison.OrdinalIgnoreCase)) return sym;
                }
                catch { }
            }

            // Null when no symbol in the pipe tag category has the configured family name.
            return (FamilySymbol)tag;
        }

        private void AtivarSymbol()
        {
            // Activate needs an open transaction, so a separate transaction is committed only when
            // the symbol is still inactive.
            if (_symComprimento == null || _symComprimento.IsActive) return;
            using (var t = new Transaction(_doc, "ArtemisX - ativar tag comprimento"))
            {
                t.Start();
                try { _symComprimento.Activate(); } catch { }
                t.Commit();
            }
        }

        // ================================================================
        // Fase 1 — Coleta de tubos horizontais
        // ================================================================

        private List<Element> ColetarTubosHorizontais()
        {
            var resultado = new List<Element>();
            var tubos = new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (var el in tubos)
            {
                try
                {
                    var lc = el.Location as LocationCurve;
                    if (lc?.Curve == null) continue;
                    if (!(lc.Curve is Line line)) continue;

                    XYZ dir;
                    // dir is a unit vector, so |dir.Z| > 0.7 drops pipes steeper than about 44.4
                    // degrees from horizontal. Only straight Line curves get this far.
                    try { dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize(); }
                    catch { continue; }

                    // Filtra vertical
                    if (System.Math.Abs(dir.Z) > Z_VERTICAL_LIMITE) continue;

                    // Filtra muito curto na tela
                    var p0 = line.GetEndPoint(0);
                    var p1 = line.GetEndPoint(1);
                    UvDePt(p0, out double u0, out double v0);
                    UvDePt(p1, out double u1, out double v1);
                    double du = u1 - u0, dv = v1 - v0;
                    // The length is measured after projection onto the view plane. A pipe running
                    // almost along the view direction can be long in the model and still be
                    // dropped here.
                    if (System.Math.Sqrt(du * du + dv * dv) < MmP(MIN_LEN_TELA_MM)) continue;

                    resultado.Add(el);
                }
                catch { }
            }

            return resultado;
        }

        // Filtra os tubos que ja sao alvo de uma IndependentTag do mesmo tipo na view corrente,
        // comparando pelos GetTaggedLocalElementIds de cada tag.
        private List<Element> FiltrarJaTagueados(List<Element> tubos)
        {
            // Only tags of exactly this symbol count. A pipe carrying a tag of another type is
            // still tagged again.
            if (!(_symComprimento is FamilySymbol sym)) return tubos;

            long idSym = Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id);
            // With an id of 0 nothing is filtered, and every pipe goes on.
            if (idSym == 0) return tubos;

            var jaTaggedos = new HashSet<long>();
            foreach (IndependentTag tag in new FilteredElementCollector(_doc, _view.Id)
                        .OfClass(typeof(IndependentTag))
                        .Cast<IndependentTag>())
            {
                try
                {
                    if (Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.GetTypeId()) != idSym) continue;
                    foreach (var eid in tag.GetTaggedLocalElementIds())
                        jaTaggedos.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(eid));
                }
                catch { }
            }

            return tubos.Where(t => !jaTaggedos.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(t.Id))).ToList();
        }

        // ================================================================
        // Fase 1d — Medição do tamanho real da tag (Pré-dimension)
        // ================================================================

        // Para cada tipo de pipe: coloca 1 tag genérica temporária,
        // regenera, mede bbox + head position, cacheia em _cacheDimMedido, faz rollback.
        // O rollback limpa a view antes da transação definitiva InserirTags começar.
        private void MedirTagSizes(List<Element> tubos)
        {
            // The cache is cleared on every run, so sizes measured for an earlier view or scale
            // are never reused.
            _cacheDimMedido.Clear();
            if (_symComprimento is not FamilySymbol sym) return;

            long idSym = Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id);
            _cacheDimMedido[idSym] = new Dictionary<long, (double, double, double, double)>();

            // Agrupa por TypeId pra só medir uma vez por tipo (mais rápido).
            var tiposUnicos = new Dictionary<long, Element>();
            // Only the first pipe of each pipe type is measured. All pipes of that type reuse its
            // width, height and head offset, even if their tag text differs.
            foreach (var pc in tubos)
            {
                long typeRawId = Autodesk.Revit.DB.ElementIdCompat.ValorId(pc.GetTypeId());
                if (!tiposUnicos.ContainsKey(typeRawId))
                    tiposUnicos[typeRawId] = pc;
            }

            using (var t = new Transaction(_doc, "ArtemisX - Medir tag comprimento"))
            {
                t.Start();
                foreach (var kv in tiposUnicos)
                {
                    long typeId = kv.Key;
                    Element pipe = kv.Value;
                    try
                    {
                        var lc = pipe.Location as LocationCurve;
                        if (lc == null) continue;

                        // The midpoint of the curve (normalized parameter 0.5) serves as both the
                        // tag head and the reference position.
                        XYZ meio = lc.Curve.Evaluate(0.5, true);
                        var refAlvo = new Reference(pipe);

                        // Cria tag genérica temporária (sem leader), horizontal: a caixa medida é o tamanho
                        // próprio da tag, que o planejamento gira ao longo de cada tubo.
                        IndependentTag novaTag = null;
                        try
                        {
                            // Horizontal is tried first and AnyModelDirection only if that throws.
                            // When neither works, this pipe type gets no cache entry, and its
                            // pipes are later skipped by PlanejarTag.
                            novaTag = IndependentTag.Create(
                                _doc, _symComprimento.Id, _view.Id,
                                refAlvo, false,
                                TagOrientation.Horizontal, meio);
                        }
                        catch
                        {
                            try
                            {
                                novaTag = IndependentTag.Create(
                                    _doc, _symComprimento.Id, _view.Id,
                                    refAlvo, false,
                                    TagOrientation.AnyModelDirection, meio);
                            }
                            catch { continue; }
                        }
                        if (novaTag == null) continue;

                        try { novaTag.HasLeader = false; } catch { }
                        try { novaTag.TagHeadPosition = meio; } catch { }

                        // With manual regeneration the new tag has no valid bounding box until
                        // Regenerate runs.
                        _doc.Regenerate();

                        // Mede o bbox real.
                        BoundingBoxXYZ bb = novaTag.get_BoundingBox(_view);
                        if (bb != null)
                        {
                            var gUv = BbParaUv(bb);
                            if (gUv != null)
                            {
                                double w = gUv.Value.uMax - gUv.Value.uMin;
                                double h = gUv.Value.vMax - gUv.Value.vMin;
                                // Offset do centro do bbox relativo ao TagHeadPosition atual,
                                // usado para posicionar a tag definitiva.
                                XYZ headAtual = novaTag.TagHeadPosition;
                                UvDePt(headAtual, out double headU, out double headV);
                                double bbCU = (gUv.Value.uMin + gUv.Value.uMax) * 0.5;
                                double bbCV = (gUv.Value.vMin + gUv.Value.vMax) * 0.5;
                                double headOffU = bbCU - headU;
                                double headOffV = bbCV - headV;

                                // The head offset is the box centre minus the head position.
                                // Example: head at (10.00, 5.00) and box centre at (10.10, 5.02)
                                // give an offset of (0.10, 0.02), which InserirTags subtracts from
                                // the planned centre.
                                _cacheDimMedido[idSym][typeId] = (w, h, headOffU, headOffV);
                            }
                        }
                    }
                    catch { }
                }
                t.RollBack(); // limpa as tags descartáveis.
            }
        }

        // Lê a dimensão cacheada para um pipe específico (via TypeId).
        // Retorna null se não foi possível medir.
        private (double w, double h, double headU, double headV)? ObterDimensoesMedidas(Element pipe)
        {
            // Null means either no symbol or no measurement for this pipe's type. PlanejarTag
            // treats both the same way and skips the pipe.
            if (!(_symComprimento is FamilySymbol sym) || pipe == null) return null;
            long idSym = Autodesk.Revit.DB.ElementIdCompat.ValorId(sym.Id);
            long idPipe = Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.GetTypeId());
            if (_cacheDimMedido.TryGetValue(idSym, out var rasPorPipe) &&
                rasPorPipe.TryGetValue(idPipe, out var info))
                return info;
            return null;
        }

        // ================================================================
        // Fase 2 — Mapeamento de obstáculos
        // ================================================================

        private void MapearObstaculos()
        {
            // Planned tag boxes are reset together with the obstacles, so each run starts with no
            // reserved positions.
            _obstaculos.Clear();
            _tagsColocadas.Clear();

            // Físico: categorias de CATS_FISICO.
            foreach (var cat in CATS_FISICO)
            {
                // Only pipe and duct curves try an oriented box. Fittings, accessories,
                // fabrication parts and hangers always use the view-aligned box.
                bool pipeOne = cat == BuiltInCategory.OST_PipeCurves || cat == BuiltInCategory.OST_DuctCurves;
                try
                {
                    var elems = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                    foreach (var el in elems)
                    {
                        try
                        {
                            // Tubos e dutos => OBB; demais físicos (ou OBB indisponível) => AABB.
                            if (pipeOne)
                            {
                                var obb = ExtrairObbTubo(el);
                                // An oriented box replaces the axis-aligned one. A diagonal pipe's
                                // AABB would cover much of the empty area beside it.
                                if (obb != null) { _obstaculos.Add(obb.Value); continue; }
                            }
                            var gUv = BbParaUv(el.get_BoundingBox(_view));
                            if (gUv != null)
                                _obstaculos.Add(ObstaculoRect.FromAABB(
                                    gUv.Value.uMin, gUv.Value.vMin,
                                    gUv.Value.uMax, gUv.Value.vMax,
                                    Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id)));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Anotação: cotas (Dimensions), anotações genéricas, linhas de modelo/detalhe
            // (Lines). AABB puro.
            foreach (var cat in CATS_ANOTACAO)
            {
                try
                {
                    var elems = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                    foreach (var el in elems)
                    {
                        try
                        {
                            var gUv = BbParaUv(el.get_BoundingBox(_view));
                            if (gUv != null)
                                _obstaculos.Add(ObstaculoRect.FromAABB(
                                    gUv.Value.uMin, gUv.Value.vMin,
                                    gUv.Value.uMax, gUv.Value.vMax,
                                    Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id)));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // IndependentTags existentes na view
            foreach (IndependentTag tag in new FilteredElementCollector(_doc, _view.Id)
                        .OfClass(typeof(IndependentTag))
                        .Cast<IndependentTag>())
            {
                try
                {
                    var gUv = BbParaUv(tag.get_BoundingBox(_view));
                    if (gUv != null)
                        _obstaculos.Add(ObstaculoRect.FromAABB(
                            gUv.Value.uMin, gUv.Value.vMin,
                            gUv.Value.uMax, gUv.Value.vMax,
                            Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.Id)));
                }
                catch { }
            }

            // Textos soltos (Text notes)
            foreach (TextNote tn in new FilteredElementCollector(_doc, _view.Id)
                        .OfClass(typeof(TextNote))
                        .Cast<TextNote>())
            {
                try
                {
                    var gUv = BbParaUv(tn.get_BoundingBox(_view));
                    if (gUv != null)
                        _obstaculos.Add(ObstaculoRect.FromAABB(
                            gUv.Value.uMin, gUv.Value.vMin,
                            gUv.Value.uMax, gUv.Value.vMax,
                            Autodesk.Revit.DB.ElementIdCompat.ValorId(tn.Id)));
                }
                catch { }
            }
        }

        // ================================================================
        // Fase 3 — Planejamento de posicao de tag (tag vs. obstaculos)
        // ================================================================

        private Plano PlanejarTag(Element pipe)
        {
            // Returns null for non-line curves, for pipes shorter than the on-screen minimum, and
            // for pipe types with no measured size. Otherwise it always returns a plan, because of
            // the fallback below.
            var lc = pipe.Location as LocationCurve;
            if (lc?.Curve == null) return null;
            var line = lc.Curve as Line;
            if (line == null) return null;

            // Direcao do tubo e perpendicular na tela (em UV)
            var p0 = line.GetEndPoint(0);
            var p1 = line.GetEndPoint(1);
            UvDePt(p0, out double pU0, out double pV0);
            UvDePt(p1, out double pU1, out double pV1);
            double duPipe = pU1 - pU0;
            double dvPipe = pV1 - pV0;
            double lenPipe = System.Math.Sqrt(duPipe * duPipe + dvPipe * dvPipe);
            if (lenPipe < MmP(MIN_LEN_TELA_MM)) return null;

            double uDir = duPipe / lenPipe;
            double vDir = dvPipe / lenPipe;
            // (uPerp, vPerp) is the pipe direction turned 90 degrees counter-clockwise. The flip
            // makes it point to +V. For a pipe that is vertical on screen it points to -U. This
            // sets which side is tried first and which side the fallback uses.
            double uPerp = -vDir, vPerp = uDir;
            // Sempre no meio-plano +V da tela (acima do tubo)
            if (vPerp < -1e-9 || (System.Math.Abs(vPerp) < 1e-9 && uPerp > 0)) { uPerp = -uPerp; vPerp = -vPerp; }

            // Dimensão MEDIDA da tag (Pré-dimension). Se não medida, não planeja — nunca chutamos padrão.
            var dim = ObterDimensoesMedidas(pipe);
            if (dim == null) return null;
            // twMed lies along the pipe and thMed across it, because the measured horizontal tag
            // is treated as if rotated to the pipe direction.
            double twMed = dim.Value.w, thMed = dim.Value.h;
            double headU = dim.Value.headU, headV = dim.Value.headV;

            // Half-extents em UV da tag orientada paralela ao pipe.
            double aabbHU = (twMed / 2.0) * System.Math.Abs(uDir) + (thMed / 2.0) * System.Math.Abs(uPerp);
            // These are the half-extents of the view-aligned box around the rotated tag. Example:
            // w = 0.2, h = 0.05 at 45 degrees gives 0.1·0.707 + 0.025·0.707 ≈ 0.088 on both U and
            // V.
            double aabbHV = (twMed / 2.0) * System.Math.Abs(vDir) + (thMed / 2.0) * System.Math.Abs(vPerp);

            // Margem: deixa a tag encostada no cano, sem espaçamento extra.
            double margem = MmP(MARGEM_MM);

            // Espaço necessário entre o centro do tubo e o centro da tag, ao longo da perpendicular:
            // raio externo do tubo + meia altura da tag + margem.
            double halfOffSlack = thMed / 2.0;
            // The outer diameter is preferred, then the diameter parameter. If neither has a
            // value, dOffset stays 0 and the tag centre sits only half a tag height off the
            // centreline.
            double dOffset = 0.0;
            try
            {
                Parameter pOut = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (pOut != null && pOut.HasValue)
                {
                    dOffset = pOut.AsDouble() / 2.0;
                }
                else
                {
                    Parameter pIn = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (pIn != null && pIn.HasValue) dOffset = pIn.AsDouble() / 2.0;
                }
            }
            catch { }
            double modOffset = dOffset + halfOffSlack + margem;

            // Ignora só o pipe atual na contagem de conflitos.
            var ignorarTags = new HashSet<long> { Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id) };

            // The first candidate with zero conflicts wins. That is at most 7 positions × 2 sides
            // = 14 tests, and a lower count is never compared against another.
            foreach (double tCurve in T_CANDIDATOS)
            {
                XYZ cvPt = line.Evaluate(tCurve, normalized: true);
                UvDePt(cvPt, out double uPipe, out double vPipe);

                // +1 is the +V side chosen above, and -1 is the opposite side at the same
                // distance.
                foreach (int sign in new[] { +1, -1 })
                {
                    double uC_test = uPipe + sign * uPerp * modOffset;
                    double vC_test = vPipe + sign * vPerp * modOffset;

                    // The pipe's own obstacle is excluded, but boxes of tags already planned are
                    // always counted.
                    int conflitos = ContarConflitosObb(uC_test, vC_test, aabbHU, aabbHV, ignorarTags);
                    if (conflitos == 0)
                    {
                        return MontarPlano(pipe, _symComprimento, uC_test, vC_test, uPipe, vPipe, cvPt,
                                           twMed, thMed, uDir, vDir, headU, headV, aabbHU, aabbHV);
                    }
                }
            }

            // Fallback: nenhum candidato passou — vai no meio, +V, num lugar determinístico.
            XYZ mid = line.Evaluate(0.5, normalized: true);
            // The fallback is used when every candidate collided. It accepts overlaps, is always
            // the midpoint on the +1 side, and still reserves its box.
            UvDePt(mid, out double uMid, out double vMid);
            double uCFallback = uMid + 1.0 * uPerp * modOffset;
            double vCFallback = vMid + 1.0 * vPerp * modOffset;
            return MontarPlano(pipe, _symComprimento, uCFallback, vCFallback, uMid, vMid, mid,
                               twMed, thMed, uDir, vDir, headU, headV, aabbHU, aabbHV);
        }

        /// <summary>
        /// Every returned plan reserves its box in _tagsColocadas, so ContarConflitosObb sees it
        /// for all later pipes.
        /// </summary>
        private Plano MontarPlano(Element pipe, FamilySymbol sym, double uC, double vC,
                                 double uPipe, double vPipe, XYZ refPt,
                                 double w, double h, double duPipe, double dvPipe,
                                 double headOffU, double headOffV,
                                 double aabbHU, double aabbHV)
        {
            // Registra o AABB da tag planejada para as próximas detecções.
            _tagsColocadas.Add((uC - aabbHU, vC - aabbHV, uC + aabbHU, vC + aabbHV));

            return new Plano
            {
                Pipe     = pipe,
                Sym      = sym,
                UTag     = uC,
                VTag     = vC,
                UPipe    = uPipe,
                VPipe    = vPipe,
                RefPt    = refPt,
                AabbHalfU = aabbHU,
                AabbHalfV = aabbHV,
                TagW     = w,
                TagH     = h,
                DuDir    = duPipe,
                DvDir    = dvPipe,
                HeadOffU = headOffU,
                HeadOffV = headOffV,
            };
        }

        // ================================================================
        // SAT 2D: caixa da tag alinhada a UV (centro tCU/tCV, half-extents tHU/tHV) vs obstáculo orientado.
        // Eixos: U, V e os dois eixos locais do obstáculo.
        // ================================================================
        private static bool TestaColisao(double tCU, double tCV, double tHU, double tHV,
                                          ObstaculoRect ob)
        {
            // Fast-path AABB: ambas as caixas alinhadas a UV.
            if (ob.sinA == 0.0)
            {
                // The fast path is exact only because FromAABB sets sinA to exactly 0.0. The
                // comparisons are strict, so boxes that only share an edge do not count as
                // overlapping.
                return (tCU - tHU) < (ob.cU + ob.hU) && (tCU + tHU) > (ob.cU - ob.hU)
                    && (tCV - tHV) < (ob.cV + ob.hV) && (tCV + tHV) > (ob.cV - ob.hV);
            }

            // Eixos de teste: (1,0), (0,1), (cos_ob, sin_ob), (-sin_ob, cos_ob).
            // Projeta os halfs de ambas nos quatro eixos e checa overlap.
            double dx = tCU - ob.cU, dy = tCV - ob.cV;

            // Eixo (1,0): halfU_tag + halfU_projeto_ob deve cobrir |dx|.
            double pU = ob.hU * System.Math.Abs(ob.cosA) + ob.hV * System.Math.Abs(ob.sinA);
            // For two rectangles in 2D, these four axes are enough. A gap on any one of them
            // proves there is no overlap.
            if (System.Math.Abs(dx) > tHU + pU) return false;

            // Eixos (0,1)
            double pV = ob.hU * System.Math.Abs(ob.sinA) + ob.hV * System.Math.Abs(ob.cosA);
            if (System.Math.Abs(dy) > tHV + pV) return false;

            // Eixo do obstáculo
            double pDU = dx * ob.cosA + dy * ob.sinA;
            double qU = tHU * System.Math.Abs(ob.cosA) + tHV * System.Math.Abs(ob.sinA);
            if (System.Math.Abs(pDU) > qU + ob.hU) return false;

            // Eixo perpendicular ao obstáculo
            double pDV = -dx * ob.sinA + dy * ob.cosA;
            double qV = tHU * System.Math.Abs(ob.sinA) + tHV * System.Math.Abs(ob.cosA);
            if (System.Math.Abs(pDV) > qV + ob.hV) return false;

            return true;
        }

        // Conta todos os conflitos (obstáculos + AABBs das tags já planejadas). ignorarTags exclui
        // ids de obstáculos que não contam (o pipe alvo).
        private int ContarConflitosObb(double uC, double vC, double tHU, double tHV,
                                        System.Collections.Generic.HashSet<long> ignorarTags)
        {
            // Each obstacle and each planned box adds at most 1. The planner only checks whether
            // the count is zero.
            int c = 0;
            foreach (var o in _obstaculos)
            {
                // Pula auto-exclusão (pipe alvo).
                if (ignorarTags != null && ignorarTags.Contains(o.id)) continue;
                if (TestaColisao(uC, vC, tHU, tHV, o)) c++;
            }
            foreach (var (u1, v1, u2, v2) in _tagsColocadas)
                if (TestaColisao(uC, vC, tHU, tHV, ObstaculoRect.FromAABB(u1, v1, u2, v2, 0))) c++;
            return c;
        }

        // ================================================================
        // Fase 4 — Inserção das tags (pass único com pós-ajuste AABB)
        // ================================================================

        private void InserirTags(List<Plano> planos)
        {
            // All tags go into one transaction. A tag whose creation or adjustment throws is
            // skipped, and the rest are still committed.
            if (planos.Count == 0) return;

            using (var tx = new Transaction(_doc, "ArtemisX - Comprimento de Tubo"))
            {
                tx.Start();

                foreach (var plano in planos)
                {
                    try
                    {
                        // The head is placed at the planned centre minus the measured head offset,
                        // so the tag's box centre lands near UTag/VTag. RefPt supplies the depth
                        // along the view direction.
                        var refAlvo = new Reference(plano.Pipe);

                        // Passo 0: posição inicial da cabeça, descontando o offset medido entre
                        // o centro do bbox e o TagHeadPosition.
                        XYZ locInicial = PtDeUv(plano.UTag - plano.HeadOffU, plano.VTag - plano.HeadOffV, plano.RefPt);

                        // Usa leader só quando o centro da tag se desloca ao longo do pipe
                        // além do threshold. 2D apenas.
                        double dU   = plano.UTag - plano.UPipe;
                        // dotD is the shift of the tag centre along the pipe direction. Centres
                        // built in PlanejarTag are offset only along the perpendicular, so for
                        // those plans dotD is near zero.
                        double dV   = plano.VTag - plano.VPipe;
                        double dotD = dU * plano.DuDir + dV * plano.DvDir;
                        bool   altLeader = System.Math.Abs(dotD) > MmP(LEADER_ALONG_THRESHOLD_MM);

                        IndependentTag novaTag = null;
                        try
                        {
                            // This call uses the orientation order opposite to MedirTagSizes:
                            // AnyModelDirection first, then Horizontal.
                            novaTag = IndependentTag.Create(
                                _doc, plano.Sym.Id, _view.Id,
                                refAlvo, altLeader,
                                TagOrientation.AnyModelDirection, locInicial);
                        }
                        catch
                        {
                            try
                            {
                                novaTag = IndependentTag.Create(
                                    _doc, plano.Sym.Id, _view.Id,
                                    refAlvo, altLeader,
                                    TagOrientation.Horizontal, locInicial);
                            }
                            catch { continue; }
                        }
                        if (novaTag == null) continue;

                        // Registra a tag nas métricas do lote.
                        try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Comprimento", novaTag); }
                        catch { }

                        // Regenera pra calcular o bbox real da tag.
                        _doc.Regenerate();

                        // ---- Passo 1: move a tag para que o centro do bbox caia no centro planejado ----
                        try
                        {
                            // After Regenerate, the real box can differ from the measured one, for
                            // example with different tag text. The move below puts the actual box
                            // centre on the planned centre.
                            BoundingBoxXYZ bbTag = novaTag.get_BoundingBox(_view);
                            var tUv = BbParaUv(bbTag);
                            if (tUv != null)
                            {
                                double tCU = (tUv.Value.uMin + tUv.Value.uMax) * 0.5;
                                double tCV = (tUv.Value.vMin + tUv.Value.vMax) * 0.5;
                                double delUc = plano.UTag - tCU;
                                double delVc = plano.VTag - tCV;
                                if (System.Math.Abs(delUc) > 1e-9 || System.Math.Abs(delVc) > 1e-9)
                                {
                                    // The UV offset is converted back to model space along the
                                    // view's right and up directions, so the tag moves only within
                                    // the view plane.
                                    var originalMove = new XYZ(
                                        _right.X * delUc + _up.X * delVc,
                                        _right.Y * delUc + _up.Y * delVc,
                                        _right.Z * delUc + _up.Z * delVc);
                                    ElementTransformUtils.MoveElement(_doc, novaTag.Id, originalMove);
                                }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }

                tx.Commit();
            }
        }

        // ================================================================
        // Helpers UV / geometria
        // ================================================================

        private void UvDePt(XYZ pt, out double u, out double v)
        {
            // Projects onto the view's right and up directions, in internal units. The component
            // along the view direction is dropped.
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X    + pt.Y * _up.Y    + pt.Z * _up.Z;
        }

        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            // Only the in-plane offset is added to refPt, so the result keeps refPt's depth.
            // Because the right and up directions are perpendicular unit vectors, projecting the
            // result gives back (uAlvo, vAlvo).
            UvDePt(refPt, out double uRef, out double vRef);
            double du = uAlvo - uRef;
            double dv = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        private (double uMin,double vMin,double uMax,double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            // A null box gives null, and callers then skip that element.
            if (bb == null) return null;
            double uMn = double.MaxValue, uMx = double.MinValue;
            double vMn = double.MaxValue, vMx = double.MinValue;
            // Bits 0, 1 and 2 of i pick Min or Max for X, Y and Z, so all 8 corners are projected.
            // The result is the view-aligned box around the whole projection.
            for (int i = 0; i < 8; i++)
            {
                double ux = (i & 1) == 0 ? bb.Min.X : bb.Max.X;
                double uy = (i & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double uz = (i & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                UvDePt(new XYZ(ux, uy, uz), out double u, out double v);
                if (u < uMn) uMn = u;
                if (u > uMx) uMx = u;
                if (v < vMn) vMn = v;
                if (v > vMx) vMx = v;
            }
            return (uMn, vMn, uMx, vMx);
        }

        /// <summary>
        /// Converts sheet millimetres to model length through the view scale. Example: 10 mm at
        /// scale 50 is 500 mm in the model, about 1.64 ft internally.
        /// </summary>
        private double MmP(double mmPapel) =>
            UnitUtils.ConvertToInternalUnits(mmPapel * _escala, UnitTypeId.Millimeters);
    }
}
