using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas;

public partial class Detalhamento : IExternalCommand
{
    /// Remove tubos que já têm tag atribuída na vista. Critério: o Pipe aparece
    /// como Id em algum IndependentTag.GetTaggedLocalElementIds() da vista.
    /// Re-rodar sem o filtro duplicaria as tags. Tubos sem tag continuam normalmente.
    List<TuboEntry> FiltrarJaTagueados(List<TuboEntry> tubos)
    {
        var idPipe = new HashSet<long>(tubos.Select(t => ElementIdCompat.ValorId(t.el.Id)));
        var ja     = new HashSet<long>();
        var tags   = new FilteredElementCollector(_doc, _view.Id)
            .OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>();
        foreach (var tg in tags)
        {
            try
            {
                foreach (var tid in tg.GetTaggedLocalElementIds())
                {
                    if (idPipe.Contains(ElementIdCompat.ValorId(tid)))
                        ja.Add(ElementIdCompat.ValorId(tid));
                }
            }
            catch { /* tag sem elementos resolvíveis: ignora */ }
        }
        return tubos.Where(t => !ja.Contains(ElementIdCompat.ValorId(t.el.Id))).ToList();
    }

    /// Escolhe o parâmetro do Pipe onde a nomenclatura da coluna é escrita, nesta ordem:
    ///   1. SharedParameter resolvido do parser (Nome + GUID), texto e gravável.
    ///      SKIP se o nome contém palavra EXCLUÍDA.
    ///   2. Parâmetro texto gravável de nome "Coluna" (sem diferenciar maiúsculas).
    ///   3. Comentários da instância (ALL_MODEL_INSTANCE_COMMENTS).
    ///   4. Primeiro parâmetro texto gravável cujo nome não contém palavra EXCLUÍDA.
    /// Retorna NULL se nada acima achou — caller conta como sem parâmetro.
    Parameter EscolherParametroNomenclatura(Element pipe)
    {
        // 1. SharedParameter do parser (Nome+GUID resolvidos).
        // Defensiva: GUID pode não estar no Pipe (ex: user removeu o binding).
        foreach (var (guid, nome) in _paramsSharedDaTag)
        {
            try
            {
                if (_NomeContemExcluido((nome ?? "").ToLowerInvariant())) continue;
                var p = pipe.get_Parameter(guid);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    return p;
            }
            catch { }
        }

        // 2. Nome exato "Coluna"
        foreach (Parameter p in pipe.Parameters)
        {
            try
            {
                if (p.StorageType != StorageType.String) continue;
                if (p.IsReadOnly) continue;
                if (p.Definition == null) continue;

                // Unlike steps 1 and 4, this match does not consult the excluded-word list.
                if (string.Equals(p.Definition.Name ?? "", "Coluna", StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            catch { }
        }

        // 3. Comentários da instância
        try
        {
            var pComent = pipe.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (pComent != null && !pComent.IsReadOnly && pComent.StorageType == StorageType.String)
                return pComent;
        }
        catch { }

        // 4. Primeiro parâmetro texto gravável não excluído
        foreach (Parameter p in pipe.Parameters)
        {
            try
            {
                if (p.StorageType != StorageType.String) continue;
                if (p.IsReadOnly) continue;
                if (p.Definition == null) continue;

                if (_NomeContemExcluido((p.Definition.Name ?? "").ToLowerInvariant())) continue;
                return p;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Expects an already lower-cased name. Entries of PARAM_NOME_EXCLUIR are matched as
    /// case-sensitive substrings.
    /// </summary>
    static bool _NomeContemExcluido(string nomeLower)
    {
        foreach (var exc in PARAM_NOME_EXCLUIR)
        {
            if (nomeLower.Contains(exc)) return true;
        }
        return false;
    }

    /// Garante que cada SharedParameter lido do parser se aplica à categoria
    /// OST_PipeCurves. Parâmetros já presentes no projeto só ganham a categoria
    /// Pipe no binding existente (instância ou tipo) — NÃO sobrescreve o
    /// AllowVaryBetweenGroups do parâmetro. Parâmetros ausentes são criados num
    /// arquivo de SharedParameters temporário e ligados ao Pipe por instância.
    void GarantirBindingsNoPipe()
    {
        if (_paramsSharedDaTag.Count == 0) return;

        var app = _doc.Application;
        var b   = _doc.ParameterBindings;

        // 1. Mapa atual de bindings keyed pelo GUID do SharedParameterElement
        var bindsAtuais = new Dictionary<Guid, (Definition Def, Binding Bnd)>();
        try
        {
            var iter = b.ForwardIterator();
            while (iter.MoveNext())
            {
                // Only shared parameters are collected, keyed by GUID. If the iteration throws,
                // nothing is changed.
                if (iter.Key is InternalDefinition idef && _doc.GetElement(idef.Id) is SharedParameterElement spe)
                {
                    bindsAtuais[spe.GuidValue] = (idef, iter.Current as Binding);
                }
            }
        }
        catch { return; }

        // 2. Categoria Pipe
        var catPipe = _doc.Settings.Categories[BuiltInCategory.OST_PipeCurves];
        if (catPipe == null) return;
        long catPipeId = ElementIdCompat.ValorId(catPipe.Id);

        // 3. Particionar params em "ja bound" e "falta criar".
        //    - JA BOUND: param existe no projeto, so adiciona catPipe se ainda nao
        //      ta. Preserva AllowVaryBetweenGroups original.
        //    - FALTA CRIAR: param nao esta no projeto; e criado automaticamente.
        var jaBound = new List<(Guid Guid, string Nome)>();
        var faltaCriar = new List<(Guid Guid, string Nome)>();
        foreach (var tup in _paramsSharedDaTag)
        {
            if (bindsAtuais.ContainsKey(tup.id)) jaBound.Add(tup);
            else faltaCriar.Add(tup);
        }

        // 4. Abrir SharedParameterFile temp uma vez so se tiver algo pra criar.
        //    Reusado pra todos os faltaCriar.
        string spfPath = null, tempPath = null;
        DefinitionGroup grpArtemis = null;
        if (faltaCriar.Count > 0)
        {
            try
            {
                spfPath  = app.SharedParametersFilename;
                // A fresh empty file with a unique name becomes the session's shared parameter
                // file, so new definitions are created without touching the user's file. The
                // original path is restored and the temp file deleted after the transaction.
                tempPath = Path.Combine(Path.GetTempPath(), "artemis_sp_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(tempPath, "");
                app.SharedParametersFilename = tempPath;
                grpArtemis = app.OpenSharedParameterFile()?.Groups.Create("Artemis");
            }
            catch
            {
                grpArtemis = null;  // sem grupo = skip criacao mas continua bindar jaBound
            }
        }

        int ajustados = 0, criados = 0, falhas = 0;
        using (var t = new Transaction(_doc, "ArtemisX — Ajustar parametros do Pipe"))
        {
            t.Start();
            // Failures of single parameters are counted in falhas and do not abort. The
            // transaction rolls back only if something outside those per-item catches throws.
            try
            {
                // 5a. JA BOUND: re-bind sem mexer no VARY_BY_GROUP do ExternalDefinition
                foreach (var (guid, _) in jaBound)
                {
                    try
                    {
                        // The replacement binding keeps the existing kind (instance or type) and
                        // every category already bound, adding Pipe only when it is missing.
                        var (def, bnd) = bindsAtuais[guid];
                        CategorySet cats = null;
                        bool typeBinding = false;
                        if (bnd is InstanceBinding ib) { cats = ib.Categories; }
                        else if (bnd is TypeBinding tb) { cats = tb.Categories; typeBinding = true; }
                        if (cats == null) continue;

                        bool yaTemPipe = false;
                        foreach (Category cc in cats) { if (ElementIdCompat.ValorId(cc.Id) == catPipeId) { yaTemPipe = true; break; } }
                        if (yaTemPipe) continue;

                        var novaSet = app.Create.NewCategorySet();
                        foreach (Category cc in cats) novaSet.Insert(cc);
                        novaSet.Insert(catPipe);

                        Binding novoBind;
                        if (!typeBinding) novoBind = app.Create.NewInstanceBinding(novaSet);
                        else              novoBind = app.Create.NewTypeBinding(novaSet);

                        if (b.ReInsert(def, novoBind)) ajustados++;
                    }
                    catch { falhas++; }
                }

                // 5b. FALTA CRIAR: SharedParameter nao esta no projeto. Cria no
                //     arquivo temp + NewInstanceBinding pra Pipe.
                if (grpArtemis != null)
                {
                    foreach (var (guid, nome) in faltaCriar)
                    {
                        try
                        {
                            // A blank name cannot define a parameter, so it is skipped without
                            // counting as a failure.
                            if (string.IsNullOrWhiteSpace(nome)) continue;
                            var creationOpts = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text);
                            // The definition takes the GUID from _paramsSharedDaTag, so
                            // get_Parameter(guid) in EscolherParametroNomenclatura finds the
                            // parameter once it is bound.
                            creationOpts.GUID    = guid;
                            creationOpts.Visible = true;
                            var extDef = grpArtemis.Definitions.Create(creationOpts) as ExternalDefinition;
                            if (extDef == null) { falhas++; continue; }

                            var setPipe = app.Create.NewCategorySet();
                            setPipe.Insert(catPipe);
                            var novoBind = app.Create.NewInstanceBinding(setPipe);
                            if (b.Insert(extDef, novoBind)) criados++;
                            else falhas++;
                        }
                        catch { falhas++; }
                    }
                }

                t.Commit();
            }
            catch
            {
                try { t.RollBack(); } catch { }
            }
        }

        // 6. Cleanup: restaura SharedParametersFilename + apaga temp.
        try
        {
            if (spfPath != null) app.SharedParametersFilename = spfPath;
            if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch { }

        // log debug
        try {
            string dbg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "debug_detalhar.txt");
            File.AppendAllText(dbg, $"GarantirBindingsNoPipe: ajustados={ajustados} criados={criados} falhas={falhas}\n");
        } catch { }
    }

    /// Escreve "{Prefixo}{NN:00}" em cada tubo.
    ///
    /// Com "Modo organizacao == familia":
    ///   Chave de busca = familiaTubo; segunda tentativa = sistema.
    ///
    /// Com outro modo:
    ///   Chave de busca = sistema; segunda tentativa = familiaTubo.
    ///
    /// Em ambos os modos, se nada achou: nomenclatura de mesma disciplina
    /// (`_DisciplinaPorTexto`), depois PREFIXO_POR_DISCIPLINA, depois "C".
    /// Dentro de cada prefixo, a numeração segue cy e depois cx.
    void NumerarColunas(List<TuboEntry> tubos)
    {
        if (tubos == null || tubos.Count == 0) return;

        // Any value other than "familia" (in any case) selects system mode.
        bool modoFamilia = string.Equals(_modoOrganizacao, "familia", StringComparison.OrdinalIgnoreCase);

        var sistemas = new Dictionary<string, List<TuboEntry>>(StringComparer.Ordinal);
        foreach (var t in tubos)
        {
            // Chave de busca: familiaTubo no modo familia; sistema nos demais.
            string chaveBusca  = modoFamilia ? (t.familiaTubo ?? "") : (t.sistema ?? "");
            string chaveLookup = modoFamilia ? (t.sistema     ?? "") : (t.familiaTubo ?? "");
            string prefixo = null;
            if (!string.IsNullOrEmpty(chaveBusca))
                _nomenclaturaPorItem.TryGetValue(chaveBusca, out prefixo);
            if (string.IsNullOrWhiteSpace(prefixo) && !string.IsNullOrEmpty(chaveLookup))
                _nomenclaturaPorItem.TryGetValue(chaveLookup, out prefixo);
            // Fallback 1: disciplina-aware. Quando o lookup direto falha, usa a
            // primeira nomenclatura cuja chave resolve para a mesma disciplina.
            if (string.IsNullOrWhiteSpace(prefixo))
            {
                var disc = _DisciplinaPorTexto(t.sistema + " " + t.familiaTubo + " " + t.classif);
                if (!string.IsNullOrEmpty(disc))
                {
                    foreach (var kv in _nomenclaturaPorItem)
                    {
                        // When several keys share the discipline, the first match in the
                        // dictionary's enumeration order wins.
                        if (_DisciplinaPorTexto(kv.Key) == disc) { prefixo = kv.Value; break; }
                    }
                }
            }
            // Fallback 2: PREFIXO_POR_DISCIPLINA
            if (string.IsNullOrWhiteSpace(prefixo))
                if (!string.IsNullOrEmpty(t.disciplina) &&
                    PREFIXO_POR_DISCIPLINA.TryGetValue(t.disciplina, out var pDisc))
                    prefixo = pDisc;
            if (string.IsNullOrWhiteSpace(prefixo)) prefixo = "C";
            // Pipes are grouped by their final prefix, so pipes from different systems or families
            // that resolve to the same prefix share one numbering sequence.
            if (!sistemas.TryGetValue(prefixo, out var lst))
                sistemas[prefixo] = lst = new List<TuboEntry>();
            lst.Add(t);
        }

        // debug_detalhar.txt — diagnóstico de NumerarColunas: dicts carregados +
        // grupos formados. Permite ver pelo log por que um tubo não numerou.
        var dbgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "debug_detalhar.txt");
        Action<string> dbg = s => { try { File.AppendAllText(dbgPath, s); } catch { } };
        dbg($"NumerarColunas INICIO: _nomenclaturaPorItem.Count={_nomenclaturaPorItem.Count}  modoFamilia={modoFamilia}\n");
        foreach (var kv in _nomenclaturaPorItem)
            dbg($"  nomenclatura['{kv.Key}'] = '{kv.Value}'\n");
        dbg($"  grupos formados: {string.Join(", ", sistemas.Select(g => $"{g.Key}({g.Value.Count})"))}\n");

        using var tr = new Transaction(_doc, "ArtemisX — Renumerar Colunas");
        tr.Start();
        try
        {
            int grav = 0, skip = 0;
            string paramUsado = null;
            foreach (var grupo in sistemas)
            {
                var lista = grupo.Value;
                lista.Sort((a, b) =>
                {
                    int c = a.cy.CompareTo(b.cy);
                    return c != 0 ? c : a.cx.CompareTo(b.cx);
                });

                int contador = 1;
                foreach (var item in lista)
                {
                    // Two-digit padding: prefix AF with counter 3 gives AF03. From 100 on the tag
                    // simply grows, e.g. C100.
                    string tag = grupo.Key + contador.ToString("00");
                    try
                    {
                        var p = EscolherParametroNomenclatura(item.el);
                        if (p != null)
                        {
                            // Only the first parameter name used is logged, though each pipe picks
                            // its own.
                            if (paramUsado == null) paramUsado = p.Definition?.Name;
                            p.Set(tag);
                            grav++;
                        }
                        else skip++;
                    }
                    catch { skip++; }
                    // The counter advances even when a pipe is skipped. A pipe with no writable
                    // parameter therefore leaves a gap, e.g. AF01, AF03.
                    contador++;
                }
            }
            tr.Commit();
            dbg($"NumerarColunas: param='{paramUsado ?? "<nao encontrado>"}'  gravados={grav}  semParam={skip}\n");
        }
        catch
        {
            // Any failure outside the per-item try undoes every write made so far and is rethrown.
            tr.RollBack();
            throw;
        }
    }

    /// Extrai tamanho da tag (largura × altura em mm) do BB da família carregada
    /// (via EditFamily) e deriva as medidas de layout em pés.
    /// Se a medição falha, mantém os valores atuais de _tagLargMm/_tagAlturaMm.
    void CarregarDimensoesFamilia()
    {
        // Medição via BB da família do `_tipoUnico`, com fallback no primeiro
        // símbolo do cache.
        var sym = _tipoUnico
               ?? (_cacheSyms.Count > 0
                   ? _cacheSyms.Values.First()
                   : null);
        var fam = sym?.Family;
        // EditFamily inside GetBbFamilia fails while a transaction is open on _doc, and its catch
        // turns that into null. Measuring therefore only works when this runs outside a
        // transaction.
        var dims = fam != null ? GetBbFamilia(fam) : null;
        if (dims != null)
        {
            _tagLargMm = dims.Value.xMax - dims.Value.xMin;
            _tagAlturaMm = dims.Value.yMax - dims.Value.yMin;
        }

        // Valores em MM × _escala → pés.
        _tagLarg   = M2Ft(_tagLargMm * _escala);
        _tagAltura = M2Ft(_tagAlturaMm * _escala);
        _meiaU     = _tagLarg / 2;
        _meiaV     = _tagAltura / 2;
        _offset    = MmP(OFFSET_LATERAL_MM);   // 10mm
        _vStep     = MmP(V_STEP_MM);           // 12mm — pitch v dentro da faixa
        _passo     = MmP(3);                   // 3mm
        _margem    = MmP(0.5);                 // 0.5mm
        // _espaco is the gap left between tags within the v pitch. It goes negative when the
        // scaled tag is taller than _vStep.
        _espaco    = _vStep - _tagAltura;
    }

    /// Converte IndependentTag em ObstaculoRect.
    /// Centro na head da tag + meia-largura/meia-altura medidas em
    /// MedirHeadInstancia; OBB quando há rotação, AABB caso contrário.
    ObstaculoRect? MapearTagComoObstaculo(IndependentTag tg, (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
    {
        if (tg == null) return null;
        var head = tg.TagHeadPosition;
        var (cU, cV) = UvDePt(head);

        // Categoria da tag — define de onde vem o ângulo.
        long tagCatId = 0;
        try
        {
            var catId = tg.Category?.Id;
            tagCatId = catId != null ? ElementIdCompat.ValorId(catId) : 0;
        }
        catch { }

        // Categorias -2008047 e -2008003: ângulo inferido da linha do elemento
        // taggeado.
        // Categorias -2005010, -2008060, -2008056 e -2005009: horizontais.
        // Demais: RotationAngle da própria tag.
        double rotAng;
        if (tagCatId == -2008047L || tagCatId == -2008003L)
        {
            rotAng = InferirAnguloDoElementoTaggeado(tg);
        }
        else if (tagCatId == -2005010L || tagCatId == -2008060L
              || tagCatId == -2008056L || tagCatId == -2005009L)
        {
            rotAng = 0;
        }
        else
        {
            try { rotAng = tg.RotationAngle; } catch { rotAng = 0; }
        }

        // baseW and baseH are half-sizes; the rectangles below span the centre plus or minus
        // these.
        var (baseW, baseH) = MedirHeadInstancia(tg, rotAng);
        double uw = baseW, vh = baseH;

        if (cropFiltro != null)
        {
            // Expande o obstáculo pelo bbox rotacionado (worst case) antes
            // de testar overlap com o crop — fora do crop, descarta.
            var (cMin, cVmin, cMax, cVmax) = cropFiltro.Value;
            var cosA2 = Math.Abs(Math.Cos(rotAng));
            var sinA2 = Math.Abs(Math.Sin(rotAng));
            // Half-extents of the rotated box projected onto the axes. With uw 2 and vh 1 at 90°,
            // ex is 1 and ey is 2; at 45° both are about 2.12.
            var ex = uw * cosA2 + vh * sinA2;
            var ey = uw * sinA2 + vh * cosA2;
            // Strict comparisons: a tag that only touches the crop edge is dropped.
            if (cU + ex <= cMin || cU - ex >= cMax || cV + ey <= cVmin || cV - ey >= cVmax)
                return null;
        }

        if (Math.Abs(rotAng) > 1e-6)
            return ObstaculoRect.FromOBB(cU, cV, uw, vh, rotAng, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag);
        return ObstaculoRect.FromAABB(cU - uw, cV - vh, cU + uw, cV + vh, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag);
    }

    /// Infere o ângulo de leitura da tag a partir da LINHA dos elementos
    /// taggeados: o primeiro elemento com LocationCurve reta e comprimento
    /// não-nulo define o ângulo. Retorna em radianos no intervalo [-90°, 90°] —
    /// normaliza pra eixo (180° = mesmo ângulo). Sem taggeado resolvível,
    /// 0 (tag horizontal por padrão).
    double InferirAnguloDoElementoTaggeado(IndependentTag tg)
    {
        try
        {
            var ids = tg.GetTaggedLocalElementIds();
            foreach (var id in ids)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;
                // Only straight location curves count; arcs and point-based elements are passed
                // over.
                if (el.Location is LocationCurve lc && lc.Curve is Line ln)
                {
                    var p0 = ln.GetEndPoint(0);
                    var p1 = ln.GetEndPoint(1);
                    var (u0, v0) = UvDePt(p0);
                    var (u1, v1) = UvDePt(p1);
                    double du = u1 - u0, dv = v1 - v0;
                    if (du * du + dv * dv > 1e-9)
                    {
                        // Folding by π makes opposite directions equal: 135° becomes -45°, and
                        // -100° becomes 80°.
                        var ang = Math.Atan2(dv, du);
                        while (ang > Math.PI / 2) ang -= Math.PI;
                        while (ang < -Math.PI / 2) ang += Math.PI;
                        return ang;
                    }
                }
            }
        }
        catch { }
        return 0;
    }

    /// Mede a head da tag.
    /// Retorna (uw, vh) — metade-largura/metade-altura do retângulo.
    (double uw, double vh) MedirHeadInstancia(IndependentTag tg, double rotAng)
    {
        // Fallback fixo — usado quando não há texto na tag.
        var fallback = (
            uw: MmP(PASSO_ANEL_MM),
            vh: MmP(4)
        );

        bool temLeader = false;
        try { temLeader = tg.HasLeader; } catch { }

        // Tag SEM leader e sem rotação: o bbox da vista é a medida usada.
        bool noRotation = Math.Abs(rotAng) < 1e-6;
        // The view bounding box is used only with no leader and no rotation. A leader would be
        // inside that box, and the axis-aligned box of a rotated head is larger than the head.
        if (!temLeader && noRotation)
        {
            try
            {
                var uvBb = BbParaUv(tg.get_BoundingBox(_view));
                if (uvBb.HasValue)
                {
                    // Descarta bbox com meia-medida <= 0.5mm.
                    var (uMin, vMin, uMax, vMax) = uvBb.Value;
                    double halfUBb = (uMax - uMin) * 0.5;
                    double halfVBb = (vMax - vMin) * 0.5;
                    if (halfUBb > MmP(0.5) && halfVBb > MmP(0.5))
                    {
                        return (halfUBb, halfVBb);
                    }
                }
            }
            catch { }
        }

        // Estimativa pelo texto da tag.
        string txt = "";
        try { txt = tg.TagText ?? ""; } catch { }
        if (string.IsNullOrEmpty(txt)) return fallback;

        var linhas = txt.Split('\n');
        // maxL starts at 1, so a text made only of empty lines still gets one character width.
        int maxL = 1;
        foreach (var l in linhas) if (l.Length > maxL) maxL = l.Length;
        int nL = linhas.Length;

        // Tamanho aproximado do texto: char_w ≈ 1.6mm, line_h ≈ 2.8mm, mais padding.
        double palAproxMm = maxL * 1.6 + 3;  // mm
        double pavAproxMm = nL * 2.8 + 1;    // mm
        return (MmP(palAproxMm * 0.5), MmP(pavAproxMm * 0.5));
    }

    /// BB do conteúdo da família, em mm. Filtro: ignora elementos com largura
    /// ou altura > LIMITE_FAM_MM.
    (double xMin, double yMin, double xMax, double yMax)? GetBbFamilia(Family fam)
    {
        Document? famDoc = null;
        try
        {
            famDoc = _doc.EditFamily(fam);
            double xMin =  double.MaxValue, yMin =  double.MaxValue;
            double xMax =  double.MinValue, yMax =  double.MinValue;

            foreach (var el in new FilteredElementCollector(famDoc)
                .WhereElementIsNotElementType().ToElements())
            {
                try {
                    var bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Filtro de tamanho: ignora elementos > LIMITE
                    if (Ft2Mm(bb.Max.X - bb.Min.X) > LIMITE_FAM_MM) continue;
                    if (Ft2Mm(bb.Max.Y - bb.Min.Y) > LIMITE_FAM_MM) continue;
                    xMin = Math.Min(xMin, Ft2Mm(bb.Min.X));
                    yMin = Math.Min(yMin, Ft2Mm(bb.Min.Y));
                    xMax = Math.Max(xMax, Ft2Mm(bb.Max.X));
                    yMax = Math.Max(yMax, Ft2Mm(bb.Max.Y));
                } catch { }
            }

            // A value still at the sentinel means no element qualified.
            if (xMin == double.MaxValue) return null;
            return (xMin, yMin, xMax, yMax);
        }
        catch { return null; }
        finally
        {
            // The family document is closed without saving on every path, including failures.
            try { famDoc?.Close(false); } catch { }
        }
    }

    void MapearObstaculos()
    {
        _obstaculos.Clear();

        Artemis.BackEnd.Detalhamento.FiltroPlantaBaixaLocal.ResetarCache();

        // CropBox da view ativa em UV: obstáculos fora da área visível são
        // descartados. Sem cropBox ativo → null (sem filtro).
        var cropFiltro = CalcularCropFiltroUv();
        _viewUv = cropFiltro;

        DebugLogIniciar();
        DebugLogVarrerCategoriasRelevantes();

        // The order of these calls is the order in which obstacles land in _obstaculos.
        MapearObstaculos_Tubos(cropFiltro);
        MapearObstaculos_PecasConexoes(cropFiltro);
        MapearObstaculos_PecasHidro(cropFiltro);
        MapearObstaculos_TagsColunas(cropFiltro);
        MapearObstaculos_TagsTubos(cropFiltro);
        MapearObstaculos_TagsPecasHidro(cropFiltro);
        MapearObstaculos_AnotacoesTextos(cropFiltro);
        MapearObstaculos_Cotas(cropFiltro);
        MapearObstaculos_SimbolosAnotacao(cropFiltro);
        MapearObstaculos_Cortes(cropFiltro);
        MapearObstaculos_Elevacoes(cropFiltro);
        MapearObstaculos_IdentificadoresPlanta(cropFiltro);
    }

    /// Bbox da view em UV via CropBox. Null se cropBox inativo.
    /// Aplica os offsets de crop de anotação (Top/Bottom/Left/Right
    /// AnnotationCropOffset) do ViewCropRegionShapeManager.
    (double,double,double,double)? CalcularCropFiltroUv()
    {
        if (!_view.CropBoxActive) return null;
        try {
            var bb = _view.CropBox;
            var (uMin, vMin, uMax, vMax) = UvBoundsOfBb(bb, bb.Transform);
            // Annotation offsets via GetCropRegionShapeManager
            try {
                var mgr = _view.GetCropRegionShapeManager();
                if (mgr != null) {
                    double padU  = mgr.TopAnnotationCropOffset;
                    double padV  = mgr.BottomAnnotationCropOffset;
                    double padL  = mgr.LeftAnnotationCropOffset;
                    double padR  = mgr.RightAnnotationCropOffset;
                    // Annotation offsets widen the box outward: top raises vMax, bottom lowers
                    // vMin, left lowers uMin, right raises uMax. If the manager cannot be read,
                    // the plain crop box is used.
                    uMin -= padL; vMin -= padV; uMax += padR; vMax += padU;
                }
            } catch { /* fallback: sem padding de crop */ }
            return (uMin, vMin, uMax, vMax);
        } catch { return null; }
    }

    /// Elemento não oculto na vista E (sem crop ou) sobrepondo o crop.
    bool ElementoVisivelNaVista(Element el,
        double uMin, double vMin, double uMax, double vMax,
        (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
    {
        try
        {
            // If IsHidden throws, the element is treated as not hidden.
            if (el.IsHidden(_view)) return false;
        }
        catch { }
        if (cropFiltro == null) return true;
        var c = cropFiltro.Value;
        // Strict overlap: a box that only touches the crop edge does not count as visible.
        return uMin < c.uMax && uMax > c.uMin && vMin < c.vMax && vMax > c.vMin;
    }

    /// Adiciona o AABB como obstáculo se o elemento estiver visível na vista.
    void AdicionarAabbSeVisivel(Element el,
        (double uMin, double vMin, double uMax, double vMax) r,
        (double uMin, double vMin, double uMax, double vMax)? cropFiltro,
        TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
    {
        if (!ElementoVisivelNaVista(el,
            r.uMin, r.vMin, r.uMax, r.vMax, cropFiltro)) return;
        _obstaculos.Add(ObstaculoRect.FromAABB(
            r.uMin, r.vMin, r.uMax, r.vMax, ElementIdCompat.ValorId(el.Id), tipo));
    }

    bool ObbDentroDoCrop(ObstaculoRect o, (double uMin,double vMin,double uMax,double vMax)? cropFiltro)
    {
        if (cropFiltro == null) return true;
        var cosA = Math.Abs(o.cosA);
        var sinA = Math.Abs(o.sinA);
        // Bbox rotacionado → AABB worst case pra teste de overlap
        var ex = o.hU * cosA + o.hV * sinA;
        var ey = o.hU * sinA + o.hV * cosA;
        var (cMin, cVmin, cMax, cVmax) = cropFiltro.Value;
        return o.cU + ex > cMin && o.cU - ex < cMax
            && o.cV + ey > cVmin && o.cV - ey < cVmax;
    }

    /// Tubos visíveis da vista como obstáculo: OBB quando extraível, senão AABB
    /// do bbox da vista.
    void MapearObstaculos_Tubos((double uMin, double vMin, double uMax, double vMax)? cropFiltro)
    {
        try
        {
            foreach (var el in new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType().ToElements())
            {
                try
                {
                    try
                    {
                        if (el.IsHidden(_view)) continue;
                    }
                    catch { }

                    var obb = ExtrairObbTubo(el);
                    if (obb.HasValue)
                    {
                        // The OBB path tests only the crop, since hidden pipes were skipped above.
                        // The AABB path goes through AdicionarAabbSeVisivel, which checks both.
                        if (ObbDentroDoCrop(obb.Value, cropFiltro))
                            _obstaculos.Add(obb.Value);
                        continue;
                    }

                    var uvBb = BbParaUv(el.get_BoundingBox(_view));
                    if (uvBb.HasValue)
                        AdicionarAabbSeVisivel(el, uvBb.Value, cropFiltro, TipoObstaculo.ElementoFisico);
                }
                catch { }
            }
        }
        catch { }
    }
}
