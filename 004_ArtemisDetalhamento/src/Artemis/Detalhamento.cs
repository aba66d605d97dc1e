using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Familias.TagPeca;

namespace DetalharPecasHidrossanitarias
{
    /// <summary>
    /// ArtemisX - Detalhamento de Pecas Hidrossanitarias
    ///
    /// Insere tags de descrição nas peças hidrossanitárias da vista ativa, evitando
    /// colisão com tubos, anotações e outras tags (OBB para tubos).
    ///
    /// Direcionadores de layout:
    ///   ET.04 = Posicionamento individual
    ///   ET.07 = Layout por grupo (coluna/linha/split/cascata/escalonado/push)
    ///   ET.08 = Deslocamento em cascata (direto ou empurrando a tag bloqueadora)
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        // === TOGGLES DE DEPURAÇÃO VISUAL ===
        // DEBUG_OBSTACULOS: desenho dos obstáculos na vista.
        private const bool DEBUG_OBSTACULOS = false;

        // MOSTRAR_RELATORIO_LAYOUTS: Mostra TaskDialog detalhado com scores de cada opção
        // de layout, escolhida por grupo, e quebra física/anotação por peça.
        private const bool MOSTRAR_RELATORIO_LAYOUTS = false;

        // MOSTRAR_RELATORIO_BUMP: Mostra TaskDialog com log do ET.08 (cascata)
        // Lista cada movimento (direto ou bump) e ruins restantes
        private const bool MOSTRAR_RELATORIO_BUMP = false;

        // === ESTADO E CONFIG --------------------------------------------------

        Document _doc;
        UIDocument _uidoc;
        string _cfgFamiliaPeca;
        string _tipoTagDefault;
        string[] _skipKeywords;
        List<CondicaoPeca> _condicoes;
        Dictionary<string, FamilySymbol> _symPorCondicao;

        static readonly string[] SKIP_KEYWORDS_DEFAULT = {
            "tampao", "tamp", "plug", "caixa de areia",
            "end cap", "endpiece", "terminal cap", "cap cpvc",
            "fitting", "casquilho", "reducing bush", "bucha de reducao",
            "sifao de descarga", "sifão de descarga", "union", "niple", "nipple"
        };

        View _view;
        int _escala;
        XYZ _right, _up;

        // Viewport UV no plano da View (retangulo 2D no plano perpendicular a View direction).
        (double uMin, double vMin, double uMax, double vMax)? _viewUv;

        // --- FAMILIAS DE TAG -------------------------------------------------

        static readonly string[] FAMILIAS_TAG_FALLBACK = {
            "BeltanoBIM_Descrição - Peças",
            "UJ_03-Redes_Peça - Descrição",
            "UJ_03-Redes_Material - Descrição",
        };
        const string TIPO_TAG_PREFERIDO = "BeltanoBIM_Descrição";
        FamilySymbol _symTag;
        FamilySymbol _symTagAcc;

        // === PARAMETROS ARTEMIS (descrição 1/2/3) ===
        const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        const string GUID_ARTEMIS_1 = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";
        const string GUID_ARTEMIS_2 = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";
        const string GUID_ARTEMIS_3 = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";
        // PriorityKeywords: SEMPRE skip, mesmo se usuario quiser ver.
        static readonly string[] PRIORITY_SKIP_KEYWORDS = { "hidrante", "registro de gaveta", "registro gaveta", "louca", "metais de parede", "pia industrial", "aparelhos sanitarios" };
        // PriorityIncludeKeywords: SEMPRE tageia (mesmo que user tenha skip genérico)
        static readonly string[] PRIORITY_INCLUDE_KEYWORDS = { "grelha", "ralo sifonado", "ralo seco" };

        // IncludePipeAccessoryKeywords: acessórios de tubulação que também recebem tag de peça.
        // Vazio = nenhum acessório entra.
        static readonly string[] INCLUDE_PIPE_ACCESSORY_KEYWORDS = { };

        // Modo RETAG (SEMPRE ON): deleta as tags de peças existentes na vista e recria limpas
        const bool RETAG_MODE = true;

        // === TAMANHOS (mm na folha) -------------------------------------------

        const double TAG_LARGURA_MM_FALLBACK = 40;
        const double TAG_ALTURA_MM_FALLBACK = 18;

        double _fbW, _fbH;
        double _maxW, _maxH;
        double _tagLargG, _tagAlturaG, _meiaUG, _meiaVG, _vStepG, _espacoG;

        private readonly Dictionary<long, (double w, double h)> _tagSizes = new Dictionary<long, (double w, double h)>();

        // --- OBSTACULOS (planta pre-mapeada, 2 listas) ----------------------

        static readonly BuiltInCategory[] CATS_FISICO = {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
        };

        static readonly BuiltInCategory[] CATS_ANOTACAO = {
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_RevisionClouds,
            BuiltInCategory.OST_IOSDetailGroups,
            BuiltInCategory.OST_IOSModelGroups,
        };

        List<ObstaculoRect> _obstPhys = new List<ObstaculoRect>();
        List<ObstaculoRect> _obstAnnot = new List<ObstaculoRect>();
        List<(XYZ pt, long ownerId)> _connCache = new List<(XYZ, long)>();

