using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using DetalharPecasHidrossanitarias;

namespace DetalharEqHidr
{
    // ════════════════════════════════════════════════════════════
    // Posicionamento de tags em equipamentos hidrossanitários.
    // ════════════════════════════════════════════════════════════

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        // ════════════════════════════════════════════════════════════
        // ESTRUTURAS INTERNAS
        // ════════════════════════════════════════════════════════════
        private class FixtureEntry
        {
            public Element el;
            public XYZ centro;
            public XYZ connPt;
            public double cx, cy;           // centro da bbox (X, Y)
            public double uEl, vEl;         // centro do fixture
            public double uConn, vConn;     // connector point projetado
            public double raioU, raioV;     // semi-eixo bbox visual
            public double meiaU, meiaV;     // semi-dim tag
            public double uTag, vTag;       // posição candidata da tag
            public int conflitos;
        }

        /// <summary>Retângulo OBB (ou AABB como caso especial com angulo=0) em coordenadas UV 2D.</summary>
        private struct ObstaculoRect
        {
            public double cU, cV;    // centro em UV
            public double hU, hV;    // semi-eixos da caixa (LU e LV respectivamente)
            public double cosA;      // cos do ângulo de rotação (1 para AABB)
            public double sinA;      // sin do ângulo de rotação (0 para AABB)
            public long   id;        // ElementId do obstáculo (para exclusão e debug)

