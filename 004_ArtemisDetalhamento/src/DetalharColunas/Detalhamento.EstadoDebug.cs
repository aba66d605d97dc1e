using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Diagnostics;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ---------- ESTADO OTIMIZADO (preenchido em Execute) ----------
        private List<PlanRegionInfo> _planRegions = new List<PlanRegionInfo>();
        // cache: colunaId (ref ou pipeType) → numero sequencial
        private Dictionary<long, int> _colunasPorOrigem = new Dictionary<long, int>();
        // modo de organização: "sistema" ou "material"
        private string _modoOrganizacao = "sistema";
        // overrides vindos da janela Organizar (chave = NormalizarSistema do item; valor = string)
        private Dictionary<string, string> _familiaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed case-insensitively like _familiaPorItem, so keys that differ only in case map to
        /// the same override.
        /// </summary>
        private Dictionary<string, string> _nomenclaturaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Parâmetros compartilhados (SharedParameters) que a Tag/Symbol da coluna usa.
        private readonly List<(Guid id, string nome)> _paramsSharedDaTag = new List<(Guid, string)>();
        // Cache de FamilySymbol resolvido por name@@fam (evita iterar a coleção a cada tag)
        private readonly Dictionary<string, FamilySymbol> _cacheSyms = new Dictionary<string, FamilySymbol>();
        // Categorias de conexões e acessórios de tubulação.
        private readonly HashSet<int> _catAcessorio = new HashSet<int>
        {
            (int)BuiltInCategory.OST_PipeFitting,
            (int)BuiltInCategory.OST_PipeAccessory
        };
        /// <summary>
        /// Default tag footprint in millimetres: 8 wide and 10.5 tall.
        /// </summary>
        private double _tagLargMm = 8.0, _tagAlturaMm = 10.5;
        /// <summary>
        /// The debug drawers do nothing while this list is null or empty.
        /// </summary>
        private List<ObstaculoRect> _obstaculos = new List<ObstaculoRect>();
        // Cache: FamilySymbol.Id → (largura, altura) em feet (família-dependente, invariante por execução)
        private Dictionary<long, (double W, double H)> _cacheDimsTagTuboPorSym = new Dictionary<long, (double, double)>();
        // Cache: (symId, texto) → (W, H)
        private Dictionary<(long, string), (double W, double H)> _cacheDimsTagTuboPorTexto = new Dictionary<(long, string), (double, double)>();
        // (symId, texto) para os quais se usa o cache de texto.
        private HashSet<(long, string)> _cacheDimsTagTuboPorTextoExato = new HashSet<(long, string)>();
        // Cache: cotaTypeId.IntegerValue → TEXT_SIZE em feet (invariante por instância)
        private Dictionary<long, double> _cacheTextSizeCotaPorTipo = new Dictionary<long, double>();
        // Cache: TAG symbolId → markers renderizados (invariante por família)
        private Dictionary<long, List<ObstaculoRect>> _cacheRenderedMarkers = new Dictionary<long, List<ObstaculoRect>>();
        // Cache por sym: a família carrega marcador "Caixa" (MARCADORES_CAIXA)?
        private Dictionary<long, bool> _cacheEhCaixaPorSym = new Dictionary<long, bool>();
        // Cache: symId → TAG tem parametro Visibilidade testavel? (invariante por familia)
        private Dictionary<long, bool> _cacheTemVisParamPorSym = new Dictionary<long, bool>();
        // Cache: (categoria, fase) → true se está com subcategoria oculta.
        private Dictionary<long, bool> _cacheSubcatHiddenPorCat = new Dictionary<long, bool>();

        // Flags do review ET-06 (layout do atendimento vertical).
        // Definem quais layouts o review verifica. Por padrão, tudo ligado.
        private bool _et06Coluna = true;
        private bool _et06Linha = true;
        private bool _et06Split = true;
        private bool _et06Cascata = true;
        private bool _et06Escalonado = true;

        // ---------- POOL ABSTRATO ----------

        // Tipos com prefixo automatico (CV, ESG, PLU, etc)
        private static readonly Dictionary<string, string> TIPOS_TAG = new Dictionary<string, string>
        {
            { "Ventilacao", "Coluna - Ventilacao - {sentido}" },
            { "Pluvial", "Coluna - Pluvial - {sentido}" },
            { "Esgoto", "Coluna - Esgoto - {sentido}" },
            { "Agua Quente", "Coluna - Agua Quente - {sentido}" },
            { "Agua Fria", "Coluna - Agua Fria - {sentido}" },
        };

        // Prefixos por disciplina (padrão auto)
        private static readonly Dictionary<string, string> PREFIXO_POR_DISCIPLINA = new Dictionary<string, string>
        {
            { "Ventilacao", "CV" },
            { "Esgoto", "ESG" },
            { "Pluvial", "PLU" },
            { "Agua Quente", "AQ" },
            { "Agua Fria", "AF" }
        };

        /// <summary>
        /// Not interchangeable with PREFIXO_POR_DISCIPLINA. Esgoto maps to EG here but ESG there,
        /// and Pluvial maps to PL here but PLU there.
        /// </summary>
        private static readonly Dictionary<string, string> DISC_SIGLA = new Dictionary<string, string>
        {
            { "Agua Quente", "AQ" }, { "Agua Fria", "AF" }, { "Esgoto", "EG" },
            { "Pluvial", "PL" }, { "Ventilacao", "CV" }
        };

        // ---------- CONSTANTES ----------

        private static readonly Guid COLUNA_PARAM_GUID = new Guid("41d949b1-0943-4010-a8b6-f217b52580f2");

        // Palavras-chave de disciplina (checadas como substring lowercase no nome/sistema)
        private static readonly (string disc, string[] kws)[] _kwDisciplinaTexto = new[]
        {
            ("Agua Quente", new[] { "quente", "recirc", "aq" }),
            ("Ventilacao", new[] { "ventila", "ventilac" }),
            ("Pluvial", new[] { "pluvial", "chuva", "agp" }),
            ("Gordura", new[] { "gordura" }),
            ("Espuma", new[] { "espuma" }),
            ("Incendio", new[] { "incend", "hidrant", "sprinkler" }),
            ("Irrigacao", new[] { "irriga" }),
            ("Esgoto", new[] { "esgoto", "sanit" }),
            ("Agua Fria", new[] { "fria", "frio", "abastec", "agua ", "af " })
        };

        // Nomes de parametros que NAO devem ser copiados pra tag (falso match por substring)
        private static readonly string[] PARAM_NOME_EXCLUIR = new[]
        {
            "diametro", "diâmetro", "diameter", "diam",
            "sistema", "system", "material",
            "tamanho", "size", "comprimento", "length",
            "espessura", "thickness", "pressao", "pressure",
            "vazao", "flow", "velocidade", "velocity",
            "temperatura", "temperature", "rugosidade", "roughness",
            "nivel", "nível", "level", "marca", "mark"
        };

        /// <summary>
        /// Pairs of limit in millimetres and weight, listed by ascending limit. The weights rise
        /// steeply, from 1 at 5 mm to 20000 at 150 mm.
        /// </summary>
        private static readonly (double limMm, int peso)[] TABELA_DISTANCIA = new (double limMm, int peso)[]
        {
            (5, 1), (10, 2), (15, 5), (20, 15), (30, 60), (50, 250), (70, 1000), (100, 5000), (150, 20000)
        };

        // Nomes de família reconhecidos como tag de coluna
        private static readonly string[] FAMS_TAG_COLUNA = new[]
        {
            "ID.COLUNA", "Coluna", "Anotacao_Coluna", "coluna", "col", "Col", "col.", "Col."
        };

        /// <summary>
        /// Static, so the value is shared across every Detalhamento instance in the process, not
        /// reset per command run.
        /// </summary>
        private static string _debugLogPath = null;

        // Marcadores que identificam uma família de tag "Caixa"
        private static readonly string[] MARCADORES_CAIXA = new[] { "Caixa" };

        // Conta recursivamente os sólidos com volume (entrando nas instâncias aninhadas).
        private static void ContarSolidos(GeometryElement geom, ref ContagemSolidos contagem)
        {
            foreach (GeometryObject obj in geom)
            {
                // A failure on one object skips only that object. The rest of the element still
                // counts.
                try
                {
                    if (obj is GeometryInstance inst)
                    {
                        var sub = inst.GetSymbolGeometry();
                        if (sub != null) ContarSolidos(sub, ref contagem);
                    }
                    else if (obj is Solid solido && solido.Faces != null && solido.Faces.Size > 0 && solido.Volume > 1e-9)
                    {
                        // Only solids that have faces and a volume above 1e-9 are counted, so
                        // empty solids are ignored.
                        contagem.n++;
                    }
                }
                catch { }
            }
        }

        // Estilo gráfico visível na vista? Sem estilo ou sem categoria conta como visível.
        private bool EstiloVisivel(ElementId styleId)
        {
            // A missing style, a missing category or any failure counts as visible. Geometry is
            // therefore dropped only when its category is explicitly hidden in _view.
            if (styleId == null || styleId == ElementId.InvalidElementId) return true;
            try
            {
                var cat = (_doc.GetElement(styleId) as GraphicsStyle)?.GraphicsStyleCategory;
                if (cat == null) return true;
                return !_view.GetCategoryHidden(cat.Id);
            }
            catch { return true; }
        }

        // Expande as extents UV com os 8 cantos de uma bounding box (marca achou).
        private void ExpandirComBoundingBoxVisivel(BoundingBoxXYZ bb, Transform xform, ref ExtentsVisiveis ext)
        {
            if (bb == null) return;
            var tBb = bb.Transform;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        var p = new XYZ(x, y, z);
                        // The box's own transform is applied first, then the accumulated instance
                        // transform. Swapping the order would place the corners wrongly for
                        // rotated boxes.
                        if (tBb != null) p = tBb.OfPoint(p);
                        if (xform != null) p = xform.OfPoint(p);
                        var (u, v) = UvDePt(p);
                        if (u < ext.uMin) ext.uMin = u;
                        if (u > ext.uMax) ext.uMax = u;
                        if (v < ext.vMin) ext.vMin = v;
                        if (v > ext.vMax) ext.vMax = v;
                        // Set on every corner processed, so it becomes true as soon as any box
                        // contributes.
                        ext.achou = true;
                    }
        }

        // Extents UV dos sólidos cujo estilo está visível na vista.
        private void ExpandirComGeometriaVisivel(GeometryElement geomEl, Transform xform, ref ExtentsVisiveis ext)
        {
            foreach (GeometryObject obj in geomEl)
            {
                try
                {
                    // A hidden style skips the whole object, including everything nested inside a
                    // GeometryInstance.
                    if (!EstiloVisivel(obj.GraphicsStyleId)) continue;
                    if (obj is GeometryInstance inst)
                    {
                        var sub = inst.GetSymbolGeometry();
                        if (sub != null)
                        {
                            // GetSymbolGeometry returns coordinates in the symbol's own space.
                            // Composing the parent transform with the instance transform carries
                            // nested points to the outer frame. A null xform counts as identity.
                            var xf = (xform ?? Transform.Identity).Multiply(inst.Transform);
                            ExpandirComGeometriaVisivel(sub, xf, ref ext);
                        }
                    }
                    else if (obj is Solid solido && solido.Faces != null && solido.Faces.Size > 0)
                    {
                        // xform here is already the accumulated transform for this nesting level,
                        // so it is passed on unchanged.
                        ExpandirComBoundingBoxVisivel(solido.GetBoundingBox(), xform, ref ext);
                    }
                }
                catch { }
            }
        }

        // Expande as extents UV com os 8 cantos de uma bounding box.
        private void ExpandirComBoundingBox(BoundingBoxXYZ bb, Transform xform, ref ExtentsGeometria ext)
        {
            if (bb == null) return;
            var tBb = bb.Transform;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        var p = new XYZ(x, y, z);
                        if (tBb != null) p = tBb.OfPoint(p);
                        if (xform != null) p = xform.OfPoint(p);
                        var (u, v) = UvDePt(p);
                        if (u < ext.uMin) ext.uMin = u;
                        if (u > ext.uMax) ext.uMax = u;
                        if (v < ext.vMin) ext.vMin = v;
                        if (v > ext.vMax) ext.vMax = v;
                    }
        }

        // Extents UV de toda a geometria: sólidos, curvas (extremidades) e malhas (vértices).
        private void ExpandirComGeometria(GeometryElement geomEl, Transform xform, ref ExtentsGeometria ext)
        {
            foreach (GeometryObject obj in geomEl)
            {
                try
                {
                    if (obj is GeometryInstance inst)
                    {
                        var sub = inst.GetSymbolGeometry();
                        if (sub != null)
                        {
                            var xf = (xform ?? Transform.Identity).Multiply(inst.Transform);
                            ExpandirComGeometria(sub, xf, ref ext);
                        }
                    }
                    else if (obj is Solid solido && solido.Faces != null && solido.Faces.Size > 0)
                    {
                        ExpandirComBoundingBox(solido.GetBoundingBox(), xform, ref ext);
                    }
                    else if (obj is Curve curva)
                    {
                        // Curves contribute only their two end points.
                        foreach (var pt in new[] { curva.GetEndPoint(0), curva.GetEndPoint(1) })
                        {
                            var p = xform != null ? xform.OfPoint(pt) : pt;
                            var (u, v) = UvDePt(p);
                            if (u < ext.uMin) ext.uMin = u;
                            if (u > ext.uMax) ext.uMax = u;
                            if (v < ext.vMin) ext.vMin = v;
                            if (v > ext.vMax) ext.vMax = v;
                        }
                    }
                    else if (obj is Mesh malha)
                    {
                        for (int i = 0, total = malha.Vertices.Count; i < total; i++)
                        {
                            var pt = malha.Vertices[i];
                            var p = xform != null ? xform.OfPoint(pt) : pt;
                            var (u, v) = UvDePt(p);
                            if (u < ext.uMin) ext.uMin = u;
                            if (u > ext.uMax) ext.uMax = u;
                            if (v < ext.vMin) ext.vMin = v;
                            if (v > ext.vMax) ext.vMax = v;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Passed by ref so every recursion level adds to the caller's counter. A by-value copy
        /// would lose the counts from nested instances.
        /// </summary>
        private struct ContagemSolidos
        {
            public int n;
        }

        /// <summary>
        /// The caller must seed uMin/vMin above, and uMax/vMax below, any real value. With the
        /// default zeros, the box would always include the UV origin. achou stays false when no
        /// visible solid was found.
        /// </summary>
        private struct ExtentsVisiveis
        {
            public double uMin, uMax, vMin, vMax;
            public bool achou;
        }

        /// <summary>
        /// Same seeding rule as ExtentsVisiveis, but with no achou flag. Only the seed values
        /// themselves show that nothing was added.
        /// </summary>
        private struct ExtentsGeometria
        {
            public double uMin, uMax, vMin, vMax;
        }

        // ---------------------------------------------------------------
        // DEBUG — visualização de obstáculos no view
        //
        // Desenha o contorno de cada obstáculo com DetailCurves, com
        // cor por tipo:
        //   1. ElementoFisico (preto)
        //   2. HeadTag        (cinza escuro)
        //   3. LinhaChamada   (azul)
        //   4. TextoAnotacao  (cinza claro)
        // ---------------------------------------------------------------
        private void DesenharObstaculosDebug()
        {
            // Nothing is drawn and no transaction is opened when there are no obstacles.
            if (_obstaculos == null || _obstaculos.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            var gruposPorTipo = new Dictionary<TipoObstaculo, Color>
            {
                { TipoObstaculo.ElementoFisico, new Color(0, 0, 0) },
                { TipoObstaculo.HeadTag,        new Color(60, 60, 60) },
                { TipoObstaculo.LinhaChamada,   new Color(120, 120, 200) },
                { TipoObstaculo.TextoAnotacao,  new Color(140, 140, 140) }
            };

            // All curves and overrides for this pass are created in one transaction and committed
            // together.
            using (var tx = new Transaction(_doc, "ArtemisX - Debug Obstaculos"))
            {
                tx.Start();
                foreach (var kv in gruposPorTipo)
                {
                    var tipo = kv.Key;
                    var cor  = kv.Value;
                    var ids  = new List<ElementId>();

                    foreach (var o in _obstaculos)
                    {
                        // Obstacles are drawn one type at a time so that each type's curve ids
                        // receive that type's colour.
                        if (o.tipo != tipo) continue;
                        try
                        {
                            // o.cU/cV sao o centro da caixa, o.hU/o.hV os semi-eixos.
                            // Caixa rotacionada: cosA/sinA dao a direcao da largura,
                            // e a perpendicular a altura.
                            if (o.sinA != 0.0)
                            {
                                // Worked example: hU=1, cosA=0.6, sinA=0.8 gives l=(0.6, 0.8).
                                // With hV=0.5, n=(-0.4, 0.3). Corners are c−l−n, c+l−n, c+l+n,
                                // c−l+n, going around the box in order.
                                double lx = o.hU * o.cosA;
                                double ly = o.hU * o.sinA;
                                // perpendicular: (-sinA, cosA) * hV
                                double nx = -o.hV * o.sinA;
                                double ny =  o.hV * o.cosA;

                                var p1 = PtDeUv(o.cU - lx - nx, o.cV - ly - ny, refPt);
                                var p2 = PtDeUv(o.cU + lx - nx, o.cV + ly - ny, refPt);
                                var p3 = PtDeUv(o.cU + lx + nx, o.cV + ly + ny, refPt);
                                var p4 = PtDeUv(o.cU - lx + nx, o.cV - ly + ny, refPt);

                                DrawQuadDbg(p1, p2, p3, p4, ids);
                            }
                            else
                            {
                                // Degenerate axis-aligned boxes are skipped. Rotated ones go
                                // through, and any side too short for Line.CreateBound is dropped
                                // inside DrawQuadDbg.
                                if (o.hU < 1e-9 || o.hV < 1e-9) continue;
                                XYZ p1 = PtDeUv(o.cU - o.hU, o.cV - o.hV, refPt);
                                XYZ p2 = PtDeUv(o.cU + o.hU, o.cV - o.hV, refPt);
                                XYZ p3 = PtDeUv(o.cU + o.hU, o.cV + o.hV, refPt);
                                XYZ p4 = PtDeUv(o.cU - o.hU, o.cV + o.hV, refPt);
                                DrawQuadDbg(p1, p2, p3, p4, ids);
                            }
                        }
                        catch { }
                    }

                    if (ids.Count > 0)
                        AplicarCorDebug(ids, cor);
                }
                tx.Commit();
            }
        }

        // Marca em vermelho a caixa de cada TAG: centro em (uTag, vTag),
        // semi-eixos _meiaU/_meiaV.
        private void DesenharTagsDebug(List<TuboEntry> paraTagear)
        {
            if (paraTagear == null || paraTagear.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            var ids = new List<ElementId>();
            using (var tx = new Transaction(_doc, "ArtemisX - Debug Tags"))
            {
                tx.Start();
                foreach (var t in paraTagear)
                {
                    try
                    {
                        // Posição da TAG (centro do texto, em UV).
                        double uC = t.uTag;
                        double vC = t.vTag;
                        // A position of (0,0) is treated as "no tag position", so a tag actually
                        // placed at the UV origin is skipped too.
                        if (uC == 0.0 && vC == 0.0) continue;

                        // Every tag box uses the same half-sizes _meiaU/_meiaV, not a size per
                        // tag.
                        XYZ p1 = PtDeUv(uC - _meiaU, vC - _meiaV, refPt);
                        XYZ p2 = PtDeUv(uC + _meiaU, vC - _meiaV, refPt);
                        XYZ p3 = PtDeUv(uC + _meiaU, vC + _meiaV, refPt);
                        XYZ p4 = PtDeUv(uC - _meiaU, vC + _meiaV, refPt);

                        DrawQuadDbg(p1, p2, p3, p4, ids);
                    }
                    catch { }
                }

                AplicarCorDebug(ids, new Color(255, 0, 0)); // vermelho
                tx.Commit();
            }
        }

        // Marca em vermelho os segmentos do leader de cada TAG.
        //
        // Cada TAG gera 2 segmentos:
        //   Leg 1: TAG (uTag, vTag) → canto
        //   Leg 2: canto → pipe (uPipe, vPipe)
        // Leader vertical: canto = (uTag, vPipe); senao canto = (uPipe, vTag).
        private void DesenharLeadersDebug(List<TuboEntry> paraTagear)
        {
            if (paraTagear == null || paraTagear.Count == 0) return;
            if (_view == null || _doc == null) return;
            XYZ refPt = _ObterRefPtDebug();

            var ids = new List<ElementId>();
            // Meia-largura da caixa de cada segmento.
            double cMidHalf = MmP(0.05);

            using (var tx = new Transaction(_doc, "ArtemisX - Debug Leaders"))
            {
                tx.Start();
                foreach (var t in paraTagear)
                {
                    try
                    {
                        // Same (0,0) sentinel as in DesenharTagsDebug: these entries get no leader
                        // drawn.
                        if (t.uTag == 0.0 && t.vTag == 0.0) continue;

                        // Worked example: tag (2,5) and pipe (4,1). A vertical leader turns at
                        // (2,1), so leg 1 runs vertically and leg 2 horizontally. Otherwise it
                        // turns at (4,5).
                        double cantUa = t.leaderVertical ? t.uTag : t.uPipe;
                        double cantVa = t.leaderVertical ? t.vPipe : t.vTag;

                        // Leg 1: TAG → canto.
                        DesenharSegmentoLeader(t.uTag, t.vTag, cantUa, cantVa,
                                               cMidHalf, refPt, ids);

                        // Leg 2: canto → pipe.
                        DesenharSegmentoLeader(cantUa, cantVa, t.uPipe, t.vPipe,
                                               cMidHalf, refPt, ids);
                    }
                    catch { }
                }
                AplicarCorDebug(ids, new Color(255, 0, 0)); // vermelho
                tx.Commit();
            }
        }

        // Helper: retangulo do segmento (uA, vA) → (uB, vB), alinhado ao segmento,
        // centrado no seu ponto medio, com meia-largura hWid na perpendicular.
        private void DesenharSegmentoLeader(
            double uA, double vA, double uB, double vB,
            double hWid, XYZ refPt, List<ElementId> acc)
        {
            double dU = uB - uA, dV = vB - vA;
            double len = Math.Sqrt(dU * dU + dV * dV);
            // A zero-length leg, where the tag and the pipe already line up on that axis, draws
            // nothing.
            if (len < 1e-9) return;          // alinhado ⇒ sem leader
            double bU = dU / len, bV = dV / len;
            double hSeg = len * 0.5;   // metade do comprimento do segmento

            // Centro da caixa no ponto medio entre uA/vA e uB/vB
            double cU = (uA + uB) * 0.5;
            double cV = (vA + vB) * 0.5;

            // Worked example: A=(0,0), B=(4,0), hWid=0.1 gives len=4, b=(1,0), centre (2,0),
            // half-length vector (2,0) and width vector (0,0.1). The corners are (0,-0.1),
            // (4,-0.1), (4,0.1) and (0,0.1).
            double lencU = hSeg * bU, lencV = hSeg * bV;
            double wncU = -hWid * bV, wncV = hWid * bU;

            var p1 = PtDeUv(cU - lencU - wncU, cV - lencV - wncV, refPt);
            var p2 = PtDeUv(cU + lencU - wncU, cV + lencV - wncV, refPt);
            var p3 = PtDeUv(cU + lencU + wncU, cV + lencV + wncV, refPt);
            var p4 = PtDeUv(cU - lencU + wncU, cV - lencV + wncV, refPt);
            DrawQuadDbg(p1, p2, p3, p4, acc);
        }

        // Marca o BBox COMBINADO de cada grupo (todos os pipes do grupo
        // no mesmo quad). Cada grupo vira 1 quad.
        private void DesenharGruposDebug(List<List<TuboEntry>> grupos)
        {
            if (grupos == null || grupos.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            var ids = new List<ElementId>();
            using (var tx = new Transaction(_doc, "ArtemisX - Debug Grupos"))
            {
                tx.Start();
                foreach (var grupo in grupos)
                {
                    try
                    {
                        // Min/Max throw on an empty sequence, so empty or null groups must be
                        // skipped first.
                        if (grupo == null || grupo.Count == 0) continue;

                        // BBox combinado dos pipes desse grupo
                        double uMin = grupo.Min(e => e.uPipe - e.raioFt);
                        // The combined box is grown by each pipe's radius, so it encloses the pipe
                        // outlines and not just their centres.
                        double uMax = grupo.Max(e => e.uPipe + e.raioFt);
                        double vMin = grupo.Min(e => e.vPipe - e.raioFt);
                        double vMax = grupo.Max(e => e.vPipe + e.raioFt);

                        XYZ p1 = PtDeUv(uMin, vMin, refPt);
                        XYZ p2 = PtDeUv(uMax, vMin, refPt);
                        XYZ p3 = PtDeUv(uMax, vMax, refPt);
                        XYZ p4 = PtDeUv(uMin, vMax, refPt);

                        DrawQuadDbg(p1, p2, p3, p4, ids);
                    }
                    catch { }
                }

                AplicarCorDebug(ids, new Color(0, 160, 0)); // verde
                tx.Commit();
            }
        }

        // Desenha 4 DetailCurves formando um quad (cada lado = um CreateBound).
        // Adiciona todos os Ids no accumulator para uma única aplicação de cor.
        private void DrawQuadDbg(XYZ p1, XYZ p2, XYZ p3, XYZ p4, List<ElementId> acc)
        {
            // Each side has its own try, so one failing side does not drop the others. A quad can
            // therefore end with fewer than four sides in acc.
            try
            {
                // NewDetailCurve needs an open transaction. Every caller starts one before
                // drawing.
                var c1 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p1, p2));
                if (c1 != null) acc.Add(c1.Id);
            }
            catch { }
            try
            {
                var c2 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p2, p3));
                if (c2 != null) acc.Add(c2.Id);
            }
            catch { }
            try
            {
                var c3 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p3, p4));
                if (c3 != null) acc.Add(c3.Id);
            }
            catch { }
            try
            {
                var c4 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p4, p1));
                if (c4 != null) acc.Add(c4.Id);
            }
            catch { }
        }

        // Aplica override de cor + peso em uma lista de ElementIds.
        private void AplicarCorDebug(List<ElementId> ids, Color cor)
        {
            // Returns early on an empty list, so callers can pass an empty accumulator without
            // checking it.
            if (ids == null || ids.Count == 0 || cor == null) return;
            try
            {
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                // Line weight 5 is used so the debug lines stand out from normal model lines.
                ogs.SetProjectionLineWeight(5);
                foreach (var id in ids)
                {
                    // Each element is overridden separately, so one failing id does not stop the
                    // rest from being coloured.
                    try { _view.SetElementOverrides(id, ogs); }
                    catch { }
                }
            }
            catch { }
        }

        // Ponto de referência: origem do CropBox da vista (view.CropBox.Transform.OfPoint(0,0,0)).
        private XYZ _ObterRefPtDebug()
        {
            // Any failure or a missing crop box falls back to XYZ.Zero. All debug drawers pass
            // this same point to PtDeUv.
            try { if (_view?.CropBox != null) return _view.CropBox.Transform.OfPoint(new XYZ(0, 0, 0)); } catch { }
            return XYZ.Zero;
        }
    }
}
