/*
 * Collects the vertical pipes of the current view that should get a column tag, and returns one
 * TuboEntry per pipe carrying its direction, reason and view UV data. The method first keeps only
 * the pipes that TuboEhVertical accepts. Then, for candidates whose XY lies inside a Plan Region,
 * it creates short probe pipes inside a transaction that is rolled back, and records whether each
 * probe is seen by a view-filtered collector. Each remaining candidate passes visibility and crop
 * checks, and in plan views a Z-band check decided by the probe or by geometry. Finally it picks
 * SOBE or DESCE from the up and down traversal results and the discipline, and logs a per-origin
 * summary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Coleta os tubos verticais desta vista que devem receber tag de coluna.
        /// Em vistas com Plan Regions, cada candidato cujo XY cai dentro de uma PR eh sondado:
        /// cria tubos-sonda curtos na base e no topo (transacao desfeita em seguida) e verifica
        /// via FilteredElementCollector se eles aparecem na vista.
        /// Em planta, decide o tagueamento comparando as pontas do tubo com a faixa Z efetiva.
        /// </summary>
        private List<TuboEntry> ColetarTubosVerticais()
        {
            // Log seguro: nunca propaga exception.
            string dbgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "debug_detalhar.txt");
            // Appends to AppData\Artemis\debug_detalhar.txt and swallows every exception, so a
            // missing Artemis folder or a locked file silently drops the line instead of aborting
            // the collection.
            Action<string> dbg = s => { try { System.IO.File.AppendAllText(dbgPath, s); } catch { } };

            // --- Diagnostico do pre-filtro: loga o motivo de cada tubo descartado.
            var todosTubos = new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .Cast<Element>()
                .ToList();
            dbg($"=== ColetarTubosVerticais: {todosTubos.Count} tubos totais na vista\n");

            // Pipes accepted by TuboEhVertical; every later stage (probe, tagging loop) iterates
            // only over this list.
            var candidatosApos = new List<Element>();
            int descartadosPreFiltro = 0;
            // Se TuboEhVertical retorna false, loga a razao dz/max(dx,dy) pra auditoria futura.
            foreach (var tub in todosTubos)
            {
                // The vertical test itself is delegated; the else branch only recomputes a likely
                // reason for the log and does not change the result.
                if (TuboEhVertical(tub))
                {
                    candidatosApos.Add(tub);
                }
                else
                {
                    descartadosPreFiltro++;
                    try
                    {
                        // Pipes without a LocationCurve are counted as discarded but produce no
                        // log line.
                        var curveP = (tub.Location as LocationCurve)?.Curve;
                        if (curveP != null)
                        {
                            var pA = curveP.GetEndPoint(0);
                            var pB = curveP.GetEndPoint(1);
                            double dz = Math.Abs(pB.Z - pA.Z);
                            double dx = Math.Abs(pB.X - pA.X);
                            double dy = Math.Abs(pB.Y - pA.Y);
                            double dzM = UnitUtils.ConvertFromInternalUnits(dz, UnitTypeId.Meters);
                            // dz and dx/dy are in internal units, so the ratio is unit-free: dz=3,
                            // dx=2 gives 3 <= 4, "inclinado demais"; dz=0.5 m of a pure vertical
                            // gives "curto"; anything else is logged as "outro".
                            string razao = dz <= Math.Max(dx, dy) * 2
                                ? "inclinado demais"
                                : (dzM < 1.0 ? "curto" : "outro");
                            dbg($"  SKIP pre-filtro tubo {tub.Id.ValorId()}  dz={dzM:F2}m " +
                                $"dx={UnitUtils.ConvertFromInternalUnits(dx, UnitTypeId.Meters):F2}m " +
                                $"dy={UnitUtils.ConvertFromInternalUnits(dy, UnitTypeId.Meters):F2}m " +
                                $"razao={razao}\n");
                        }
                    }
                    catch { }
                }
            }
            dbg($"  {candidatosApos.Count} passaram pre-filtro, {descartadosPreFiltro} descartados\n");

            // Garante ActiveView == _view antes de qualquer Pipe.Create, para que as sondas
            // sejam avaliadas na vista certa.
            try
            {
                // The active view is switched, and the document regenerated, before any
                // Pipe.Create, so the probes are evaluated in the view being detailed; this runs
                // even when no probe will be made later.
                if (_uidoc != null && _view != null)
                {
                    var curActiveId = _uidoc.ActiveView?.Id;
                    if (!Equals(curActiveId, _view.Id))
                    {
                        // A failed activation is only logged, and probing continues against
                        // whatever view is active.
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(
                            $"  SondaInvisivel: ActiveView != _view — forcando ativacao");
                        _uidoc.ActiveView = _view;
                        _doc.Regenerate();
                    }
                }
            }
            catch (Exception exA)
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    $"  SondaInvisivel: falha ao garantir ActiveView: {exA.Message}");
            }

            // SONDA INVISIVEL: para cada tubo vertical candidato, cria 2 tubos-sonda curtos com o
            // MESMO System+Type+Level, um na base e outro no topo. Faz Regenerate, consulta o FEC
            // da vista e desfaz a transacao. Resultado por tubo: visivel na base, visivel no topo
            // (null se a criacao falhou) e a mensagem de erro, se houver.
            var sondaResults = new Dictionary<long, Tuple<bool?, bool?, string>>();
            // Times only the probe stage (filter, creation, rollback); it is stopped after the if
            // block, so a skipped probe reports near-zero time.
            var cSonda = Stopwatch.StartNew();

            // Pré-filtro: só sondar tubos cuja coordenada XY cai dentro de pelo menos
            // uma Plan Region.
            var candidatosNaPR = new List<Element>();
            // Without Plan Regions candidatosNaPR stays empty, which skips probing entirely.
            if (_planRegions != null && _planRegions.Count > 0)
            {
                foreach (var tub in candidatosApos)
                {
                    try
                    {
                        var curveSonda = (tub.Location as LocationCurve)?.Curve;
                        if (curveSonda == null) continue;
                        // Only the first endpoint is tested; for a pipe that passed the vertical
                        // filter both ends share nearly the same XY.
                        var pNome = curveSonda.GetEndPoint(0);
                        bool dentro = false;
                        // One containing region is enough; the loop breaks at the first match.
                        foreach (var pr in _planRegions)
                            if (pr.Boundary != null && PontoDentroDePlanRegion(pr.Boundary, pNome))
                            { dentro = true; break; }
                        if (dentro) candidatosNaPR.Add(tub);
                    }
                    catch { /* ignora tubo sem curve */ }
                }
            }

            // Vista sem Plan Regions, ou sem candidatos dentro delas: pula a sonda e usa a regra global.
            if (candidatosNaPR.Count == 0)
            {
                // The two skip reasons are logged apart so a view with regions but no candidates
                // inside them can be told from a view with no regions.
                string razao = _planRegions == null || _planRegions.Count == 0
                    ? "vista sem Plan Regions (regra global eh suficiente)"
                    : "nenhum candidato com XY dentro de PR";
                dbg($"  SondaInvisivel: SKIP — {razao}\n");
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log($"  SondaInvisivel: SKIP — {razao}"); } catch { }
            }

            if (candidatosNaPR.Count > 0)
            {
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log($"  SondaInvisivel: rodando em {candidatosNaPR.Count} de {candidatosApos.Count} candidatos (so XY-em-PR)");
            }
            catch { }

            try
            {
                // Everything created inside this transaction is discarded by the RollBack below;
                // if an exception escapes before it, disposing the started transaction rolls it
                // back as well, so no probe remains in the model.
                using (var tran = new Transaction(_doc, "ArtemisX — Sonda Invisivel (Debug)"))
                {
                    var opts = tran.GetFailureHandlingOptions();
                    // Non-modal failure handling keeps Revit from stopping on a dialog when a
                    // probe creation raises a warning; clearing after rollback discards the
                    // probes' failure messages with them.
                    opts.SetForcedModalHandling(false);
                    opts.SetClearAfterRollback(true);
                    tran.SetFailureHandlingOptions(opts);
                    tran.Start();

                    // Keyed by the candidate pipe's ValorId, with the ids of its base and top
                    // probes.
                    var probePairs = new Dictionary<long, Tuple<ElementId, ElementId>>();
                    int erroCriacao = 0;
                    foreach (var tub in candidatosNaPR)
                    {
                        try
                        {
                            var curve = (tub.Location as LocationCurve)?.Curve;
                            if (curve == null) { continue; }
                            var pRaw0 = curve.GetEndPoint(0);
                            var pRaw1 = curve.GetEndPoint(1);
                            // Base and top are chosen by Z, not by curve direction, so a pipe
                            // drawn top-down is probed the same way.
                            var pBase = pRaw0.Z <= pRaw1.Z ? pRaw0 : pRaw1;
                            var pTopo = pRaw0.Z <= pRaw1.Z ? pRaw1 : pRaw0;

                            Pipe pTub = tub as Pipe;
                            if (pTub == null) { continue; }
                            // sysId holds the pipe's own type and sysMatId the type of its
                            // MEPSystem; they are passed to Pipe.Create as the pipe type and the
                            // system type respectively.
                            ElementId sysId = pTub.GetTypeId();
                            ElementId sysMatId = ElementId.InvalidElementId;
                            try { sysMatId = ((MEPCurve)pTub).MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId; } catch { }
                            ElementId levelId = ElementId.InvalidElementId;
                            try
                            {
                                // Level fallback order: the pipe's ReferenceLevel, then the view's
                                // GenLevel, then (for ViewPlan) GenLevel again if the first
                                // attempt threw.
                                levelId = ((MEPCurve)pTub).ReferenceLevel?.Id
                                          ?? _view.GenLevel?.Id
                                          ?? ElementId.InvalidElementId;
                            }
                            catch { }
                            if (levelId == ElementId.InvalidElementId)
                            {
                                var vp = _view as ViewPlan;
                                if (vp != null) { levelId = vp.GenLevel?.Id ?? ElementId.InvalidElementId; }
                            }
                            // A candidate missing any of the three ids is counted as an error but
                            // gets no sondaResults entry, so the tagging loop falls back to the
                            // geometric rule for it.
                            if (sysMatId == ElementId.InvalidElementId || sysId == ElementId.InvalidElementId || levelId == ElementId.InvalidElementId)
                            {
                                erroCriacao++;
                                continue;
                            }

                            // The probes reuse the pipe's own endpoints: A runs from the base up
                            // by off, B from the top down by off, so each samples the visibility
                            // right at one end of the pipe.
                            double off = M2Ft(OFFSET_LATERAL_MM);
                            var p1 = new XYZ(pBase.X, pBase.Y, pBase.Z + off);
                            var p2 = new XYZ(pTopo.X, pTopo.Y, pTopo.Z - off);

                            Pipe pA = Pipe.Create(_doc, sysMatId, sysId, levelId, pBase, p1);
                            Pipe pB = Pipe.Create(_doc, sysMatId, sysId, levelId, p2, pTopo);
                            probePairs[tub.Id.ValorId()] = Tuple.Create(pA.Id, pB.Id);
                        }
                        catch (Exception exProbe)
                        {
                            // A creation exception is stored with both visibilities null and the
                            // message, which the tagging loop logs as sonda_erro and treats as no
                            // probe result.
                            sondaResults[tub.Id.ValorId()] = Tuple.Create<bool?, bool?, string>(null, null, $"create: {exProbe.Message}");
                            erroCriacao++;
                        }
                    }

                    // Regenerate is needed before querying so the new probes exist in the view's
                    // element set.
                    _doc.Regenerate();

                    // ----- Identifica quais probes sao visiveis (via FEC) -----
                    var allProbeIds = new HashSet<long>();
                    foreach (var pr in probePairs.Values)
                    { allProbeIds.Add(pr.Item1.ValorId()); allProbeIds.Add(pr.Item2.ValorId()); }
                    var probesEncontradas = new HashSet<long>();
                    if (allProbeIds.Count > 0)
                    {
                        // A collector bound to the view id only returns elements visible in it, so
                        // presence in this result is taken as visibility of the probe.
                        foreach (var el in new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PipeCurves))
                        {
                            if (allProbeIds.Contains(el.Id.ValorId())) probesEncontradas.Add(el.Id.ValorId());
                        }
                    }

                    foreach (var kvSonda in probePairs)
                    {
                        bool vA = probesEncontradas.Contains(kvSonda.Value.Item1.ValorId());
                        bool vB = probesEncontradas.Contains(kvSonda.Value.Item2.ValorId());
                        // Each successfully paired pipe gets two booleans and a null message; a
                        // null message is what marks a usable probe result later.
                        sondaResults[kvSonda.Key] = Tuple.Create<bool?, bool?, string>(vA, vB, null);
                    }
                    dbg($"  SondaInvisivel: {probePairs.Count} pares criados, {erroCriacao} erros na criacao, {probesEncontradas.Count} visiveis (via FEC)\n");

                    // Rolling back is what makes the probe invisible to the user: the model is
                    // left exactly as before the stage.
                    tran.RollBack();
                }
            }
            catch (Exception exSondaGeral)
            {
                // A general failure leaves sondaResults with whatever was stored before it, and
                // the remaining pipes use the geometric rule.
                dbg($"  SondaInvisivel falhou geral: {exSondaGeral.Message}\n");
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log($"  SondaInvisivel: EXCECAO — {exSondaGeral.Message}"); } catch { }
            }
            } // fim if (candidatosNaPR.Count > 0)

            cSonda.Stop();
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    $"  SondaInvisivel: terminou em {cSonda.ElapsedMilliseconds}ms ({candidatosNaPR.Count} candidatos sondados)");
            }
            catch { }

            // Ids already turned into a TuboEntry; a repeated id in candidatosApos is ignored
            // after the first.
            var pipesPareadas = new HashSet<long>();
            var colunas = new List<TuboEntry>();

            foreach (Element pf in candidatosApos)
            {
                if (pipesPareadas.Contains(pf.Id.ValorId())) continue;

                // (A) Tubo oculto na vista.
                try
                {
                    // Steps A to D each skip the pipe with a log line; exceptions from the A and B
                    // queries are ignored and the pipe continues to the next check.
                    if (pf.IsHidden(_view))
                    {
                        dbg($"  SKIP tubo {pf.Id.ValorId()} — IsHidden(view)\n");
                        continue;
                    }
                }
                catch { }

                // (B) Categoria oculta na vista.
                try
                {
                    if (pf.Category != null && _view.GetCategoryHidden(pf.Category.Id))
                    {
                        dbg($"  SKIP tubo {pf.Id.ValorId()} — categoria oculta na vista\n");
                        continue;
                    }
                }
                catch { /* Category pode ser null em casos extremos */ }

                // (C) Sem bounding box visivel em UV da vista.
                var bbSn = BbVisivelEmUv(pf);
                // BbVisivelEmUv returns null when the pipe has no box in the view's UV, which is
                // treated as nothing to tag.
                if (bbSn == null)
                {
                    dbg($"  SKIP tubo {pf.Id.ValorId()} — sem geometria visivel na vista\n");
                    continue;
                }

                // (D) Bb 100% fora do crop da vista.
                if (_viewUv.HasValue)
                {
                    var uvSn = _viewUv.Value;
                    // _viewUv is read as (uMin, vMin, uMax, vMax); the pipe is skipped only when
                    // its box lies wholly on one side, so with crop u in [0,10] a pipe at u
                    // [12,13] is dropped while one at [9,13] is kept. Touching the edge exactly
                    // also counts as outside.
                    var (sU0, sV0, sU1, sV1) = bbSn.Value;
                    if (sU1 <= uvSn.Item1 || sU0 >= uvSn.Item3 ||
                        sV1 <= uvSn.Item2 || sV0 >= uvSn.Item4)
                    {
                        dbg($"  SKIP tubo {pf.Id.ValorId()} — BB fora do crop da vista\n");
                        continue;
                    }
                }

                // Only Item1, the ResultadoPercurso in each direction, is used; these two results
                // drive the direction choice below.
                var ateTopo = PercorrerDirecao(pf, "cima").Item1;
                var ateBase = PercorrerDirecao(pf, "baixo").Item1;
                var (cls, sis) = ExtrairParams(pf);
                var disc = IdentificarDisciplina(cls, sis);
                bool tagear = true;

                // The Z-band filter applies only to plan views; in other views every pipe that
                // passed A to D is tagged.
                if (_ehPlanta)
                {
                    // FILTRO 3D EM PLANTA — cada tubo eh avaliado contra a faixa Z efetiva
                    // obtida para a sua base (PR que a contem em XY, ou a faixa global).
                    const double TOL_Z = 1e-4;
                    var curvaPipePf = (pf.Location as LocationCurve)?.Curve;
                        if (curvaPipePf != null)
                        {
                            var ptRaw1 = curvaPipePf.GetEndPoint(0);
                            var ptRaw2 = curvaPipePf.GetEndPoint(1);
                            // Orienta pelas coordenadas Z: a ponta mais alta eh o topo.
                            var ptTopo = ptRaw1.Z >= ptRaw2.Z ? ptRaw1 : ptRaw2;
                            // With equal Z the two picks still differ: topo takes the first
                            // endpoint and base the second.
                            var ptBase = ptRaw1.Z <  ptRaw2.Z  ? ptRaw1 : ptRaw2;
                            // The band comes from the Plan Region containing the base in XY, or
                            // the global band with origin id -1; the top's origin is computed only
                            // to flag a DIVERGENCIA-PR in the log.
                            var (zTopFaixa, zBotFaixa, origemBaseId) = FaixaZEfetivaEmComOrigem(ptBase);
                            long origemTopoId = FaixaZEfetivaEmComOrigem(ptTopo).Item3;
                            var origemUsada = origemBaseId;
                            // Counts every evaluated pipe by its base origin before the decision,
                            // so the summary reports evaluated pipes, not tagged ones. The
                            // dictionary is a field and is not cleared here.
                            if (!_colunasPorOrigem.ContainsKey(origemUsada)) _colunasPorOrigem[origemUsada] = 0;
                            _colunasPorOrigem[origemUsada]++;

                            // O tubo atravessa o plano de topo / o plano de fundo da faixa?
                            bool tocaTopo = ptBase.Z <= zTopFaixa + TOL_Z && ptTopo.Z >= zTopFaixa - TOL_Z;
                            bool tocaFundo = ptBase.Z <= zBotFaixa + TOL_Z && ptTopo.Z >= zBotFaixa - TOL_Z;

                            // BoundingBoxXYZ como cross-check (somente log).
                            string diagBb = "(bb_n/a)";
                            bool clipTopoBbox = false;
                            bool clipFundoBbox = false;
                            try
                            {
                                // Compares the model bounding box with the view-clipped one; a
                                // lower max or higher min in the view means the view cuts that
                                // end. This only feeds the log and the DIVERGE-BBOX flag.
                                var bbReal = pf.get_BoundingBox(null);
                                var bbView = pf.get_BoundingBox(_view);
                                if (bbReal != null && bbView != null)
                                {
                                    clipTopoBbox = bbView.Max.Z < bbReal.Max.Z - TOL_Z;
                                    clipFundoBbox = bbView.Min.Z > bbReal.Min.Z + TOL_Z;
                                    diagBb = $"bbReal=[{Ft2Mm(bbReal.Min.Z):F1},{Ft2Mm(bbReal.Max.Z):F1}] bbView=[{Ft2Mm(bbView.Min.Z):F1},{Ft2Mm(bbView.Max.Z):F1}] clipTopo={clipTopoBbox} clipFundo={clipFundoBbox}";
                                }
                                else
                                {
                                    diagBb = $"(bbReal={(bbReal == null ? "null" : "ok")} bbView={(bbView == null ? "null" : "ok")})";
                                }
                            }
                            catch (Exception exBb) { diagBb = $"(bbox erro: {exBb.Message})"; }

                            // Labels each end against the band with the same tolerance: above zTop
                            // is ACIMA, below zBot is ABAIXO, otherwise DENTRO.
                            string statusBase = ptBase.Z > zTopFaixa + TOL_Z ? "ACIMA" : (ptBase.Z < zBotFaixa - TOL_Z ? "ABAIXO" : "DENTRO");
                            string statusTopo = ptTopo.Z > zTopFaixa + TOL_Z ? "ACIMA" : (ptTopo.Z < zBotFaixa - TOL_Z ? "ABAIXO" : "DENTRO");
                            string origemBase = origemBaseId >= 0 ? $"PR={origemBaseId}" : "GLOBAL";
                            string origemTopo = origemTopoId >= 0 ? $"PR={origemTopoId}" : "GLOBAL";
                            string divergenciaOrigem = origemBaseId != origemTopoId ? "  [DIVERGENCIA-PR]" : "";

                            // Divergencia entre bbox e a regra geometrica → log que merece investigacao
                            string divergenciaBbox = tocaTopo == clipTopoBbox && tocaFundo == clipFundoBbox ? "" : "  [DIVERGE-BBOX]";

                            // Resultado da sonda para este tubo, se houver.
                            string diagSonda = "(sonda_n/a)";
                            bool? visivelBase = null;
                            bool? visivelTopo = null;
                            // Pipes that were not probed, or whose creation failed, keep both
                            // visibilities null and fall to the geometric rule.
                            if (sondaResults != null && sondaResults.TryGetValue(pf.Id.ValorId(), out var resSonda))
                            {
                                if (resSonda.Item3 != null)
                                {
                                    diagSonda = $"sonda_erro={resSonda.Item3}";
                                }
                                else
                                {
                                    visivelBase = resSonda.Item1;
                                    visivelTopo = resSonda.Item2;
                                    diagSonda = $"sondaA(base)={(visivelBase?.ToString() ?? "?")} sondaB(topo)={(visivelTopo?.ToString() ?? "?")}";
                                }
                            }

                            // Decisao de tagueamento: a sonda decide quando as duas pontas foram
                            // sondadas (uma visivel e a outra nao → TAG); senao vale a regra
                            // geometrica (pelo menos um plano da faixa atravessado → TAG).
                            string decSonda = "?";
                            if (visivelBase.HasValue && visivelTopo.HasValue)
                            {
                                // Both ends visible or both hidden means the pipe does not cross a
                                // cut in this view, so SKIP; exactly one visible end means it
                                // crosses one, so TAG.
                                decSonda = visivelBase.Value == visivelTopo.Value ? "SKIP" : "TAG";
                            }
                            bool regraTag = tocaTopo || tocaFundo;

                            // Divergência entre decisão de sonda e regra geométrica.
                            string divSonda = "";
                            if (decSonda != "?" && (decSonda == "TAG") != regraTag)
                            {
                                divSonda = $"  [DIVERGE-SONDA]";
                            }
                            // The probe wins whenever it gave a result; DIVERGE-SONDA only marks
                            // in the log that the geometric rule would have decided otherwise.
                            bool decideTag = decSonda != "?" ? (decSonda == "TAG") : regraTag;
                            string fonteDecisao = decSonda != "?" ? "sonda" : "regra-fallback";
                            string regraAtual = $"{tocaTopo}/{tocaFundo}";

                            if (!decideTag)
                            {
                                dbg($"  SKIP coluna {pf.Id.ValorId()} [DECISAO={fonteDecisao}]{divergenciaBbox}{divSonda}\n" +
                                    $"      epBase: Z={Ft2Mm(ptBase.Z):F1}mm  {statusBase}  origem={origemBase}\n" +
                                    $"      epTopo: Z={Ft2Mm(ptTopo.Z):F1}mm  {statusTopo}  origem={origemTopo}{divergenciaOrigem}\n" +
                                    $"      Faixa aplicada: zTop={Ft2Mm(zTopFaixa):F1}mm zBot={Ft2Mm(zBotFaixa):F1}mm\n" +
                                    $"      bbox: {diagBb}\n" +
                                    $"      sonda: {diagSonda}  →  decisao_sonda={decSonda}\n" +
                                    $"      regra-atual: tocaTopo={regraAtual} tocaFundo={regraAtual}\n");
                                // A pipe rejected here leaves the loop before the direction is
                                // chosen and never reaches pipesPareadas.
                                continue;
                            }
                            else
                            {
                                dbg($"  TAG coluna {pf.Id.ValorId()} [DECISAO={fonteDecisao}] — tocaTopo={tocaTopo} tocaFundo={tocaFundo}{divergenciaBbox}{divSonda}\n" +
                                    $"      epBase: Z={Ft2Mm(ptBase.Z):F1}mm  {statusBase}  origem={origemBase}\n" +
                                    $"      epTopo: Z={Ft2Mm(ptTopo.Z):F1}mm  {statusTopo}  origem={origemTopo}{divergenciaOrigem}\n" +
                                    $"      Faixa aplicada: zTop={Ft2Mm(zTopFaixa):F1}mm zBot={Ft2Mm(zBotFaixa):F1}mm\n" +
                                    $"      bbox: {diagBb}\n" +
                                    $"      sonda: {diagSonda}  →  decisao_sonda={decSonda}\n");
                            }
                        }
                }

                // Disciplinas cujo sentido padrao eh descer.
                bool disciplinaDesce = disc == DISCIPLINA_PADRAO || disc == "Pluvial" || disc == "Ventilacao";
                var temContinuaCima = ateTopo == ResultadoPercurso.Continua;
                var temContinuaBaixo = ateBase == ResultadoPercurso.Continua;
                // Indefinido counts as "could still continue", which blocks the Fixture and
                // Termina branches for the opposite end.
                var canAddCima = temContinuaCima || ateTopo == ResultadoPercurso.Indefinido;
                var canAddBaixo = temContinuaBaixo || ateBase == ResultadoPercurso.Indefinido;

                string sentido;
                string motivo;
                // Branch order matters: continuation beats Gaveta, Gaveta beats Fixture, Fixture
                // beats Termina. Example: top Fixture and base Termina gives DESCE "vem de fixture
                // acima"; top Fixture and base Indefinido falls through every branch to the
                // discipline default.
                if (temContinuaCima && temContinuaBaixo)
                {
                    // Tubo atravessa a vista inteira: usa direcao padrao por disciplina.
                    sentido = disciplinaDesce ? "DESCE" : "SOBE";
                    motivo = "atravessa a vista (PASSA)";
                }
                else if (temContinuaCima)
                {
                    sentido = "SOBE";
                    motivo = "sobe e sai da vista";
                }
                else if (temContinuaBaixo)
                {
                    sentido = "DESCE";
                    motivo = "desce e sai da vista";
                }
                else if (ateTopo == ResultadoPercurso.Gaveta)
                {
                    sentido = "SOBE";
                    motivo = "sobe p/ gaveta";
                }
                else if (ateBase == ResultadoPercurso.Gaveta)
                {
                    sentido = "DESCE";
                    motivo = "desce p/ gaveta";
                }
                else if (ateTopo == ResultadoPercurso.Fixture && !canAddBaixo && ateBase != ResultadoPercurso.Fixture)
                {
                    sentido = "DESCE";
                    motivo = "vem de fixture acima";
                }
                else if (ateBase == ResultadoPercurso.Fixture && !canAddCima && ateTopo != ResultadoPercurso.Fixture)
                {
                    sentido = "SOBE";
                    motivo = "vai p/ fixture abaixo";
                }
                else if (ateTopo == ResultadoPercurso.Termina && !canAddBaixo && ateBase != ResultadoPercurso.Fixture)
                {
                    sentido = "SOBE";
                    motivo = "sobe e termina";
                }
                else if (ateBase == ResultadoPercurso.Termina && !canAddCima && ateTopo != ResultadoPercurso.Fixture)
                {
                    sentido = "DESCE";
                    motivo = "desce e termina";
                }
                else
                {
                    sentido = disciplinaDesce ? "DESCE" : "SOBE";
                    motivo = "default por disciplina";
                }

                Action<string> dbgN = dbg.Invoke;
                dbgN($"  tubo {pf.Id.ValorId()}  sist='{sis}'  disc='{disc}'  cima={ateTopo}  baixo={ateBase}  tagear={tagear}  sentido={sentido}  motivo='{motivo}'\n");

                if (!tagear)
                {
                    continue;
                }

                // A pipe without a curve cannot be placed and is dropped silently, after its
                // direction line was already logged.
                var curvePf = (pf.Location as LocationCurve)?.Curve;
                if (curvePf == null)
                {
                    continue;
                }
                var p1 = curvePf.GetEndPoint(0);
                var p2 = curvePf.GetEndPoint(1);
                // The tag's XY is the midpoint of the pipe's ends; its Z comes from ZVisivel on
                // the ordered base and top, not from the midpoint.
                double cx = (p1.X + p2.X) / 2;
                double cy = (p1.Y + p2.Y) / 2;

                // Topo = ponta mais alta, base = ponta mais baixa.
                var ptTopoTag = p1.Z >= p2.Z ? p1 : p2;
                var ptBaseTag = p1.Z < p2.Z ? p1 : p2;
                double tagZ = ZVisivel(ptBaseTag, ptTopoTag);

                // Uv do ponto de inserção (XY midpoint + tagZ).
                var uvCenter = UvDePt(new XYZ(cx, cy, tagZ));
                double uCenter = uvCenter.Item1;
                double vTag = uvCenter.Item2;

                // Range vertical de UV do tubo INTEIRO (não do midpoint).
                double vTop = UvDePt(ptTopoTag).Item2;
                double vBot = UvDePt(ptBaseTag).Item2;
                if (vBot > vTop) { var t = vBot; vBot = vTop; vTop = t; }

                // Marked only here, once the entry is actually built.
                pipesPareadas.Add(pf.Id.ValorId());
                colunas.Add(new TuboEntry
                {
                    el = pf,
                    cx = cx, cy = cy,
                    ptTopo = ptTopoTag, ptBase = ptBaseTag,
                    zTag = tagZ,
                    sentido = sentido,
                    classif = cls,
                    sistema = sis,
                    familiaTubo = PipeTypeName(pf),
                    disciplina = disc,
                    uPipe = uCenter,
                    vPipe = vTag,
                    vTop  = vTop,
                    vBot  = vBot,
                    raioFt = M2Ft(GetRaioMm(pf)),
                    motivo = motivo
                });
            }

            // ----------------- Sumario do filtro global plan-region -----------------
            if (_ehPlanta && _colunasPorOrigem.Count > 0)
            {
                // The summary lists every Plan Region, 0 when it got no pipe, then the global
                // origin -1 with the plan Z limits, or infinities when they are unset.
                Action<string> dbgF = dbg.Invoke;
                dbgF($"\n=== Sumario filtro de coluna — distribuicao por origem ===\n");
                int totalSomado = 0;
                // totalSomado adds every origin, including ids not in _planRegions, so it can
                // exceed the sum of the listed lines.
                foreach (var kv in _colunasPorOrigem) totalSomado += kv.Value;
                dbgF($"  Total colunas avaliadas no filtro: {totalSomado}\n");
                foreach (var pr in _planRegions)
                {
                    _colunasPorOrigem.TryGetValue(pr.Id, out int n);
                    dbgF($"  PR Id={pr.Id}: {n} coluna(s)  | faixa=[{Ft2Mm(pr.ZBot):F1}, {Ft2Mm(pr.ZTop):F1}]mm\n");
                }
                {
                    _colunasPorOrigem.TryGetValue(-1L, out int ng);
                    dbgF($"  GLOBAL: {ng} coluna(s)       | faixa=[{Ft2Mm(_planZMin ?? double.NegativeInfinity):F1}, {Ft2Mm(_planZMax ?? double.PositiveInfinity):F1}]mm\n");
                    dbgF($"  Tubos que passaram p/ tagueamento: {colunas.Count}\n\n");
                }
            }

            // The list is in candidatosApos order, which follows the view collector's order.
            return colunas;
        }
    }
}
