/*
 * Accumulates the numbers shown in the batch detailing report in static state shared by every
 * caller: tag counts per engine key, layout combinations tested, groups, views processed and
 * failed, and total time. Reiniciar clears everything at the start of a batch, engines then add to
 * the counters while they run, and the report reads copies through SnapshotTags and TotalTags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Números do detalhamento em lote para o RelatorioDetalhamentoWindow:
    /// tags por motor ("Colunas", "Peças", "Conexões", "Fluxo", "Comprimento", ...),
    /// combinações de layout testadas, grupos, vistas e tempo.
    /// </summary>
    public static class BatchMetrics
    {
        /// <summary>
        /// One lock guards the dictionary and the counters, so engines adding counts and the report
        /// reading a snapshot never interleave.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, int> _tags = new Dictionary<string, int>();
        private static long _combinacoes;
        private static int _grupos;

        public static TimeSpan TempoTotal { get; set; }
        public static int VistasProcessadas { get; set; }
        public static int VistasComFalha { get; set; }
        public static long CombinacoesTestadas => _combinacoes;

        /// <summary>Zera tudo no início de um lote.</summary>
        public static void Reiniciar()
        {
            lock (_lock)
            {
                _tags.Clear();
                _combinacoes = 0;
                _grupos = 0;
                TempoTotal = TimeSpan.Zero;
                VistasProcessadas = 0;
                VistasComFalha = 0;
            }
        }

        public static void AdicionarTags(string tipo, int quantidade)
        {
            // Zero or negative amounts are dropped, so this method never creates a key with a
            // count of zero.
            if (quantidade <= 0) return;
            lock (_lock)
            {
                // For a new key TryGetValue leaves atual at 0: a first "Colunas" add of 3 stores
                // 3, and a later add of 2 stores 5.
                _tags.TryGetValue(tipo, out int atual);
                _tags[tipo] = atual + quantidade;
            }
        }

        /// <summary>Conta uma tag criada por um motor.</summary>
        public static void RegistrarTag(string tipo, IndependentTag tag)
        {
            // A null tag means nothing was created, so nothing is counted.
            if (tag != null) AdicionarTags(tipo, 1);
        }

        public static void IncrementarCombinacoes(long quantidade) { lock (_lock) _combinacoes += quantidade; }
        public static void IncrementarGrupos(int quantidade) { lock (_lock) _grupos += quantidade; }

        /// <summary>
        /// Returns a copy, so the report can enumerate it while engines keep adding.
        /// </summary>
        public static Dictionary<string, int> SnapshotTags() { lock (_lock) return new Dictionary<string, int>(_tags); }
        public static int TotalTags() { lock (_lock) return _tags.Values.Sum(); }
    }
}