            /// <summary>Constrói AABB como caso especial de OBB com angulo=0.</summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU   = (uMin + uMax) * 0.5,
                    cV   = (vMin + vMax) * 0.5,
                    hU   = (uMax - uMin) * 0.5,
                    hV   = (vMax - vMin) * 0.5,
                    cosA = 1.0,
                    sinA = 0.0,
                    id   = id
                };
            }

            /// <summary>Constrói OBB a partir de centro UV, semi-eixos e angulo em radianos.</summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid,
                                                 double angRad, long id)
            {
                return new ObstaculoRect
                {
                    cU   = cU,
                    cV   = cV,
                    hU   = hLen,
                    hV   = hWid,
                    cosA = Math.Cos(angRad),
                    sinA = Math.Sin(angRad),
                    id   = id
                };
            }
        }

        // -------------------- ESTADO GERAL (instancia) --------------------
        private Document  _doc;
        private UIDocument _uidoc;
        private View      _view;
        private int       _escala;
        private XYZ       _right;
        private XYZ       _up;
        private (double minU, double minV, double maxU, double maxV)? _viewUv;

        // Família/tipo preferidos (carregado da preferencia; fallback na lista estática)
        private string _cfgFamiliaPeca;
        private string _tipoTagDefault;

        // Filtro poluição
        private int _densidadePoluicao = 50; // 0=só 1x por tipo, 100=todas, default 50%

        // Keywords de skip (carregadas da preferencia; fallback na lista estática)
        private string[] _skipKeywords;

        // Condições por atributo e o tipo de tag de cada uma
        private List<CondicaoPeca> _condicoes;
        private Dictionary<string, FamilySymbol> _symPorCondicao;

        // Tipo de tag padrão (usado quando nenhuma condição casa)
        private FamilySymbol _symTagAcc;

        // Cache de tamanhos de tag por tipo de fixture (medidos uma vez)
        private readonly Dictionary<long, (double w, double h)> _tagSizes = new Dictionary<long, (double w, double h)>();

        // Obstáculos para posicionamento de tags
        private List<ObstaculoRect> _obstPhys  = new List<ObstaculoRect>();
        private List<ObstaculoRect> _obstAnnot = new List<ObstaculoRect>();

        // Cache de conectores físicos: lista de (origem, elementId) para todos os vizinhos físicos.
        // Construído uma vez em ConstruirCacheConectores(), evita N×M lookups na coleta de conectores.
        private List<(XYZ origin, long elementId)> _connCache = new List<(XYZ, long)>();

        // Parâmetros "Artemis" — descrições para todos os FamilyInstance de eq. hidráulico do documento,
        // independente de já terem tag.
        private const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        private const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        private const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        private const string GUID_ARTEMIS_1  = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";
        private const string GUID_ARTEMIS_2  = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";
        private const string GUID_ARTEMIS_3  = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";

        // ─── Família a usar para as tags ───
        private static readonly string[] FAMILIAS_TAG_FALLBACK = new[]
        {
            "ARTEMIS_TEMPLATE_TAG_EQ. HIDRAULICO",
            "DES_BASE_MASTER_ETIQ_EQUIPAMENTO_FIXTURE",
        };
        private const string TIPO_TAG_PREFERIDO = "BeltanoBIM_Descrição";

        // Tags existentes de eq. hidráulico são sempre apagadas e recriadas
        private const bool RETAG_MODE = true;

        // Keywords de skip — prioridade MAX: nunca tagueia (sanitários, vasos, bidês)
        private static readonly string[] PRIORITY_SKIP_KEYWORDS = new[]
        {
            "vaso", "bacia sanit", "assento sanit", "sanit",
            "bid", "bei-", "bei_",
        };

        // Keywords de inclusão prioritária — sempre tagueados mesmo se casarem skip padrão
        private static readonly string[] PRIORITY_INCLUDE_KEYWORDS = new[]
        {
            "rim",
        };

        // Keywords de skip padrão (usadas quando a preferência não está configurada)
        private static readonly string[] SKIP_KEYWORDS_DEFAULT = new[]
        {
            "calha", "flange", "chuv", "tanque", "registro", "grelha",
            "área", "area",
            "válvula borboleta", "valvula borboleta", "reten",
            "piso concreto", "hack",
        };

        private void CarregarPreferencias()
        {
            // Família: "selfam_equiphidr" (salvo pelo botão Família)
            _cfgFamiliaPeca = ArtemisConfig.GetRaw("selfam_equiphidr", "");

            // Tipo tag: "seltipo_equip_hidr" (key correta — case importa)
            _tipoTagDefault = ArtemisConfig.GetRaw("seltipo_equip_hidr", "");
            if (string.IsNullOrEmpty(_tipoTagDefault))
                _tipoTagDefault = ArtemisConfig.GetRaw("seltipo_equiphidr", ""); // fallback alternativo

            // Skip keywords: "equiphidr_skip_keywords"
            string cfgSkip = ArtemisConfig.GetRaw("equiphidr_skip_keywords", "");
            if (!string.IsNullOrEmpty(cfgSkip))
            {
                _skipKeywords = cfgSkip.Split(',')
                    .Select(k => k.Trim().ToLower())
                    .Where(k => k.Length > 0)
                    .ToArray();
            }
            else
            {
                _skipKeywords = SKIP_KEYWORDS_DEFAULT;
            }
            if (!int.TryParse(ArtemisConfig.GetRaw("poluicao_equiphidr", "50"), out _densidadePoluicao))
                _densidadePoluicao = 50;
            _densidadePoluicao = Math.Max(0, Math.Min(100, _densidadePoluicao));

            // Condições por atributo (preferência "equiphidr_condicao") — carregadas como TagPeca.CondicaoPeca
            _condicoes = new List<CondicaoPeca>();
            try
            {
                string prefDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                string prefFile = System.IO.Path.Combine(prefDir, "preferencias.cfg");
                if (System.IO.File.Exists(prefFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(prefFile))
                    {
                        if (!line.StartsWith("equiphidr_condicao=")) continue;
                        string s = line.Substring("equiphidr_condicao=".Length);
                        var c = CondicaoPeca.Desserializar(s);
                        if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                            _condicoes.Add(c);
                    }
                }
            }
            catch
            {
                // preferencias corrompidas — funciona sem condições
                _condicoes = new List<CondicaoPeca>();
            }
        }

        // ════════════════════════════════════════════════════════════
        // ENTRY POINT
        // ════════════════════════════════════════════════════════════
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            try { ArtemisConfig.Recarregar(); } catch { }
            CarregarPreferencias();
            CriarParametrosArtemis();
            if (!CarregarFamiliasTag())
            {
                return Result.Failed;
            }
            if (!VerificarVista())
            {
                return Result.Failed;
            }

            // Coleta os eq. hidráulicos da vista
            var fixturesVista = ColetarFixtures();
            if (fixturesVista.Count == 0)
            {
                TaskDialog.Show("Aviso", "Nenhum eq. hidráulico na vista.");
                return Result.Succeeded;
            }

            // Mede tamanhos reais de cada tipo de tag (uma vez no início)
            CarregarDimensoesTags(fixturesVista);

            // Apaga tags existentes de eq. hidráulico e filtra os elegíveis
            var (paraTagear, jaTagueados) = FiltrarJaTagueados(fixturesVista);
            if (paraTagear.Count == 0)
            {
                TaskDialog.Show("Aviso", "Nenhum eq. hidráulico elegivel para tag.");
                return Result.Succeeded;
            }

            // Filtra por poluição: quantidade por tipo conforme a densidade configurada,
            // mantendo os menos poluídos
            paraTagear = FiltrarPorDensidade(paraTagear);
            if (paraTagear.Count == 0)
            {
                TaskDialog.Show("Aviso", "Nenhum eq. hidráulico apos filtro de poluicao.");
                return Result.Succeeded;
            }

            // Mapeia obstáculos físicos + tags existentes
            MapearObstaculos(jaTagueados);

            // Visualização debug (desativada)
            DesenharDebugObstaculos();

            // Cache de conectores físicos vizinhos (evita N×M lookups na coleta de referências)
            ConstruirCacheConectores();

            // Pré-computa configs de posicionamento
            PrepararConfigsPosicionamento();

            // Prepara FixtureEntries
            var entries = PrepararEntries(paraTagear);
            if (entries.Count == 0)
            {
                return Result.Succeeded;
            }

            // Ordena todos pelo v decrescente (desenha de cima)
            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));

            // tags colocadas: (u, v, fixture)
            var tagsPos = new List<(double u, double v, FixtureEntry entry)>();

            // PASSO 1 — posição individual com busca radial + scoring
            PosicionarIndividual(entries, tagsPos);

            // PASSO 2 — empilhamento de conflitos por grupo
            EmpilharConflitos(entries, tagsPos);

            // PASSO 2.5 — deslocamento em cascata
            DeslocamentoCascata(entries, tagsPos);

            // PASSO 2.6 — garantia final: sem sobreposição entre tags
            ResolverSobreposicaoFinal(entries, tagsPos);

            // Visualização debug (desativada)
            DesenharDebugTagsPosicionadas(entries);
            // PASSO 3 — inserir tags reais + ligar leaders
            InserirTags(entries);

            return Result.Succeeded;
        }

        // ════════════════════════════════════════════════════════════
        // SETUP: VERIFICAR VISTA + CONSTRUIR GEOMETRIA AUXILIAR
        // ════════════════════════════════════════════════════════════
        private bool VerificarVista()
        {
            var v = _uidoc.ActiveView;
            if (v == null || v.IsTemplate)
            {
                TaskDialog.Show("Erro", "Abra uma vista valida (Planta, Corte, Elevacao, 3D, etc.).");
                return false;
            }

            // Vista 3D precisa estar com orientação bloqueada
            var v3D = v as View3D;
            if (v3D != null && !v3D.IsLocked)
            {
                TaskDialog.Show("Erro", "A vista 3D precisa estar com orientação bloqueada.");
                return false;
            }

            _view = v;
            _escala = v.Scale;
            _right = v.RightDirection;
            _up = v.UpDirection;
            CalcViewUv();
            return true;
        }

        // ════════════════════════════════════════════════════════════
        // BOUNDS DA VISTA EM UV (recorte visível da vista)
        // ════════════════════════════════════════════════════════════
        private void CalcViewUv()
        {
            (double minU, double minV, double maxU, double maxV)? cropUv = null;
            (double minU, double minV, double maxU, double maxV)? smUv  = null;

            if (_view.CropBoxActive)
            {
                try
                {
                    BoundingBoxXYZ bb = _view.CropBox;
                    var uv = UvBoundsOfBb(bb, bb.Transform);

                    // Expande o CropBox pelos offsets de anotação para que tags/detalhes
                    // colocados na margem visível de anotação sejam tratados como dentro da vista.
                    try
                    {
                        var csm = _view.GetCropRegionShapeManager();
                        if (csm != null)
                        {
                            double offT = csm.TopAnnotationCropOffset;
                            double offB = csm.BottomAnnotationCropOffset;
                            double offL = csm.LeftAnnotationCropOffset;
                            double offR = csm.RightAnnotationCropOffset;
                            uv = (uv.minU - offL, uv.minV - offB, uv.maxU + offR, uv.maxV + offT);
                        }
                    }
                    catch { }

                    cropUv = uv;
                }
                catch { }
            }

            var v3D = _view as View3D;
            if (v3D != null && v3D.IsSectionBoxActive)
            {
                try
                {
                    BoundingBoxXYZ sb = v3D.GetSectionBox();
                    smUv = UvBoundsOfBb(sb, sb.Transform);
                }
                catch { }
            }

            // nenhum corte: bounds infinitos implícito (null = desabilita checagem)
            if (cropUv != null && smUv != null)
            {
                double i4 = Math.Max(cropUv.Value.minU, smUv.Value.minU);
                double i5 = Math.Max(cropUv.Value.minV, smUv.Value.minV);
                double i6 = Math.Min(cropUv.Value.maxU, smUv.Value.maxU);
                double i7 = Math.Min(cropUv.Value.maxV, smUv.Value.maxV);
                _viewUv = (i4 < i6 && i5 < i7) ? (i4, i5, i6, i7) : smUv;
            }
            else
            {
                _viewUv = cropUv ?? smUv;
            }
        }

        // ════════════════════════════════════════════════════════════
        // HELPERS UV
        // ════════════════════════════════════════════════════════════
        private bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (_viewUv == null) return false;
            var b = _viewUv.Value;
            return (uC - mu) < b.minU || (uC + mu) > b.maxU
                || (vC - mv) < b.minV || (vC + mv) > b.maxV;
        }

        private (double u, double v) UvDePt(XYZ pt)
        {
            double u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (u, v);
        }

        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            var (uRef, vRef) = UvDePt(refPt);
            double dU = uAlvo - uRef;
            double dV = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * dU + _up.X * dV,
                refPt.Y + _right.Y * dU + _up.Y * dV,
                refPt.Z + _right.Z * dU + _up.Z * dV
            );
        }

        // Retorna bounding box em UV (8 cantos do BB projetados)
        // AABB simples: min/max entre os 8 cantos projetados.
        private (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;

            XYZ[] corners = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };

            double uMn = double.MaxValue, vMn = double.MaxValue;
            double uMx = double.MinValue, vMx = double.MinValue;
            foreach (var c in corners)
            {
                var (u, v) = UvDePt(c);
                if (u < uMn) uMn = u;
                if (u > uMx) uMx = u;
                if (v < vMn) vMn = v;
                if (v > vMx) vMx = v;
            }
            return (uMn, vMn, uMx, vMx);
        }

        // Helper interno — calcula bounding UV a partir de um BoundingBoxXYZ aplicando transformação.
        private (double minU, double minV, double maxU, double maxV)
            UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            double minU = double.MaxValue, minV = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
                foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        XYZ pt = xform != null
                            ? xform.OfPoint(new XYZ(x, y, z))
                            : new XYZ(x, y, z);
                        var (u, v) = UvDePt(pt);
                        if (u < minU) minU = u;
                        if (u > maxU) maxU = u;
                        if (v < minV) minV = v;
                        if (v > maxV) maxV = v;
                    }
            return (minU, minV, maxU, maxV);
        }

        // Sem clamp: retorna o centro UV inalterado.
        private (double u, double v) ClampUv(double u, double v, double mu, double mv)
        {
            return (u, v);
        }

        // ════════════════════════════════════════════════════════════
        // CONVERTE MM-FOLHA → FEET-ESCALA
        // ════════════════════════════════════════════════════════════
        private static double M2Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        private static double Ft2Mm(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        private double MmP(double mmFolha) => M2Ft(mmFolha * _escala);

        // ════════════════════════════════════════════════════════════
        // CARREGA FAMÍLIA DE TAG E TIPOS VÁLIDOS
        // ════════════════════════════════════════════════════════════
        private bool CarregarFamiliasTag()
        {
            var todas = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family)).Cast<Family>().ToList();
            const long CAT_FIXTURE = -2008235; // OST_PlumbingEquipmentTags
            const long CAT_LOCAL   = -2005022;
            var catAlvo = new HashSet<long> { CAT_FIXTURE, CAT_LOCAL };
            var tagFams = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in todas)
            {
                try
                {
                    if (catAlvo.Contains(ElementIdCompat.ValorId(f.FamilyCategoryId)))
                        tagFams[f.Name] = f;
                }
                catch { }
            }

            if (tagFams.Count == 0)
            {
                TaskDialog.Show("Erro", "Nenhuma família PlumbingEquipmentTags encontrada.");
                return false;
            }

            // Lista de candidatos a família: cfg > fallback
            var nomesFamiliaCandidatos = new List<string>();
            if (!string.IsNullOrEmpty(_cfgFamiliaPeca))
                nomesFamiliaCandidatos.Add(_cfgFamiliaPeca);
            nomesFamiliaCandidatos.AddRange(FAMILIAS_TAG_FALLBACK);

            Family chosenFamily = null;
            var nomesTipoCandidatos = new List<string>();
            if (!string.IsNullOrEmpty(_tipoTagDefault))
                nomesTipoCandidatos.Add(_tipoTagDefault);
            nomesTipoCandidatos.Add(TIPO_TAG_PREFERIDO); // tipo preferido sempre tentado

            // 1) Procura pelas famílias candidatas na ordem
            foreach (string nomeFam in nomesFamiliaCandidatos)
            {
                if (!tagFams.TryGetValue(nomeFam, out Family fam)) continue;
                if (chosenFamily == null) chosenFamily = fam;

                foreach (string nomeTipo in nomesTipoCandidatos)
                {
                    foreach (ElementId sid in fam.GetFamilySymbolIds())
                    {
                        var sym = _doc.GetElement(sid) as FamilySymbol;
                        string nome = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                        if (nome != nomeTipo) continue;
                        _symTagAcc = sym; break;
                    }
                    if (_symTagAcc != null) break;
                }
                if (_symTagAcc != null) break;
            }

            // 2) Se não achou na família preferida, varre todas as tag families
            if (_symTagAcc == null)
            {
                foreach (var fam in tagFams.Values)
                {
                    foreach (string nomeTipo in nomesTipoCandidatos)
                    {
                        foreach (ElementId sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            string nome = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (nome != nomeTipo) continue;
                            _symTagAcc = sym;
                            // Garante que chosenFamily seja setada se ainda for null
                            if (chosenFamily == null) chosenFamily = fam;
                            break;
                        }
                        if (_symTagAcc != null) break;
                    }
                    if (_symTagAcc != null) break;
                }
            }

            // 3) Última tentativa: primeiro tipo da família escolhida (ou de qualquer tag family)
            if (_symTagAcc == null && chosenFamily == null)
                chosenFamily = tagFams.Values.First();
            if (_symTagAcc == null)
                _symTagAcc = _doc.GetElement(chosenFamily.GetFamilySymbolIds().First()) as FamilySymbol;

            if (_symTagAcc == null)
            {
                TaskDialog.Show("Erro", "Tipo de tag nao encontrado.");
                return false;
            }

            // Ativa apenas o tipo escolhido, após todas as iterações de busca.
            using (var tx = new Transaction(_doc, "Ativar tag acc"))
            {
                tx.Start();
                if (!_symTagAcc.IsActive) _symTagAcc.Activate();
                tx.Commit();
            }

            // Mapeia symbols das condições (para usar como tag por elemento)
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            if (_condicoes != null && _condicoes.Count > 0)
            {
                // Ativa symbols de condição se necessário
                var symsParaAtivar = new List<FamilySymbol>();
                foreach (var cond in _condicoes)
                {
                    string chave = cond.TagFamiliaNome + "|" + cond.TagTipoNome;
                    if (_symPorCondicao.ContainsKey(chave)) continue;
                    if (!tagFams.TryGetValue(cond.TagFamiliaNome, out Family famCond)) continue;
                    FamilySymbol sym = null;
                    if (!string.IsNullOrWhiteSpace(cond.TagTipoNome))
                    {
                        foreach (ElementId sid in famCond.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(sid) as FamilySymbol;
                            if (s != null && s.Name == cond.TagTipoNome) { sym = s; break; }
                        }
                    }
                    // Fallback: tipo preferido ou qualquer tipo da família de condição
                    if (sym == null)
                    {
                        foreach (ElementId sid in famCond.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(sid) as FamilySymbol;
                            if (s == null) continue;
                            string typeName = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (typeName == TIPO_TAG_PREFERIDO) { sym = s; break; }
                            if (sym == null) sym = s;
                        }
                    }
                    if (sym != null)
                    {
                        _symPorCondicao[chave] = sym;
                        if (!sym.IsActive) symsParaAtivar.Add(sym);
                    }
                }
                if (symsParaAtivar.Count > 0)
                {
                    using (var tx = new Transaction(_doc, "Ativar tags de condicoes"))
                    {
                        tx.Start();
                        foreach (var s in symsParaAtivar) try { if (!s.IsActive) s.Activate(); } catch { }
                        tx.Commit();
                    }
                }
            }

            return true;
        }

        // Retorna o FamilySymbol para um dado elemento, baseado na primeira condição que casar.
        // Se não casar (ou não houver condições), retorna _symTagAcc (regra default = "qualquer").
        private FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                if (_condicoes != null && _condicoes.Count > 0 && el != null)
                {
                    long? catId = el.Category != null ? ElementIdCompat.ValorId(el.Category.Id) : null;
                    if (catId == (long)BuiltInCategory.OST_PlumbingEquipment)
                    {
                        var cond = AvaliadorCondicoesPeca.PrimeiraQueCasa(el, _condicoes);
                        if (cond != null && _symPorCondicao != null)
                        {
                            string chave = cond.TagFamiliaNome + "|" + cond.TagTipoNome;
                            if (_symPorCondicao.TryGetValue(chave, out FamilySymbol sym) && sym != null)
                                return sym;
                        }
                    }
                }
            }
            catch { }
            return _symTagAcc;
        }

        // ════════════════════════════════════════════════════════════
        // PARAMETROS "ARTEMIS" — popula Desc. 1/2/3 em todo FamilyInstance de eq. hidráulico
        // ════════════════════════════════════════════════════════════
        private void CriarParametrosArtemis()
        {
            // Coleta todos os equipamentos hidráulicos do documento (independente de terem tag)
            var coletadoras = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_PlumbingEquipment)
                .WhereElementIsNotElementType()
                .ToList();

            var eqs = coletadoras;
            if (eqs.Count == 0) return;

            // Passo 1 — cria shared params se ainda não existem
            if (eqs[0].LookupParameter(PARAM_ARTEMIS_1) == null)
                CriarSharedParams(coletadoras);

            // Passo 2 — preenche os parâmetros de cada FamilyInstance
            using (var tx = new Transaction(_doc, "ArtemisX - Popular Params"))
            {
                tx.Start();
                foreach (var fInst in eqs)
                {
                    try
                    {
                        ElementType ftype = _doc.GetElement(fInst.GetTypeId()) as ElementType;
                        if (ftype == null) continue;

                        string fam = GetFamilyName(fInst).ToLower();
                        if (DeveSkipFname(fam)) continue;

                        var (desc1, desc2, desc3) = ExtrairDescricoes(fInst, ftype);

                        foreach (var (pName, pVal) in new[] {
                            (PARAM_ARTEMIS_1, desc1),
                            (PARAM_ARTEMIS_2, desc2),
                            (PARAM_ARTEMIS_3, desc3) })
                        {
                            var p = fInst.LookupParameter(pName);
                            if (p != null && !p.IsReadOnly)
                                p.Set(pVal);
                        }
                        // Também preenche o built-in de Type Mark
                        try
                        {
                            var p = fInst.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                            if (p != null && !p.IsReadOnly) p.Set(desc2);
                        }
                        catch { }
                    }
                    catch { }
                }
                tx.Commit();
            }
        }

        private void CriarSharedParams(IEnumerable<Element> elements)
        {
            var app = _doc.Application;
            string tmpPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "Artemis_SharedParams.txt");

            var sb = new System.Collections.Generic.List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
                "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567801\tDescricao 1 - Artemis\tTEXT\t\t1\t1\tDescricao 1 - Artemis\t1",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567802\tDescricao 2 - Artemis\tTEXT\t\t1\t1\tDescricao 2 - Artemis\t1",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567803\tDescricao 3 - Artemis\tTEXT\t\t1\t1\tDescricao 3 - Artemis\t1",
            };
            System.IO.File.WriteAllText(tmpPath, string.Join("\n", sb));

            string oldPath = app.SharedParametersFilename;
            app.SharedParametersFilename = tmpPath;

            DefinitionFile defFile = app.OpenSharedParameterFile();
            if (defFile != null)
            {
                DefinitionGroup grp = null;
                foreach (DefinitionGroup g in defFile.Groups)
                {
                    if (g.Name == "Artemis") { grp = g; break; }
                }

                if (grp != null)
                {
                    var catSet = new CategorySet();
                    catSet.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PlumbingEquipment));

                    var instBinding = _doc.Application.Create.NewInstanceBinding(catSet);
                    var bindMap = _doc.ParameterBindings;

                    using (var tx = new Transaction(_doc, "ArtemisX - Criar Params"))
                    {
                        tx.Start();
                        foreach (Definition def in grp.Definitions)
                        {
                            if (bindMap.get_Item(def) != null)
                                bindMap.ReInsert(def, instBinding, GroupTypeId.Data);
                            else
                                bindMap.Insert(def, instBinding, GroupTypeId.Data);
                        }
                        tx.Commit();
                    }
                }
            }

            if (!string.IsNullOrEmpty(oldPath))
                app.SharedParametersFilename = oldPath;
            try { System.IO.File.Delete(tmpPath); } catch { }
        }

        // ════════════════════════════════════════════════════════════
        // EXTRAÇÃO DE DESCRIÇÕES
        // ════════════════════════════════════════════════════════════
        private (string desc1, string desc2, string desc3) ExtrairDescricoes(
            Element fInst, ElementType ftype)
        {
            string fname = "";
            string tname = "";
            try { fname = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            try { tname = ftype.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? ""; } catch { }

            string fam = fname.ToLower();
            string typ = tname.ToLower();

            string desc1 = "", desc2 = "", desc3 = "";

            bool isGordura     = fam.Contains("gordura");
            bool isInspecao    = fam.Contains("inspe") && !isGordura;
            bool isPassagem    = fam.Contains("passagem") && !isGordura;
            bool isInfiltracao = fam.Contains("infiltr") && !isGordura;

            if (isGordura || isInspecao || isPassagem || isInfiltracao)
            {
                if (isGordura)    desc1 = "Caixa de Gordura (CGE)";
                else if (isInspecao) desc1 = "Caixa de Inspeção";
                else if (isPassagem) desc1 = "Cx. Passagem Pluvial";
                else              desc1 = "Caixa de Infiltração";

                // Dimensões: prioridade para parâmetros de largura/comprimento (em pés → cm)
                double? wFt = PDouble(fInst, "BeltanoBIM: Largura");
                double? lFt = PDouble(fInst, "BeltanoBIM: Comprimento");
                if (wFt != null && lFt != null)
                    desc2 = $"{(int)Math.Round(wFt.Value * 30.48)} x {(int)Math.Round(lFt.Value * 30.48)} (cm)";
                else
                {
                    // Fallback: parse "50x50x50"
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 2) desc2 = $"{nums[0]} x {nums[1]} (cm)";
                }

                double? depFt = PDouble(fInst, "BeltanoBIM: Profundidade");
                double depMm = depFt != null ? depFt.Value * 304.8 : 0;
                if (depMm == 0)
                {
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 3) depMm = nums[2] * 10;
                }
                if (depMm > 0)
                {
                    desc3 = FmtProf(depMm);
                    if (isGordura)
                    {
                        double? volUt = PDouble(fInst, "BeltanoBIM: Volume útil");
                        if (volUt != null) desc3 += " | " + FmtVolUtil(volUt.Value);
                    }
                }
                return (desc1, desc2, desc3);
            }

            if (fam.Contains("canaleta"))
            {
                desc1 = "Canaleta";
                if (typ.Contains("cascalho") || typ.Contains("pedra"))
                    desc2 = "Preenchida c/ Cascalho";
                else if (typ.Contains("grelha") || typ.Contains("linear"))
                    desc2 = "c/ Ralo Linear";
                else
                    desc2 = tname.Length > 25 ? tname.Substring(0, 25) : tname;
                return (desc1, desc2, desc3);
            }

            if (fam.Contains("calha"))
            {
                desc1 = "Calha Ret. Aço Galvanizado";
                return (desc1, desc2, desc3);
            }

            // UnMEP conexões e similares
            string sigla = PStr(ftype, "UnMEP: Siglas");
            if (!string.IsNullOrEmpty(sigla) || fam.Contains("unmep"))
            {
                desc1 = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(desc1)) desc1 = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc1)) desc1 = fname;
                string dnPol = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                if (!string.IsNullOrEmpty(sigla) && !string.IsNullOrEmpty(dnPol))
                    desc2 = sigla + " - " + dnPol;
                else
                    desc2 = (!string.IsNullOrEmpty(sigla)) ? sigla : dnPol;
                return (desc1, desc2, desc3);
            }

            // Caixa sifonada
            if (fam.Contains("sifonada"))
            {
                string d1 = PStr(ftype, "Tigre: Descrição");
                if (string.IsNullOrEmpty(d1)) d1 = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(d1)) d1 = fname;
                d1 = d1.Replace("Corpo ", "").Trim();
                desc1 = d1.Length <= 30 ? d1 : "Caixa Sifonada Girafácil";
                string t = tname.Replace("Corpo - ", "").Trim();
                desc2 = t;
                return (desc1, desc2, desc3);
            }

            if (fam.Contains("bacia"))
            {
                desc1 = "Bacia Sanitária";
                desc2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(desc2)) desc2 = PStr(ftype, "Descrição");
                return (desc1, desc2, desc3);
            }

            if (fam.Contains("sted") || (fam.Contains("tanque") && fam.Contains("éptico")))
            {
                if (fam.Contains("sumidouro"))
                {
                    desc1 = "Sumidouro";
                    string s = PStr(ftype, "Descrição");
                    desc2 = s.ToLower().Contains("prism") ? "Prismático Quadrado" : tname;
                }
                else
                {
                    desc1 = "Tanque Séptico + Filtro";
                    desc2 = "Anaeróbio Prismático";
                }
                return (desc1, desc2, desc3);
            }

            if (fam.Contains("tanque") || fam.Contains("cisterna"))
            {
                string d = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(d)) d = fname;
                int ci = d.IndexOf(',');
                desc1 = ci > 0 ? d.Substring(0, ci).Trim() : d;
                if (desc1.Length > 28)
                    desc1 = desc1.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                desc2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(desc2)) desc2 = tname;
                return (desc1, desc2, desc3);
            }

            // Fallback genérico: tubulação e conexões não-UnMEP
            {
                string desc = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc)) desc = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(desc)) desc = fname;
                // Remove sufixos de fabricante para economizar caracteres
                foreach (string sfx in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
                {
                    int sfxIdx = desc.IndexOf(sfx, StringComparison.OrdinalIgnoreCase);
                    if (sfxIdx >= 0) { desc = desc.Substring(0, sfxIdx).Trim(); break; }
                }
                desc1 = desc.Length > 30 ? desc.Substring(0, 30) : desc;
                desc2 = (!string.IsNullOrEmpty(tname) && tname != desc1)
                    ? (tname.Length > 25 ? tname.Substring(0, 25) : tname)
                    : "";
                return (desc1, desc2, desc3);
            }
        }

        private string PStr(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.String)
                {
                    string v = p.AsString();
                    return v != null ? v.Trim() : "";
                }
            }
            catch { }
            return "";
        }

        private double? PDouble(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return null;
        }

        private static string FmtProf(double mmVal) =>
            "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m";

        private static string FmtVolUtil(double ft3Val) =>
            "Vol. útil: " + ((int)Math.Round(ft3Val * 28.3168)).ToString() + "L";

        private static List<int> ParseNumsMarca(string marca) =>
            Regex.Matches(marca ?? "", @"\d+").Cast<Match>()
                 .Select(m => int.Parse(m.Value)).ToList();

        // ════════════════════════════════════════════════════════════
        // COLETA DE FIXTURES NA VISTA
        // ════════════════════════════════════════════════════════════
        private string GetFamilyName(Element el)
        {
            try
            {
                var type = _doc.GetElement(el.GetTypeId()) as ElementType;
                return type?.FamilyName ?? "";
            }
            catch { return ""; }
        }

        // Prioridade: skip keywords sempre ganham de include keywords
        private bool DeveSkipFname(string fnameLower)
        {
            if (PRIORITY_SKIP_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return true;
            if (PRIORITY_INCLUDE_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return false;
            return _skipKeywords.Any(kw => fnameLower.Contains(kw));
        }

        private bool FixtureDeveSkip(Element el)
        {
            try { return DeveSkipFname(GetFamilyName(el).ToLower()); }
            catch { return false; }
        }

        private int CatIdEl(Element el)
        {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); }
            catch { return -1; }
        }

        private List<Element> ColetarFixtures()
        {
            return new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PlumbingEquipment)
                .WhereElementIsNotElementType()
                .ToList();
        }

        private (List<Element> paraTagear, List<IndependentTag> existentes) FiltrarJaTagueados(List<Element> fixturesVista)
        {
            var tagsIndep = new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .Cast<IndependentTag>()
                .ToList();

            const long CAT_FIXTURE = -2008234; // OST_PlumbingEquipment
            var catAlvo = new HashSet<long> { CAT_FIXTURE };
            var jaTags = new List<IndependentTag>();
            var idsJaTagueados = new HashSet<long>();
            foreach (var tag in tagsIndep)
            {
                try
                {
                    foreach (ElementId eid in tag.GetTaggedLocalElementIds())
                    {
                        var el = _doc.GetElement(eid);
                        if (el?.Category != null && catAlvo.Contains(ElementIdCompat.ValorId(el.Category.Id)))
                        {
                            jaTags.Add(tag);
                            idsJaTagueados.Add(ElementIdCompat.ValorId(eid));
                            break;
                        }
                    }
                }
                catch { }
            }

            // Deleta tags existentes antes de posicionar
            if (jaTags.Count > 0)
            {
                using (var tx = new Transaction(_doc, "ArtemisX - Deletar tags existentes"))
                {
                    tx.Start();
                    foreach (var tag in jaTags)
                    {
                        try { _doc.Delete(tag.Id); }
                        catch { }
                    }
                    tx.Commit();
                }
                // Re-coleta as tags restantes
                idsJaTagueados.Clear();
                tagsIndep = new FilteredElementCollector(_doc, _view.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .Cast<IndependentTag>()
                    .ToList();
            }

            // Fixtures sem tag existente e sem skip keyword e com tag disponível
            var paraTagear = fixturesVista
                .Where(f => !idsJaTagueados.Contains(ElementIdCompat.ValorId(f.Id)) &&
                            !FixtureDeveSkip(f) &&
                            GetSymForEl(f) != null)
                .ToList();

            return (paraTagear, tagsIndep);
        }

        // ════════════════════════════════════════════════════════════
        // FILTRO DE POLUIÇÃO: quantidade por tipo conforme a densidade
        // ════════════════════════════════════════════════════════════
        private List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            // Se configurado para 100%: tag em tudo, sem filtro
            if (_densidadePoluicao >= 100) return paraTagear;

            var porTipo = paraTagear.GroupBy(el =>
            {
                var t = _doc.GetElement(el.GetTypeId());
                return t != null ? t.Name : "?";
            }).ToList();

            var aSeleciona = new List<Element>();

            foreach (var grupo in porTipo)
            {
                var elementos = grupo.ToList();
                int total = elementos.Count;
                int limMin = 1; // Mínimo garantido: pelo menos 1 representante por tipo
                int limMax = total; // Máximo: todas

                // 0% = exatamente 1 representante (o menos poluído)
                if (_densidadePoluicao <= 0)
                {
                    var melhor = elementos
                        .Select(el => new { El = el, Score = CalcularCriticidade(el, paraTagear) })
                        .OrderBy(x => x.Score)
                        .First();
                    aSeleciona.Add(melhor.El);
                }
                else
                {
                    // mapeamento: 0%→limMin, 100%→limMax (interpolação linear)
                    int qtd = (int)Math.Round(limMin + (limMax - limMin) * (_densidadePoluicao / 100.0));
                    qtd = Math.Max(limMin, Math.Min(limMax, qtd));

                    if (qtd >= total)
                    {
                        aSeleciona.AddRange(elementos);
                    }
                    else
                    {
                        // seleciona os "melhores" (menor score de poluição)
                        var scored = elementos
                            .Select(el => new { El = el, Score = CalcularCriticidade(el, paraTagear) })
                            .OrderBy(x => x.Score)
                            .ToList();
                        aSeleciona.AddRange(scored.Take(qtd).Select(x => x.El));
                    }
                }
            }

            return aSeleciona;
        }

        // Calcula score de "poluição local" de um elemento (menor = melhor pra tag)
        private double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            var ctr = ObterCentro(el);
            if (ctr == null) return 0;

            double score = 0;
            var (uC, vC) = UvDePt(ctr);

            // Soma penalidade por cada outro elemento dentro de 30 mm-folha (maior quanto mais perto)
            double raioFt = MmP(30.0);
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var ctrO = ObterCentro(outro);
                if (ctrO == null) continue;
                var (uO, vO) = UvDePt(ctrO);
                double dist = Math.Sqrt((uC - uO) * (uC - uO) + (vC - vO) * (vC - vO));
                if (dist < raioFt) score += (raioFt - dist) / raioFt * 10.0;
            }

            // Conta elementos dentro de DIST_RUIM_MM mm-folha
            double raioRuim = MmP(DIST_RUIM_MM);
            int proximos = 0;
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var ctrO = ObterCentro(outro);
                if (ctrO == null) continue;
                var (uO2, vO2) = UvDePt(ctrO);
                double d = Math.Sqrt((uC - uO2) * (uC - uO2) + (vC - vO2) * (vC - vO2));
                if (d < raioRuim) proximos++;
            }
            score += proximos * 3;

            // Conta sobreposição com obstáculos mapeados
            int colProxy = ContarConflitos(uC, vC, _meiaUG, _meiaVG);
            score += colProxy * 5;

            return score;
        }

        // ════════════════════════════════════════════════════════════
        // CENTRO 3D DE UM ELEMENTO
        // ════════════════════════════════════════════════════════════
        private XYZ ObterCentro(Element el)
        {
            // FamilyInstance: origem da transformação total (model space).
            if (el is FamilyInstance fi)
            {
                try { return fi.GetTotalTransform().Origin; }
                catch { }
            }
            var bb = el.get_BoundingBox(_view);
            if (bb != null) return (bb.Min + bb.Max) * 0.5;
            return null;
        }

        // ════════════════════════════════════════════════════════════
        // MEDIÇÃO DAS DIMENSÕES REAIS DAS TAGS
        // ════════════════════════════════════════════════════════════
        // Dimensões de fallback da tag (mm-folha), usadas quando a medição não retorna valor.
        private const double TAG_LARGURA_MM_FALLBACK = 40.0;
        private const double TAG_ALTURA_MM_FALLBACK  = 18.0;

        // Fallback: dimensões da tag quando o cache não tem o tipo
        private double _fbW;
        private double _fbH;

        // max(tag) para posicionamento: evita sobreposição com qualquer tipo de tag
        private double _maxW;
        private double _maxH;
        private double _tagLargG, _tagAlturaG;
        private double _meiaUG, _meiaVG;
        private double _vStepG;
        private double _espacoG;

        private void CarregarDimensoesTags(List<Element> fixtures)
        {
            _tagSizes.Clear();
            MedirTagSizes(fixtures);
            _fbW = MmP(TAG_LARGURA_MM_FALLBACK);
            _fbH = MmP(TAG_ALTURA_MM_FALLBACK);

            // max de todos os tipos medidos; fallback quando nada foi medido.
            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.w) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.h) : _fbH;

            _tagLargG       = _maxW;
            _tagAlturaG     = _maxH;
            _meiaUG         = _tagLargG / 2.0;
            _meiaVG         = _tagAlturaG / 2.0;
            _espacoG        = MmP(2.0);
            _vStepG         = _tagAlturaG + _espacoG;
        }

        private void MedirTagSizes(List<Element> fixtures)
        {
            // Mede bboxes colocando uma tag temporária por tipo de fixture
            var testados = new HashSet<long>();

            // Usa Transaction para colocar e depois desfaz (RollBack)
            using (var tx = new Transaction(_doc, "ArtemisX - Medir tags"))
            {
                tx.Start();

                foreach (var fixo in fixtures)
                {
                    long typeId = ElementIdCompat.ValorId(fixo.GetTypeId());
                    if (testados.Contains(typeId)) continue;
                    testados.Add(typeId);

                    try
                    {
                        var symbol = GetSymForEl(fixo);
                        if (symbol == null) continue;

                        var bb = fixo.get_BoundingBox(_view);
                        if (bb == null) continue;
                        double cx = (bb.Min.X + bb.Max.X) / 2.0;
                        double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                        double cz = (bb.Min.Z + bb.Max.Z) / 2.0;

                        // Coloca tag de teste em posição arbitrária
                        var leader = new XYZ(cx + 30, cy + 30, cz);
                        var testRef = new Reference(fixo);
                        var tagTest = IndependentTag.Create(
                            _doc, symbol.Id, _view.Id, testRef,
                            false, TagOrientation.Horizontal, leader);
                        tagTest.HasLeader = false;
                        tagTest.TagHeadPosition = leader;

                        _doc.Regenerate();

                        var tagBb = tagTest.get_BoundingBox(_view);
                        if (tagBb != null)
                        {
                            var tagUv = BbParaUv(tagBb);
                            if (tagUv != null)
                            {
                                var r = tagUv.Value;
                                double w = r.uMax - r.uMin;
                                double h = r.vMax - r.vMin;
                                _tagSizes[typeId] = (w, h);
                            }
                        }
                    }
                    catch { }
                }

                // Desfaz tudo o que foi feito nesta transação de medição
                tx.RollBack();
            }
        }

        // Extrai bbox UV visual de um elemento, projetando apenas faces de geometria sólida.
        private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element el)
        {
            try
            {
                var opts = new Options { View = _view };
                var geo  = el.get_Geometry(opts);
                if (geo == null) return BbParaUv(el.get_BoundingBox(_view));

                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool found  = false;

                foreach (GeometryObject obj in geo)
                {
                    if (obj is Solid solid && solid.Volume > 0)
                        ProjetarSolidUv(solid, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    else if (obj is GeometryInstance inst)
                    {
                        var instGeo = inst.GetInstanceGeometry();
                        if (instGeo == null) continue;
                        foreach (GeometryObject instObj in instGeo)
                        {
                            if (instObj is Solid s2 && s2.Volume > 0)
                                ProjetarSolidUv(s2, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                        }
                    }
                }

                if (found)
                    return (uMin, vMin, uMax, vMax);
            }
            catch { }
            // Fallback para AABB quando geometria indisponível
            return BbParaUv(el.get_BoundingBox(_view));
        }

        // Projeta todas as vértices das faces de um Solid em UV, expandindo os bounds.
        private void ProjetarSolidUv(Solid solid,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref bool found)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    var mesh = face.Triangulate();
                    if (mesh == null) continue;
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        var tri = mesh.get_Triangle(i);
                        for (int vi = 0; vi < 3; vi++)
                        {
                            XYZ pt = tri.get_Vertex(vi);
                            var (u, v) = UvDePt(pt);
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                            if (v < vMin) vMin = v;
                            if (v > vMax) vMax = v;
                            found = true;
                        }
                    }
                }
                catch { }
            }
        }

        // ════════════════════════════════════════════════════════════
        // MAPA DE OBSTÁCULOS
        // ════════════════════════════════════════════════════════════
        private const bool DEBUG_OBSTACULOS = false;

        private static readonly BuiltInCategory[] CATS_FISICO = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_PlumbingFixtures,
        };

        private static readonly BuiltInCategory[] CATS_ANOTACAO = new[]
        {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
        };

        private const double OFFSET_LATERAL_MM = 6.0;
        private const double MARGEM_CONFLITO_MM = 1.5;

        // Cache de conectores físicos: itera as categorias físicas na view.
        // Evita busca equivalente por ponto para cada fixture durante a coleta de referências.
        private void ConstruirCacheConectores()
        {
            _connCache.Clear();
            foreach (var cat in CATS_FISICO)
            {
                foreach (var el in new FilteredElementCollector(_doc, _view.Id)
                                       .OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (el.get_BoundingBox(_view) == null) continue;
                        ConnectorManager cm = null;
                        if (el is MEPCurve c) cm = c.ConnectorManager;
                        else if (el is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;
                        if (cm == null) continue;
                        foreach (Connector conn in cm.Connectors)
                        {
                            try
                            {
                                _connCache.Add((conn.Origin, ElementIdCompat.ValorId(el.Id)));
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        private void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            _obstPhys.Clear();
            _obstAnnot.Clear();

            foreach (var cat in CATS_FISICO)
            {
                try
                {
                    bool isPlumbingCat = (cat == BuiltInCategory.OST_PipeCurves || cat == BuiltInCategory.OST_DuctCurves);
                    // Aparelhos sanitários: usar geometria visual (bbox pode ser maior que o desenho)
                    bool useGeoVisual  = (cat == BuiltInCategory.OST_PlumbingFixtures);
                    foreach (var el in new FilteredElementCollector(_doc, _view.Id)
                                           .OfCategory(cat)
                                           .WhereElementIsNotElementType()
                                           .ToElements())
                    {
                        try
                        {
                            // Tubos/dutos: OBB alinhado ao eixo (evita AABB superestimar)
                            if (isPlumbingCat)
                            {
                                ObstaculoRect? obbTubo = ExtrairObbTubo(el);
                                if (obbTubo.HasValue) { _obstPhys.Add(obbTubo.Value); continue; }
                            }

                            if (useGeoVisual)
                            {
                                var bb = BbVisualParaUv(el);
                                if (bb != null)
                                    _obstPhys.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin,
                                                                          bb.Value.uMax, bb.Value.vMax,
                                                                          ElementIdCompat.ValorId(el.Id)));
                            }
                            else
                            {
                                var bb = BbParaUv(el.get_BoundingBox(_view));
                                if (bb != null)
                                    _obstPhys.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin,
                                                                          bb.Value.uMax, bb.Value.vMax,
                                                                          ElementIdCompat.ValorId(el.Id)));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            foreach (var cat in CATS_ANOTACAO)
            {
                try
                {
                    foreach (var el in new FilteredElementCollector(_doc, _view.Id)
                                           .OfCategory(cat)
                                           .WhereElementIsNotElementType()
                                           .ToElements())
                    {
                        try
                        {
                            var bb = BbParaUv(el.get_BoundingBox(_view));
                            if (bb != null)
                                _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin,
                                                                      bb.Value.uMax, bb.Value.vMax,
                                                                      ElementIdCompat.ValorId(el.Id)));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Níveis: região do lado da bolha visível
            try
            {
                foreach (var el in new FilteredElementCollector(_doc, _view.Id)
                                       .OfCategory(BuiltInCategory.OST_Levels)
                                       .WhereElementIsNotElementType()
                                       .ToElements())
                {
                    try
                    {
                        var nivel = el as Level;
                        if (nivel == null) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;
                        var curvs = nivel.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                        if (curvs.Count == 0)
                            curvs = nivel.GetCurvesInView(DatumExtentType.Model, _view);
                        if (curvs.Count == 0) continue;
                        var curv   = curvs[0];
                        var p0     = curv.GetEndPoint(0);
                        var p1     = curv.GetEndPoint(1);
                        bool vis0  = nivel.IsBubbleVisibleInView(DatumEnds.End0, _view);
                        bool vis1  = nivel.IsBubbleVisibleInView(DatumEnds.End1, _view);
                        var uvOpt  = BbParaUv(bb);
                        if (uvOpt == null) continue;
                        double xMin, xMax;
                        if (vis1)      { xMin = UvDePt(p1).u;         xMax = uvOpt.Value.uMax; }
                        else if (vis0) { xMin = uvOpt.Value.uMin;     xMax = UvDePt(p0).u; }
                        else continue;
                        _obstAnnot.Add(ObstaculoRect.FromAABB(xMin, uvOpt.Value.vMin,
                                                              xMax, uvOpt.Value.vMax,
                                                              ElementIdCompat.ValorId(el.Id)));
                    }
                    catch { }
                }
            }
            catch { }

            // Tags existentes
            foreach (var tag in tagsExistentes)
            {
                try
                {
                    var bb = tag.get_BoundingBox(_view);
                    if (bb == null) continue;
                    var uvOpt = BbParaUv(bb);
                    if (uvOpt == null) continue;
                    double uMn = uvOpt.Value.uMin, vMn = uvOpt.Value.vMin;
                    double uMx = uvOpt.Value.uMax, vMx = uvOpt.Value.vMax;
                    if (tag.HasLeader)
                    {
                        XYZ headPos = tag.TagHeadPosition;
                        if (headPos != null)
                        {
                            var (uH, vH) = UvDePt(headPos);
                            XYZ elCtr = null;
                            foreach (ElementId id in tag.GetTaggedLocalElementIds())
                            {
                                var bbT = _doc.GetElement(id)?.get_BoundingBox(_view);
                                if (bbT != null) { elCtr = (bbT.Min + bbT.Max) * 0.5; break; }
                            }
                            if (elCtr != null)
                            {
                                var (uEl, vEl) = UvDePt(elCtr);
                                if (Math.Abs(uEl - uH) > 0.001)
                                {
                                    if (uEl < uH) uMn = Math.Max(uMn, uH - (uMx - uH));
                                    else          uMx = Math.Min(uMx, uH + (uH - uMn));
                                }
                                if (Math.Abs(vEl - vH) > 0.001)
                                {
                                    if (vEl < vH) vMn = Math.Max(vMn, vH - (vMx - vH));
                                    else          vMx = Math.Min(vMx, vH + (vH - vMn));
                                }
                            }
                            if (vMx - vMn < 0.001 || uMx - uMn < 0.001)
                            { uMn = uvOpt.Value.uMin; vMn = uvOpt.Value.vMin;
                              uMx = uvOpt.Value.uMax; vMx = uvOpt.Value.vMax; }
                        }
                    }
                    _obstAnnot.Add(ObstaculoRect.FromAABB(uMn, vMn, uMx, vMx,
                                                          ElementIdCompat.ValorId(tag.Id)));
                }
                catch { }
            }

            // TextNotes
            foreach (var txt in new FilteredElementCollector(_doc, _view.Id)
                                    .OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    var bb = txt.get_BoundingBox(_view);
                    if (bb == null) continue;
                    var uvOpt = BbParaUv(bb);
                    if (uvOpt != null)
                        _obstAnnot.Add(ObstaculoRect.FromAABB(uvOpt.Value.uMin, uvOpt.Value.vMin,
                                                              uvOpt.Value.uMax, uvOpt.Value.vMax,
                                                              ElementIdCompat.ValorId(txt.Id)));
                }
                catch { }
            }
        }

        // ════════════════════════════════════════════════════════════
        // DEBUG OVERLAYS (desativados)
        // ════════════════════════════════════════════════════════════

        private void DesenharDebugObstaculos()
        {
        }

        // Retorna cor e peso de linha para cada obstáculo debug, baseado na categoria do elemento.
        // Azul=tubos, verde=conexões, laranja=eq. hidráulico, vermelho=aparelhos sanitários,
        // lavanda=eq. mecânico, dourado=conexões de duto/dutos, fallback cinza.
        private (global::Autodesk.Revit.DB.Color cor, int peso) CorDebugPorCategoria(long id)
        {
            try
            {
                var elem = _doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(id));
                if (elem?.Category != null)
                {
                    var cat = (BuiltInCategory)ElementIdCompat.ValorId(elem.Category.Id);
                    if (cat == BuiltInCategory.OST_PipeCurves)
                        return (new global::Autodesk.Revit.DB.Color(111, 168, 220), 1); // pastel azul
                    if (cat == BuiltInCategory.OST_PipeFitting)
                        return (new global::Autodesk.Revit.DB.Color(147, 196, 125), 1); // pastel verde
                    if (cat == BuiltInCategory.OST_PlumbingEquipment)
                        return (new global::Autodesk.Revit.DB.Color(246, 178, 107), 2); // pastel laranja
                    if (cat == BuiltInCategory.OST_PlumbingFixtures)
                        return (new global::Autodesk.Revit.DB.Color(255, 50, 50), 5);   // vermelho
                    if (cat == BuiltInCategory.OST_MechanicalEquipment)
                        return (new global::Autodesk.Revit.DB.Color(180, 130, 255), 2); // pastel lavanda
                    if (cat == BuiltInCategory.OST_DuctFitting || cat == BuiltInCategory.OST_DuctCurves)
                        return (new global::Autodesk.Revit.DB.Color(255, 215, 0), 1);   // dourado
                }
            }
            catch { }
            // Fallback genérico (cinza claro legível em fundo escuro)
            return (new global::Autodesk.Revit.DB.Color(200, 200, 200), 1);
        }

        // Desenha retângulo de debug em coordenadas UV com espessura de linha configurável.
        // cor: cor da linha. peso: espessura.
        private bool DesenharRetanguloUv(double uMin, double vMin, double uMax, double vMax,
                                          XYZ refPt,
                                          global::Autodesk.Revit.DB.Color cor, int peso)
        {
            try
            {
                XYZ p0 = PtDeUv(uMin, vMin, refPt);
                XYZ p1 = PtDeUv(uMax, vMin, refPt);
                XYZ p2 = PtDeUv(uMax, vMax, refPt);
                XYZ p3 = PtDeUv(uMin, vMax, refPt);
                var lines = new[]
                {
                    Line.CreateBound(p0, p1), Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3), Line.CreateBound(p3, p0),
                };
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var l in lines)
                {
                    if (l.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, l);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        // Desenha OBB rotacionado em coordenadas UV.
        // ob usa cosA/sinA/hU/hV da struct ObstaculoRect.
        private bool DesenharRetanguloObbUv(ObstaculoRect ob,
                                             XYZ refPt,
                                             global::Autodesk.Revit.DB.Color cor, int peso)
        {
            try
            {
                // 4 cantos rotacionados em UV: centro + offsets nos eixos U' e V' locais
                // U' local = (cosA, sinA), V' local = (−sinA, cosA)
                double ax  = ob.hU * ob.cosA, ay = ob.hU * ob.sinA;   // offset no eixo U local
                double bx  = -ob.hV * ob.sinA, by = ob.hV * ob.cosA;  // offset no eixo V local
                XYZ p0 = PtDeUv(ob.cU - ax - bx, ob.cV - ay - by, refPt);
                XYZ p1 = PtDeUv(ob.cU + ax - bx, ob.cV + ay - by, refPt);
                XYZ p2 = PtDeUv(ob.cU + ax + bx, ob.cV + ay + by, refPt);
                XYZ p3 = PtDeUv(ob.cU - ax + bx, ob.cV - ay + by, refPt);
                var lines = new[]
                {
                    Line.CreateBound(p0, p1), Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3), Line.CreateBound(p3, p0),
                };
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var l in lines)
                {
                    if (l.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, l);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }


        // Overlay das tags posicionadas pelo algoritmo (desativado)
        private void DesenharDebugTagsPosicionadas(List<FixtureEntry> entries)
        {
        }

        // ════════════════════════════════════════════════════════════
        // PREPARAÇÃO DE ENTRIES
        // ════════════════════════════════════════════════════════════
        private void PrepararConfigsPosicionamento()
        {
            _offset = MmP(OFFSET_LATERAL_MM);
            _margem = MmP(MARGEM_CONFLITO_MM);
        }

        private List<FixtureEntry> PrepararEntries(List<Element> fixtures)
        {
            var lista = new List<FixtureEntry>();

            foreach (var fixo in fixtures)
            {
                try
                {
                    var bb = fixo.get_BoundingBox(_view);
                    if (bb == null) continue;

                    double cx = (bb.Min.X + bb.Max.X) / 2.0;
                    double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                    double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                    var ctr = new XYZ(cx, cy, cz);
                    var (uEl, vEl) = UvDePt(ctr);

                    // Semi-eixos visuais em UV
                    double raioU, raioV;
                    var bbUv = BbParaUv(bb);
                    if (bbUv != null)
                    {
                        raioU = (bbUv.Value.uMax - bbUv.Value.uMin) / 2.0;
                        raioV = (bbUv.Value.vMax - bbUv.Value.vMin) / 2.0;
                    }
                    else
                    {
                        raioU = raioV = M2Ft(100.0);
                    }

                    // Tamanho real da tag para este fixture
                    long typeId = ElementIdCompat.ValorId(fixo.GetTypeId());
                    double tagW = _fbW, tagH = _fbH;
                    if (_tagSizes.TryGetValue(typeId, out var sz))
                        { tagW = sz.w; tagH = sz.h; }

                    // Connector point: default = centro da bbox
                    double uConn = uEl, vConn = vEl;
                    var connPt = ctr;

                    // Connector point: conectores que tocam algum vizinho físico (tolerância de 50 mm em model space)
                    try
                    {
                        var mepModel = (fixo as FamilyInstance)?.MEPModel;
                        if (mepModel?.ConnectorManager != null)
                        {
                            double tolQ   = M2Ft(50.0) * M2Ft(50.0);
                            long   fixId  = ElementIdCompat.ValorId(fixo.Id);
                            var    valid  = new List<(XYZ orig, double u, double v)>();
                            foreach (Connector conn in mepModel.ConnectorManager.Connectors)
                            {
                                try
                                {
                                    XYZ orig = conn.Origin;
                                    bool neighbor = false;
                                    foreach (var (nb, nbId) in _connCache)
                                    {
                                        if (nbId == fixId) continue;
                                        double ddx = orig.X - nb.X, ddy = orig.Y - nb.Y, ddz = orig.Z - nb.Z;
                                        if (ddx*ddx + ddy*ddy + ddz*ddz <= tolQ) { neighbor = true; break; }
                                    }
                                    if (!neighbor) continue;
                                    var (u, v) = UvDePt(orig);
                                    valid.Add((orig, u, v));
                                }
                                catch { continue; }
                            }
                            if (valid.Count == 1)
                            {
                                uConn = valid[0].u; vConn = valid[0].v; connPt = valid[0].orig;
                            }
                            else if (valid.Count >= 2)
                            {
                                uConn = valid.Average(q => q.u);
                                vConn = valid.Average(q => q.v);
                                connPt = PtDeUv(uConn, vConn, ctr);
                            }
                        }
                    }
                    catch { }

                    lista.Add(new FixtureEntry
                    {
                        el = fixo, centro = ctr,
                        cx = cx, cy = cy, uEl = uEl, vEl = vEl,
                        uConn = uConn, vConn = vConn, connPt = connPt,
                        raioU = raioU, raioV = raioV,
                        meiaU = tagW / 2.0, meiaV = tagH / 2.0
                    });
                }
                catch { }
            }

            return lista;
        }

        // ════════════════════════════════════════════════════════════
        // SCORING & POSICIONAMENTO
        // ════════════════════════════════════════════════════════════
        // Distância (mm-folha) acima da qual a tag é considerada ruim
        private const double DIST_RUIM_MM = 50.0;
        private const int MAX_ANEIS_RADIAL = 6;

        // passo em mm-folha entre ANEIS (cada anel = +MmP(PASSO_ANEL_MM))
        private const double PASSO_ANEL_MM = 15.0;

        // Penalidades do ScorePos
        private const int PENALIDADE_ANNOT = 10000;
        private const int PESO_FORA_VISTA  = 50000;

        // ── CONFIGS PRE-CALCULADAS (em pés internos, 1 por sessão) ──
        private double _offset;   // gap: borda fixture -> borda tag em pés
        private double _margem;   // margem de conflito em pés (MARGEM_CONFLITO_MM)

        // ── CUSTOS ──
        // Penalidade de conflito com anotações — prioridade máxima de evitar
        private const int PESO_CONFLITO_ANOTACAO = 5000;
        private const int PESO_CONFLITO_GRUPO    = 3000;
        private const int PESO_CONFLITO_TAG      = 1000;
        private const int PESO_PROXIMIDADE_TAG   = 50;
        private const int PESO_CONFLITO_FISICO   = 10;

        // Tabela de distância: cada limite ultrapassado (mm-folha) soma seu custo
        private static readonly (double distMm, int custo)[] TABELA_DISTANCIA = {
            (200, 50), (500, 50), (1000, 50),
            (2000, 100), (5000, 100),
            (10000, 200), (25000, 200),
            (50000, 350), (100000, 350),
            (300000, 500),
        };

        // ════════════════════════════════════════════════════════════
        // SCORING OBB: caixa-tag (alinhada a U/V) vs obstáculo rotacionado (SAT)
        // tCU/tCV: centro da caixa-tag em UV
        // tHU/tHV: semi-eixos da caixa-tag
        // ob: obstáculo OBB com angulo em ob.cosA/ob.sinA
        //
        // Algoritmo: SAT de 4 eixos — eixos U/V da tag e U'/V' do obstáculo.
        // Se AABB (sinA=0), o primeiro bloco retorna imediatamente.
        private static bool TestaColisao(double tCU, double tCV, double tHU, double tHV,
                                         ObstaculoRect ob)
        {
            // AABB puro — caminho mais rápido
            if (ob.sinA == 0.0)
            {
                return (tCU - tHU) < ob.cU + ob.hU && (tCU + tHU) > ob.cU - ob.hU
                    && (tCV - tHV) < ob.cV + ob.hV && (tCV + tHV) > ob.cV - ob.hV;
            }

            // Vetor diferença entre centros
            double dU = tCU - ob.cU;
            double dV = tCV - ob.cV;

            // Eixo U da tag: projeção do obstáculo = hU*|cosA| + hV*|sinA|
            double extObU = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dU) > tHU + extObU) return false;

            // Eixo V da tag: projeção do obstáculo = hU*|sinA| + hV*|cosA|
            double extObV = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dV) > tHV + extObV) return false;

            // Eixo U' do obstáculo OBB: (cosA, sinA)
            double distProjU = dU * ob.cosA + dV * ob.sinA;
            double extTagU   = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(distProjU) > extTagU + ob.hU) return false;

            // Eixo V' do obstáculo OBB: (−sinA, cosA)
            double distProjV = -dU * ob.sinA + dV * ob.cosA;
            double extTagV   = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(distProjV) > extTagV + ob.hV) return false;

            return true;
        }

        private int CheckLista(double uC, double vC, double mu, double mv,
                               List<ObstaculoRect> lista,
                               HashSet<long> ids)
        {
            double totalU = mu + _margem;
            double totalV = mv + _margem;
            int qtd = 0;
            foreach (var ob in lista)
            {
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, totalU, totalV, ob)) qtd++;
            }
            return qtd;
        }

        // ScorePos: conflitos com _obstAnnot e com tags já posicionadas pesam PENALIDADE_ANNOT cada;
        // conflitos com _obstPhys somam 1 cada (desempate fino); fora da vista soma PESO_FORA_VISTA.
        private int ScorePos(double uC, double vC, double mu, double mv,
                             List<(double u, double v, FixtureEntry entry)> tagsSess,
                             HashSet<long> ignorarIds)
        {
            // SOFT obstPhys: penalidade 1 por obstáculo
            int qtdFisico = CheckLista(uC, vC, mu, mv, _obstPhys, ignorarIds);
            // HARD obstAnnot: penalidade dominante (PENALIDADE_ANNOT por conflito)
            int qtdAnnot = CheckLista(uC, vC, mu, mv, _obstAnnot, ignorarIds);

            double uMinC = uC - mu - _margem;
            double uMaxC = uC + mu + _margem;
            double vMinC = vC - mv - _margem;
            double vMaxC = vC + mv + _margem;

            int qtd = qtdAnnot;
            foreach (var (u, v, entry) in tagsSess)
            {
                double hU = entry.meiaU;
                double hV = entry.meiaV;
                if (uMinC < u + hU && uMaxC > u - hU &&
                    vMinC < v + hV && vMaxC > v - hV)
                    qtd++;
            }

            int qtdPonderado = qtd * PENALIDADE_ANNOT + qtdFisico;
            // ANTI-FORA: penaliza posições fora do viewport com PESO_FORA_VISTA.
            if (ForaDaVista(uC, vC, mu, mv))
                qtdPonderado += PESO_FORA_VISTA;
            return qtdPonderado;
        }

        private int ContarConflitos(double uC, double vC, double mu, double mv,
                                    HashSet<long> ignorarIds = null)
        {
            var todos = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            todos.AddRange(_obstPhys);
            todos.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, todos, ignorarIds ?? new HashSet<long>());
        }

        private void PosicionarIndividual(List<FixtureEntry> entries,
                                          List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            foreach (var entry in entries)
            {
                double mu = entry.meiaU;
                double mv = entry.meiaV;
                var ignorarIds = new HashSet<long> { ElementIdCompat.ValorId(entry.el.Id) };

                var (uBest, vBest, conflBest) = BuscarMelhorDirecao(entry, mu, mv, tagsPos, ignorarIds);

                entry.uTag = uBest;
                entry.vTag = vBest;
                entry.conflitos = conflBest;
                tagsPos.Add((uBest, vBest, entry));
            }
        }

        private (double uBest, double vBest, int score) BuscarMelhorDirecao(
            FixtureEntry entry, double mu, double mv,
            List<(double u, double v, FixtureEntry entry)> tagsSess,
            HashSet<long> ignorarIds)
        {
            double uBest = 0, vBest = 0;
            int scoreBest = int.MaxValue;

            // CAMADA 1: 4 posições cardinais junto ao fixture (direita, cima, esquerda, baixo).
            // Retorna na primeira com score 0; senão guarda a melhor.
            foreach (var (tu, tv) in new[] {
                (entry.uEl    + entry.raioU + _offset + mu, entry.vConn),
                (entry.uConn,                                 entry.vEl + entry.raioV + _offset + mv),
                (entry.uEl    - entry.raioU - _offset - mu, entry.vConn),
                (entry.uConn,                                 entry.vEl - entry.raioV - _offset - mv),
            })
            {
                var (uC, vC) = ClampUv(tu, tv, mu, mv);
                int sc = ScorePos(uC, vC, mu, mv, tagsSess, ignorarIds);
                if (sc < scoreBest)
                {
                    scoreBest = sc;
                    uBest = uC; vBest = vC;
                }
                if (sc == 0) return (uBest, vBest, 0);
            }

            // CAMADA 2: ANEIS — expande raio mantendo o CONNECTOR como centro.
            // Só retorna se score ideal (=0). Senão, acumula melhor de todos os aneis.
            double raioBase = Math.Max(
                entry.raioU + _offset + mu,
                entry.raioV + _offset + mv);
            double passoAnelFt = MmP(PASSO_ANEL_MM);

            for (int anel = 1; anel <= MAX_ANEIS_RADIAL; anel++)
            {
                double raio = raioBase + anel * passoAnelFt;
                for (int d = 0; d < 8; d++)
                {
                    double angulo = d * Math.PI / 4.0;
                    double tu2 = entry.uConn + raio * Math.Cos(angulo);
                    double tv2 = entry.vConn + raio * Math.Sin(angulo);
                    var (c, cv) = ClampUv(tu2, tv2, mu, mv);
                    int sc = ScorePos(c, cv, mu, mv, tagsSess, ignorarIds);
                    if (sc < scoreBest)
                    {
                        scoreBest = sc;
                        uBest = c; vBest = cv;
                    }
                    if (sc == 0) return (uBest, vBest, 0);
                }
            }

            return (uBest, vBest, scoreBest);
        }

        // ════════════════════════════════════════════════════════════
        // ET.07 — LAYOUTS E EMPILHAMENTO
        // ════════════════════════════════════════════════════════════
        private const double TOL_GRUPO_MM_FOLHA = 120.0;
        private const double V_STEP_GAP_MM = 2.0;
        private const double FOLGA_CASCATA_MM = 0.5;
        private const double FOLGA_ESCALONADO_MM = 0.5;
        private const int MAX_PUSH_ITER = 200;
        private const double MIN_ELBOW_MM = 0.01;
        private const bool MOSTRAR_RELATORIO_LAYOUTS = true;
        private const bool LAY_COLUNA = true;
        private const bool LAY_LINHA = true;
        private const bool LAY_SPLIT = true;
        private const bool LAY_CASCATA = true;
        private const bool LAY_ESCALONADO = true;

        private void EmpilharConflitos(List<FixtureEntry> entries,
                                       List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            var conflitantes = entries.Where(e => e.conflitos > 0).ToList();
            if (conflitantes.Count == 0) return;

            var grupos = OrganizarGrupos(conflitantes, tagsPos);
            SelecionarLayout(grupos, tagsPos);
            MostrarRelatorioLayouts(grupos);
        }

        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double uTag, double vTag)> posicoes;
        }

        private class GrupoLayout
        {
            public List<FixtureEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }

        private List<GrupoLayout> OrganizarGrupos(List<FixtureEntry> pendentes,
                                                   List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            var resultado = new List<GrupoLayout>();
            double tolMm = MmP(TOL_GRUPO_MM_FOLHA);

            // 1. Agrupar por proximidade: entra no primeiro grupo que tenha algum fixture
            //    a menos de TOL_GRUPO em U e em V
            var gruposBrutos = new List<List<FixtureEntry>>();
            foreach (var entry in pendentes)
            {
                bool achou = false;
                foreach (var grupo in gruposBrutos)
                {
                    foreach (var outro in grupo)
                    {
                        if (Math.Abs(entry.uEl - outro.uEl) < tolMm &&
                            Math.Abs(entry.vEl - outro.vEl) < tolMm)
                        {
                            grupo.Add(entry);
                            achou = true;
                            break;
                        }
                    }
                    if (achou) break;
                }
                if (!achou)
                    gruposBrutos.Add(new List<FixtureEntry> { entry });
            }

            // 2. Cada grupo: gerar layouts
            foreach (var grupo in gruposBrutos)
            {
                // ordena por v decrescente (topo primeiro)
                grupo.Sort((a, b) => b.vEl.CompareTo(a.vEl));

                var idsGrupo = new HashSet<long>(grupo.Select(e => ElementIdCompat.ValorId(e.el.Id)));

                // bounds do grupo para referência
                double vTopo    = grupo.Max(e => e.vEl + e.raioV) + _offset + _meiaVG;
                double uMinFixo = grupo.Min(e => e.uEl - e.raioU) - _offset - _meiaUG;
                double uMaxFixo = grupo.Max(e => e.uEl + e.raioU) + _offset + _meiaUG;

                // candidatos de layout para grupos de 2+; Push e Individual sempre.
                var opcoes = new List<OpcaoLayout>();

                if (grupo.Count >= 2)
                {
                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0,
                        posicoes = TentarSplitPosicional(grupo, uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ",   prioridade = 1,
                        posicoes = TentarCascata(grupo, "esq", uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR",   prioridade = 1,
                        posicoes = TentarCascata(grupo, "dir", uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ",    prioridade = 2,
                        posicoes = TentarColuna(grupo, "esq", uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR",    prioridade = 2,
                        posicoes = TentarColuna(grupo, "dir", uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Linha",         prioridade = 3,
                        posicoes = TentarLinha(grupo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "esq", uMinFixo, uMaxFixo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "dir", uMinFixo, uMaxFixo, vTopo) });
                }

                // Push continua como fallback para grupo de 1 fixture ou quando layouts falham
                opcoes.Add(new OpcaoLayout { nome = "Push DIR",   prioridade = 5,
                    posicoes = TentarPush(grupo, "dir", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ",   prioridade = 5,
                    posicoes = TentarPush(grupo, "esq", tagsPos, idsGrupo) });

                // Individual SEMPRE (mesmo se grupo=1): posições do passo individual
                opcoes.Add(new OpcaoLayout { nome = "Individual", prioridade = 99,
                    posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList() });

                foreach (var o in opcoes)
                    o.score = ScorePosicoes(o.posicoes, grupo, idsGrupo, tagsPos);

                resultado.Add(new GrupoLayout
                {
                    grupo = grupo, opcoes = opcoes, idsGrupo = idsGrupo
                });
            }

            return resultado;
        }

        // ════════════════════════════════════════════════════════════
        // GERAÇÃO DE OPÇÕES DE LAYOUT
        // ════════════════════════════════════════════════════════════

        private List<(double uTag, double vTag)> TentarColuna(
            List<FixtureEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uAlvo = lado == "esq" ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }

        private List<(double uTag, double vTag)> TentarLinha(
            List<FixtureEntry> grupo, double vTopo)
        {
            var ordenado = grupo.OrderBy(e => e.uEl).ToList();

            var posicoes = new List<(double uTag, double vTag)>();
            double uLastTag = double.MinValue;
            foreach (var e in ordenado)
            {
                double uCand = e.uEl;
                if (uLastTag != double.MinValue)
                {
                    double uMinReq = uLastTag + 2.0 * _meiaUG + _espacoG;
                    uCand = Math.Max(uCand, uMinReq);
                }
                uLastTag = uCand;
                posicoes.Add((uCand, vTopo));
            }

            var porId = new Dictionary<long, (double uTag, double vTag)>();
            for (int i = 0; i < ordenado.Count; i++)
                porId[ElementIdCompat.ValorId(ordenado[i].el.Id)] = posicoes[i];
            return grupo.Select(e => porId[ElementIdCompat.ValorId(e.el.Id)]).ToList();
        }

        // Split POSICIONAL:
        //   - divide grupo pela média dos uEl (não contagem fixa)
        //   - fixtures à esquerda da média → tags no lado ESQUERDO
        //   - fixtures à direita da média → tags no lado DIREITO
        private List<(double uTag, double vTag)> TentarSplitPosicional(
            List<FixtureEntry> grupo, double uEsq, double uDir, double vTopo)
        {
            int n = grupo.Count;

            // média dos uEl (split line real)
            double uMedia = grupo.Average(e => e.uEl);

            var (indEsq, indDir) = (new List<int>(), new List<int>());
            for (int i = 0; i < n; i++)
            {
                if (grupo[i].uEl < uMedia) indEsq.Add(i);
                else if (grupo[i].uEl > uMedia) indDir.Add(i);
                else (indEsq.Count <= indDir.Count ? indEsq : indDir).Add(i); // tie
            }

            // fallback por contagem se sobrou um lado vazio
            if (indEsq.Count == 0 || indDir.Count == 0)
            {
                var ordered = Enumerable.Range(0, n)
                    .OrderBy(i => grupo[i].uEl).ToList();
                int metadeEsq = (n + 1) / 2;
                indEsq = ordered.Take(metadeEsq).ToList();
                indDir = ordered.Skip(metadeEsq).ToList();
            }

            // Ordena cada lado por vEl decrescente (fixture de cima ganha tag de cima)
            indEsq.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            indDir.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));

            var posicoes = new (double uTag, double vTag)[n];
            for (int k = 0; k < indEsq.Count; k++)
                posicoes[indEsq[k]] = (uEsq, vTopo - k * _vStepG);
            for (int k = 0; k < indDir.Count; k++)
                posicoes[indDir[k]] = (uDir, vTopo - k * _vStepG);

            return posicoes.ToList();
        }

        private List<(double uTag, double vTag)> TentarCascata(
            List<FixtureEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            // deslocamento = largura da tag + 4× folga (FOLGA_CASCATA_MM)
            double folga = MmP(FOLGA_CASCATA_MM);
            double uDesl = lado == "esq" ? -(_meiaUG * 2.0 + folga * 4.0) :  (_meiaUG * 2.0 + folga * 4.0);

            return grupo.Select((e, i) =>
            {
                int nivel   = i / 2;
                bool emDesl = i % 2 == 1;
                double u    = emDesl ? uBase + uDesl : uBase;
                double v    = vTopo - nivel * _vStepG - (emDesl ? _vStepG / 2.0 : 0.0);
                return (u, v);
            }).ToList();
        }

        private List<(double uTag, double vTag)> TentarEscalonado(
            List<FixtureEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            double folga = MmP(FOLGA_ESCALONADO_MM);
            double uStep = lado == "esq" ? -(_tagLargG + folga) :  (_tagLargG + folga);
            double vStep =  _meiaVG + folga;

            return grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
        }

        private List<(double uTag, double vTag)> TentarPush(
            List<FixtureEntry> grupo, string lado,
            List<(double u, double v, FixtureEntry entry)> tagsPos,
            HashSet<long> idsGrupo)
        {
            double passo = MmP(2.0);
            var posicoes = new List<(double uTag, double vTag)>();

            foreach (var entry in grupo)
            {
                double mu = entry.meiaU;
                double mv = entry.meiaV;
                var ignorar = new HashSet<long>(idsGrupo);

                double uCand = lado == "dir" ? entry.uEl + entry.raioU + _offset + mu
                                             : entry.uEl - entry.raioU - _offset - mu;
                double vCand = entry.vConn;

                for (int it = 0; it < MAX_PUSH_ITER; it++)
                {
                    if (ScorePos(uCand, vCand, mu, mv, tagsPos, ignorar) == 0) break;
                    uCand += lado == "dir" ? passo : -passo;
                }
                posicoes.Add((uCand, vCand));
            }
            return posicoes;
        }

        // Score de uma opção: obstáculos + tags fora do grupo + distância + fora da vista + conflito interno
        private int ScorePosicoes(List<(double uTag, double vTag)> posicoes,
                                  List<FixtureEntry> grupo,
                                  HashSet<long> idsGrupo,
                                  List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            var tagsExtras = tagsPos.Where(x => !idsGrupo.Contains(
                ElementIdCompat.ValorId(x.entry.el.Id))).ToList();

            int score = 0;
            for (int k = 0; k < posicoes.Count; k++)
            {
                double uT = posicoes[k].uTag;
                double vT = posicoes[k].vTag;
                var e = grupo[k];

                // conflitos com obstáculos fixos (FIS=10 por conflito físico, ANN=5000 por anotação)
                score += PESO_CONFLITO_FISICO * CheckLista(uT, vT, e.meiaU, e.meiaV, _obstPhys, idsGrupo);
                score += PESO_CONFLITO_ANOTACAO  * CheckLista(uT, vT, e.meiaU, e.meiaV, _obstAnnot, idsGrupo);

                // conflito com outras tags fora do grupo (TAG=1000 por conflito, 50 por tag encostada)
                foreach (var (u, v, ex) in tagsExtras)
                {
                    double difU = Math.Abs(uT - u);
                    double difV = Math.Abs(vT - v);
                    double somaMu = e.meiaU + ex.meiaU;
                    double somaMv = e.meiaV + ex.meiaV;
                    if (difU < somaMu && difV < somaMv)
                        score += PESO_CONFLITO_TAG;
                    else if (difU < somaMu + _espacoG && difV < somaMv + _espacoG)
                        score += PESO_PROXIMIDADE_TAG;
                }

                // distância do connector pt (tabela de custo escalonado)
                double dU = uT - e.uConn, dV = vT - e.vConn;
                double distMm = Ft2Mm(Math.Sqrt(dU * dU + dV * dV)) / _escala;
                foreach (var (lim, custo) in TABELA_DISTANCIA)
                    if (distMm > lim) score += custo;

                // ANTI-FORA: penaliza tag fora do viewport com PESO_FORA_VISTA por posição
                if (ForaDaVista(uT, vT, e.meiaU, e.meiaV))
                    score += PESO_FORA_VISTA;
            }

            // conflito entre as posições da opção
            for (int a = 0; a < posicoes.Count; a++)
            for (int b = a + 1; b < posicoes.Count; b++)
            {
                double dU = Math.Abs(posicoes[a].uTag - posicoes[b].uTag);
                double dV = Math.Abs(posicoes[a].vTag - posicoes[b].vTag);
                double somaMu = grupo[a].meiaU + grupo[b].meiaU;
                double somaMv = grupo[a].meiaV + grupo[b].meiaV;
                if (dU < somaMu && dV < somaMv) score += PESO_CONFLITO_GRUPO; // +3000 por conflito intra-grupo
            }

            return score;
        }

        private void SelecionarLayout(List<GrupoLayout> grupos,
                                      List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            // Índice por ElementId: evita busca linear em tagsPos para cada fixture
            var tagIdxById = new Dictionary<long, int>();
            for (int i = 0; i < tagsPos.Count; i++)
                tagIdxById[ElementIdCompat.ValorId(tagsPos[i].entry.el.Id)] = i;
            foreach (var gl in grupos)
            {
                OpcaoLayout melhor = null;
                foreach (var o in gl.opcoes)
                {
                    if (melhor == null) { melhor = o; continue; }
                    if (o.score < melhor.score) melhor = o;
                    else if (o.score == melhor.score && o.prioridade < melhor.prioridade)
                        melhor = o;
                }

                gl.melhor = melhor;

                if (melhor != null)
                {
                    for (int k = 0; k < gl.grupo.Count; k++)
                    {
                        gl.grupo[k].uTag = melhor.posicoes[k].uTag;
                        gl.grupo[k].vTag = melhor.posicoes[k].vTag;
                        gl.grupo[k].conflitos = 0;

                        if (tagIdxById.TryGetValue(ElementIdCompat.ValorId(gl.grupo[k].el.Id), out int idx))
                            tagsPos[idx] = (melhor.posicoes[k].uTag, melhor.posicoes[k].vTag,
                                            gl.grupo[k]);
                    }
                }
            }
        }

        private void MostrarRelatorioLayouts(List<GrupoLayout> grupos)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ET.07 — LAYOUTS ESCOLHIDOS POR GRUPO");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();

            for (int g = 0; g < grupos.Count; g++)
            {
                var gl = grupos[g];
                sb.AppendLine($"Grupo {g + 1} ({gl.grupo.Count} peca{(gl.grupo.Count == 1 ? "" : "s")})");
                sb.AppendLine(new string('-', 62));

                var topOp = gl.opcoes.OrderBy(o => o.score).Take(4).ToList();
                sb.AppendLine("  Candidatos (top 4):");
                foreach (var op in topOp)
                {
                    var marker = op == gl.melhor ? "  <-- ESCOLHIDO" : "";
                    sb.AppendLine($"    {op.nome,-20} score={op.score,6}  prio={op.prioridade}{marker}");
                }

                if (gl.melhor != null)
                {
                    sb.AppendLine("  Breakdown por peca (fis/ann + distancia):");
                    for (int k = 0; k < gl.grupo.Count; k++)
                    {
                        var e = gl.grupo[k];
                        var (uT, vT) = gl.melhor.posicoes[k];
                        int fs = PESO_CONFLITO_FISICO * CheckLista(uT, vT, e.meiaU, e.meiaV, _obstPhys, gl.idsGrupo);
                        int an  = PESO_CONFLITO_ANOTACAO  * CheckLista(uT, vT, e.meiaU, e.meiaV, _obstAnnot, gl.idsGrupo);
                        double dU = uT - e.uConn, dV = vT - e.vConn;
                        double dm = Ft2Mm(Math.Sqrt(dU * dU + dV * dV)) / _escala;
                        int cd = 0;
                        foreach (var (lim, custo) in TABELA_DISTANCIA)
                            if (dm > lim) cd += custo;
                        string nome = TruncarTxt(GetFamilyName(e.el), 26);
                        sb.AppendLine($"    {nome,-26} fis={fs,4} ann={an,5} dist={dm,5:F1}mm/+{cd,3}");
                    }
                }
                sb.AppendLine();
            }

            TaskDialog.Show("ArtemisX - Relatorio ET.07", sb.ToString());
        }

        private static string TruncarTxt(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) : s;
        }

        // ════════════════════════════════════════════════════════════
        // DESLOCAMENTO EM CASCATA (ET.08)
        // ════════════════════════════════════════════════════════════
        private const int FATOR_MAX_ITERACOES = 2;
        private const bool MOSTRAR_RELATORIO_BUMP = true;

        private void DeslocamentoCascata(List<FixtureEntry> entries,
                                          List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            var ruinsInicial = IdentificarRuins(entries);
            if (ruinsInicial.Count == 0) return;

            int maxIter = ruinsInicial.Count * 2;
            int trocasDir = 0, trocasBump = 0;
            int iterGastas = 0;
            var log = new List<string>();

            for (int iter = 0; iter < maxIter; iter++)
            {
                iterGastas = iter + 1;
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool trocouNestaIter = false;
                foreach (var R in ruins)
                {
                    double distAtual = DistMmFolha(R.uTag, R.vTag, R.uConn, R.vConn);
                    var candidatos = GerarCandidatosRadiais(R)
                        .OrderBy(c => DistMmFolha(c.Item1, c.Item2, R.uConn, R.vConn))
                        .ToList();

                    foreach (var (ucRaw, vcRaw) in candidatos)
                    {
                        double distCand = DistMmFolha(ucRaw, vcRaw, R.uConn, R.vConn);
                        if (distCand >= distAtual - 0.1) continue;

                        var ignorarIds = new HashSet<long> { ElementIdCompat.ValorId(R.el.Id) };
                        if (CheckLista(ucRaw, vcRaw, R.meiaU, R.meiaV, _obstPhys, ignorarIds) > 0) continue;
                        if (CheckLista(ucRaw, vcRaw, R.meiaU, R.meiaV, _obstAnnot, ignorarIds) > 0) continue;

                        FixtureEntry X = IdentificarBloqueador(ucRaw, vcRaw, R, tagsPos);

                        if (X == null)
                        {
                            MoverTag(R, ucRaw, vcRaw, tagsPos);
                            log.Add($"iter{iter + 1}  DIRETO  {NomeCurto(R),-22} {distAtual,6:F1}mm -> {distCand,6:F1}mm");
                            trocasDir++;
                            trocouNestaIter = true;
                            break;
                        }

                        var tagsSim = tagsPos.Where(t =>
                            ElementIdCompat.ValorId(t.entry.el.Id) != ElementIdCompat.ValorId(R.el.Id) &&
                            ElementIdCompat.ValorId(t.entry.el.Id) != ElementIdCompat.ValorId(X.el.Id)).ToList();
                        tagsSim.Add((ucRaw, vcRaw, R));

                        bool bumpOk = false;
                        foreach (var (ucC, vcC) in GerarCandidatosRadiais(X)
                                     .OrderBy(c => DistMmFolha(c.Item1, c.Item2, X.uConn, X.vConn)))
                        {
                            var ignorarBump = new HashSet<long> {
                                ElementIdCompat.ValorId(R.el.Id),
                                ElementIdCompat.ValorId(X.el.Id)
                            };
                            if (CheckLista(ucC, vcC, X.meiaU, X.meiaV, _obstPhys, ignorarBump) > 0) continue;
                            if (CheckLista(ucC, vcC, X.meiaU, X.meiaV, _obstAnnot, ignorarBump) > 0) continue;
                            if (ConflitaComAlgumaTag(ucC, vcC, X.meiaU, X.meiaV, tagsSim,
                                    new HashSet<long> { ElementIdCompat.ValorId(X.el.Id) })) continue;

                            MoverTag(R, ucRaw, vcRaw, tagsPos);
                            MoverTag(X, ucC,   vcC,   tagsPos);
                            log.Add($"iter{iter + 1}  BUMP    {NomeCurto(R),-22} {distAtual,6:F1}mm -> {distCand,6:F1}mm  (empurrou {NomeCurto(X)})");
                            trocasBump++;
                            trocouNestaIter = true;
                            bumpOk = true;
                            break;
                        }
                        if (bumpOk) break;
                    }
                    if (trocouNestaIter) break;
                }
                if (!trocouNestaIter) break;
            }

            MostrarRelatorioBump(ruinsInicial, iterGastas, maxIter, trocasDir, trocasBump, log, entries);
        }

        private List<FixtureEntry> IdentificarRuins(List<FixtureEntry> entries)
        {
            return entries
                .Where(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn))
                .ToList();
        }

        private List<(double, double)> GerarCandidatosRadiais(FixtureEntry e)
        {
            var lista = new List<(double, double)>();
            // 4 cardinais junto ao fixture
            lista.Add((e.uEl + e.raioU + _offset + e.meiaU, e.vConn));
            lista.Add((e.uConn, e.vEl + e.raioV + _offset + e.meiaV));
            lista.Add((e.uEl - e.raioU - _offset - e.meiaU, e.vConn));
            lista.Add((e.uConn, e.vEl - e.raioV - _offset - e.meiaV));

            double raioBase = Math.Max(e.raioU + _offset + e.meiaU,
                                       e.raioV + _offset + e.meiaV);
            double passoAnel = MmP(PASSO_ANEL_MM);
            for (int anel = 1; anel <= MAX_ANEIS_RADIAL; anel++)
            {
                double raio = raioBase + anel * passoAnel;
                for (int d = 0; d < 8; d++)
                {
                    double ang = d * Math.PI / 4.0;
                    lista.Add((e.uConn + raio * Math.Cos(ang),
                               e.vConn + raio * Math.Sin(ang)));
                }
            }
            return lista;
        }

        private double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2;
            double dv = v1 - v2;
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        private FixtureEntry IdentificarBloqueador(double u, double v, FixtureEntry R,
                                                    List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            foreach (var (tuv, tv, ex) in tagsPos)
            {
                if (ElementIdCompat.ValorId(ex.el.Id) == ElementIdCompat.ValorId(R.el.Id)) continue;
                double difU = Math.Abs(u - tuv);
                double difV = Math.Abs(v - tv);
                double somaU = R.meiaU + ex.meiaU;
                double somaV = R.meiaV + ex.meiaV;
                if (difU < somaU && difV < somaV)
                    return ex;
            }
            return null;
        }

        private bool ConflitaComAlgumaTag(double u, double v, double mu, double mv,
                                          List<(double u, double v, FixtureEntry entry)> tagsSim,
                                          HashSet<long> ignorar)
        {
            foreach (var (tuv, tv, ex) in tagsSim)
            {
                if (ignorar.Contains(ElementIdCompat.ValorId(ex.el.Id))) continue;
                double difU = Math.Abs(u - tuv);
                double difV = Math.Abs(v - tv);
                double somaU = mu + ex.meiaU;
                double somaV = mv + ex.meiaV;
                if (difU < somaU && difV < somaV)
                    return true;
            }
            return false;
        }

        private void MoverTag(FixtureEntry e, double u, double v,
                              List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            e.uTag = u;
            e.vTag = v;
            e.conflitos = 0;
            for (int k = 0; k < tagsPos.Count; k++)
            {
                if (ElementIdCompat.ValorId(tagsPos[k].entry.el.Id) == ElementIdCompat.ValorId(e.el.Id))
                {
                    tagsPos[k] = (u, v, e);
                    return;
                }
            }
        }

        private string NomeCurto(FixtureEntry e)
        {
            try { return TruncarTxt(GetFamilyName(e.el), 22); }
            catch { return "?"; }
        }

        private void MostrarRelatorioBump(List<FixtureEntry> ruinsInicial,
                                          int iterGastas, int maxIter,
                                          int trocasDir, int trocasBump,
                                          List<string> log,
                                          List<FixtureEntry> entries)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            var ruinsFinais = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinais.Count}");
            if (ruinsFinais.Count > 0)
            {
                foreach (var e in ruinsFinais.Take(10))
                {
                    double dist = DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn);
                    sb.AppendLine($"    {NomeCurto(e),-22} {dist,6:F1}mm");
                }
            }

            sb.AppendLine();
            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var linha in log) sb.AppendLine($"  {linha}");
            }

            TaskDialog.Show("ArtemisX - Relatorio ET.08", sb.ToString());
        }

        // ════════════════════════════════════════════════════════════
        // GARANTIA FINAL: nenhuma tag sobre outra tag
        // ════════════════════════════════════════════════════════════
        private void ResolverSobreposicaoFinal(List<FixtureEntry> entries,
                                                List<(double u, double v, FixtureEntry entry)> tagsPos)
        {
            // 1) detecta sobreposição entre TAGS (caixa A != caixa B, em qualquer direção)
            var sobrepostas = new List<FixtureEntry>();
            foreach (var a in entries)
            foreach (var b in entries)
            {
                if (ElementIdCompat.ValorId(a.el.Id) == ElementIdCompat.ValorId(b.el.Id)) continue;
                double difU = Math.Abs(a.uTag - b.uTag);
                double difV = Math.Abs(a.vTag - b.vTag);
                double somaU = a.meiaU + b.meiaU;
                double somaV = a.meiaV + b.meiaV;
                if (difU < somaU && difV < somaV)
                {
                    sobrepostas.Add(a);
                    break;
                }
            }

            if (sobrepostas.Count == 0) return;

            // 2) Para cada tag sobreposta, busca o candidato radial de menor score completo.
            // ORDENAÇÃO: piores tags (maior distância do connector) primeiro.
            sobrepostas.Sort((x, y) =>
            {
                double dx = DistMmFolha(x.uTag, x.vTag, x.uConn, x.vConn);
                double dy = DistMmFolha(y.uTag, y.vTag, y.uConn, y.vConn);
                return dy.CompareTo(dx); // DescendingOrder
            });

            int reposicionadas = 0;
            var logGarantia = new List<string>();

            foreach (var e in sobrepostas)
            {
                var candidatos = GerarCandidatosRadiais(e);
                double uBest = e.uTag, vBest = e.vTag;
                int scoreBest = int.MaxValue;
                bool encontrou = false;

                // Score completo: obstáculos + tabela de distância + sobreposição + fora da vista
                HashSet<long> ignorarEntry = new HashSet<long>
                {
                    ElementIdCompat.ValorId(e.el.Id)
                };
                int ScoreCompleto(double uc, double vc, bool batTag, bool foraVista)
                {
                    int s = 0;
                    s += PESO_CONFLITO_FISICO * CheckLista(uc, vc, e.meiaU, e.meiaV, _obstPhys, ignorarEntry);
                    s += PESO_CONFLITO_ANOTACAO  * CheckLista(uc, vc, e.meiaU, e.meiaV, _obstAnnot, ignorarEntry);
                    double dist = DistMmFolha(uc, vc, e.uConn, e.vConn);
                    foreach (var (lim, custo) in TABELA_DISTANCIA)
                        if (dist > lim) s += custo;
                    if (batTag)     s += 100000;
                    if (foraVista)  s += PESO_FORA_VISTA;
                    return s;
                }

                // Passo 1: candidatos sem conflito com outras tags e DENTRO da vista. Menor score vence.
                foreach (var (uc, vc) in candidatos)
                {
                    if (ConflitaComAlgumaTag(uc, vc, e.meiaU, e.meiaV, tagsPos, ignorarEntry)) continue;
                    if (ForaDaVista(uc, vc, e.meiaU, e.meiaV)) continue;
                    int score = ScoreCompleto(uc, vc, batTag:false, foraVista:false);
                    if (score < scoreBest) { scoreBest = score; uBest = uc; vBest = vc; encontrou = true; }
                }

                // Passo 2 (fallback): qualquer candidato, penalizando sobreposição e fora da vista.
                if (!encontrou)
                {
                    foreach (var (uc, vc) in candidatos)
                    {
                        bool bat  = ConflitaComAlgumaTag(uc, vc, e.meiaU, e.meiaV, tagsPos, ignorarEntry);
                        bool fora = ForaDaVista(uc, vc, e.meiaU, e.meiaV);
                        int score = ScoreCompleto(uc, vc, bat, fora);
                        if (score < scoreBest) { scoreBest = score; uBest = uc; vBest = vc; encontrou = true; }
                    }
                }

                if (encontrou)
                {
                    double distAntes = DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn);
                    double distDepois = DistMmFolha(uBest, vBest, e.uConn, e.vConn);
                    MoverTag(e, uBest, vBest, tagsPos);
                    reposicionadas++;
                    logGarantia.Add($"{NomeCurto(e),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={scoreBest})");
                }
            }

            // Relatório curto
            if (sobrepostas.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("ET.08b — GARANTIA FINAL (SEM SOBREPOSICAO ENTRE TAGS)");
                sb.AppendLine(new string('=', 62));
                sb.AppendLine();
                sb.AppendLine($"Tags sobrepostas detectadas : {sobrepostas.Count}");
                sb.AppendLine($"Tags reposicionadas         : {reposicionadas}");
                sb.AppendLine();
                if (logGarantia.Count > 0)
                {
                    sb.AppendLine("Log:");
                    foreach (var l in logGarantia) sb.AppendLine($"  {l}");
                }
                TaskDialog.Show("ArtemisX - Relatorio ET.08b", sb.ToString());
            }
        }

        // ════════════════════════════════════════════════════════════
        // INSERÇÃO DAS TAGS: DOIS PASSOS
        // ════════════════════════════════════════════════════════════
        private (int sucesso, int falhas) InserirTags(List<FixtureEntry> entries)
        {
            int sucesso = 0, falhas = 0;

            // Distância mínima do cotovelo ao connector (mm-folha → pés).
            // Abaixo disso o cotovelo é empurrado para não colapsar no connector.
            double minElbowFt = MmP(MIN_ELBOW_MM);

            using (var tx = new Transaction(_doc, "ArtemisX - Tags Eq. Hidraulico"))
            {
                tx.Start();
                try
                {
                    var tagMedidas = new Dictionary<long,
                        (IndependentTag tag, double off, double offV)>();

                    // Pass A: criar todas tags e medir offset do centro da bbox em relação à cabeça
                    foreach (var entry in entries)
                    {
                        try
                        {
                            FamilySymbol symTagEntry = GetSymForEl(entry.el);
                            if (symTagEntry == null) { falhas++; continue; }
                            var tagRef = new Reference(entry.el);
                            var connPt = entry.connPt;
                            var leaderPt = PtDeUv(entry.uTag, entry.vTag, connPt);

                            var tag = IndependentTag.Create(
                                _doc, symTagEntry.Id, _view.Id, tagRef,
                                false, TagOrientation.Horizontal, leaderPt);

                            tag.TagHeadPosition = leaderPt;
                            _doc.Regenerate();

                            double off = 0, offV = 0;
                            var tagBb = tag.get_BoundingBox(_view);
                            if (tagBb != null)
                            {
                                var (uLw, vLw) = UvDePt(tag.TagHeadPosition);
                                var bbPts = BbParaUv(tagBb);
                                if (bbPts != null)
                                {
                                    double uC_bb = (bbPts.Value.uMin + bbPts.Value.uMax) / 2.0;
                                    double vC_bb = (bbPts.Value.vMin + bbPts.Value.vMax) / 2.0;
                                    off  = uC_bb - uLw;
                                    offV = vC_bb - vLw;
                                }
                            }
                            tagMedidas[ElementIdCompat.ValorId(entry.el.Id)] = (tag, off, offV);
                        }
                        catch { falhas++; }
                    }

                    // Pass B: ligar leaders via SetLeaderEnd/SetLeaderElbow
                    foreach (var entry in entries)
                    {
                        if (tagMedidas.TryGetValue(ElementIdCompat.ValorId(entry.el.Id), out var meas))
                        {
                            var tag = meas.tag;
                            try
                            {
                                tag.HasLeader = true;
                                tag.LeaderEndCondition = LeaderEndCondition.Free;
                                var connPt   = entry.connPt;
                                var leaderPt = PtDeUv(entry.uTag - meas.off, entry.vTag - meas.offV, connPt);
                                double offU = entry.uTag;
                                double offV = entry.vTag;
                                double cdu  = entry.uConn - offU;
                                double cdv  = entry.vConn - offV;
                                double elbowU, elbowV;
                                if (Math.Abs(cdu) >= Math.Abs(cdv))
                                {
                                    // Tag mais afastada em U: cotovelo na vertical do connector, na altura da tag
                                    elbowU = entry.uConn;
                                    elbowV = offV;
                                    if (Math.Abs(elbowV - entry.vConn) < minElbowFt)
                                        elbowV = entry.vConn + (offV >= entry.vConn ? minElbowFt : -minElbowFt);
                                }
                                else
                                {
                                    // Tag mais afastada em V: cotovelo na horizontal do connector, na coluna da tag
                                    elbowU = offU;
                                    elbowV = entry.vConn;
                                    if (Math.Abs(elbowU - entry.uConn) < minElbowFt)
                                        elbowU = entry.uConn + (offU >= entry.uConn ? minElbowFt : -minElbowFt);
                                }
                                var offRef = new Reference(entry.el);
                                var cp_pt  = PtDeUv(elbowU, elbowV, connPt);
                                tag.SetLeaderEnd(offRef, entry.connPt);
                                tag.SetLeaderElbow(offRef, cp_pt);
                                tag.TagHeadPosition = leaderPt;
                                sucesso++;
                            }
                            catch { falhas++; }
                        }
                    }

                    tx.Commit();
                }
                catch { tx.RollBack(); throw; }
            }

            return (sucesso, falhas);
        }
    }
}
