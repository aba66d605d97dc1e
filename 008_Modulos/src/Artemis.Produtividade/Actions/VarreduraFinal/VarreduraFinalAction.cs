/*
 * Runs a chosen set of model checks and automatic corrections in one pass and collects a report
 * with one entry per stage that runs. Each stage has its own try block, so a failure records its
 * message in that stage's Avisos, leaves Executou false and lets later stages continue. Detection
 * stages only count what the other actions find. The correcting stages each open and commit their
 * own transaction, so Executar must be called with no transaction open on the document.
 */
using Autodesk.Revit.DB;
using FurosArtemis.ConflitosInternos;
using ProdutividadeArtemis.BuchaLatao;
using ProdutividadeArtemis.CorrigirInclinacao;
using ProdutividadeArtemis.CorrigirInexistentes;
using ProdutividadeArtemis.Luvas;
using ProdutividadeArtemis.TracejarTubos;
using ProdutividadeArtemis.Transicoes;
using System;
using System.Collections.Generic;

namespace ProdutividadeArtemis.VarreduraFinal
{
    public static class VarreduraFinalAction
    {
        public static RelatorioVarredura Executar(Document doc, ConfigVarredura cfg)
        {
            RelatorioVarredura rel = new RelatorioVarredura();
            // A null config falls back to the defaults of a new ConfigVarredura.
            if (cfg == null) cfg = new ConfigVarredura();

            if (cfg.RodarConflitosInternos)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Conflitos Internos" };
                try
                {
                    // A read-only stage that reports only how many conflicts were found.
                    List<ConflitoDetectado> r = ConflitosInternosAction.Varrer(doc);
                    e.Executou = true;
                    e.Resumo = r.Count.ToString() + " conflito(s) interno(s) detectado(s).";
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            if (cfg.RodarTracejarTubos)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Tracejar Tubos" };
                try
                {
                    // Leaving the using block without Commit, as when Aplicar throws, rolls this
                    // stage's changes back before the catch records the message.
                    using (Transaction t = new Transaction(doc, "Artemis - Varredura: Tracejar"))
                    {
                        t.Start();
                        ResumoTracejamento r = TracejarTubosAction.Aplicar(doc, false);
                        t.Commit();
                        e.Executou = true;
                        e.Resumo = string.Format("{0} planta(s), {1} tubo(s) tracejado(s).", r.VistasProcessadas, r.TubosTracejados);
                        if (r.Avisos != null) e.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            if (cfg.RodarTransicoes)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Transicoes entre Materiais" };
                try
                {
                    // Reports both the raw transition count and the number of groups Agrupar forms
                    // from them.
                    List<TransicaoDetectada> t = TransicoesAction.DetectarTransicoes(doc);
                    List<GrupoTransicao> g = TransicoesAction.Agrupar(t);
                    e.Executou = true;
                    e.Resumo = string.Format("{0} transicao(oes) detectada(s) em {1} combinacao(oes).", t.Count, g.Count);
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            if (cfg.RodarInexistentes)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Elementos Inexistentes" };
                try
                {
                    List<ProblemaDetectado> matches = CorrigirInexistentesAction.Varrer(doc);
                    e.Executou = true;
                    e.Resumo = matches.Count.ToString() + " problema(s) de inexistente detectado(s).";
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            if (cfg.RodarCorrigirInclinacoes)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Corrigir Inclinacoes" };
                try
                {
                    // Groups are collected before the transaction starts. Every id list in every
                    // group is set to the same configured percentage, and the returned counts are
                    // summed into total.
                    List<GrupoInclinacao> grupos = CorrigirInclinacaoAction.ColetarGrupos(doc);
                    int total = 0;
                    using (Transaction t = new Transaction(doc, "Artemis - Varredura: Inclinacao"))
                    {
                        t.Start();
                        foreach (GrupoInclinacao g in grupos)
                        {
                            foreach (List<ElementId> ids in g.InclinacoesPercentual.Values)
                                total += CorrigirInclinacaoAction.AplicarInclinacao(doc, ids, cfg.NovaInclinacaoPercent);
                        }
                        t.Commit();
                    }
                    e.Executou = true;
                    e.Resumo = total.ToString() + " tubo(s) com inclinacao padronizada em " + cfg.NovaInclinacaoPercent.ToString() + "%.";
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            // Skipped with no report entry when TipoLuvaId is null or invalid, unlike the other
            // stages, which still appear when they fail.
            if (cfg.RodarLuvas && cfg.TipoLuvaId != null && cfg.TipoLuvaId != ElementId.InvalidElementId)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Luvas" };
                try
                {
                    LuvaConfig lc = new LuvaConfig { TipoLuvaId = cfg.TipoLuvaId, ComprimentoMaxMm = cfg.ComprimentoMaxLuvasMm, AjustarSentido = true };
                    using (Transaction t = new Transaction(doc, "Artemis - Varredura: Luvas"))
                    {
                        t.Start();
                        ResumoLuvas r = LuvasAction.Executar(doc, lc);
                        t.Commit();
                        e.Executou = true;
                        e.Resumo = string.Format("{0} luvas inseridas / {1} reorientadas.", r.LuvasInseridas, r.LuvasReorientadas);
                        if (r.Avisos != null) e.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            // Same rule as the previous stage: a null or invalid TipoBuchaId means no run and no
            // entry.
            if (cfg.RodarBucha && cfg.TipoBuchaId != null && cfg.TipoBuchaId != ElementId.InvalidElementId)
            {
                RelatorioEtapa e = new RelatorioEtapa { Nome = "Bucha de Latao" };
                try
                {
                    BuchaConfig bc = new BuchaConfig { TipoBuchaId = cfg.TipoBuchaId, AjustarSentidoExistentes = true };
                    using (Transaction t = new Transaction(doc, "Artemis - Varredura: Buchas"))
                    {
                        t.Start();
                        ResumoBucha r = BuchaLatraoAction.Executar(doc, bc);
                        t.Commit();
                        e.Executou = true;
                        e.Resumo = string.Format("{0} buchas inseridas / {1} reorientadas.", r.BuchasInseridas, r.BuchasReorientadas);
                        if (r.Avisos != null) e.Avisos.AddRange(r.Avisos);
                    }
                }
                catch (Exception ex) { e.Avisos.Add(ex.Message); }
                rel.Etapas.Add(e);
            }

            // Fim is stamped only after every requested stage has finished.
            rel.Fim = DateTime.Now;
            return rel;
        }
    }
}
