using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido; // SistemaInfo / TipoTuboInfo: reaproveitam as classes do pipeline IFC colorido.

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Pipeline de exportação do modelo do Revit para .glb, com duas opções:
    ///
    ///   • ExecutarPorSistema — colore os tubos por Sistemas MEP (mesma lógica do
    ///     IFCColorido), aplica os overrides na vista 3D, regenera e exporta.
    ///
    ///   • ExecutarPorFamilia — colore os tubos por Família + Tipo. Mesma ordem:
    ///     aplica os overrides na vista, Regenerate e exportação.
    ///
    /// Tudo acontece dentro de uma transação que é desfeita ao final, de modo que o
    /// modelo não fica alterado pela colorização.
    /// </summary>
    public static class PipelineExportGlb
    {
        /// <summary>Tamanho máximo permitido para o .glb (149 MB).</summary>
        private const long MAX_BYTES = 156_237_824L; // 149 MB

        /// <summary>Tamanho mínimo desejado do .glb (130 MB).</summary>
        private const long MIN_BYTES = 130 * 1024L * 1024L;

        /// <summary>Tamanho ideal do .glb (140 MB).</summary>
        private const long IDEAL_BYTES = 140 * 1024L * 1024L;

        /// <summary>Número máximo de passadas de exportação somando todas as estratégias.</summary>
        private const int MAX_ITERACOES_ADAPTATIVO = 200;

        // ---- Rota A: Sistemas MEP -------------------------------------------

        public static bool ExecutarPorSistema(
            Document doc,
            View3D vista3D,
            List<SistemaInfo> sistemas,
            string caminhoGlbSaida,
            Action<string> onLog,
            bool incluirVinculos = false)
        {
            // A null callback becomes a no-op so the later calls need no checks.
            if (onLog == null) onLog = _ => { };
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (vista3D == null) throw new ArgumentNullException(nameof(vista3D));
            if (sistemas == null) throw new ArgumentNullException(nameof(sistemas));
            if (string.IsNullOrWhiteSpace(caminhoGlbSaida))
                throw new ArgumentException("caminhoGlbSaida vazio.", nameof(caminhoGlbSaida));

            // The folder is created outside the transaction, so the rollback does not remove it.
            _GarantirPasta(caminhoGlbSaida);

            using (var t = new Transaction(doc, "ArtemisX - Exportar GLB (por sistema)"))
            {
                t.Start();
                try
                {
                    onLog("Aplicando colorizacao por sistema...");
                    // Coloring is applied to the elements first and then to the view overrides.
                    // Only the second call receives the log.
                    ColorizadorPipes.AplicarPorSistema(doc, sistemas, onLog: null);
                    ColorizadorPipes.AplicarOverridesNaVistaPorSistema(doc, vista3D, sistemas, onLog);
                    // Regenerate before exporting so the exporter sees the applied overrides.
                    doc.Regenerate();

                    return _ExportarComAlvoTamanho(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
                }
                catch (Exception ex)
                {
                    onLog("ERRO na exportacao GLB: " + ex.Message);
                    return false;
                }
                finally
                {
                    // This also runs when the try block returns. Rolling back undoes the coloring,
                    // the view overrides and any DetailLevel changes made during the passes.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
            }
        }

        // ---- Rota B: Família + Tipo -----------------------------------------

        public static bool ExecutarPorFamilia(
            Document doc,
            View3D vista3D,
            List<TipoTuboInfo> tipos,
            string caminhoGlbSaida,
            Action<string> onLog,
            bool incluirVinculos = false)
        {
            // A null callback becomes a no-op so the later calls need no checks.
            if (onLog == null) onLog = _ => { };
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (vista3D == null) throw new ArgumentNullException(nameof(vista3D));
            if (tipos == null) throw new ArgumentNullException(nameof(tipos));
            if (string.IsNullOrWhiteSpace(caminhoGlbSaida))
                throw new ArgumentException("caminhoGlbSaida vazio.", nameof(caminhoGlbSaida));

            // The folder is created outside the transaction, so the rollback does not remove it.
            _GarantirPasta(caminhoGlbSaida);

            using (var t = new Transaction(doc, "ArtemisX - Exportar GLB (por familia)"))
            {
                t.Start();
                try
                {
                    onLog("Aplicando colorizacao por familia/tipo...");
                    ColorizadorPipes.AplicarPorFamilia(doc, tipos, onLog: null);
                    ColorizadorPipes.AplicarOverridesNaVistaPorFamilia(doc, vista3D, tipos, onLog);
                    // Regenerate before exporting so the exporter sees the applied overrides.
                    doc.Regenerate();

                    return _ExportarComAlvoTamanho(doc, vista3D, caminhoGlbSaida, incluirVinculos, onLog);
                }
                catch (Exception ex)
                {
                    onLog("ERRO na exportacao GLB: " + ex.Message);
                    return false;
                }
                finally
                {
                    // This also runs when the try block returns. Rolling back undoes the coloring,
                    // the view overrides and any DetailLevel changes made during the passes.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
            }
        }

        // ---- Helpers ---------------------------------------------------------

        /// <summary>
        /// Orquestra várias passadas (estratégias de detail level × vínculos × filtro de
        /// volume mínimo) e mede o .glb produzido em cada uma, aceitando a primeira cujo
        /// tamanho não passa de MAX_BYTES.
        ///
        /// Estratégia:
        ///   1) Para cada combinação de detail level (Fine, Medium, Coarse) e flag de
        ///      vínculos, executa uma passada com filtro de volume mínimo = 0.
        ///   2) Se o tamanho ficar em (0, MAX_BYTES], aceita e restaura a vista.
        ///   3) Se a passada falhar, segue para a próxima estratégia.
        ///   4) Caso contrário, aumenta o volMin aos poucos, ajustando o passo em função
        ///      da queda de tamanho (queda acima de tier + 1 MB → passo menor; queda
        ///      abaixo de tier * 0.5 → passo maior; nos limites do passo, sobe o tier).
        ///   5) Tudo limitado a MAX_ITERACOES_ADAPTATIVO passadas no total.
        ///
        /// O nível de detalhe original da vista é restaurado no fim, pois o pipeline
        /// modifica a propriedade View3D.DetailLevel durante a varredura.
        /// </summary>
        private static bool _ExportarComAlvoTamanho(
            Document doc,
            View3D vista3D,
            string caminhoGlbSaida,
            bool incluirVinculos,
            Action<string> onLog)
        {
            // If reading DetailLevel throws, Medium is what gets restored at the end.
            ViewDetailLevel nivelOriginal;
            try { nivelOriginal = vista3D.DetailLevel; }
            catch { nivelOriginal = ViewDetailLevel.Medium; }

            // Ordem das passadas: começa com Fine + vínculos e varia apenas um eixo por
            // passada quando possível.
            var passos = new List<(string descr, ViewDetailLevel nivel, bool incVinc)>();
            // With incluirVinculos false there are three strategies (Fine, Medium, Coarse), all
            // without links. With it true there are five.
            passos.Add(("Fine + vinculos",    ViewDetailLevel.Fine,   incluirVinculos));
            if (incluirVinculos)
                passos.Add(("Fine sem vinculos",   ViewDetailLevel.Fine,   false));
            passos.Add(("Medium + vinculos",  ViewDetailLevel.Medium, incluirVinculos));
            if (incluirVinculos)
                passos.Add(("Medium sem vinculos", ViewDetailLevel.Medium, false));
            passos.Add(("Coarse",             ViewDetailLevel.Coarse, incluirVinculos));

            int total = 0;

            for (int i = 0; i < passos.Count && total < MAX_ITERACOES_ADAPTATIVO; i++)
            {
                var p = passos[i];
                onLog("");
                onLog("=== Estrategia " + (i + 1) + "/" + passos.Count + ": " + p.descr + " ===");

                // A failure to set the level is swallowed, and the pass runs with whatever level
                // the view currently has.
                try { vista3D.DetailLevel = p.nivel; doc.Regenerate(); } catch { }
                // The first pass of each strategy counts toward the MAX_ITERACOES_ADAPTATIVO
                // budget.
                total++;

                double volMin = 0.0;
                long tam = _ExecutarPassUnico(doc, vista3D, caminhoGlbSaida, p.nivel, p.incVinc, volMin, total, onLog);

                // A size of 0 means the pass threw or the file length could not be read.
                if (tam > 0 && tam <= MAX_BYTES)
                {
                    onLog(_StatusOk(p.descr, tam));
                    try { vista3D.DetailLevel = nivelOriginal; } catch { }
                    // Success is reported only if the written file is actually on disk.
                    return File.Exists(caminhoGlbSaida);
                }

                if (tam == 0)
                {
                    // Erro deste pass — passa para a proxima estrategia.
                    continue;
                }

                // Auto-escalada de volume entre passadas da MESMA estrategia.
                // Partimos de volMin pequeno (geometria rica => arquivo grande) e subimos o
                // limiar de volMin ate o tamanho cair abaixo do maximo.
                double passoVolMin = 0.00005; // m³, incremento inicial (passo de busca)
                double passoVolMinMin = 0.000001; // m³, piso do passo
                double passoVolMinCap = 0.05;  // m³, teto do passo (evitar passo gigante na zona de transicao)
                int tierMb = 1;                    // tier mínimo da meta desta passada
                int maxTierMb = 20;                // cap de tier
                // The loop ends when a pass fits, when the shared pass budget runs out, or on one
                // of the breaks below.
                while (tam > MAX_BYTES && total < MAX_ITERACOES_ADAPTATIVO)
                {
                    double volMinAlvo = volMin + passoVolMin;
                    total++;
                    long tam2 = _ExecutarPassUnico(doc, vista3D, caminhoGlbSaida, p.nivel, p.incVinc, volMinAlvo, total, onLog);
                    if (tam2 == 0)
                    {
                        // Together with the for loop's own increment, this skips the next strategy
                        // in the list as well as ending the current one.
                        i++;
                        break;
                    }
                    // Queda de tamanho desta iteração em MB (negativa = maior que o anterior).
                    double queda = (tam - tam2) / 1024.0 / 1024.0;
                    double quedaAlvo = tierMb + 1;  // queda máxima aceitável para avançar
                    double quedaAlta = tierMb * 0.5; // queda mínima para avançar

                    // A large drop that already lands at or under MAX_BYTES is not reverted. It
                    // falls through to the acceptance path below.
                    if (queda > quedaAlvo && tam2 > MAX_BYTES)
                    {
                        // Pulou o tier alvo. Reverte e usa passo menor.
                        onLog(string.Format(
                            "→ queda -{0:0.0} MB > tier {1} MB. Reverto e tento passo menor.",
                            queda, tierMb));
                        // Starting from 0.00005, six halvings (about 0.00000078) fall below the
                        // 0.000001 floor and raise the tier.
                        passoVolMin *= 0.5;
                        if (passoVolMin < passoVolMinMin)
                        {
                            // Passo já no mínimo — sobe tier e retoma o passo inicial.
                            tierMb++;
                            passoVolMin = 0.00005;
                            onLog("→ passo abaixo do minimo. Subindo para tier " + tierMb + " MB.");
                            if (tierMb > maxTierMb)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }
                        // volMin and tam stay unchanged, so the next try starts from the same base
                        // with the halved step. Each retry still counts toward total.
                        continue; // re-tenta com passo menor (volMin atual permanece)
                    }

                    // A negative queda (the file grew) also lands here and widens the step.
                    if (queda < quedaAlta)
                    {
                        // Queda insuficiente: incrementa o passo. Se o passo chegar ao teto,
                        // sobe tier e volta para metade do teto.
                        if (queda < 0.05)
                        {
                            passoVolMin *= 2.0;          // queda desprezível → cresce rápido
                        }
                        else
                        {
                            passoVolMin *= 1.5;
                        }
                        // Starting from 0.00005, about ten doublings pass the 0.05 cap. The step
                        // then restarts at 0.025 with a higher tier, which widens the accepted
                        // drop window.
                        if (passoVolMin > passoVolMinCap)
                        {
                            // Passo no teto — tier muito baixo, sobe tier.
                            tierMb++;
                            passoVolMin = passoVolMinCap * 0.5;
                            onLog("→ passo no maximo, queda ainda baixa. Subindo para tier " + tierMb + " MB.");
                            if (tierMb > maxTierMb)
                            {
                                onLog("→ tier maximo atingido. Encerrando estrategia.");
                                break;
                            }
                        }
                        continue;
                    }

                    // Esta na janela valida: queda ∈ [tierMb*0.5, tierMb + 1].
                    // Avança para volMin maior para se aproximar do alvo.
                    volMin = volMinAlvo;
                    tam = tam2;
                    onLog(string.Format(
                        "✓ avancando: volMin={0:0.######} m³, tier={1} MB, queda={2:0.0} MB.",
                        volMin, tierMb, queda));

                    if (tam <= MAX_BYTES)
                    {
                        onLog(_StatusOk(p.descr + " (volMin=" + volMin.ToString("0.######") + " m³, tier=" + tierMb + " MB)", tam));
                        try { vista3D.DetailLevel = nivelOriginal; } catch { }
                        return File.Exists(caminhoGlbSaida);
                    }
                }
                // estrategia atual esgotou auto-escalada; proxima estrategia
            }

            // 156,237,824 / 1024 / 1024 gives 149 by integer division.
            onLog("Aviso: nao foi possivel cair em " + (MAX_BYTES / 1024 / 1024) + " MB com nenhuma combinacao. "
                + "Considere reduzir o escopo da vista 3D.");

            // Restaura detail level antes de retornar
            try { vista3D.DetailLevel = nivelOriginal; } catch { }

            // No pass fit under MAX_BYTES here. The result is true whenever a file exists,
            // including one over the limit left by the last pass that wrote it.
            return File.Exists(caminhoGlbSaida);
        }

        /// <summary>
        /// Executa uma passada única: gera mesh do CustomExporter, escreve .glb, retorna
        /// o tamanho resultante em bytes. Devolve 0 em caso de erro.
        /// </summary>
        private static long _ExecutarPassUnico(Document doc, View3D vista3D, string caminhoGlbSaida,
                                               ViewDetailLevel nivel, bool incVinc, double volMinM3,
                                               int iteracao, Action<string> onLog)
        {
            // Descrição compacta desta passada para preceder os progressos de
            // render/escrita do .glb.
            string passDescr = string.Format("[iter {0}] {1}{2}, volMin={3:0.######} m³",
                iteracao, nivel, incVinc ? "+vinc" : "-vinc", volMinM3);
            onLog("Pass " + passDescr + " — gerando geometria...");

            try
            {
                TextureExtractor.LimparCache();

                var ctx = new GlbExportContext(doc, vista3D, onLog, incluirVinculos: incVinc);
                // The escalation loop relies on raising this value to make each later pass
                // smaller.
                ctx.VolumeMinElementoM3 = volMinM3;

                var exp = new CustomExporter(doc, ctx);
                exp.IncludeGeometricObjects = true;
                exp.ShouldStopOnError        = false; // continua apos erros
                exp.Export(vista3D);

                onLog("Gravando .glb...");
                // The same output path is overwritten by every pass, so only the last written file
                // remains.
                GlbWriter.Escrever(caminhoGlbSaida, ctx.Meshes.Values, onLog);

                long tam = 0;
                // If the length cannot be read, tam stays 0 and the caller treats the pass as
                // failed.
                try { tam = new FileInfo(caminhoGlbSaida).Length; } catch { }
                // Resumo desta passada (o status final de aceite e emitido por
                // _ExportarComAlvoTamanho).
                onLog(string.Format("→ {0:0.0} MB ({1} meshes).", tam / 1024.0 / 1024.0, ctx.Meshes.Count));

                return tam;
            }
            catch (Exception ex)
            {
                onLog("ERRO no pass: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Mensagem final de aceitação de uma passada. Indica se o tamanho aceito está
        /// na faixa ideal (a partir de MIN_BYTES) ou abaixo do alvo inferior.
        /// </summary>
        private static string _StatusOk(string passDescr, long tamanho)
        {
            double mb = tamanho / 1024.0 / 1024.0;
            // MIN_BYTES affects only this message. Any size up to MAX_BYTES has already been
            // accepted.
            string faixaInfo = tamanho >= MIN_BYTES
                ? "na faixa ideal [130-150 MB]"
                : "abaixo do alvo inferior (130 MB) — vista nao tem volume suficiente";
            return string.Format("✓ Aceito: {0}. Tamanho final: {1:0.0} MB ({2}).",
                passDescr, mb, faixaInfo);
        }

        private static void _GarantirPasta(string caminhoArquivo)
        {
            string dir = Path.GetDirectoryName(caminhoArquivo);
            // A bare file name yields an empty directory, and nothing is created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