        // === EXECUCAO ===

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); }
            catch { }

            CarregarPreferencias();
            CriarParametrosArtemis();
            if (!CarregarFamiliasTag()) return Result.Cancelled;
            if (!VerificarVista()) return Result.Cancelled;

            var fixturesVista = ColetarFixtures();
            CarregarDimensoesTags(fixturesVista);
            var (fixtures, tagsExistentes) = FiltrarJaTagueados(fixturesVista);

            MapearObstaculos(tagsExistentes);
            DesenharDebugObstaculos();
            ConstruirCacheConectores();
            PrepararConfigsPosicionamento();

            var entries = PrepararEntries(fixtures);
            if (entries.Count == 0) return Result.Succeeded;

            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));
            var tagsPos = new List<(double uTag, double vTag, FixtureEntry entry)>();

            PosicionarIndividual(entries, tagsPos);
            EmpilharConflitos(entries, tagsPos);
            DeslocamentoCascata(entries, tagsPos);
            ResolverSobreposicaoFinal(entries, tagsPos);
            DesenharDebugTagsPosicionadas(entries);
            InserirTags(entries);

            return Result.Succeeded;
        }

        void CarregarPreferencias()
        {
            _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_peca", "");
            _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_peca", "");

            string skipRaw = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("peca_skip_keywords", "");
            if (!string.IsNullOrEmpty(skipRaw))
                _skipKeywords = skipRaw.Split(',').Select(k => k.Trim().ToLower()).Where(k => k.Length > 0).ToArray();
            else
                _skipKeywords = SKIP_KEYWORDS_DEFAULT;

            // Condicoes de tag por peca (linhas "peca_condicao=" do arquivo de preferencias)
            _condicoes = new List<CondicaoPeca>();
            try
            {
                string cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
                if (File.Exists(cfgPath))
                {
                    const string prefixo = "peca_condicao=";
                    foreach (var linha in File.ReadAllLines(cfgPath))
                    {
                        if (!linha.StartsWith(prefixo)) continue;
                        var cond = CondicaoPeca.Desserializar(linha.Substring(prefixo.Length));
                        if (cond != null && cond.Regras.Count > 0 && !string.IsNullOrWhiteSpace(cond.TagFamiliaNome))
                            _condicoes.Add(cond);
                    }
                }
            }
            catch { _condicoes = new List<CondicaoPeca>(); }
        }

        bool VerificarVista()
        {
            var view = _uidoc.ActiveView;
            _view = view;
            _escala = view.Scale;
            _right = view.RightDirection;
            _up = view.UpDirection;
            CalcViewUv();
            return true;
        }

        // Limites UV visiveis: crop region (com offsets de anotacao) e/ou section box 3D.
        void CalcViewUv()
        {
            (double uMin, double vMin, double uMax, double vMax)? uvCrop = null;
            (double uMin, double vMin, double uMax, double vMax)? uvSecao = null;

            if (_view.CropBoxActive)
            {
                try
                {
                    var cb = _view.CropBox;
                    var uv = UvBoundsOfBb(cb, cb.Transform);
                    try
                    {
                        var shape = _view.GetCropRegionShapeManager();
                        if (shape != null)
                        {
                            double top = shape.TopAnnotationCropOffset;
                            double bottom = shape.BottomAnnotationCropOffset;
                            double left = shape.LeftAnnotationCropOffset;
                            double right = shape.RightAnnotationCropOffset;
                            uv = (uv.uMin - left, uv.vMin - bottom, uv.uMax + right, uv.vMax + top);
                        }
                    }
                    catch { }
                    uvCrop = uv;
                }
                catch { }
            }

            if (_view is View3D v3d && v3d.IsSectionBoxActive)
            {
                try
                {
                    var sb = v3d.GetSectionBox();
                    uvSecao = UvBoundsOfBb(sb, sb.Transform);
                }
                catch { }
            }

            if (uvCrop.HasValue && uvSecao.HasValue)
            {
                var c = uvCrop.Value;
                var s = uvSecao.Value;
                double uMin = Math.Max(c.uMin, s.uMin);
                double vMin = Math.Max(c.vMin, s.vMin);
                double uMax = Math.Min(c.uMax, s.uMax);
                double vMax = Math.Min(c.vMax, s.vMax);
                _viewUv = uMin < uMax && vMin < vMax
                    ? (uMin, vMin, uMax, vMax)
                    : uvSecao;
                return;
            }

            _viewUv = uvCrop ?? uvSecao;
        }

        bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (!_viewUv.HasValue) return false;
            var vw = _viewUv.Value;
            return uC - mu < vw.uMin || uC + mu > vw.uMax || vC - mv < vw.vMin || vC + mv > vw.vMax;
        }

        // --- CONVERSOES UV ---------------------------------------------------

        (double u, double v) UvDePt(XYZ pt)
        {
            double u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (u, v);
        }

        XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            var (uRef, vRef) = UvDePt(refPt);
            double du = uAlvo - uRef;
            double dv = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
            {
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                {
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                    {
                        var (u, v) = UvDePt(new XYZ(x, y, z));
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
                }
            }
            return (uMin, vMin, uMax, vMax);
        }

        (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
            {
                foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
                {
                    foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        var p = xform != null ? xform.OfPoint(new XYZ(x, y, z)) : new XYZ(x, y, z);
                        var (u, v) = UvDePt(p);
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
                }
            }
            return (uMin, vMin, uMax, vMax);
        }

        // Sem restricao: o candidato e mantido como esta.
        (double u, double v) ClampUv(double u, double v, double mu, double mv)
        {
            return (u, v);
        }

        static double M2Ft(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        static double Ft2Mm(double ft)
        {
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        }

        // mm da folha -> pes do modelo (na escala da vista)
        double MmP(double mmFolha)
        {
            return M2Ft(mmFolha * _escala);
        }

        // --- CARREGAR FAMILIAS DE TAG ----------------------------------------

        bool CarregarFamiliasTag()
        {
            var familias = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().ToList();

            var famsTag = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (var fam in familias)
            {
                try
                {
                    if (fam.FamilyCategoryId.ValorId() == (long)BuiltInCategory.OST_PlumbingFixtureTags)
                        famsTag[fam.Name] = fam;
                }
                catch { }
            }

            var nomesFamilia = new List<string>();
            if (!string.IsNullOrEmpty(_cfgFamiliaPeca)) nomesFamilia.Add(_cfgFamiliaPeca);
            nomesFamilia.AddRange(FAMILIAS_TAG_FALLBACK);

            Family famEscolhida = null;
            var nomesTipo = new List<string>();
            if (!string.IsNullOrEmpty(_tipoTagDefault)) nomesTipo.Add(_tipoTagDefault);
            nomesTipo.Add(TIPO_TAG_PREFERIDO);

            // 1) Familias preferidas, na ordem, procurando o tipo preferido
            foreach (var nomeFam in nomesFamilia)
            {
                if (!famsTag.TryGetValue(nomeFam, out var fam)) continue;
                if (famEscolhida == null) famEscolhida = fam;
                foreach (var nomeTipo in nomesTipo)
                {
                    foreach (var sid in fam.GetFamilySymbolIds())
                    {
                        var sym = _doc.GetElement(sid) as FamilySymbol;
                        if ((sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "") == nomeTipo)
                        {
                            _symTag = sym;
                            break;
                        }
                    }
                    if (_symTag != null) break;
                }
                if (_symTag != null) break;
            }

            // 2) Qualquer familia de tag de peca que tenha o tipo preferido
            if (_symTag == null)
            {
                foreach (var fam in famsTag.Values)
                {
                    foreach (var nomeTipo in nomesTipo)
                    {
                        foreach (var sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            if ((sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "") == nomeTipo)
                            {
                                _symTag = sym;
                                if (famEscolhida == null) famEscolhida = fam;
                                break;
                            }
                        }
                        if (_symTag != null) break;
                    }
                    if (_symTag != null) break;
                }
            }

            // 3) Primeiro tipo da familia escolhida (ou da primeira familia de tag)
            if (_symTag == null && famEscolhida == null)
            {
                if (famsTag.Count == 0) return false;
                famEscolhida = famsTag.Values.First();
            }
            if (_symTag == null)
                _symTag = _doc.GetElement(famEscolhida.GetFamilySymbolIds().First()) as FamilySymbol;

            if (_symTag != null)
            {
                using (var tx = new Transaction(_doc, "Ativar tag"))
                {
                    tx.Start();
                    if (!_symTag.IsActive) _symTag.Activate();
                    tx.Commit();
                }
            }

            // Tag de acessorio de tubulacao
            var catsTagAcc = new HashSet<long> { (long)BuiltInCategory.OST_PipeAccessoryTags, (long)BuiltInCategory.OST_MultiCategoryTags };
            foreach (var nomeFam in nomesFamilia)
            {
                foreach (var fam in familias)
                {
                    try
                    {
                        if (catsTagAcc.Contains(fam.FamilyCategoryId.ValorId()) && fam.Name == nomeFam)
                        {
                            _symTagAcc = _doc.GetElement(fam.GetFamilySymbolIds().First()) as FamilySymbol;
                            break;
                        }
                    }
                    catch { }
                }
                if (_symTagAcc != null) break;
            }
            if (_symTagAcc == null)
            {
                foreach (var fam in familias)
                {
                    try
                    {
                        if (catsTagAcc.Contains(fam.FamilyCategoryId.ValorId()))
                        {
                            _symTagAcc = _doc.GetElement(fam.GetFamilySymbolIds().First()) as FamilySymbol;
                            break;
                        }
                    }
                    catch { }
                }
            }
            if (_symTagAcc != null)
            {
                using (var tx = new Transaction(_doc, "Ativar tag acc"))
                {
                    tx.Start();
                    if (!_symTagAcc.IsActive) _symTagAcc.Activate();
                    tx.Commit();
                }
            }

            // Tags por condicao (chave "familia|tipo")
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            if (_condicoes != null && _condicoes.Count > 0)
            {
                var ativar = new List<FamilySymbol>();
                foreach (var cond in _condicoes)
                {
                    string chave = cond.TagFamiliaNome + "|" + cond.TagTipoNome;
                    if (_symPorCondicao.ContainsKey(chave)) continue;
                    if (!famsTag.TryGetValue(cond.TagFamiliaNome, out var fam)) continue;

                    FamilySymbol symCond = null;
                    if (!string.IsNullOrWhiteSpace(cond.TagTipoNome))
                    {
                        foreach (var sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            if (sym != null && sym.Name == cond.TagTipoNome) { symCond = sym; break; }
                        }
                    }
                    if (symCond == null)
                    {
                        foreach (var sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            if (sym == null) continue;
                            if ((sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "") == TIPO_TAG_PREFERIDO)
                            {
                                symCond = sym;
                                break;
                            }
                            if (symCond == null) symCond = sym;
                        }
                    }
                    if (symCond != null)
                    {
                        _symPorCondicao[chave] = symCond;
                        if (!symCond.IsActive) ativar.Add(symCond);
                    }
                }

                if (ativar.Count > 0)
                {
                    using (var tx = new Transaction(_doc, "Ativar tags de condicoes"))
                    {
                        tx.Start();
                        foreach (var sym in ativar)
                        {
                            try { if (!sym.IsActive) sym.Activate(); }
                            catch { }
                        }
                        tx.Commit();
                    }
                }
            }

            return true;
        }

        FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                if (_condicoes != null && _condicoes.Count > 0)
                {
                    var cat = el.Category;
                    if (cat != null && cat.Id.ValorId() == (long)BuiltInCategory.OST_PlumbingFixtures)
                    {
                        var cond = AvaliadorCondicoesPeca.PrimeiraQueCasa(el, _condicoes);
                        if (cond != null && _symPorCondicao != null
                            && _symPorCondicao.TryGetValue(cond.TagFamiliaNome + "|" + cond.TagTipoNome, out var symCond)
                            && symCond != null)
                            return symCond;
                    }
                }
            }
            catch { }

            try
            {
                var cat = el.Category;
                if (cat != null && cat.Id.ValorId() == (long)BuiltInCategory.OST_PipeAccessory)
                    return _symTagAcc;
            }
            catch { }

            return _symTag;
        }

        // --- PARAMETROS DESCRICAO 1/2/3 ----------------------------------------

        void CriarParametrosArtemis()
        {
            var pecas = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType().Cast<Element>().ToList();
            var acessorios = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PipeAccessory)
                .WhereElementIsNotElementType().Cast<Element>().Where(ElDeveIncluirAcc).ToList();
            var todos = pecas.Concat(acessorios).ToList();
            if (todos.Count == 0) return;

            if (todos[0].LookupParameter(PARAM_ARTEMIS_1) == null)
                CriarSharedParams(pecas.Concat(acessorios));

            using (var tx = new Transaction(_doc, "ArtemisX - Popular Params"))
            {
                tx.Start();
                foreach (var el in todos)
                {
                    try
                    {
                        var tipo = _doc.GetElement(el.GetTypeId()) as ElementType;
                        if (tipo == null) continue;

                        string fname = GetFamilyName(el).ToLower();
                        if (DeveSkipFname(fname)) continue;

                        var (d1, d2, d3) = ExtrairDescricoes(el, tipo);
                        foreach (var (nome, valor) in new[] { (PARAM_ARTEMIS_1, d1), (PARAM_ARTEMIS_2, d2), (PARAM_ARTEMIS_3, d3) })
                        {
                            var p = el.LookupParameter(nome);
                            if (p != null && !p.IsReadOnly) p.Set(valor);
                        }

                        // Comentarios da instancia recebem a descricao 2
                        try
                        {
                            var com = el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (com != null && !com.IsReadOnly) com.Set(d2);
                        }
                        catch { }
                    }
                    catch { }
                }
                tx.Commit();
            }
        }

        void CriarSharedParams(IEnumerable<Element> elements)
        {
            var app = _doc.Application;
            string caminho = Path.Combine(Path.GetTempPath(), "Artemis_SharedParams.txt");
            var linhas = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
                "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
                $"PARAM\t{GUID_ARTEMIS_1}\t{PARAM_ARTEMIS_1}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_1}\t1",
                $"PARAM\t{GUID_ARTEMIS_2}\t{PARAM_ARTEMIS_2}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_2}\t1",
                $"PARAM\t{GUID_ARTEMIS_3}\t{PARAM_ARTEMIS_3}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_3}\t1",
            };
            File.WriteAllText(caminho, string.Join("\n", linhas));

            string anterior = app.SharedParametersFilename;
            app.SharedParametersFilename = caminho;
            var defFile = app.OpenSharedParameterFile();
            if (defFile != null)
            {
                DefinitionGroup grupo = null;
                foreach (DefinitionGroup g in defFile.Groups)
                {
                    if (g.Name == "Artemis") { grupo = g; break; }
                }
                if (grupo != null)
                {
                    var cats = new CategorySet();
                    cats.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PlumbingFixtures));
                    try { cats.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory)); }
                    catch { }

                    var binding = _doc.Application.Create.NewInstanceBinding(cats);
                    var map = _doc.ParameterBindings;
                    using (var tx = new Transaction(_doc, "ArtemisX - Criar Params"))
                    {
                        tx.Start();
                        foreach (Definition def in grupo.Definitions)
                        {
                            if (map.get_Item(def) != null)
                                map.ReInsert(def, binding, GroupTypeId.Data);
                            else
                                map.Insert(def, binding, GroupTypeId.Data);
                        }
                        tx.Commit();
                    }
                }
            }

            if (!string.IsNullOrEmpty(anterior)) app.SharedParametersFilename = anterior;
            try { File.Delete(caminho); }
            catch { }
        }

        (string d1, string d2, string d3) ExtrairDescricoes(Element fInst, ElementType ftype)
        {
            string familia = "", tipo = "";
            try { familia = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            try { tipo = ftype.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? ""; } catch { }

            string famL = familia.ToLower();
            string tipoL = tipo.ToLower();
            string d1 = "", d2 = "", d3 = "";

            // Caixas (gordura / inspecao / passagem / infiltracao)
            bool gordura = famL.Contains("gordura");
            bool inspecao = famL.Contains("inspe") && !gordura;
            bool passagem = famL.Contains("passagem") && !gordura;
            bool infiltracao = famL.Contains("infiltr") && !gordura;
            if (gordura || inspecao || passagem || infiltracao)
            {
                if (gordura) d1 = "Caixa de Gordura (CGE)";
                else if (inspecao) d1 = "Caixa de Inspeção";
                else if (passagem) d1 = "Cx. Passagem Pluvial";
                else d1 = "Caixa de Infiltração";

                var largura = PDouble(fInst, "BeltanoBIM: Largura");
                var comprimento = PDouble(fInst, "BeltanoBIM: Comprimento");
                if (largura.HasValue && comprimento.HasValue)
                {
                    d2 = $"{(int)Math.Round(largura.Value * 30.48)} x {(int)Math.Round(comprimento.Value * 30.48)} (cm)";
                }
                else
                {
                    var numsMarca = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (numsMarca.Count >= 2) d2 = $"{numsMarca[0]} x {numsMarca[1]} (cm)";
                }

                var prof = PDouble(fInst, "BeltanoBIM: Profundidade");
                double profMm = prof.HasValue ? prof.Value * 304.8 : 0;
                if (profMm == 0)
                {
                    var numsProf = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (numsProf.Count >= 3) profMm = numsProf[2] * 10.0;
                }
                if (profMm > 0)
                {
                    d3 = FmtProf(profMm);
                    if (gordura)
                    {
                        var vol = PDouble(fInst, "BeltanoBIM: Volume útil");
                        if (vol.HasValue) d3 = d3 + " | " + FmtVolUtil(vol.Value);
                    }
                }
                return (d1, d2, d3);
            }

            if (famL.Contains("canaleta"))
            {
                d1 = "Canaleta";
                if (tipoL.Contains("cascalho") || tipoL.Contains("pedra")) d2 = "Preenchida c/ Cascalho";
                else if (tipoL.Contains("grelha") || tipoL.Contains("linear")) d2 = "c/ Ralo Linear";
                else d2 = tipo.Length > 25 ? tipo.Substring(0, 25) : tipo;
                return (d1, d2, d3);
            }

            if (famL.Contains("calha"))
            {
                d1 = "Calha Ret. Aço Galvanizado";
                return (d1, d2, d3);
            }

            string siglas = PStr(ftype, "UnMEP: Siglas");
            if (!string.IsNullOrEmpty(siglas) || famL.Contains("unmep"))
            {
                d1 = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(d1)) d1 = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(d1)) d1 = familia;
                string polegadas = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                if (!string.IsNullOrEmpty(siglas) && !string.IsNullOrEmpty(polegadas))
                    d2 = siglas + " - " + polegadas;
                else
                    d2 = !string.IsNullOrEmpty(siglas) ? siglas : polegadas;
                return (d1, d2, d3);
            }

            if (famL.Contains("sifonada"))
            {
                string desc = PStr(ftype, "Tigre: Descrição");
                if (string.IsNullOrEmpty(desc)) desc = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc)) desc = familia;
                desc = desc.Replace("Corpo ", "").Trim();
                d1 = desc.Length <= 30 ? desc : "Caixa Sifonada Girafácil";
                d2 = tipo.Replace("Corpo - ", "").Trim();
                return (d1, d2, d3);
            }

            if (famL.Contains("bacia"))
            {
                d1 = "Bacia Sanitária";
                d2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(d2)) d2 = PStr(ftype, "Descrição");
                return (d1, d2, d3);
            }

            if (famL.Contains("sted") || famL.Contains("tanque") && famL.Contains("éptico"))
            {
                if (famL.Contains("sumidouro"))
                {
                    d1 = "Sumidouro";
                    d2 = PStr(ftype, "Descrição").ToLower().Contains("prism") ? "Prismático Quadrado" : tipo;
                }
                else
                {
                    d1 = "Tanque Séptico + Filtro";
                    d2 = "Anaeróbio Prismático";
                }
                return (d1, d2, d3);
            }

            if (famL.Contains("tanque") || famL.Contains("cisterna"))
            {
                string desc = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc)) desc = familia;
                int virgula = desc.IndexOf(',');
                d1 = virgula > 0 ? desc.Substring(0, virgula).Trim() : desc;
                if (d1.Length > 28)
                    d1 = d1.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                d2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(d2)) d2 = tipo;
                return (d1, d2, d3);
            }

            // Generico: descricao do tipo sem sufixos de fabricante
            string descGen = PStr(ftype, "Descrição");
            if (string.IsNullOrEmpty(descGen)) descGen = PStr(ftype, "UnMEP: Descrição do Material");
            if (string.IsNullOrEmpty(descGen)) descGen = familia;
            foreach (var sufixo in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
            {
                int idx = descGen.IndexOf(sufixo, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    descGen = descGen.Substring(0, idx).Trim();
                    break;
                }
            }
            d1 = descGen.Length > 30 ? descGen.Substring(0, 30) : descGen;
            d2 = !string.IsNullOrEmpty(tipo) && tipo != d1 ? (tipo.Length > 25 ? tipo.Substring(0, 25) : tipo) : "";
            return (d1, d2, d3);
        }

        string PStr(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.String)
                    return p.AsString()?.Trim() ?? "";
            }
            catch { }
            return "";
        }

        double? PDouble(Element el, string pname)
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

        static string FmtProf(double mmVal)
        {
            return "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m";
        }

        static string FmtVolUtil(double ft3Val)
        {
            return "Vol. útil: " + ((int)Math.Round(ft3Val * 28.3168)).ToString() + "L";
        }

        static List<int> ParseNumsMarca(string marca)
        {
            return Regex.Matches(marca ?? "", @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();
        }

        string GetFamilyName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        bool DeveSkipFname(string fnameLower)
        {
            if (PRIORITY_SKIP_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return true;
            if (PRIORITY_INCLUDE_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return false;
            return _skipKeywords.Any(kw => fnameLower.Contains(kw));
        }

        bool FixtureDeveSkip(Element el)
        {
            try { return DeveSkipFname(GetFamilyName(el).ToLower()); }
            catch { return false; }
        }

        int CatIdEl(Element el)
        {
            try { return (int)el.Category.Id.ValorId(); }
            catch { return -1; }
        }

        bool ElDeveIncluirAcc(Element el)
        {
            if (INCLUDE_PIPE_ACCESSORY_KEYWORDS.Length == 0) return false;
            string fn = GetFamilyName(el).ToLower();
            return INCLUDE_PIPE_ACCESSORY_KEYWORDS.Any(kw => fn.Contains(kw));
        }

        // --- COLETA ----------------------------------------------------------

        List<Element> ColetarFixtures()
        {
            var pecas = new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType().Cast<Element>().ToList();
            var acessorios = new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PipeAccessory)
                .WhereElementIsNotElementType().Cast<Element>().Where(ElDeveIncluirAcc).ToList();
            return pecas.Concat(acessorios).ToList();
        }

        // RETAG: apaga as tags de pecas existentes na vista; devolve as pecas a taguear
        // e as tags que sobraram na vista (obstaculos).
        (List<Element> fixtures, List<IndependentTag> tags) FiltrarJaTagueados(List<Element> fixturesVista)
        {
            var tags = new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType().Cast<IndependentTag>().ToList();
            var catsPeca = new HashSet<long> { (long)BuiltInCategory.OST_PlumbingFixtures, (long)BuiltInCategory.OST_PipeAccessory };
            var tagsPeca = new List<IndependentTag>();
            var idsJaTagueados = new HashSet<long>();

            foreach (var tag in tags)
            {
                try
                {
                    foreach (var tid in tag.GetTaggedLocalElementIds())
                    {
                        var tel = _doc.GetElement(tid);
                        if (tel?.Category != null && catsPeca.Contains(tel.Category.Id.ValorId()))
                        {
                            tagsPeca.Add(tag);
                            idsJaTagueados.Add(tid.ValorId());
                            break;
                        }
                    }
                }
                catch { }
            }

            if (tagsPeca.Count > 0)
            {
                using (var tx = new Transaction(_doc, "ArtemisX - Deletar tags existentes"))
                {
                    tx.Start();
                    foreach (var tag in tagsPeca)
                    {
                        try { _doc.Delete(tag.Id); }
                        catch { }
                    }
                    tx.Commit();
                }
                idsJaTagueados.Clear();
                tags = new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType().Cast<IndependentTag>().ToList();
            }

            var fixtures = fixturesVista
                .Where(f => !idsJaTagueados.Contains(f.Id.ValorId()) && !FixtureDeveSkip(f) && GetSymForEl(f) != null)
                .ToList();
            return (fixtures, tags);
        }

        // --- TAMANHOS REAIS DAS TAGS -----------------------------------------

        void CarregarDimensoesTags(List<Element> fixtures)
        {
            _tagSizes.Clear();
            MedirTagSizes(fixtures);

            _fbW = MmP(TAG_LARGURA_MM_FALLBACK);
            _fbH = MmP(TAG_ALTURA_MM_FALLBACK);
            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.w) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.h) : _fbH;

            _tagLargG = _maxW;
            _tagAlturaG = _maxH;
            _meiaUG = _tagLargG / 2.0;
            _meiaVG = _tagAlturaG / 2.0;
            _espacoG = MmP(2.0);
            _vStepG = _tagAlturaG + _espacoG;
        }

        // Insere uma tag provisoria por tipo, mede o bbox na vista e desfaz tudo (RollBack).
        void MedirTagSizes(List<Element> fixtures)
        {
            var tiposMedidos = new HashSet<long>();
            using (var tx = new Transaction(_doc, "ArtemisX - Medir tags"))
            {
                tx.Start();
                foreach (var el in fixtures)
                {
                    long typeId = el.GetTypeId().ValorId();
                    if (tiposMedidos.Contains(typeId)) continue;
                    tiposMedidos.Add(typeId);
                    try
                    {
                        var sym = GetSymForEl(el);
                        if (sym == null) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;

                        double cx = (bb.Min.X + bb.Max.X) / 2.0;
                        double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                        double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                        var pt = new XYZ(cx + 30, cy + 30, cz);

                        var tag = IndependentTag.Create(_doc, sym.Id, _view.Id, new Reference(el), false, TagOrientation.Horizontal, pt);
                        tag.HasLeader = false;
                        tag.TagHeadPosition = pt;
                        _doc.Regenerate();

                        var tagBb = tag.get_BoundingBox(_view);
                        if (tagBb != null)
                        {
                            var uv = BbParaUv(tagBb);
                            if (uv.HasValue)
                                _tagSizes[typeId] = (uv.Value.uMax - uv.Value.uMin, uv.Value.vMax - uv.Value.vMin);
                        }
                    }
                    catch { }
                }
                tx.RollBack();
            }
        }

        // Rect OBB (Oriented Bounding Box) no plano UV da vista.
        // OBB usa as dimensoes e orientacao reais do tubo = colisao sem falsos positivos do bbox alinhado.
        struct ObstaculoRect
        {
            public double cU, cV;     // centro
            public double hU, hV;     // meio-comprimento
            public double cosA, sinA; // orientacao: eixo U em angulo A
            public long id;           // ElementId (pra ignorar a propria peca)

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU = (uMin + uMax) * 0.5,
                    cV = (vMin + vMax) * 0.5,
                    hU = (uMax - uMin) * 0.5,
                    hV = (vMax - vMin) * 0.5,
                    cosA = 1, sinA = 0, id = id
                };
            }

            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id)
            {
                return new ObstaculoRect
                {
                    cU = cU, cV = cV, hU = hLen, hV = hWid,
                    cosA = Math.Cos(angRad), sinA = Math.Sin(angRad), id = id
                };
            }
        }

        // Bbox UV pelas faces solidas visiveis (triangulacao); fallback = bbox da vista.
        (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element el)
        {
            try
            {
                var opt = new Options { View = _view };
                var geo = el.get_Geometry(opt);
                if (geo == null) return BbParaUv(el.get_BoundingBox(_view));

                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool achou = false;

                foreach (GeometryObject go in geo)
                {
                    if (go is Solid solid && solid.Volume > 0)
                    {
                        ProjetarSolidUv(solid, ref uMin, ref vMin, ref uMax, ref vMax, ref achou);
                    }
                    else if (go is GeometryInstance gi)
                    {
                        var instGeo = gi.GetInstanceGeometry();
                        if (instGeo == null) continue;
                        foreach (GeometryObject sub in instGeo)
                        {
                            if (sub is Solid subSolid && subSolid.Volume > 0)
                                ProjetarSolidUv(subSolid, ref uMin, ref vMin, ref uMax, ref vMax, ref achou);
                        }
                    }
                }

                if (achou) return (uMin, vMin, uMax, vMax);
            }
            catch { }
            return BbParaUv(el.get_BoundingBox(_view));
        }

        void ProjetarSolidUv(Solid solid, ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref bool found)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    var mesh = face.Triangulate();
                    if (mesh == null) continue;
                    for (int t = 0; t < mesh.NumTriangles; t++)
                    {
                        var tri = mesh.get_Triangle(t);
                        for (int k = 0; k < 3; k++)
                        {
                            var (u, v) = UvDePt(tri.get_Vertex(k));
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

        // Cache de conectores de tudo o que e fisico e visivel na vista (ponto + dono).
        void ConstruirCacheConectores()
        {
            _connCache.Clear();
            foreach (var cat in CATS_FISICO)
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (el.get_BoundingBox(_view) == null) continue;
                        ConnectorManager cm = null;
                        if (el is MEPCurve curva)
                            cm = curva.ConnectorManager;
                        else if (el is FamilyInstance fi)
                            cm = fi.MEPModel?.ConnectorManager;
                        if (cm == null) continue;

                        foreach (Connector con in cm.Connectors)
                        {
                            try { _connCache.Add((con.Origin, el.Id.ValorId())); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            _obstPhys.Clear(); _obstAnnot.Clear();

            foreach (var cat in CATS_FISICO)
            {
                try
                {
                    bool isPipeCurves = cat == BuiltInCategory.OST_PipeCurves || cat == BuiltInCategory.OST_DuctCurves;
                    bool isFixture = cat == BuiltInCategory.OST_PlumbingFixtures;

                    foreach (Element el in new FilteredElementCollector(_doc, _view.Id).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                    {
                        try
                        {
                            // Tubos e dutos: obstaculo OBB no eixo real.
                            if (isPipeCurves)
                            {
                                var obbs = ExtrairObbTubo(el);
                                if (obbs.HasValue)
                                {
                                    _obstPhys.Add(obbs.Value);
                                    continue;
                                }
                            }

                            // Pecas: BbVisualParaUv (projeta vértices de faces visíveis)
                            // sem inflar o bbox desnecessariamente. Eixo-alinhado no plano da vista.
                            if (isFixture)
                            {
                                var bb = BbVisualParaUv(el);
                                if (bb.HasValue)
                                {
                                    _obstPhys.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, el.Id.ValorId()));
                                }
                                continue;
                            }

                            var bbAabb = BbParaUv(el.get_BoundingBox(_view));
                            if (bbAabb.HasValue)
                            {
                                _obstPhys.Add(ObstaculoRect.FromAABB(bbAabb.Value.uMin, bbAabb.Value.vMin, bbAabb.Value.uMax, bbAabb.Value.vMax, el.Id.ValorId()));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Anotacoes
            foreach (var cat in CATS_ANOTACAO)
            {
                try
                {
                    foreach (Element el in new FilteredElementCollector(_doc, _view.Id).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                    {
                        try
                        {
                            var bb = BbParaUv(el.get_BoundingBox(_view));
                            if (bb.HasValue)
                                _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, el.Id.ValorId()));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Level annotation lines (pisos/niveis)
            try
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_Levels).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (!(el is Level level)) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;
                        var curves = level.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                        if (curves.Count == 0) curves = level.GetCurvesInView(DatumExtentType.Model, _view);
                        if (curves.Count == 0) continue;
                        var c0 = curves[0];
                        var pStart = c0.GetEndPoint(0);
                        var pEnd = c0.GetEndPoint(1);
                        bool temStart = level.IsBubbleVisibleInView(DatumEnds.End0, _view);
                        bool temEnd = level.IsBubbleVisibleInView(DatumEnds.End1, _view);
                        var uv = BbParaUv(bb);
                        if (!uv.HasValue) continue;
                        // Obstaculo so do lado da bolha visivel: do ponto final da linha ate o fim do bbox.
                        double uLeft, uRight;
                        if (temEnd)
                        {
                            uLeft = UvDePt(pEnd).u;
                            uRight = uv.Value.uMax;
                        }
                        else if (temStart)
                        {
                            uLeft = uv.Value.uMin;
                            uRight = UvDePt(pStart).u;
                        }
                        else continue;
                        _obstAnnot.Add(ObstaculoRect.FromAABB(uLeft, uv.Value.vMin, uRight, uv.Value.vMax, el.Id.ValorId()));
                    }
                    catch { }
                }
            }
            catch { }

            // Tags existentes que permaneceram na vista
            foreach (var tag in tagsExistentes)
            {
                try
                {
                    var bb = tag.get_BoundingBox(_view);
                    if (bb == null) continue;
                    var raw = BbParaUv(bb);
                    if (!raw.HasValue) continue;

                    double tMinU = raw.Value.uMin, tMinV = raw.Value.vMin;
                    double tMaxU = raw.Value.uMax, tMaxV = raw.Value.vMax;

                    // Tag com leader: o bbox inclui a linha guia. Remove a parte do bbox que fica
                    // do lado da peca em relacao a cabeca da tag, mantendo so o texto.
                    if (tag.HasLeader)
                    {
                        var tagPos = tag.TagHeadPosition;
                        if (tagPos != null)
                        {
                            var (uCT, vCT) = UvDePt(tagPos);
                            // Centro do primeiro elemento tagueado com bbox na vista
                            XYZ fixCen = null;
                            foreach (var tid in tag.GetTaggedLocalElementIds())
                            {
                                var tel = _doc.GetElement(tid);
                                var tbb = tel?.get_BoundingBox(_view);
                                if (tbb != null) { fixCen = (tbb.Min + tbb.Max) * 0.5; break; }
                            }
                            if (fixCen != null)
                            {
                                var (uF, vF) = UvDePt(fixCen);
                                if (Math.Abs(uF - uCT) > 0.001)
                                {
                                    if (uF < uCT) tMinU = Math.Max(tMinU, uCT - (tMaxU - uCT));     // remove esquerda
                                    else         tMaxU = Math.Min(tMaxU, uCT + (uCT - tMinU));     // remove direita
                                }
                                if (Math.Abs(vF - vCT) > 0.001)
                                {
                                    if (vF < vCT) tMinV = Math.Max(tMinV, vCT - (tMaxV - vCT));
                                    else         tMaxV = Math.Min(tMaxV, vCT + (vCT - tMinV));
                                }
                                // Se o bbox ficou degenerado, restaura original
                                if (tMaxV - tMinV < 0.001 || tMaxU - tMinU < 0.001)
                                {
                                    tMinU = raw.Value.uMin; tMinV = raw.Value.vMin;
                                    tMaxU = raw.Value.uMax; tMaxV = raw.Value.vMax;
                                }
                            }
                        }
                    }
                    _obstAnnot.Add(ObstaculoRect.FromAABB(tMinU, tMinV, tMaxU, tMaxV, tag.Id.ValorId()));
                }
                catch { }
            }

            // Text notes
            foreach (var txt in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    var bb = txt.get_BoundingBox(_view);
                    var uv = BbParaUv(bb);
                    if (uv.HasValue)
                        _obstAnnot.Add(ObstaculoRect.FromAABB(uv.Value.uMin, uv.Value.vMin, uv.Value.uMax, uv.Value.vMax, txt.Id.ValorId()));
                }
                catch { }
            }
        }

        // === DEBUG VISUAL ===
        void DesenharDebugObstaculos() { }

        // Cores por categoria
        (Color cor, int peso) CorDebugPorCategoria(long id)
        {
            try
            {
                var el = _doc.GetElement(ElementIdCompat.DeId(id));
                if (el?.Category != null)
                {
                    var cat = (BuiltInCategory)el.Category.Id.ValorId();
                    if (cat == BuiltInCategory.OST_PipeCurves) return (new Color(0x6F, 0xA8, 0xDC), 1);  // Azul tubulacao
                    if (cat == BuiltInCategory.OST_PipeFitting) return (new Color(0x93, 0xC4, 0x7D), 1);  // Verde = conexoes
                    if (cat == BuiltInCategory.OST_PipeAccessory) return (new Color(0xF6, 0xB2, 0x6B), 2);  // Laranja = acessorios
                    if (cat == BuiltInCategory.OST_PlumbingFixtures) return (new Color(255, 50, 50), 5);  // Vermelho ESPESSO = pecas
                    if (cat == BuiltInCategory.OST_MechanicalEquipment) return (new Color(180, 130, 255), 2);  // Roxo espesso
                    if (cat == BuiltInCategory.OST_DuctCurves || cat == BuiltInCategory.OST_DuctFitting) return (new Color(255, 215, 0), 1);  // Amarelo = dutos
                }
            }
            catch { }
            return (new Color(200, 200, 200), 1);  // Cinza
        }

        bool DesenharRetanguloUv(double uMin, double vMin, double uMax, double vMax, XYZ refPt,
                                  Color cor, int peso)
        {
            try
            {
                var p1 = PtDeUv(uMin, vMin, refPt);
                var p2 = PtDeUv(uMax, vMin, refPt);
                var p3 = PtDeUv(uMax, vMax, refPt);
                var p4 = PtDeUv(uMin, vMax, refPt);

                var lines = new[] {
                    Line.CreateBound(p1, p2),
                    Line.CreateBound(p2, p3),
                    Line.CreateBound(p3, p4),
                    Line.CreateBound(p4, p1),
                };

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);

                foreach (var line in lines)
                {
                    if (line.Length < 0.000001) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, line);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        bool DesenharRetanguloObbUv(ObstaculoRect ob, XYZ refPt, Color cor, int peso)
        {
            try
            {
                double dUx = ob.hU * ob.cosA;
                double dUy = ob.hU * ob.sinA;
                double dVx = -ob.hV * ob.sinA;
                double dVy = ob.hV * ob.cosA;
                var c = new[] {
                    PtDeUv(ob.cU - dUx - dVx, ob.cV - dUy - dVy, refPt),
                    PtDeUv(ob.cU + dUx - dVx, ob.cV + dUy - dVy, refPt),
                    PtDeUv(ob.cU + dUx + dVx, ob.cV + dUy + dVy, refPt),
                    PtDeUv(ob.cU - dUx + dVx, ob.cV - dUy + dVy, refPt),
                };
                var lines = new[] {
                    Line.CreateBound(c[0], c[1]), Line.CreateBound(c[1], c[2]),
                    Line.CreateBound(c[2], c[3]), Line.CreateBound(c[3], c[0]),
                };
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var line in lines)
                {
                    if (line.Length < 0.000001) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, line);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        void DesenharDebugTagsPosicionadas(List<FixtureEntry> entries)
        {
        }

        // --- CONFIGS CALCULADAS --------------------------------------------

        const double OFFSET_LATERAL_MM = 6;
        const double MARGEM_CONFLITO_MM = 1.5;
        const int PENALIDADE_ANNOT = 10000;
        const int PESO_FORA_VISTA = 50000;
        const int MAX_ANEIS_RADIAL = 6;
        const double PASSO_ANEL_MM = 15;

        double _offset, _margem;  // mm da folha em pes: offset=6, margem=1.5

        void PrepararConfigsPosicionamento()
        {
            // _offset = distância entre a peça e a tag lateral.
            // Valor em mm da FOLHA → convertido pra pés via mmFolha × escala.
            _offset = MmP(OFFSET_LATERAL_MM);    // 6mm × escala
            _margem = MmP(MARGEM_CONFLITO_MM);  // 1.5mm × escala
        }

        // --- PREPARAR ENTRIES ----------------------------------------------

        List<FixtureEntry> PrepararEntries(List<Element> fixtures)
        {
            var entries = new List<FixtureEntry>();

            foreach (var el in fixtures)
            {
                try
                {
                    var bb = el.get_BoundingBox(_view);
                    if (bb == null) continue;

                    double cxW = (bb.Min.X + bb.Max.X) / 2.0;
                    double cyW = (bb.Min.Y + bb.Max.Y) / 2.0;
                    double czW = (bb.Min.Z + bb.Max.Z) / 2.0;
                    var centro = new XYZ(cxW, cyW, czW);

                    var (uCentro, vCentro) = UvDePt(centro);

                    double raioU = 0, raioV = 0;
                    var bbUv = BbParaUv(bb);
                    if (bbUv.HasValue)
                    {
                        raioU = (bbUv.Value.uMax - bbUv.Value.uMin) / 2.0;
                        raioV = (bbUv.Value.vMax - bbUv.Value.vMin) / 2.0;
                    }
                    else { raioU = raioV = M2Ft(100); } // 100mm fallback em pés

                    // === USA TAMANHO DA TAG REAL POR TIPO ===
                    long typeIdInt = el.GetTypeId().ValorId();
                    double meiaU = _fbW / 2.0, meiaV = _fbH / 2.0;
                    if (_tagSizes.TryGetValue(typeIdInt, out var szTag)) { meiaU = szTag.w / 2.0; meiaV = szTag.h / 2.0; }

                    // === ANCHOR via conectores ligados a outro elemento ===
                    // uConn/vConn = conector da peca que encosta (ate 50mm) em conector de outro elemento;
                    // com 2+ conectores, a media deles. Sem nenhum, fallback = centro da peca.
                    double uConn = uCentro, vConn = vCentro;
                    XYZ connPtLocal = centro;
                    try
                    {
                        var mepL = (el as FamilyInstance)?.MEPModel;
                        if (mepL?.ConnectorManager != null)
                        {
                            double maxCon = M2Ft(50) * M2Ft(50);
                            long elIdL = el.Id.ValorId();
                            var candLst = new List<(XYZ c, double u, double v)>();
                            foreach (Connector con in mepL.ConnectorManager.Connectors)
                            {
                                try
                                {
                                    XYZ cc = con.Origin;
                                    bool matched = false;
                                    foreach (var cached in _connCache)
                                    {
                                        XYZ pk = cached.pt;
                                        if (cached.ownerId == elIdL) continue;
                                        double dxL = cc.X - pk.X, dyL = cc.Y - pk.Y, dzL = cc.Z - pk.Z;
                                        if (dxL * dxL + dyL * dyL + dzL * dzL <= maxCon) { matched = true; break; }
                                    }
                                    if (matched)
                                    {
                                        var (uC, vC) = UvDePt(cc);
                                        candLst.Add((cc, uC, vC));
                                    }
                                }
                                catch { }
                            }
                            if (candLst.Count == 1)
                            {
                                uConn = candLst[0].u; vConn = candLst[0].v; connPtLocal = candLst[0].c;
                            }
                            else if (candLst.Count >= 2)
                            {
                                uConn = candLst.Average(q => q.u);
                                vConn = candLst.Average(q => q.v);
                                connPtLocal = PtDeUv(uConn, vConn, centro);
                            }
                        }
                    }
                    catch { }

                    entries.Add(new FixtureEntry
                    {
                        el = el,
                        centro = centro,
                        uEl = uCentro, vEl = vCentro,
                        uConn = uConn, vConn = vConn,
                        connPt = connPtLocal,
                        raioU = raioU, raioV = raioV,
                        cx = cxW, cy = cyW,
                        meiaU = meiaU, meiaV = meiaV,
                    });
                }
                catch { }
            }
            return entries;
        }

        // === POSICIONAMENTO ===

        void PosicionarIndividual(List<FixtureEntry> entries, List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            foreach (var e in entries)
            {
                double mu = e.meiaU;
                double mv = e.meiaV;
                double muCand = mu;
                var ignEInd = new HashSet<long> { e.el.Id.ValorId() };
                var (uFinal, vFinal, conteFinal) = BuscarMelhorDirecao(e, muCand, mv, tagsPos, ignEInd);
                e.uTag = uFinal; e.vTag = vFinal;
                e.conflitos = conteFinal;
                tagsPos.Add((uFinal, vFinal, e));
            }
        }

        (double u, double v, int c) BuscarMelhorDirecao(FixtureEntry entry, double mu, double mv,
            List<(double, double, FixtureEntry)> tagsSess, HashSet<long> ignorarIds)
        {
            double bestU = 0, bestV = 0;
            int bestScore = int.MaxValue;

            // FASE 1: tenta 4 direcoes cardinais (dist minima)
            var candidatos = new[]
            {
                (entry.uEl + entry.raioU + _offset + mu, entry.vConn),  // direita
                (entry.uConn, entry.vEl + entry.raioV + _offset + mv),  // cima
                (entry.uEl - entry.raioU - _offset - mu, entry.vConn),  // esquerda
                (entry.uConn, entry.vEl - entry.raioV - _offset - mv),  // baixo
            };
            foreach (var (cu, cv) in candidatos)
            {
                var (uC, vC) = ClampUv(cu, cv, mu, mv);
                int sc = ScorePos(uC, vC, mu, mv, tagsSess, ignorarIds);
                if (sc < bestScore)
                {
                    bestScore = sc;
                    bestU = uC;
                    bestV = vC;
                }
                if (sc == 0) return (bestU, bestV, 0);  // Perfeito na direcao cardinal
            }

            // FASE 2: expande em aneis radiais em torno do connPt ate achar zero
            double r0 = Math.Max(entry.raioU + _offset + mu, entry.raioV + _offset + mv);
            double stepMm = MmP(PASSO_ANEL_MM);  // 15mm da folha → ×escala

            for (int ring = 1; ring <= MAX_ANEIS_RADIAL; ring++)
            {
                double dist = r0 + ring * stepMm;
                for (int deg = 0; deg < 8; deg++)  // 8 direcoes por anel
                {
                    double angRad = deg * Math.PI / 4.0; // 0, 45, 90, ..., 315
                    double cu = entry.uConn + dist * Math.Cos(angRad);
                    double cv = entry.vConn + dist * Math.Sin(angRad);
                    var (uC, vC) = ClampUv(cu, cv, mu, mv);
                    int sc = ScorePos(uC, vC, mu, mv, tagsSess, ignorarIds);
                    if (sc < bestScore)
                    {
                        bestScore = sc;
                        bestU = uC;
                        bestV = vC;
                    }
                    if (sc == 0) return (bestU, bestV, 0);  // Achou espaco vazio — para imediatamente
                }
            }

            // FASE 3: fallback final — melhor (menor score) de todos os candidatos testados.
            return (bestU, bestV, bestScore);
        }

        // Colisao tag (retangulo alinhado) vs obstaculo: teste direto para AABB,
        // SAT 2D para OBB (tubo obliquo).
        static bool TestaColisao(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            if (ob.sinA == 0)
            {
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU &&
                       tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;
            }
            double dx = tCU - ob.cU;
            double dy = tCV - ob.cV;
            double rObs = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dx) > tHU + rObs) return false;
            double rObsV = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dy) > tHV + rObsV) return false;
            double dT = dx * ob.cosA + dy * ob.sinA;
            double rTag = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(dT) > rTag + ob.hU) return false;
            double dPerp = -dx * ob.sinA + dy * ob.cosA;
            double rTagPerp = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(dPerp) > rTagPerp + ob.hV) return false;
            return true;
        }

        int CheckLista(double uC, double vC, double mu, double mv,
                       List<ObstaculoRect> lista, HashSet<long> ids)
        {
            double mMu = mu + _margem;
            double mMv = mv + _margem;
            int c = 0;
            foreach (var ob in lista)
            {
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, mMu, mMv, ob))
                    c++;
            }
            return c;
        }

        int ScorePos(double uC, double vC, double mu, double mv,
                     List<(double, double, FixtureEntry)> tagsSess, HashSet<long> ignorarIds)
        {
            // Anotacoes + tags da sessao pesam PENALIDADE_ANNOT; fisicos pesam 1
            int annotCount = CheckLista(uC, vC, mu, mv, _obstAnnot, ignorarIds);

            double mMu = mu + _margem, mMv = mv + _margem;
            double tMinU = uC - mMu, tMaxU = uC + mMu;
            double tMinV = vC - mMv, tMaxV = vC + mMv;
            foreach (var (uO, vO, ent) in tagsSess)
            {
                double halfW = ent.meiaU;
                double halfH = ent.meiaV;
                if (tMinU < uO + halfW && tMaxU > uO - halfW &&
                    tMinV < vO + halfH && tMaxV > vO - halfH)
                    annotCount++;
            }

            int physCount = CheckLista(uC, vC, mu, mv, _obstPhys, ignorarIds);

            int score = annotCount * PENALIDADE_ANNOT + physCount;
            if (ForaDaVista(uC, vC, mu, mv))
                score += PESO_FORA_VISTA;
            return score;
        }

        // ContarConflitos: fisicos + anotacoes, ignorando os ids informados.
        int ContarConflitos(double uC, double vC, double mu, double mv, HashSet<long> ignorarIds = null)
        {
            if (ignorarIds == null) ignorarIds = new HashSet<long>();
            var todos = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            todos.AddRange(_obstPhys);
            todos.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, todos, ignorarIds);
        }

        // --- EMPILHAMENTO AVANCADO (ET.07) ---

        const int PESO_CONFLITO_ANOTACAO = 5000;
        const int PESO_CONFLITO_GRUPO = 3000;
        const int PESO_CONFLITO_TAG = 1000;
        const int PESO_PROXIMIDADE_TAG = 50;
        const int PESO_CONFLITO_FISICO = 10;
        static readonly (double distMin, int pen)[] TABELA_DISTANCIA = { };
        const double TOL_GRUPO_MM_FOLHA = 120;
        const double V_STEP_GAP_MM = 2;
        const double FOLGA_CASCATA_MM = 0.5;
        const double FOLGA_ESCALONADO_MM = 0.5;
        const int MAX_PUSH_ITER = 200;
        const double MIN_ELBOW_MM = 0.01;
        const bool LAY_COLUNA = true;
        const bool LAY_LINHA = true;
        const bool LAY_SPLIT = true;
        const bool LAY_CASCATA = true;
        const bool LAY_ESCALONADO = true;

        void EmpilharConflitos(List<FixtureEntry> entries,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            var pendentes = entries.Where(e => e.conflitos > 0).ToList();
            if (pendentes.Count == 0) return;

            var grupos = OrganizarGrupos(pendentes, tagsPos);
            SelecionarLayout(grupos, tagsPos);
        }

        List<GrupoLayout> OrganizarGrupos(List<FixtureEntry> pendentes,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            var grupos = new List<GrupoLayout>();

            // Pecas proximas (dentro da tolerancia em U e V) formam um grupo
            double tolMm = MmP(TOL_GRUPO_MM_FOLHA);
            var grupos_raw = new List<List<FixtureEntry>>();
            foreach (var e in pendentes)
            {
                bool achou = false;
                foreach (var g in grupos_raw)
                {
                    foreach (var m in g)
                    {
                        if (Math.Abs(e.uEl - m.uEl) < tolMm && Math.Abs(e.vEl - m.vEl) < tolMm)
                        {
                            g.Add(e); achou = true; break;
                        }
                    }
                    if (achou) break;
                }
                if (!achou) grupos_raw.Add(new List<FixtureEntry> { e });
            }

            // Para cada grupo, gera opcoes de layout (todos os fixtures juntos)
            // com IDs de grupo para ignorar conflito-mútuo (os próprios membros do grupo)
            foreach (var g in grupos_raw)
            {
                g.Sort((a, b) => b.vEl.CompareTo(a.vEl));
                var idsGrupo = new HashSet<long>(g.Select(e => e.el.Id.ValorId()));
                // Topo do grupo: tag.v comeca ACIMA da peca mais alta (topo + offset + meia altura)
                double vConnMax = g.Max(e => e.vEl + e.raioV);
                double vStart = vConnMax + _offset + _meiaVG;

                // Span horizontal real do grupo: tag.uC começa fora do bbox-largura das peças.
                double uBoxLeft = g.Min(e => e.uEl - e.raioU);
                double uBoxRight = g.Max(e => e.uEl + e.raioU);
                double uEsqBox = uBoxLeft - _offset - _meiaUG;   // tag.uC PARA ESQ (fora da bbox horizontal)
                double uDirBox = uBoxRight + _offset + _meiaUG;  // tag.uC PARA DIR

                var opcoes = new List<OpcaoLayout>();

                // Layouts especificos (so para >= 2 fixtures no grupo)
                if (g.Count >= 2)
                {
                    // Split Posicional — pecas a esquerda da media vao pra esq, o resto pro dir.
                    var split = TentarSplitPosicional(g, uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0, posicoes = split });

                    // Cascata ESQ ou DIR (bandas alternadas, empilhadas a partir do topo).
                    var cEsq = TentarCascata(g, "esq", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ", prioridade = 1, posicoes = cEsq });

                    var cDir = TentarCascata(g, "dir", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR", prioridade = 1, posicoes = cDir });

                    var cEscEsq = TentarColuna(g, "esq", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ", prioridade = 2, posicoes = cEscEsq });

                    var cEscDir = TentarColuna(g, "dir", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR", prioridade = 2, posicoes = cEscDir });

                    var linha = TentarLinha(g, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3, posicoes = linha });

                    var cEscalEsq = TentarEscalonado(g, "esq", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4, posicoes = cEscalEsq });

                    var cEscalDir = TentarEscalonado(g, "dir", uEsqBox, uDirBox, vStart);
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4, posicoes = cEscalDir });
                }

                // Push: coloca tag ao lado da peca, depois empurra para fora ate sair de obstaculo
                // Suporta grupos de 1+ fixtures
                var pushDir = TentarPush(g, "dir", tagsPos, idsGrupo);
                opcoes.Add(new OpcaoLayout { nome = "Push DIR", prioridade = 5, posicoes = pushDir });

                var pushEsq = TentarPush(g, "esq", tagsPos, idsGrupo);
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ", prioridade = 5, posicoes = pushEsq });

                // Individual: cada fixture mantem a posicao do ET.04
                var individual = g.Select(e => (e.uTag, e.vTag)).ToList();
                opcoes.Add(new OpcaoLayout { nome = "Individual", prioridade = 99, posicoes = individual });

                // Score ignorando membros do grupo (para não penalizar o próprio grupo)
                foreach (var op in opcoes)
                    op.score = ScorePosicoes(op.posicoes, g, idsGrupo, tagsPos);

                grupos.Add(new GrupoLayout { grupo = g, opcoes = opcoes, idsGrupo = idsGrupo });
            }

            return grupos;
        }

        List<(double, double)> TentarColuna(List<FixtureEntry> grupo, string lado, double uEsq, double uDir, double vTopo)
        {
            // Tags empilhadas verticalmente, tag.v DECRESCE por passo
            double uAlvo = lado == "esq" ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }

        List<(double, double)> TentarLinha(List<FixtureEntry> grupo, double vTopo)
        {
            var sorted = grupo.OrderBy(e => e.uEl).ToList();
            var linePos = new List<(double, double)>();
            double prevU = double.MinValue;
            foreach (var e in sorted)
            {
                double nu = e.uEl;
                if (prevU != double.MinValue) nu = Math.Max(nu, prevU + 2 * _meiaUG + _espacoG);
                prevU = nu;
                linePos.Add((nu, vTopo));
            }
            var col = new Dictionary<long, (double, double)>();
            for (int i = 0; i < sorted.Count; i++) col[sorted[i].el.Id.ValorId()] = linePos[i];
            return grupo.Select(e => col[e.el.Id.ValorId()]).ToList();
        }

        // Split Posicional: pecas com uEl abaixo da media vao pra esq, acima pro dir
        // (empate vai pro lado com menos). Empilhamento vertical independente em cada lado.
        List<(double, double)> TentarSplitPosicional(List<FixtureEntry> grupo,
            double uEsq, double uDir, double vTopo)
        {
            int n = grupo.Count;
            double uMedia = grupo.Average(e => e.uEl);

            var esqIdx = new List<int>();
            var dirIdx = new List<int>();
            for (int i = 0; i < n; i++)
            {
                double dist = grupo[i].uEl - uMedia;
                if (dist < 0) esqIdx.Add(i);
                else if (dist > 0) dirIdx.Add(i);
                else (esqIdx.Count <= dirIdx.Count ? esqIdx : dirIdx).Add(i);
            }
            // Se um lado ficou vazio, força split pela metade (ordenado por uEl)
            if (esqIdx.Count == 0 || dirIdx.Count == 0)
            {
                var ord = Enumerable.Range(0, n).OrderBy(i => grupo[i].uEl).ToList();
                int half = (n + 1) / 2;
                esqIdx = ord.Take(half).ToList();
                dirIdx = ord.Skip(half).ToList();
            }
            esqIdx.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            dirIdx.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));

            var posicoes = new (double, double)[n];
            for (int k = 0; k < esqIdx.Count; k++)
                posicoes[esqIdx[k]] = (uEsq, vTopo - k * _vStepG);
            for (int k = 0; k < dirIdx.Count; k++)
                posicoes[dirIdx[k]] = (uDir, vTopo - k * _vStepG);
            return posicoes.ToList();
        }

        // Cascata: fixtures alternam entre a banda base e uma banda deslocada pra fora,
        // descendo meio passo a cada troca.
        List<(double, double)> TentarCascata(List<FixtureEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            // Deslocamento perpendicular: largura total da tag + folga
            double gapPerp = MmP(0.5);
            double uDesl = lado == "esq" ? -(_meiaUG * 2.0 + gapPerp * 4.0) : (_meiaUG * 2.0 + gapPerp * 4.0);

            return grupo.Select((e, i) =>
            {
                int bandaV = i / 2;       // banda vertical por par de fixtures
                bool bandaDir = (i % 2 == 1);  // par=base, ímpar=deslocada
                double cu = bandaDir ? uBase + uDesl : uBase;
                double cv = vTopo - bandaV * _vStepG - (bandaDir ? _vStepG * 0.5 : 0);
                return (cu, cv);
            }).ToList();
        }

        // Escalonado diagonal: cada fixture desce *e* se desloca pelo lado escolhido.
        //   uTarget = uBase ± i * uStep      (uStep = _tagLargG + gap)
        //   vTarget = vTopo - i * vStep      (vStep = _meiaVG + gap)
        List<(double, double)> TentarEscalonado(List<FixtureEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            double gap = MmP(0.5);
            double uStep = lado == "esq" ? -(_tagLargG + gap) : (_tagLargG + gap);
            double vStep = _meiaVG + gap;
            return grupo.Select((e, i) =>
                (uBase + i * uStep, vTopo - i * vStep)).ToList();
        }

        List<(double, double)> TentarPush(List<FixtureEntry> grupo, string lado,
            List<(double, double, FixtureEntry)> tagsPos, HashSet<long> idsGrupo)
        {
            double step = MmP(2.0);
            var result = new List<(double, double)>();

            foreach (var e in grupo)
            {
                double mu = e.meiaU;
                double mv = e.meiaV;
                // Base: adjacente ao fixture
                double uHere = lado == "dir" ? e.uEl + e.raioU + _offset + mu : e.uEl - e.raioU - _offset - mu;
                double vHere = e.vConn;

                // Se tem conflito, empurra para fora ate sair de todos os obstaculos
                // (ignorando os membros do proprio grupo).
                for (int iter = 0; iter < MAX_PUSH_ITER; iter++)
                {
                    if (ScorePos(uHere, vHere, mu, mv, tagsPos, idsGrupo) == 0) break;
                    uHere += (lado == "dir" ? step : -step);
                }

                result.Add((uHere, vHere));
            }

            return result;
        }

        // Score de layout: fisico, anotacao, tags vizinhas, distancia da conexao, fora da vista, intragrupo
        int ScorePosicoes(List<(double u, double v)> posicoes,
            List<FixtureEntry> grupo, HashSet<long> idsGrupo,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            // Ignora tags que pertencem ao próprio grupo (elas serão reposicionadas junto)
            var tagsSim = tagsPos.Where(x => !idsGrupo.Contains(x.entry.el.Id.ValorId())).ToList();

            int score = 0;

            for (int i = 0; i < posicoes.Count; i++)
            {
                double u = posicoes[i].u;
                double v = posicoes[i].v;
                FixtureEntry e = grupo[i];

                // Conflitos fisicos e anotacao
                score += PESO_CONFLITO_FISICO * CheckLista(u, v, e.meiaU, e.meiaV, _obstPhys, idsGrupo);
                score += PESO_CONFLITO_ANOTACAO * CheckLista(u, v, e.meiaU, e.meiaV, _obstAnnot, idsGrupo);

                // Conflito com outras tags (ja posicionadas)
                foreach (var (uO, vO, ent) in tagsSim)
                {
                    double halfW = ent.meiaU;
                    double halfH = ent.meiaV;
                    double dU = Math.Abs(u - uO);
                    double dV = Math.Abs(v - vO);
                    if (dU < e.meiaU + halfW && dV < e.meiaV + halfH)
                        score += PESO_CONFLITO_TAG;
                    else if (dU < e.meiaU + halfW + _espacoG && dV < e.meiaV + halfH + _espacoG)
                        score += PESO_PROXIMIDADE_TAG;
                }

                // Distancia ate a conexao, em mm da folha, com penalidade por faixa.
                double ddx = u - e.uConn;
                double ddy = v - e.vConn;
                double distMmFolha = Ft2Mm(Math.Sqrt(ddx * ddx + ddy * ddy)) / _escala;
                foreach (var (distMin, pen) in TABELA_DISTANCIA)
                {
                    if (distMmFolha > distMin) score += pen;
                }
                if (ForaDaVista(u, v, e.meiaU, e.meiaV))
                    score += PESO_FORA_VISTA;
            }

            // Conflitos intragrupo
            for (int i = 0; i < posicoes.Count; i++)
            {
                for (int j = i + 1; j < posicoes.Count; j++)
                {
                    double dU = Math.Abs(posicoes[i].u - posicoes[j].u);
                    double dV = Math.Abs(posicoes[i].v - posicoes[j].v);
                    double oU = grupo[i].meiaU + grupo[j].meiaU;
                    double oV = grupo[i].meiaV + grupo[j].meiaV;
                    if (dU < oU && dV < oV) score += PESO_CONFLITO_GRUPO;
                }
            }
            return score;
        }

        void SelecionarLayout(List<GrupoLayout> grupos,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            // Mapa rapido: entry -> indice em tagsPos
            var idxMap = new Dictionary<long, int>();
            for (int i = 0; i < tagsPos.Count; i++) idxMap[tagsPos[i].entry.el.Id.ValorId()] = i;

            foreach (var grupo in grupos)
            {
                // Escolhe opcao com menor score (prioridade como desempate)
                OpcaoLayout best = null;
                foreach (var op in grupo.opcoes)
                {
                    if (best == null) best = op;
                    else if (op.score < best.score) best = op;
                    else if (op.score == best.score && op.prioridade < best.prioridade) best = op;
                }

                grupo.melhor = best;
                if (best != null)
                {
                    for (int i = 0; i < grupo.grupo.Count; i++)
                    {
                        grupo.grupo[i].uTag = best.posicoes[i].u;
                        grupo.grupo[i].vTag = best.posicoes[i].v;
                        grupo.grupo[i].conflitos = 0;

                        // Sincroniza tagsPos
                        if (idxMap.TryGetValue(grupo.grupo[i].el.Id.ValorId(), out int idx))
                            tagsPos[idx] = (best.posicoes[i].u, best.posicoes[i].v, grupo.grupo[i]);
                    }
                }
            }
        }

        // --- RELATORIO ---
        // Mostra TaskDialog com lista de layouts escolhidos por grupo e breakdown de score
        // por peca (fisico/annotation/distancia).

        void MostrarRelatorioLayouts(List<GrupoLayout> grupos)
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

                // Ordena opcoes por score ascendente, mostra top 4
                var ordenado = gl.opcoes.OrderBy(o => o.score).Take(4).ToList();
                sb.AppendLine("  Candidatos (top 4):");
                foreach (var op in ordenado)
                {
                    string mark = op == gl.melhor ? "  <-- ESCOLHIDO" : "";
                    sb.AppendLine($"    {op.nome,-20} score={op.score,6}  prio={op.prioridade}{mark}");
                }

                // Breakdown por peca do layout escolhido — ignora membros do grupo (igual ao ScorePosicoes)
                if (gl.melhor != null)
                {
                    sb.AppendLine("  Breakdown por peca (fis/ann + distancia):");
                    for (int i = 0; i < gl.grupo.Count; i++)
                    {
                        var e = gl.grupo[i];
                        var pos = gl.melhor.posicoes[i];
                        double u = pos.u, v = pos.v;
                        int fis = PESO_CONFLITO_FISICO * CheckLista(u, v, e.meiaU, e.meiaV, _obstPhys, gl.idsGrupo);
                        int ann = PESO_CONFLITO_ANOTACAO * CheckLista(u, v, e.meiaU, e.meiaV, _obstAnnot, gl.idsGrupo);
                        double ddx = u - e.uConn, ddy = v - e.vConn;
                        double distMm = Ft2Mm(Math.Sqrt(ddx * ddx + ddy * ddy)) / _escala;
                        int distPen = 0; foreach (var (distMin, pen) in TABELA_DISTANCIA) { if (distMm > distMin) distPen += pen; }
                        string nome = TruncarTxt(GetFamilyName(e.el), 26);
                        sb.AppendLine($"    {nome,-26} fis={fis,4} ann={ann,5} dist={distMm,5:F1}mm/+{distPen,3}");
                    }
                }
                sb.AppendLine();
            }

            TaskDialog.Show("ArtemisX - Relatorio ET.07", sb.ToString());
        }

        static string TruncarTxt(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length > max) return s.Substring(0, max);
            return s;
        }

        // --- CASCATA (ET.08) ---

        const double DIST_RUIM_MM = 50;
        const int FATOR_MAX_ITERACOES = 2;

        void DeslocamentoCascata(List<FixtureEntry> entries,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            var ruinsInicial = IdentificarRuins(entries);
            if (ruinsInicial.Count == 0) return;

            int MAX_ITER = ruinsInicial.Count * FATOR_MAX_ITERACOES;
            int trocasDir = 0, trocasBump = 0;
            int iterGastas = 0;
            var log = new List<string>();

            for (int iter = 0; iter < MAX_ITER; iter++)
            {
                iterGastas = iter + 1;
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool tentou = false;

                foreach (var R in ruins)
                {
                    double distAntes = DistMmFolha(R.uTag, R.vTag, R.uConn, R.vConn);

                    // Ordena candidatos radiais por distancia MM ASC (mais perto do connPt primeiro)
                    var candidatos = GerarCandidatosRadiais(R);
                    var candidatosOrd = candidatos.OrderBy(c =>
                        DistMmFolha(c.u, c.v, R.uConn, R.vConn)).ToList();

                    foreach (var c in candidatosOrd)
                    {
                        double cu = c.u, cv = c.v;

                        // Nao regride (mais distante que atual)
                        double distC = DistMmFolha(cu, cv, R.uConn, R.vConn);
                        if (distC >= distAntes - 0.1) continue;

                        // Candidato precisa ser livre de fisico/annotation
                        var ignE = new HashSet<long> { R.el.Id.ValorId() };
                        if (CheckLista(cu, cv, R.meiaU, R.meiaV, _obstPhys, ignE) > 0) continue;
                        if (CheckLista(cu, cv, R.meiaU, R.meiaV, _obstAnnot, ignE) > 0) continue;

                        // Tag bloqueador (qual outra tag ta no candidato?)
                        var blocker = IdentificarBloqueador(cu, cv, R, tagsPos);

                        if (blocker == null)
                        {
                            // DIRETO: movimento livre
                            MoverTag(R, cu, cv, tagsPos);
                            log.Add($"iter{iter+1}  DIRETO  {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distC,6:F1}mm");
                            trocasDir++;
                            tentou = true;
                            break;
                        }

                        // BUMP: acha celula pra empurrar o blocker
                        var tagsSim = tagsPos.Where(t => t.Item3.el.Id.ValorId() != R.el.Id.ValorId() && t.Item3.el.Id.ValorId() != blocker.el.Id.ValorId()).ToList();
                        tagsSim.Add((cu, cv, R));

                        var candBlock = GerarCandidatosRadiais(blocker).OrderBy(cb => DistMmFolha(cb.u, cb.v, blocker.uConn, blocker.vConn)).ToList();
                        bool moveu = false;
                        foreach (var (bu, bv) in candBlock)
                        {
                            var ignoraSet = new HashSet<long> { R.el.Id.ValorId(), blocker.el.Id.ValorId() };
                            if (CheckLista(bu, bv, blocker.meiaU, blocker.meiaV, _obstPhys, ignoraSet) > 0) continue;
                            if (CheckLista(bu, bv, blocker.meiaU, blocker.meiaV, _obstAnnot, ignoraSet) > 0) continue;
                            if (ConflitaComAlgumaTag(bu, bv, blocker.meiaU, blocker.meiaV, tagsSim, new HashSet<long> { blocker.el.Id.ValorId() })) continue;

                            // Aceita o bump
                            MoverTag(R, cu, cv, tagsPos);
                            MoverTag(blocker, bu, bv, tagsPos);
                            log.Add($"iter{iter+1}  BUMP    {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distC,6:F1}mm  (empurrou {NomeCurto(blocker)})");
                            trocasBump++;
                            tentou = true;
                            moveu = true;
                            break;
                        }
                        if (moveu) break;
                    }

                    if (tentou) break;
                }

                if (!tentou) break;
            }

            if (MOSTRAR_RELATORIO_BUMP) MostrarRelatorioBump(ruinsInicial, iterGastas, MAX_ITER, trocasDir, trocasBump, log, entries);
        }

        List<FixtureEntry> IdentificarRuins(List<FixtureEntry> entries)
        {
            return entries
                .Where(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn))
                .ToList();
        }

        List<(double u, double v)> GerarCandidatosRadiais(FixtureEntry e)
        {
            var cands = new List<(double, double)>();
            // Cardinais primeiro
            cands.Add((e.uEl + e.raioU + _offset + e.meiaU, e.vConn));  // dir
            cands.Add((e.uConn, e.vEl + e.raioV + _offset + e.meiaV));  // cima
            cands.Add((e.uEl - e.raioU - _offset - e.meiaU, e.vConn));  // esq
            cands.Add((e.uConn, e.vEl - e.raioV - _offset - e.meiaV));  // baixo

            // Aneis radiais
            double r0 = Math.Max(e.raioU + _offset + e.meiaU, e.raioV + _offset + e.meiaV);
            double stepMm = MmP(PASSO_ANEL_MM);
            for (int ring = 1; ring <= MAX_ANEIS_RADIAL; ring++)
            {
                double dist = r0 + ring * stepMm;
                for (int deg = 0; deg < 8; deg++)
                {
                    double ang = deg * Math.PI / 4.0;
                    cands.Add((e.uConn + dist * Math.Cos(ang), e.vConn + dist * Math.Sin(ang)));
                }
            }
            return cands;
        }

        // Distancia em mm da FOLHA (pes do modelo → mm / escala)
        double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2;
            double dv = v1 - v2;
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        // Retorna a outra TAG (FixtureEntry) que esta colidindo em (u, v), ou null se livre
        FixtureEntry IdentificarBloqueador(double u, double v, FixtureEntry R,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            foreach (var (uO, vO, other) in tagsPos)
            {
                if (other.el.Id.ValorId() == R.el.Id.ValorId()) continue;
                double dU = R.meiaU + other.meiaU;
                double dV = R.meiaV + other.meiaV;
                if (Math.Abs(u - uO) < dU && Math.Abs(v - vO) < dV)
                    return other;
            }
            return null;
        }

        bool ConflitaComAlgumaTag(double u, double v, double mu, double mv,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsSim,
            HashSet<long> ignorar)
        {
            foreach (var (uO, vO, other) in tagsSim)
            {
                if (ignorar.Contains(other.el.Id.ValorId())) continue;
                double dU = mu + other.meiaU;
                double dV = mv + other.meiaV;
                if (Math.Abs(u - uO) < dU && Math.Abs(v - vO) < dV)
                    return true;
            }
            return false;
        }

        void MoverTag(FixtureEntry e, double u, double v,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            e.uTag = u; e.vTag = v; e.conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (tagsPos[i].entry.el.Id.ValorId() == e.el.Id.ValorId())
                {
                    tagsPos[i] = (u, v, e);
                    break;
                }
            }
        }

        string NomeCurto(FixtureEntry e)
        {
            try { return TruncarTxt(GetFamilyName(e.el), 22); }
            catch { return "?"; }
        }

        // --- RELATORIO BUMP ---

        void MostrarRelatorioBump(List<FixtureEntry> ruinsInicial, int iterGastas, int maxIter,
            int trocasDir, int trocasBump, List<string> log, List<FixtureEntry> entries)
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

            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                sb.AppendLine("  (nao encontraram posicao melhor — ficam como estao)");
                foreach (var r in ruinsFinal.Take(10))
                {
                    double dist = DistMmFolha(r.uTag, r.vTag, r.uConn, r.vConn);
                    sb.AppendLine($"    {NomeCurto(r),-22} {dist,6:F1}mm");
                }
            }
            sb.AppendLine();

            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine($"  {l}");
            }

            TaskDialog.Show("ArtemisX - Relatorio ET.08", sb.ToString());
        }

        // --- FINAL: resolve TAG vs TAG sobreposta.

        void ResolverSobreposicaoFinal(List<FixtureEntry> entries,
            List<(double uTag, double vTag, FixtureEntry entry)> tagsPos)
        {
            var tagTags = new List<FixtureEntry>();
            foreach (var a in entries)
            {
                foreach (var b in entries)
                {
                    if (a.el.Id.ValorId() == b.el.Id.ValorId()) continue;
                    double dU = a.meiaU + b.meiaU;
                    double dV = a.meiaV + b.meiaV;
                    if (Math.Abs(a.uTag - b.uTag) < dU && Math.Abs(a.vTag - b.vTag) < dV)
                    {
                        tagTags.Add(a);
                        break;
                    }
                }
            }
            if (tagTags.Count == 0) return;

            // Resolve do mais longe da conexao pro mais proximo
            tagTags.Sort((x, y) => DistMmFolha(y.uTag, y.vTag, y.uConn, y.vConn)
                .CompareTo(DistMmFolha(x.uTag, x.vTag, x.uConn, x.vConn)));

            int resolvidos = 0;
            var log = new List<string>();

            foreach (var e in tagTags)
            {
                var cands = GerarCandidatosRadiais(e);

                double bestU = e.uTag, bestV = e.vTag;
                int bestScore = int.MaxValue;
                bool achou = false;
                // Ignora a propria tag no scoring (senao nada seria livre por causa dela mesma)
                var ignE = new HashSet<long> { e.el.Id.ValorId() };

                int ScoreCompleto(double cu, double cv, bool batTag, bool foraVista)
                {
                    int sc = 0;
                    sc += PESO_CONFLITO_FISICO * CheckLista(cu, cv, e.meiaU, e.meiaV, _obstPhys, ignE);
                    sc += PESO_CONFLITO_ANOTACAO * CheckLista(cu, cv, e.meiaU, e.meiaV, _obstAnnot, ignE);
                    double dist = DistMmFolha(cu, cv, e.uConn, e.vConn);
                    foreach (var (distMin, pen) in TABELA_DISTANCIA) { if (dist > distMin) sc += pen; }
                    if (batTag) sc += 100000;
                    if (foraVista) sc += PESO_FORA_VISTA;
                    return sc;
                }

                // Primeiro tenta candidato LIVRE de TODAS as tags e dentro da vista
                foreach (var (cu, cv) in cands)
                {
                    if (ConflitaComAlgumaTag(cu, cv, e.meiaU, e.meiaV, tagsPos, ignE)) continue;
                    if (ForaDaVista(cu, cv, e.meiaU, e.meiaV)) continue;
                    int sc = ScoreCompleto(cu, cv, false, false);
                    if (sc < bestScore) { bestScore = sc; bestU = cu; bestV = cv; achou = true; }
                }

                // Se nao achou, aceita o candidato de menor score penalizando colisao com tag e fora da vista
                if (!achou)
                {
                    foreach (var (cu, cv) in cands)
                    {
                        bool batTag = ConflitaComAlgumaTag(cu, cv, e.meiaU, e.meiaV, tagsPos, ignE);
                        bool foraVista = ForaDaVista(cu, cv, e.meiaU, e.meiaV);
                        int sc = ScoreCompleto(cu, cv, batTag, foraVista);
                        if (sc < bestScore) { bestScore = sc; bestU = cu; bestV = cv; achou = true; }
                    }
                }

                if (achou)
                {
                    double distAntes = DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn);
                    double distDepois = DistMmFolha(bestU, bestV, e.uConn, e.vConn);
                    MoverTag(e, bestU, bestV, tagsPos);
                    resolvidos++;
                    log.Add($"{NomeCurto(e),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={bestScore})");
                }
                else
                {
                    log.Add($"{NomeCurto(e),-22} NAO ACHOU POSICAO ALTERNATIVA");
                }
            }

        }

        // === INSERIR TAGS ===
        (int ok, int err) InserirTags(List<FixtureEntry> entries)
        {
            int ok = 0, err = 0;
            double minElbow = MmP(MIN_ELBOW_MM);
            using (var tx = new Transaction(_doc, "ArtemisX - Tags Pecas"))
            {
                tx.Start();
                try
                {
                    var tagResults = new Dictionary<long, (IndependentTag tag, double dU, double dV)>();

                    foreach (var e in entries)
                    {
                        try
                        {
                            var sym = GetSymForEl(e.el);
                            if (sym == null) { err++; continue; }

                            var refA = new Reference(e.el);
                            var ptOnPipe = e.connPt;
                            var pt2d = PtDeUv(e.uTag, e.vTag, ptOnPipe);

                            var tag = IndependentTag.Create(_doc,
                                sym.Id, _view.Id, refA, false,
                                TagOrientation.Horizontal,
                                pt2d);

                            try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Peças", tag); }
                            catch { }
                            tag.TagHeadPosition = pt2d;

                            _doc.Regenerate();

                            double dU = 0, dV = 0;
                            var tagBb = tag.get_BoundingBox(_view);
                            if (tagBb != null)
                            {
                                // Offset entre o centro do bbox da tag e a TagHeadPosition.
                                var (uHead, vHead) = UvDePt(tag.TagHeadPosition);
                                var bbO = BbParaUv(tagBb);
                                if (bbO.HasValue)
                                {
                                    double uTag = (bbO.Value.uMin + bbO.Value.uMax) / 2;
                                    double vTag = (bbO.Value.vMin + bbO.Value.vMax) / 2;
                                    dU = uTag - uHead;
                                    dV = vTag - vHead;
                                }
                            }

                            tagResults[e.el.Id.ValorId()] = (tag, dU, dV);
                        }
                        catch { err++; }
                    }

                    foreach (var e in entries)
                    {
                        if (!tagResults.ContainsKey(e.el.Id.ValorId())) continue;
                        var (tag, dU, dV) = tagResults[e.el.Id.ValorId()];
                        try
                        {
                            tag.HasLeader = true;
                            tag.LeaderEndCondition = LeaderEndCondition.Free;

                            var ptOnPipe = e.connPt;

                            // PONTA do leader SEMPRE no ponto de conexao.
                            // Elbow calculado como ponto de inflexao L (vertical + horizontal).
                            var cabecaPosFinal = PtDeUv(e.uTag - dU, e.vTag - dV, ptOnPipe);
                            double cabecaU = e.uTag;
                            double cabecaV = e.vTag;

                            // Elbow em L: o trecho reto segue o eixo de maior afastamento
                            // entre a cabeca e a conexao.
                            double elbowU, elbowV;
                            double deltaU = e.uConn - cabecaU;
                            double deltaV = e.vConn - cabecaV;
                            if (Math.Abs(deltaU) >= Math.Abs(deltaV))
                            {
                                // Vertical na coluna da conexao, horizontal na linha V da cabeça.
                                elbowU = e.uConn;
                                elbowV = cabecaV;
                                if (Math.Abs(elbowV - e.vConn) < minElbow)
                                    elbowV = e.vConn + (cabecaV >= e.vConn ? minElbow : -minElbow);
                            }
                            else
                            {
                                // Horizontal na linha da conexao, vertical na coluna U da cabeça.
                                elbowU = cabecaU;
                                elbowV = e.vConn;
                                if (Math.Abs(elbowU - e.uConn) < minElbow)
                                    elbowU = e.uConn + (cabecaU >= e.uConn ? minElbow : -minElbow);
                            }
                            var refElbow = new Reference(e.el);
                            var elbowPt = PtDeUv(elbowU, elbowV, ptOnPipe);

                            var ptConexao = e.connPt;
                            tag.SetLeaderEnd(refElbow, ptConexao);
                            tag.SetLeaderElbow(refElbow, elbowPt);
                            tag.TagHeadPosition = cabecaPosFinal;

                            ok++;
                        }
                        catch { err++; }
                    }

                    tx.Commit();
                }
                catch { tx.RollBack(); throw; }
            }

            return (ok, err);
        }

        // --- TIPOS AUXILIARES ---

        class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
        }

        class GrupoLayout
        {
            public List<FixtureEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }

        class FixtureEntry
        {
            public Element el;
            public XYZ centro;
            public XYZ connPt;
            public double cx, cy;
            public double uEl, vEl;
            public double uConn, vConn;
            public double raioU, raioV;
            public double meiaU, meiaV;
            public double uTag, vTag;
            public int conflitos;
        }
    }
}
