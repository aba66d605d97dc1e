/*
 * Holds a fixed in-memory list of sanitary fixtures with flow rate, hydraulic weight, minimum
 * pressure and system code, and resolves free text to one entry. FindByName tries looser and
 * looser matches in a fixed order: exact name, search text inside a name, a name inside the search
 * text, then key terms. It returns the first hit, so list order decides ties. SuggestFromContext
 * maps an element description, or failing that a room name, to a canonical fixture name and
 * resolves it through FindByName. GetBySystem filters by the system code, and the list is built
 * once in the static initializer and not modified here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Tabela de aparelhos sanitarios com dados hidraulicos (NBR 5626/6493).
    /// Armazena vazao, peso hidraulico (unidades de Hunter) e pressao minima.
    /// </summary>
    public static class FixtureHydraulicTable
    {
        /// <summary>
        /// List order matters because every lookup returns the first matching entry. Cold-water
        /// rows sit before hot-water rows, so FindByName("chuv") returns the "Chuveiro" row with
        /// System "AF", not "Chuveiro AQ".
        /// </summary>
        private static readonly List<FixtureHydraulicData> _fixtures = new List<FixtureHydraulicData>
        {
            new FixtureHydraulicData { FixtureType = "Bacia sanitaria com caixa acoplada", FixtureTypePT = "Bacia c/ Caixa Acoplada", FlowRate = 0.15, HydraulicWeight = 0.3, MinPressure = 5.0, System = "AF", Description = "Descarga por gravidade" },
            new FixtureHydraulicData { FixtureType = "Bacia sanitaria com valvula de descarga", FixtureTypePT = "Bacia c/ Valvula", FlowRate = 1.7, HydraulicWeight = 32.0, MinPressure = 15.0, System = "AF", Description = "Descarga pressurizada" },
            new FixtureHydraulicData { FixtureType = "Banheira", FixtureTypePT = "Banheira", FlowRate = 0.3, HydraulicWeight = 1.0, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Bide", FixtureTypePT = "Bide", FlowRate = 0.1, HydraulicWeight = 0.1, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Chuveiro", FixtureTypePT = "Chuveiro", FlowRate = 0.2, HydraulicWeight = 0.4, MinPressure = 5.0, System = "AF", Description = "Sem aquecedor" },
            new FixtureHydraulicData { FixtureType = "Ducha higienica", FixtureTypePT = "Ducha Higienica", FlowRate = 0.1, HydraulicWeight = 0.1, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Lavatorio", FixtureTypePT = "Lavatorio", FlowRate = 0.15, HydraulicWeight = 0.3, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Lavatorio de cozinha", FixtureTypePT = "Pia de Cozinha", FlowRate = 0.25, HydraulicWeight = 0.7, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Maquina de lavar louca", FixtureTypePT = "Lava-Loucas", FlowRate = 0.30, HydraulicWeight = 1.0, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Maquina de lavar roupa", FixtureTypePT = "Lava-Roupas", FlowRate = 0.30, HydraulicWeight = 1.0, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Tanque", FixtureTypePT = "Tanque", FlowRate = 0.25, HydraulicWeight = 0.7, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Torneira de jardim", FixtureTypePT = "Torneira Jardim", FlowRate = 0.2, HydraulicWeight = 0.4, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Torneira de uso geral", FixtureTypePT = "Torneira Geral", FlowRate = 0.25, HydraulicWeight = 0.7, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Mictorio com valvula", FixtureTypePT = "Mictorio c/ Valvula", FlowRate = 0.5, HydraulicWeight = 2.8, MinPressure = 15.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Mictorio sem valvula", FixtureTypePT = "Mictorio s/ Valvula", FlowRate = 0.15, HydraulicWeight = 0.3, MinPressure = 5.0, System = "AF", Description = "" },
            new FixtureHydraulicData { FixtureType = "Chuveiro AQ", FixtureTypePT = "Chuveiro (AQ)", FlowRate = 0.2, HydraulicWeight = 0.4, MinPressure = 10.0, System = "AQ", Description = "Com misturador" },
            new FixtureHydraulicData { FixtureType = "Banheira AQ", FixtureTypePT = "Banheira (AQ)", FlowRate = 0.3, HydraulicWeight = 1.0, MinPressure = 10.0, System = "AQ", Description = "" },
            new FixtureHydraulicData { FixtureType = "Bide AQ", FixtureTypePT = "Bide (AQ)", FlowRate = 0.1, HydraulicWeight = 0.1, MinPressure = 10.0, System = "AQ", Description = "" },
            new FixtureHydraulicData { FixtureType = "Lavatorio AQ", FixtureTypePT = "Lavatorio (AQ)", FlowRate = 0.15, HydraulicWeight = 0.3, MinPressure = 10.0, System = "AQ", Description = "" },
            new FixtureHydraulicData { FixtureType = "Lavatorio cozinha AQ", FixtureTypePT = "Pia Cozinha (AQ)", FlowRate = 0.25, HydraulicWeight = 0.7, MinPressure = 10.0, System = "AQ", Description = "" },
        };

        /// <summary>
        /// Retorna todos os aparelhos definidos na tabela.
        /// </summary>
        public static IReadOnlyList<FixtureHydraulicData> All => _fixtures;

        /// <summary>
        /// Busca um aparelho pelo nome (exato ou parcial, case-insensitive).
        /// </summary>
        public static FixtureHydraulicData FindByName(string name)
        {
            // Null, empty or whitespace input returns null before any matching stage runs.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            // Exact match first (FixtureType)
            var exact = _fixtures.FirstOrDefault(f =>
                f.FixtureType != null && f.FixtureType.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                f.FixtureTypePT != null && f.FixtureTypePT.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // Partial match (search term within name)
            var searchLower = name.ToLowerInvariant().Trim();
            // Stage 2 returns the first entry whose name contains the search text. "pia" matches
            // no earlier row and hits the FixtureTypePT "Pia de Cozinha".
            var partial = _fixtures.FirstOrDefault(f =>
                (f.FixtureType != null && f.FixtureType.ToLowerInvariant().Contains(searchLower)) ||
                (f.FixtureTypePT != null && f.FixtureTypePT.ToLowerInvariant().Contains(searchLower)));
            if (partial != null) return partial;

            // Reverse partial: name contains the fixture type
            var reverse = _fixtures.Where(f =>
                (f.FixtureType != null && searchLower.Contains(f.FixtureType.ToLowerInvariant())) ||
                (f.FixtureTypePT != null && searchLower.Contains(f.FixtureTypePT.ToLowerInvariant())))
                .OrderByDescending(f => Math.Max(
                    (f.FixtureType ?? "").Length,
                    (f.FixtureTypePT ?? "").Length))
                .FirstOrDefault();
            if (reverse != null) return reverse;

            // Key-term matching: find by common terms like "bacia", "chuveiro", "pia"
            var keyTerms = new Dictionary<string, string[]>
            {
                { "bacia",     new[] { "bacia" } },
                { "caixa",     new[] { "caixa acoplada" } },
                { "valvula",   new[] { "valvula de descarga" } },
                { "chuveiro",  new[] { "chuveiro" } },
                { "ducha",     new[] { "ducha" } },
                { "lavatorio", new[] { "lavatorio" } },
                { "pia",       new[] { "lavatorio de cozinha", "pia" } },
                { "tanque",    new[] { "tanque" } },
                { "torneira",  new[] { "torneira" } },
                { "maquina",   new[] { "maquina" } },
                { "lava",      new[] { "lava" } },
                { "banheira",  new[] { "banheira" } },
                { "bide",      new[] { "bide" } },
                { "mictorio",  new[] { "mictorio" } },
            };

            foreach (var kvp in keyTerms)
            {
                if (searchLower.Contains(kvp.Key))
                {
                    foreach (var term in kvp.Value)
                    {
                        // For "bacia xyz" every earlier stage fails. The key "bacia" maps to the
                        // term "bacia", and the first FixtureType containing it is the
                        // coupled-tank toilet row.
                        var match = _fixtures.FirstOrDefault(f =>
                            f.FixtureType != null && f.FixtureType.ToLowerInvariant().Contains(term));
                        if (match != null) return match;
                    }
                }
            }

            // Reached only when no stage matched, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Retorna aparelhos filtrados por sistema (AF ou AQ).
        /// </summary>
        public static List<FixtureHydraulicData> GetBySystem(string system)
        {
            // A blank filter returns a new list holding every entry, so the caller may change it
            // without touching the table.
            if (string.IsNullOrWhiteSpace(system))
                return new List<FixtureHydraulicData>(_fixtures);

            // The filter is trimmed and compared ignoring case, so " af " selects the same rows as
            // "AF". Entries with a null System never match, and ToList gives the caller its own
            // list.
            return _fixtures
                .Where(f => f.System != null && f.System.Equals(system.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Sugere um aparelho com base no nome do elemento/ambiente.
        /// Retorna o match mais provavel ou null se nenhum.
        /// </summary>
        public static FixtureHydraulicData SuggestFromContext(string roomName, string elementDescription)
        {
            // Null inputs become empty strings, and both inputs are lower-cased and trimmed, so
            // the checks below are case-insensitive substring tests.
            var room = (roomName ?? "").ToLowerInvariant().Trim();
            var elem = (elementDescription ?? "").ToLowerInvariant().Trim();

            // Contextual suggestions based on element description
            if (!string.IsNullOrEmpty(elem))
            {
                if (elem.Contains("chuv") || elem.Contains("shower"))
                    return FindByName("Chuveiro");
                // The valve test sits inside the toilet branch. "bacia com valvula" yields the
                // flush-valve toilet, while plain "bacia" yields the coupled-tank one.
                if (elem.Contains("bacia") || elem.Contains("toilet") || elem.Contains("wc"))
                {
                    if (elem.Contains("valvula") || elem.Contains("flush valve"))
                        return FindByName("Bacia sanitaria com valvula de descarga");
                    return FindByName("Bacia sanitaria com caixa acoplada");
                }
                if (elem.Contains("lavat") || elem.Contains("basin") || elem.Contains("sink"))
                {
                    if (elem.Contains("cozinha") || elem.Contains("kitchen"))
                        return FindByName("Lavatorio de cozinha");
                    return FindByName("Lavatorio");
                }
                // This test must come before the bide test, because "bidet spray" also contains
                // "bidet" and would otherwise resolve to the bide.
                if (elem.Contains("ducha") || elem.Contains("bidet spray"))
                    return FindByName("Ducha higienica");
                if (elem.Contains("bide") || elem.Contains("bidet"))
                    return FindByName("Bide");
                if (elem.Contains("banheira") || elem.Contains("bathtub"))
                    return FindByName("Banheira");
                if (elem.Contains("tanque") || elem.Contains("laundry tub"))
                    return FindByName("Tanque");
                if (elem.Contains("lava-louca") || elem.Contains("lava louca") || elem.Contains("dishwash"))
                    return FindByName("Maquina de lavar louca");
                if (elem.Contains("lava-roupa") || elem.Contains("lava roupa") || elem.Contains("washing"))
                    return FindByName("Maquina de lavar roupa");
                if (elem.Contains("mictorio") || elem.Contains("urinal"))
                {
                    if (elem.Contains("valvula"))
                        return FindByName("Mictorio com valvula");
                    return FindByName("Mictorio sem valvula");
                }
                if (elem.Contains("torneira") || elem.Contains("faucet") || elem.Contains("tap"))
                {
                    if (elem.Contains("jardim") || elem.Contains("garden"))
                        return FindByName("Torneira de jardim");
                    return FindByName("Torneira de uso geral");
                }
                // Checked last, after the lavatory rule, so a description containing both "lavat"
                // and "pia" takes the lavatory branch.
                if (elem.Contains("pia"))
                    return FindByName("Lavatorio de cozinha");
            }

            // Room-based defaults
            if (!string.IsNullOrEmpty(room))
            {
                // Room defaults are tested in order: bathroom words, kitchen, service area, then
                // outdoor. For example, an unmatched element "ralo" in room "Cozinha" gives the
                // kitchen sink.
                if (room.Contains("banheiro") || room.Contains("wc") || room.Contains("sanitario") ||
                    room.Contains("banho") || room.Contains("toilette") || room.Contains("lavabo"))
                    return FindByName("Lavatorio");
                if (room.Contains("cozinha") || room.Contains("kitchen") || room.Contains("copa"))
                    return FindByName("Lavatorio de cozinha");
                if (room.Contains("servico") || room.Contains("lavanderia") || room.Contains("area de servico") ||
                    room.Contains("laundry"))
                    return FindByName("Tanque");
                if (room.Contains("jardim") || room.Contains("externo") || room.Contains("garden") ||
                    room.Contains("varanda") || room.Contains("sacada") || room.Contains("terraço") || room.Contains("terraco"))
                    return FindByName("Torneira de jardim");
            }

            // Fallback when neither input matched, including when both are null. This name exists
            // in the table, so the method returns an entry rather than null for any input.
            return FindByName("Torneira de uso geral");
        }
    }
}
