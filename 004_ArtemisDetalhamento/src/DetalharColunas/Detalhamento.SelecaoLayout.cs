/*
 * Picks and adjusts tag positions for pipes, using each pipe's TuboEntry (pipe centre uPipe/vPipe,
 * tag centre uTag/vTag) and a shared tagsPosicionadas list of (u, v, entry) tuples. ScorePosicoes
 * adds up penalties for one group's candidate positions. SelecionarLayout reads the scores already
 * stored on each group's options, applies the winner and keeps tagsPosicionadas in step through an
 * ElementId index. DeOverlapGlobal, DeslocamentoCascata and ResolverSobreposicaoFinal then move
 * single tags: apart within a column, closer to a pipe that is too far away, and away from
 * leftover overlaps. Every move writes both the TuboEntry and its tuple, so later checks see
 * current positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;


#nullable disable
#pragma warning disable 618

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // =====================================================================
        //  ET.07 — SCORE POR POSIÇÃO
        // =====================================================================

        int ScorePosicoes(List<(double u, double v)> posicoes,
            HashSet<long> idsGrupo,
            List<(double u, double v, TuboEntry tb)> tagsPosicionadas,
            List<TuboEntry> grupo = null)
        {
            // The group's own tags are left out, so a candidate projection is not penalised for
            // colliding with the positions it is about to replace.
            List<(double u, double v, TuboEntry tb)> tagsOutros = tagsPosicionadas
                .Where(x => !idsGrupo.Contains(x.tb.el.Id.ValorId())).ToList();
            int score = 0;

            // Positions are matched to pipes by index: posicoes[i] is the tag for grupo[i], when
            // grupo is given.
            for (int i = 0; i < posicoes.Count; i++)
            {
                var (u, v) = posicoes[i];

                // 1. Conflitos com tubos fisicos ao redor do PROPRIO tubo (todos)
                score += ContarConflitos(u, v, idsGrupo) * 3;

                // 2. Tags ja posicionadas (outros tubos). Nao compete com o grupo
                //    desta projecao porque sao filtradas por idsGrupo em tagsOutros.
                foreach (var (tu, tv, _) in tagsOutros)
                {
                    // Two tag boxes of half size _meiaU × _meiaV overlap when their centres are
                    // closer than twice the half size on both axes. Example with _meiaU = 1,
                    // _meiaV = 0.5 and _espaco = 0.4: du = 1.8, dv = 0.6 adds 3; du = 2.2, dv =
                    // 1.2 adds 1 because it falls only within the extra spacing band.
                    if (Math.Abs(u - tu) < 2 * _meiaU && Math.Abs(v - tv) < 2 * _meiaV)
                        score += 3;
                    else if (Math.Abs(u - tu) < 2 * _meiaU + _espaco
                          && Math.Abs(v - tv) < 2 * _meiaV + _espaco)
                        score += 1;
                }

                // 3. Distancia do tubo (penalidade calibrada por TABELA_DISTANCIA)
                if (_ehPlanta && grupo != null && i < grupo.Count)
                {
                    // Only plan views with a group get the distance and out-of-view penalties.
                    TuboEntry tb = grupo[i];
                    double dU = u - tb.uPipe;
                    double dV = v - tb.vPipe;
                    // Each TABELA_DISTANCIA band whose limMm is exceeded adds its own peso, so the
                    // penalties stack. A distance above two limits pays both weights.
                    double dist = Ft2Mm(Math.Sqrt(dU * dU + dV * dV)) / _escala;
                    foreach (var faixa in TABELA_DISTANCIA)
                        if (dist > faixa.limMm)
                            score += faixa.peso;

                    // 4. Tag fora da vista
                    if (ForaDaVista(u, v))
                        score += PESO_FORA_VISTA;
                }
            }

            // 5. Overlap entre tags da propria projecao
            for (int i = 0; i < posicoes.Count; i++)
                for (int j = i + 1; j < posicoes.Count; j++)
                    if (Math.Abs(posicoes[i].u - posicoes[j].u) < 2 * _meiaU
                     && Math.Abs(posicoes[i].v - posicoes[j].v) < 2 * _meiaV)
                        score += 5;

            // Non-plan views replace the distance table with drift penalties measured in whole
            // slots.
            if (!_ehPlanta && grupo != null)
            {
                // Penalidade de afastamento em V: para cada tag do grupo, conta
                // quantos slots (_vStep) inteiros ela esta afastada do tubo
                // correspondente. Peso 5 por slot.
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    // Example: with _vStep = 0.3 and a drift of 0.75, floor(2.5) = 2 slots, which
                    // adds 10.
                    double drift = Math.Abs(posicoes[i].v - grupo[i].vPipe);
                    score += 5 * (int)Math.Floor(drift / _vStep);
                }

                // Penalidade de afastamento em U: análoga ao bloco V acima.
                //
                // Para cada tag i:
                //   gap_h = |tag[i].u - tubo[i].u|  (distância tag-tubo em H)
                //           - (raioFt + _offset + _meiaU)  (margem radial)
                //   slots = floor(gap_h / _tagLarg)
                // Peso 2 por slot.
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    // gap_h is the horizontal tag-to-pipe distance. The margin is the closest a
                    // tag can sit beside the pipe, so only the distance beyond it counts.
                    double gap_h = Math.Abs(posicoes[i].u - grupo[i].uPipe);
                    double margem = grupo[i].raioFt + _offset + _meiaU;
                    // Max(0, …) keeps tags that sit inside the margin from producing negative
                    // slots.
                    double diffH_livre = Math.Max(0, gap_h - margem);
                    // Example: gap_h = 3, raioFt = 0.5, _offset = 0.2, _meiaU = 0.8 gives margem =
                    // 1.5 and a free gap of 1.5. With _tagLarg = 0.6 that is floor(2.5) = 2 slots,
                    // adding 4.
                    int slots_tag = (int)Math.Floor(diffH_livre / _tagLarg);
                    score += 2 * slots_tag;
                }
            }

            // Lower is better. Zero means no penalty was found.
            return score;
        }


        // =====================================================================
        //  LAYOUT — SELEÇÃO
        // =====================================================================

        void SelecionarLayout(List<GrupoLayout> gruposAvaliados,
            List<(double u, double v, TuboEntry tb)> tagsPosicionadas)
        {
            // Indice rapido ElementId -> posicao em tagsPosicionadas
            Dictionary<long, int> idToIdx = new Dictionary<long, int>();
            // If an ElementId appears twice, the later index wins, and only that tuple is updated
            // afterwards.
            for (int i = 0; i < tagsPosicionadas.Count; i++)
                idToIdx[tagsPosicionadas[i].tb.el.Id.ValorId()] = i;

            int idxGrupo = 0;
            foreach (var sg in gruposAvaliados)
            {
                // idxGrupo counts from 1 and is used only in the log text.
                idxGrupo++;

                // Encontra a opcao Individual nesse grupo (pode nao existir)
                OpcaoLayout individual = null;
                // The Individual option is found by its exact name. When several share that name,
                // the first one is taken.
                foreach (var op in sg.opcoes) if (op.nome == "Individual") { individual = op; break; }

                // Métrica de batch — total de grupos e combinações avaliados.
                try
                {
                    // Metric and log failures are swallowed so they can never stop the selection.
                    BatchMetrics.IncrementarGrupos(1);
                    BatchMetrics.IncrementarCombinacoes(sg.opcoes.Count);
                }
                catch { }


                // LOG DO BATCH — listar opções do grupo
                try
                {
                    var sbG = new System.Text.StringBuilder();
                    sbG.Append("  [SEL] Grupo ").Append(idxGrupo).Append(" (").Append(sg.grupo.Count).Append(" tubos) ehPlanta=").Append(_ehPlanta).Append(" | candidatos: ");
                    bool fg = true;
                    foreach (var op in sg.opcoes)
                    {
                        if (!fg) sbG.Append(", ");
                        sbG.Append(op.nome).Append("=").Append(op.score);
                        fg = false;
                    }
                    BatchLog.Log(sbG.ToString());
                }
                catch { }

                // EARLY EXIT: grupo com ate 2 tubos cuja opcao Individual tem
                // score 0 mantem o Individual.
                if (sg.grupo.Count <= 2 && individual != null && individual.score == 0)
                {
                    // continue leaves this group's current uTag/vTag and tuples untouched.
                    try { BatchLog.Log("  [SEL] -> Individual (early-exit: grupo<=2 e individual.score==0)"); } catch { }
                    continue;
                }

                // ====================================================================
                // ESCOLHA FINAL: melhor (menor) score entre as opções do grupo, com
                // desempate por prioridade.
                // ====================================================================
                OpcaoLayout melhor = null;
                // Lower score wins. On equal scores, lower prioridade wins. When both are equal,
                // the option listed first is kept.
                foreach (var op in sg.opcoes)
                {
                    if (melhor == null) { melhor = op; continue; }
                    if (op.score < melhor.score) { melhor = op; continue; }
                    if (op.score == melhor.score && op.prioridade < melhor.prioridade) { melhor = op; continue; }
                }

                // melhor is null only when the group has no options. In that case, and when
                // Individual already wins, nothing is changed.
                if (melhor == null || melhor.nome == "Individual")
                {
                    try { BatchLog.Log("  [SEL] -> Individual (melhor candidato JÁ era Individual)"); } catch { }
                    continue;
                }

                // EARLY EXIT: se candidato alternativo nao tem ganho significativo
                // contra o Individual (score do melhor >= Individual.score - 1),
                // prefere Individual.
                if (individual != null && melhor.score >= individual.score - 1)
                {
                    // Example: with individual.score = 6, a best of 5 keeps Individual, because 5
                    // >= 5. A best of 4 or less is applied.
                    try { BatchLog.Log("  [SEL] -> Individual (melhor=" + melhor.nome + " score=" + melhor.score + " não bate individual.score=" + individual.score + " por margem suficiente)"); } catch { }
                    continue;
                }

                // Reached only when the best option beats Individual by at least 2, or when the
                // group has no Individual option.
                try { BatchLog.Log("  [SEL] -> APLICADO: " + melhor.nome + " (score=" + melhor.score + " vs individual=" + (individual != null ? individual.score.ToString() : "n/a") + ")"); } catch { }

                // APLICAR a melhor opção (escolhida acima)
                for (int i = 0; i < sg.grupo.Count; i++)
                {
                    // melhor.posicoes must hold at least one position per pipe, in the same order
                    // as sg.grupo. leaderVertical comes from the option as a whole.
                    sg.grupo[i].uTag = melhor.posicoes[i].u;
                    sg.grupo[i].vTag = melhor.posicoes[i].v;
                    sg.grupo[i].leaderVertical = melhor.leaderVertical;
                    // Atualizar tagsPosicionadas
                    int tidx;
                    // Entries that have no tuple in tagsPosicionadas are updated only on the
                    // TuboEntry.
                    if (idToIdx.TryGetValue(sg.grupo[i].el.Id.ValorId(), out tidx))
                        tagsPosicionadas[tidx] = (melhor.posicoes[i].u, melhor.posicoes[i].v, sg.grupo[i]);
                }
            }
        }

        /// <summary>
        /// Remove sobreposição entre tags da mesma coluna U, empurrando para baixo
        /// (com ClampUv) as tags que ficam a menos de um passo em V da anterior.
        /// </summary>
        void DeOverlapGlobal(List<TuboEntry> paraTagear, List<(double u, double v, TuboEntry tb)> tagsPosicionadas)
        {
            // Índice ElementId → posição no tagsPosicionadas (simetria com SelecionarLayout)
            Dictionary<long, int> idToIdx = new Dictionary<long, int>();
            // Same id-to-index lookup as in SelecionarLayout, so updated tuples are replaced in
            // place.
            for (int i = 0; i < tagsPosicionadas.Count; i++)
                idToIdx[tagsPosicionadas[i].tb.el.Id.ValorId()] = i;

            // Minimum vertical pitch between tags in one column: one tag height plus _margem.
            double step = 2 * _meiaV + _margem;

            // Agrupa por coluna U (tags na mesma coluna disputam o mesmo slot V).
            List<List<TuboEntry>> colunas = new List<List<TuboEntry>>();
            // Greedy clustering. A tag joins the first column whose first member lies within
            // 2·_meiaU in U, so the order of paraTagear decides the column anchors.
            foreach (var tb in paraTagear)
            {
                bool encaixado = false;
                foreach (var col in colunas)
                {
                    if (Math.Abs(tb.uTag - col[0].uTag) < 2 * _meiaU) { col.Add(tb); encaixado = true; break; }
                }
                if (!encaixado) colunas.Add(new List<TuboEntry> { tb });
            }

            foreach (var col in colunas)
            {
                // A single-tag column has nothing to collide with.
                if (col.Count < 2) continue;
                // Sorting by descending vTag puts the top tag first, and that tag never moves.
                col.Sort((a, b) => b.vTag.CompareTo(a.vTag));

                // Ordering top→bottom em V: tags descendo em V. Se Tags[i] e Tags[i-1]
                // estão muito juntas (gap < step), empurra Tags[i] pra baixo.
                for (int i = 1; i < col.Count; i++)
                {
                    // The gap is measured against the previous tag after its own adjustment, so
                    // pushes cascade. Example with step = 1 and vTag 5, 4.6, 4.4: the second tag
                    // goes to 4, then the third, now 0.4 below it, goes to 3 (before any change by
                    // ClampUv).
                    double gap = col[i - 1].vTag - col[i].vTag;
                    if (gap < step)
                    {
                        double alvoV = col[i - 1].vTag - step;
                        // Only the v component of ClampUv's result is used. uTag stays as it was.
                        var ajustado = ClampUv(col[i].uTag, alvoV);
                        double vFinal = ajustado.v;
                        col[i].vTag = vFinal;
                        // Atualiza tagsPosicionadas para sincronizar com métricas
                        int idx;
                        if (idToIdx.TryGetValue(col[i].el.Id.ValorId(), out idx))
                            tagsPosicionadas[idx] = (col[i].uTag, vFinal, col[i]);
                    }
                }
            }
        }

        // =====================================================================
        //  ET.08 — DESLOCAMENTO EM CASCATA (PLANTA)
        //  Resolve conflitos regra de distância onde alternativas DIRETAS
        //  (radiais) foram bloqueadas por outras tags. Cadeia máx: 2 movimentos.
        // =====================================================================

        void DeslocamentoCascata(List<TuboEntry> entries, List<(double u, double v, TuboEntry tb)> tagsPos)
        {
            // Diagnostico inicial (para comparar com o relatorio final)
            var ruinsInicial = IdentificarRuins(entries);
            // When no tag starts out too far from its pipe, no loop runs and no report is shown.
            if (ruinsInicial.Count == 0) return;

            // Passes are capped at twice the initial number of bad tags, so the loop ends even if
            // moves keep trading places.
            int maxIter = ruinsInicial.Count * 2;
            int iter = 0, trocasDir = 0, trocasBump = 0;
            var log = new List<string>();

            for (int passo = 0; passo < maxIter; passo++)
            {
                iter = passo + 1;
                // The list is recomputed every pass because earlier moves change distances. It
                // comes back worst first.
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool progresso = false;

                // Each pass moves at most one tag (see the break on movido), then rescans from the
                // worst remaining tag.
                foreach (var R in ruins)
                {
                    double distOriginal = DistMmFolha(R.uTag, R.vTag, R.uPipe, R.vPipe);

                    // Candidatos radiais mais proximos do tubo primeiro; so aceita
                    // os que melhoram a distancia, sem conflito e dentro da vista.
                    var candidatos = GerarCandidatosRadiais(R)
                        .OrderBy(c => DistMmFolha(c.u, c.v, R.uPipe, R.vPipe))
                        .ToList();

                    bool movido = false;
                    foreach (var c in candidatos)
                    {
                        double distNew = DistMmFolha(c.u, c.v, R.uPipe, R.vPipe);
                        // A candidate counts only if it shortens the sheet distance by more than
                        // 0.1 mm.
                        if (distNew >= distOriginal - 0.1) continue; // não é melhora

                        var ig = new HashSet<long> { R.el.Id.ValorId() };
                        // The ignore set holds R's element, so R's own pipe does not count as a
                        // conflict.
                        if (ContarConflitos(c.u, c.v, ig) > 0) continue;
                        if (ForaDaVista(c.u, c.v)) continue;

                        // A free candidate means R moves directly. Otherwise the overlapping tag
                        // found is the one to bump.
                        var bloqueador = IdentificarBloqueador(c.u, c.v, R, tagsPos);
                        if (bloqueador == null)
                        {
                            MoverTag(R, c.u, c.v, tagsPos);
                            log.Add($"iter{iter} DIRETO {NomeCurto(R),-22} {distOriginal,6:F1}mm -> {distNew,6:F1}mm");
                            trocasDir++;
                            movido = true;
                            break;
                        }

                        // BUMP: tenta empurrar bloqueador para outra radial dele
                        var tagsSim = tagsPos.Where(t => !(t.tb.el.Id.ValorId() == R.el.Id.ValorId())).ToList();
                        tagsSim.Add((c.u, c.v, R));

                        var cBloq = GerarCandidatosRadiais(bloqueador)
                            .OrderBy(p => DistMmFolha(p.u, p.v, bloqueador.uPipe, bloqueador.vPipe))
                            .ToList();

                        bool bumped = false;
                        foreach (var cb in cBloq)
                        {
                            // Both R and the blocker are ignored when counting conflicts for the
                            // blocker's new spot.
                            var igB = new HashSet<long> { R.el.Id.ValorId(), bloqueador.el.Id.ValorId() };
                            if (ContarConflitos(cb.u, cb.v, igB) > 0) continue;
                            if (ForaDaVista(cb.u, cb.v)) continue;
                            // O bump do bloqueador também valida conflito com as
                            // demais tags (não só R).
                            if (ConflitaComAlgumaTag(cb.u, cb.v, tagsSim, new HashSet<long> { bloqueador.el.Id.ValorId() })) continue;

                            // Both tags move only after the blocker's new spot passes every check.
                            // This keeps the two moves together: either both happen or neither
                            // does.
                            MoverTag(R, c.u, c.v, tagsPos);
                            MoverTag(bloqueador, cb.u, cb.v, tagsPos);
                            log.Add($"iter{iter} BUMP   {NomeCurto(R),-22} {distOriginal,6:F1}mm -> {distNew,6:F1}mm  (empurrou {NomeCurto(bloqueador)})");
                            trocasBump++;
                            bumped = true;
                            movido = true;
                            break;
                        }
                        // After a bump succeeds, the remaining candidates for R are skipped.
                        if (bumped) break;
                    }

                    if (movido) { progresso = true; break; }
                }

                // A pass without any move ends the process early, since later passes would see the
                // same state.
                if (!progresso) break;
            }

            // Relatorio de resultado
            if (_Mostrar(false))
                MostrarRelatorioBump(ruinsInicial, iter, maxIter, trocasDir, trocasBump, log, entries);
        }

        /// <summary>
        /// Etapa final: garante que não sobraram duas tags no mesmo (U,V),
        /// reposicionando as sobrepostas em candidatos radiais.
        /// </summary>
        void ResolverSobreposicaoFinal(List<TuboEntry> entries, List<(double u, double v, TuboEntry tb)> tagsPos)
        {
            // 1. Identifica tags sobrepostas (duas tags no mesmo U,V)
            var overlapping = new List<TuboEntry>();
            // Pairwise check. The break adds each overlapping tag once, and both tags of a
            // colliding pair end up in the list.
            foreach (var e1 in entries)
            {
                foreach (var e2 in entries)
                {
                    if (e1.el.Id.ValorId() == e2.el.Id.ValorId()) continue;
                    if (Math.Abs(e1.uTag - e2.uTag) < 2 * _meiaU &&
                        Math.Abs(e1.vTag - e2.vTag) < 2 * _meiaV)
                    {
                        overlapping.Add(e1);
                        break;
                    }
                }
            }

            // Without overlaps nothing moves and no report is shown.
            if (overlapping.Count == 0) return;

            // 2. Maior distancia primeiro
            overlapping.Sort((a, b) => DistMmFolha(b.uTag, b.vTag, b.uPipe, b.vPipe).CompareTo(DistMmFolha(a.uTag, a.vTag, a.uPipe, a.vPipe)));

            // After the sort, tags farthest from their pipe are relocated first, so they get first
            // pick of free spots.
            int movidos = 0;
            var logReloc = new List<string>();

            // 3. Para cada tag sobreposta, testa candidatos radiais + fallback
            foreach (var tb in overlapping)
            {
                var candidatos = GerarCandidatosRadiais(tb);

                // The current position is the fallback if no candidate is chosen.
                double bestU = tb.uTag, bestV = tb.vTag;
                int bestScore = int.MaxValue;
                bool achou = false;

                var ignT = new HashSet<long> { tb.el.Id.ValorId() };
                // Pipe conflicts cost 10 each. Distance bands stack as in ScorePosicoes. Colliding
                // with a tag costs 100000, so in the fallback pass a non-colliding candidate
                // almost always beats a colliding one.
                int ScoreCompleto(double cu, double cv, bool batTag, bool foraVista)
                {
                    int s = 0;
                    s += 10 * ContarConflitos(cu, cv, ignT);
                    double dist = DistMmFolha(cu, cv, tb.uPipe, tb.vPipe);
                    foreach (var (limMm, peso) in TABELA_DISTANCIA)
                        if (dist > limMm) s += peso;
                    if (batTag) s += 100000;
                    if (foraVista) s += PESO_FORA_VISTA;
                    return s;
                }

                // Prioridade 1: radial livre + fora de conflito + dentro da vista
                foreach (var (u, v) in candidatos)
                {
                    // First pass accepts only candidates that hit no other tag and lie inside the
                    // view. Pipe conflicts are only scored.
                    if (ConflitaComAlgumaTag(u, v, tagsPos, ignT)) continue;
                    if (ForaDaVista(u, v)) continue;
                    int s = ScoreCompleto(u, v, false, false);
                    if (s < bestScore) { bestScore = s; bestU = u; bestV = v; achou = true; }
                }
                // Prioridade 2: qualquer candidato (incl. bate tag)
                if (!achou)
                {
                    // Fallback pass scores every candidate, penalising tag collisions and
                    // out-of-view spots instead of skipping them.
                    foreach (var (u, v) in candidatos)
                    {
                        bool batTag = ConflitaComAlgumaTag(u, v, tagsPos, ignT);
                        bool foraVista = ForaDaVista(u, v);
                        int s = ScoreCompleto(u, v, batTag, foraVista);
                        if (s < bestScore) { bestScore = s; bestU = u; bestV = v; achou = true; }
                    }
                }

                if (achou)
                {
                    double distAntes = DistMmFolha(tb.uTag, tb.vTag, tb.uPipe, tb.vPipe);
                    double distDepois = DistMmFolha(bestU, bestV, tb.uPipe, tb.vPipe);
                    // MoverTag also updates tagsPos, so tags handled later see this tag's new
                    // position.
                    MoverTag(tb, bestU, bestV, tagsPos);
                    movidos++;
                    logReloc.Add($"{NomeCurto(tb),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={bestScore})");
                }
                else
                {
                    logReloc.Add($"{NomeCurto(tb),-22} NAO ACHOU POSICAO ALTERNATIVA");
                }
            }

            // Relatorio
            if (_Mostrar(false))
            {
                // The report is built only when _Mostrar(false) is true.
                var sbFinal = new System.Text.StringBuilder();
                sbFinal.AppendLine("ET.08b — GARANTIA FINAL (SEM SOBREPOSICAO ENTRE TAGS)");
                sbFinal.AppendLine(new string('=', 62));
                sbFinal.AppendLine();
                sbFinal.AppendLine($"Tags sobrepostas detectadas : {overlapping.Count}");
                sbFinal.AppendLine($"Tags reposicionadas         : {movidos}");
                sbFinal.AppendLine();
                if (logReloc.Count > 0)
                {
                    sbFinal.AppendLine("Log:");
                    foreach (var l in logReloc) sbFinal.AppendLine($"  {l}");
                }
                TaskDialog.Show("ArtemisX - Relatorio ET.08b", sbFinal.ToString());
            }
        }

        // =====================================================================
        //  HELPERS DO BUMP (ET.08)
        // =====================================================================

        List<TuboEntry> IdentificarRuins(List<TuboEntry> entries)
        {
            // Keeps tags whose sheet distance exceeds DIST_RUIM_MM, worst first.
            return entries
                .Where(e => DistMmFolha(e.uTag, e.vTag, e.uPipe, e.vPipe) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uPipe, e.vPipe))
                .ToList();
        }

        /// <summary>
        /// 4 candidatos radiais (D/C/E/B) + anel dinâmico até 6 passos.
        /// </summary>
        List<(double u, double v)> GerarCandidatosRadiais(TuboEntry e)
        {
            // Returns 52 candidates: 4 radial spots, then 6 rings of 8 points at increasing
            // radius. A caller that does not re-sort sees radials first.
            var cands = new List<(double u, double v)>();
            double r = e.raioFt;

            // Radiais primeiro (preferência geométrica)
            cands.Add((e.uPipe + r + _offset + _meiaU, e.vPipe));                 // D: direita
            // Each radial spot places the tag's near edge _offset from the pipe surface: pipe
            // radius plus _offset plus the tag's half size along that axis.
            cands.Add((e.uPipe, e.vPipe + r + _offset + _meiaV));                 // C: acima
            cands.Add((e.uPipe - r - _offset - _meiaU, e.vPipe));                 // E: esquerda
            cands.Add((e.uPipe, e.vPipe - r - _offset - _meiaV));                 // B: abaixo

            // Rings use the larger half size so diagonal spots also clear the pipe. Example: r =
            // 0.1, _offset = 0.05, _meiaU = 0.3, step 0.2 gives baseR = 0.45 and rings at 0.65 up
            // to 1.65.
            double baseR = r + _offset + Math.Max(_meiaU, _meiaV);
            double passoAnel = MmP(PASSO_ANEL_MM);
            for (int passo = 1; passo <= 6; passo++)
            {
                double raio = baseR + passo * passoAnel;
                for (int k = 0; k < 8; k++)
                {
                    // Angles are multiples of 45°: k = 0 is to the right, k = 2 above, k = 4 left,
                    // k = 6 below.
                    double theta = k * Math.PI / 4;
                    cands.Add((e.uPipe + raio * Math.Cos(theta),
                               e.vPipe + raio * Math.Sin(theta)));
                }
            }
            return cands;
        }

        double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            // The Ft2Mm result of the straight-line distance is divided by _escala. Every ET.08
            // test uses this value.
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        /// <summary>
        /// Identifica qual tag ocupa a posição (u,v) candidata (exceto a de R).
        /// Retorna null se não há ninguém lá.
        /// </summary>
        TuboEntry IdentificarBloqueador(double u, double v, TuboEntry R,
            List<(double u, double v, TuboEntry tb)> tagsPos)
        {
            // Returns the first overlapping tag in list order, not necessarily the one closest to
            // (u, v).
            foreach (var (tu, tv, t) in tagsPos)
            {
                if (t.el.Id.ValorId() == R.el.Id.ValorId()) continue;
                if (Math.Abs(u - tu) < 2 * _meiaU && Math.Abs(v - tv) < 2 * _meiaV)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Verdadeiro se (u,v) está dentro do bounding de alguma tag já
        /// posicionada (exceto as dos elementos ignorados).
        /// </summary>
        bool ConflitaComAlgumaTag(double u, double v,
            List<(double u, double v, TuboEntry tb)> tagsSim,
            HashSet<long> ignorar)
        {
            // Uses the same overlap test as ScorePosicoes. Elements in ignorar never count.
            foreach (var (tu, tv, t) in tagsSim)
            {
                if (ignorar.Contains(t.el.Id.ValorId())) continue;
                if (Math.Abs(u - tu) < 2 * _meiaU && Math.Abs(v - tv) < 2 * _meiaV)
                    return true;
            }
            return false;
        }

        void MoverTag(TuboEntry e, double u, double v,
            List<(double u, double v, TuboEntry tb)> tagsPos)
        {
            // Resets conflitos and replaces the first matching tuple. If no tuple matches, only
            // the entry changes.
            e.uTag = u; e.vTag = v;
            e.conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (tagsPos[i].tb.el.Id.ValorId() == e.el.Id.ValorId())
                {
                    tagsPos[i] = (u, v, e);
                    return;
                }
            }
        }

        string NomeCurto(TuboEntry e)
        {
            try
            {
                string fam = FamName(e.el);
                // Cut to 22 characters to fit the report's -22 column. Any exception gives "?".
                return fam.Length > 22 ? fam.Substring(0, 22) : fam;
            }
            catch { return "?"; }
        }

    
        void MostrarRelatorioBump(
            List<TuboEntry> ruinsInicial,
            int iterGastas, int maxIter,
            int trocasDir, int trocasBump,
            List<string> log,
            List<TuboEntry> entries)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA (PLANTA)");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            // Recomputed after all moves. Only the first 10, worst first, are listed.
            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                sb.AppendLine("  (nao encontraram posicao melhor — ficam como estao)");
                foreach (var e in ruinsFinal.Take(10))
                {
                    double d = DistMmFolha(e.uTag, e.vTag, e.uPipe, e.vPipe);
                    sb.AppendLine($"    {NomeCurto(e),-22} {d,6:F1}mm");
                }
            }
            sb.AppendLine();
            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine($"  {l}");
            }

            // Shown in a modal Revit TaskDialog.
            TaskDialog.Show("ArtemisX - Relatorio ET.08", sb.ToString());
        }
    }
}
