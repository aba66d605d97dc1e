/*
 * Recolors Revit pipes in one of two ways: permanently, by duplicating pipe types, giving the
 * duplicates new colored materials and switching the pipes to them, or reversibly, by per-element
 * graphic overrides in one view. Every path first groups the model's pipes, either by system type
 * plus pipe type or by pipe type alone, and then walks the caller's list of chosen colors, acting
 * on each matching group. The system-based type duplication records in a static map which original
 * type each new type came from. The system-based view override reads that map, so sub-type colors
 * keyed on original types still match pipes that were already retyped. Failures on single pipes,
 * parameters or settings are caught, and logged where a callback is given, so one bad element does
 * not stop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido;

/// <summary>
/// Colore tubos por Sistema ou por TipoTubo, tanto para IFC quanto por override na vista.
/// Duplica cada tipo de tubo afetado, associa o material e retarga os tubos.
/// </summary>
public static class ColorizadorPipes
{
    // Mapeia TipoId (Long) do tipo novo para (SystemTypeId, TipoIdOriginal)
    // para que AplicarOverridesNaVistaPorSistema consiga consultar SubTipos.
    private static readonly Dictionary<long, (ElementId SystemTypeId, ElementId TipoOriginalId)> _mapNovoTipoOriginal
        = new Dictionary<long, (ElementId, ElementId)>();

    /// <summary>
    /// IFC por Sistema: para cada Sistema + cada PipeType usado nele, duplica o tipo,
    /// associa material colorido e muda os tubos daquele sistema e tipo para o novo.
    /// </summary>
    public static void AplicarPorSistema(
        Document doc, List<SistemaInfo> sistemas, System.Action<string>? onLog = null)
    {
        // Grouping happens once, before any retyping, so the lists keep the pipes keyed by their
        // original type ids for the whole loop.
        var tubosPorSistemaTipo = _AgruparPorSistemaETipo(doc);

        // Limpa mapa anterior para evitar entradas stale entre execuções.
        _mapNovoTipoOriginal.Clear();

        // Cache de tipo novo: (SystemTypeId, TipoOriginalId) -> duplicado id
        var tipoNovoPorChave = new Dictionary<string, ElementId>();
        // Both caches share one key per system-type/pipe-type pair. If the same system appears
        // twice in the list, the second pass reuses the first material and duplicate, and its
        // color is ignored.
        var materialPorSistema = new Dictionary<string, ElementId>();

        foreach (var sis in sistemas)
        {
            // Systems without a type id or without a chosen color are left alone, and their pipes
            // keep their current type.
            if (sis.SystemTypeId == null || sis.CorEscolhida == null) continue;

            // Cleaned once per system and reused in both the material name and the type name.
            var nomeSan = _SanitizarNome(sis.Nome);

            foreach (var kvp in tubosPorSistemaTipo)
            {
                // Every group is scanned and only those of this system type are kept, so a system
                // type with three pipe types yields three duplicates.
                if (kvp.Key.SisId != sis.SystemTypeId) continue;
                var tipoOriginalId = kvp.Key.TipoId;
                var tubos = kvp.Value;
                if (tubos.Count == 0) continue;

                var pipeTypeOriginal = doc.GetElement(tipoOriginalId) as PipeType;
                if (pipeTypeOriginal == null) continue;

                // Cor: usa SubTipo se aplicável, senão a cor do sistema.
                var cor = sis.CorEscolhida;
                if (sis.SubTipos != null)
                {
                    // The first sub-type whose TipoId equals the pipe's original type wins; a
                    // sub-type without a color falls back to the system color.
                    var sub = sis.SubTipos.FirstOrDefault(st => st.TipoId == tipoOriginalId);
                    if (sub?.CorEscolhida != null)
                        cor = sub.CorEscolhida;
                }

                // Example: system type value 1201 and pipe type value 884 give the key "1201|884".
                var chave = ElementIdCompat.ValorId(sis.SystemTypeId) + "|" + ElementIdCompat.ValorId(tipoOriginalId);

                if (!materialPorSistema.TryGetValue(chave, out var matId))
                {
                    // Six hex digits taken from a fresh GUID make a clash with materials created
                    // by earlier runs unlikely.
                    var sufC = System.Guid.NewGuid().ToString("N").Substring(0, 6);
                    matId = _CriarMaterial(doc, $"ARTEMIS_IFC_{nomeSan}_{sufC}", cor);
                    materialPorSistema[chave] = matId;
                }

                if (!tipoNovoPorChave.TryGetValue(chave, out var novoTipoId))
                {
                    var nomeTipoOrig = _SanitizarNome(pipeTypeOriginal.Name);
                    var sufT = System.Guid.NewGuid().ToString("N").Substring(0, 6);
                    PipeType novoTipo;
                    try
                    {
                        // The name joins the system name, the original type name and its own
                        // suffix, e.g. "ARTEMIS_IFC_AF_PVC_3f9a1c".
                        novoTipo = pipeTypeOriginal.Duplicate($"ARTEMIS_IFC_{nomeSan}_{nomeTipoOrig}_{sufT}") as PipeType;
                    }
                    catch (System.Exception ex)
                    {
                        onLog?.Invoke($"[Colorizador] Falha ao duplicar '{pipeTypeOriginal.Name}' para '{sis.Nome}': {ex.Message}");
                        // On failure no type is cached for this key, so these pipes keep their
                        // original type.
                        continue;
                    }
                    if (novoTipo == null) continue;

                    // The material is assigned before any pipe is switched, so every pipe lands on
                    // a type that already carries the color.
                    _AssociarMaterial(novoTipo, matId);
                    novoTipoId = novoTipo.Id;
                    tipoNovoPorChave[chave] = novoTipoId;
                    // Stored under the new type's id value so the view override pass can map a
                    // retyped pipe back to its original type.
                    _mapNovoTipoOriginal[ElementIdCompat.ValorId(novoTipoId)] = (sis.SystemTypeId, tipoOriginalId);
                }

                // Swap de tipo: tubo passa a usar o tipo recolorizado.
                int swaped = 0;
                // The counter rises only on success, so the UI is pumped after every hundredth
                // successful swap, and on each pipe while none has succeeded yet.
                foreach (var tubo in tubos)
                {
                    // Each pipe is switched on its own; a failure is logged and the loop moves on.
                    try { tubo.ChangeTypeId(novoTipoId); swaped++; }
                    catch (System.Exception ex)
                    {
                        onLog?.Invoke($"[Colorizador] Swap falhou tubo {tubo.Id}: {ex.Message}");
                    }
                    // Pumpa a UI a cada 100 tubos para evitar "Not Responding".
                    if (swaped % 100 == 0) _PumpUI();
                }

                // The logged count is the group size, not the number of successful swaps.
                onLog?.Invoke($"[Colorizador] '{sis.Nome}' ({pipeTypeOriginal.Name}): {tubos.Count} tubos");
                _PumpUI();
            }
        }
    }

    /// <summary>
    /// Called between batches of model changes to let pending dispatcher work run during long
    /// loops.
    /// </summary>
    private static void _PumpUI()
    {
        // Os tipos WPF ficam num método à parte: sem o runtime de desktop, a falha ao carregá-los cai neste catch.
        try { _PumpUIWpf(); } catch { }
    }

    private static void _PumpUIWpf()
    {
        try
        {
            System.Windows.Threading.Dispatcher? disp =
                System.Windows.Application.Current?.Dispatcher;
            // Invoking an empty delegate at Background priority returns only after queued work of
            // higher priority, such as input and rendering, has been processed. With no WPF
            // application or dispatcher, the call is skipped.
            disp?.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch { }
    }

    /// <summary>
    /// IFC por Família (PipeType): duplica cada tipo de tubo afetado, associa o
    /// material novo (com cor do tipo) e por fim muda o TypeId dos tubos.
    /// </summary>
    public static void AplicarPorFamilia(
        Document doc, List<TipoTuboInfo> tipos, System.Action<string>? onLog = null)
    {
        // Grouping is by pipe type only, so every pipe of a listed type is retyped whatever its
        // system.
        var tubosPorTipo = _AgruparTubosPorTipo(doc);

        foreach (var tipo in tipos)
        {
            if (tipo.TipoId == null) continue;
            if (!tubosPorTipo.TryGetValue(tipo.TipoId, out var tubos)) continue;
            if (tubos.Count == 0) continue;

            var pipeTypeOriginal = doc.GetElement(tipo.TipoId) as PipeType;
            if (pipeTypeOriginal == null) continue;

            var nomeTipo = _SanitizarNome(tipo.Nome);

            // One suffix serves both names, so the material and the duplicated type get the same
            // name.
            var suffixIfc = System.Guid.NewGuid().ToString("N").Substring(0, 6);
            // Unlike the system path, a null color is not filtered here; _CriarMaterial then
            // leaves the new material's color at its defaults.
            var novoMatId = _CriarMaterial(doc, $"ARTEMIS_IFC_{nomeTipo}_{suffixIfc}", tipo.CorEscolhida);

            PipeType novoTipo;
            try
            {
                novoTipo = pipeTypeOriginal.Duplicate($"ARTEMIS_IFC_{nomeTipo}_{suffixIfc}") as PipeType;
            }
            catch (System.Exception ex)
            {
                onLog?.Invoke($"[Colorizador] Falha ao duplicar tipo '{tipo.Nome}': {ex.Message}");
                continue;
            }
            // If Duplicate returns something that is not a PipeType, this type is skipped without
            // a log entry.
            if (novoTipo == null) continue;

            // Nothing is written to _mapNovoTipoOriginal here, so a later system view override
            // treats these new types as originals.
            _AssociarMaterial(novoTipo, novoMatId);

            foreach (var tubo in tubos)
            {
                try { tubo.ChangeTypeId(novoTipo.Id); }
                catch (System.Exception ex)
                {
                    onLog?.Invoke($"[Colorizador] Swap falhou tubo {tubo.Id}: {ex.Message}");
                }
            }

            // Reports the group size together with the new type's name.
            onLog?.Invoke($"[Colorizador] Tipo '{tipo.Nome}': {tubos.Count} tubos -> {novoTipo.Name}");
        }
    }

    /// <summary>
    /// Keys pipes by (system type id, pipe type id). Only Pipe instances with an MEP system and
    /// valid ids are kept, and an exception on one element drops just that element.
    /// </summary>
    private static Dictionary<(ElementId SisId, ElementId TipoId), List<Element>> _AgruparPorSistemaETipo(Document doc)
    {
        var dict = new Dictionary<(ElementId, ElementId), List<Element>>();
        var tubos = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_PipeCurves)
            .WhereElementIsNotElementType()
            .Cast<Element>()
            .ToList();

        foreach (var tubo in tubos)
        {
            try
            {
                // The category can hold elements that are not Pipe; those are skipped.
                if (tubo is not Pipe pipe) continue;
                var sis = pipe.MEPSystem;
                if (sis == null) continue;
                // The key uses the system's type, not the system instance, so all systems sharing
                // a type fall into one group.
                var sisId = sis.GetTypeId();
                if (sisId == null || sisId == ElementId.InvalidElementId) continue;
                var tipoId = tubo.GetTypeId();
                if (tipoId == null || tipoId == ElementId.InvalidElementId) continue;
                var chave = (sisId, tipoId);
                if (!dict.ContainsKey(chave)) dict[chave] = new List<Element>();
                dict[chave].Add(tubo);
            }
            catch { }
        }

        return dict;
    }

    /// <summary>
    /// Same filtering as the system-and-type grouping, but keyed on the system type alone.
    /// </summary>
    private static Dictionary<ElementId, List<Element>> _AgruparTubosPorSistema(Document doc)
    {
        var dict = new Dictionary<ElementId, List<Element>>();
        var tubos = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_PipeCurves)
            .WhereElementIsNotElementType()
            .Cast<Element>()
            .ToList();

        foreach (var tubo in tubos)
        {
            try
            {
                if (tubo is not Pipe pipe) continue;
                var sis = pipe.MEPSystem;
                if (sis == null) continue;
                var sisId = sis.GetTypeId();
                if (sisId == null || sisId == ElementId.InvalidElementId) continue;
                if (!dict.ContainsKey(sisId)) dict[sisId] = new List<Element>();
                dict[sisId].Add(tubo);
            }
            catch { }
        }

        return dict;
    }

    /// <summary>
    /// Unlike the other groupings, this one needs neither a Pipe nor an MEP system and has no
    /// per-element catch.
    /// </summary>
    private static Dictionary<ElementId, List<Element>> _AgruparTubosPorTipo(Document doc)
    {
        var dict = new Dictionary<ElementId, List<Element>>();
        var tubos = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_PipeCurves)
            .WhereElementIsNotElementType()
            .Cast<Element>()
            .ToList();

        foreach (var tubo in tubos)
        {
            var tipoId = tubo.GetTypeId();
            if (tipoId == null || tipoId == ElementId.InvalidElementId) continue;
            if (!dict.ContainsKey(tipoId)) dict[tipoId] = new List<Element>();
            dict[tipoId].Add(tubo);
        }

        return dict;
    }

    /// <summary>
    /// Creates the material and copies the color channels into a new Color, opaque with shininess
    /// 64. The id is returned even when cor is null or a setting fails, in which case the material
    /// keeps its creation defaults.
    /// </summary>
    private static ElementId _CriarMaterial(Document doc, string nome, Color cor)
    {
        ElementId id = Material.Create(doc, nome);
        var mat = doc.GetElement(id) as Material;
        if (mat != null && cor != null)
        {
            try
            {
                mat.Color = new Color(cor.Red, cor.Green, cor.Blue);
                mat.Transparency = 0;
                mat.Shininess = 64;
            }
            catch { }
        }
        return id;
    }

    // Associa o material em todos os slots de material do PipeType.
    private static void _AssociarMaterial(PipeType tipo, ElementId matId)
    {
        // A null type or an invalid material makes this a no-op.
        if (tipo == null || matId == null || matId == ElementId.InvalidElementId) return;

        // Própria fabricação: material do tipo.
        try
        {
            var p = tipo.get_Parameter((BuiltInParameter)(-1002107L));
            if (p != null && !p.IsReadOnly)
                p.Set(matId);
        }
        catch { }

        try
        {
            // This built-in parameter is set only when it stores an ElementId, since a material id
            // fits no other storage type.
            var p = tipo.get_Parameter((BuiltInParameter)(-1140202L));
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId)
                p.Set(matId);
        }
        catch { }

        // Segmentos das routing preferences: material das peças referenciadas.
        try
        {
            var rpm = tipo.RoutingPreferenceManager;
            if (rpm != null)
            {
                // Each segment rule references a part, usually a pipe segment, whose material is
                // handled below.
                int countRules = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                for (int i = 0; i < countRules; i++)
                {
                    var rule = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                    if (rule == null) continue;
                    ElementId? pipeTypeId = rule.MEPPartId;
                    if (pipeTypeId == null || pipeTypeId == ElementId.InvalidElementId) continue;
                    var partType = tipo.Document.GetElement(pipeTypeId);
                    if (partType == null) continue;
                    // Segmento próprio para o tipo duplicado, com o material novo.
                    if (partType is PipeSegment seg)
                    {
                        try
                        {
                            // The new segment copies the old one's schedule type and size list but
                            // uses the new material, so the original segment keeps its material.
                            var novoSeg = PipeSegment.Create(tipo.Document, matId, seg.ScheduleTypeId, seg.GetSizes());
                            if (novoSeg != null)
                            {
                                var novaRegra = new RoutingPreferenceRule(novoSeg.Id, rule.Description);
                                // The criteria are copied so the new rule applies under the same
                                // conditions as the old one.
                                for (int c = 0; c < rule.NumberOfCriteria; c++)
                                    novaRegra.AddCriterion(rule.GetCriterion(c));
                                // Removing and re-adding at index i keeps the rule order and
                                // count, so the loop index stays valid.
                                rpm.RemoveRule(RoutingPreferenceRuleGroupType.Segments, i);
                                rpm.AddRule(RoutingPreferenceRuleGroupType.Segments, novaRegra, i);
                            }
                        }
                        catch { }
                        // After a segment rule, the parameter fallback is skipped whether or not a
                        // new segment was made.
                        continue;
                    }
                    try
                    {
                        // Parts that are not segments get the same built-in material parameter set
                        // directly.
                        var p = partType.get_Parameter((BuiltInParameter)(-1002107L));
                        if (p != null && !p.IsReadOnly)
                            p.Set(matId);
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Varredura: qualquer parâmetro ElementId editável com "Material" no nome.
        try
        {
            // Catches material slots the steps above missed, matching any writable ElementId
            // parameter whose name contains "Material" in any case. Each Set has its own catch.
            foreach (Parameter p in tipo.Parameters)
            {
                if (p == null || p.Definition == null) continue;
                if (p.StorageType != StorageType.ElementId) continue;
                if (p.IsReadOnly) continue;
                if (p.Definition.Name.IndexOf("Material", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try { p.Set(matId); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Override por Sistema na vista: pinta os tubos de cada Sistema com a cor
    /// escolhida (ou a do SubTipo), sem mexer em material de tipo — reversível.
    /// </summary>
    public static void AplicarOverridesNaVistaPorSistema(
        Document doc, View vista,
        List<SistemaInfo> sistemas, System.Action<string>? onLog = null)
    {
        // A null document, view or list makes the call a no-op.
        if (doc == null || vista == null || sistemas == null) return;

        // The solid fill is resolved once and shared by every override.
        ElementId solidFillId = _ResolverSolidFillId(doc);
        // Regrouped now, so pipes already retyped by AplicarPorSistema appear under their new type
        // ids.
        var tubosPorSistemaTipo = _AgruparPorSistemaETipo(doc);

        foreach (var sis in sistemas)
        {
            if (sis.SystemTypeId == null || sis.CorEscolhida == null) continue;

            foreach (var kvp in tubosPorSistemaTipo)
            {
                if (kvp.Key.SisId != sis.SystemTypeId) continue;

                // Tipos já duplicados voltam ao tipo original para consultar SubTipos.
                var tipoParaSub = kvp.Key.TipoId;
                // Example: a pipe on duplicate 9001 made from type 884 has its sub-type looked up
                // with 884. With no map entry, the current type id is used as it stands.
                if (_mapNovoTipoOriginal.TryGetValue(ElementIdCompat.ValorId(kvp.Key.TipoId), out var origem))
                    tipoParaSub = origem.TipoOriginalId;

                var cor = sis.CorEscolhida;
                if (sis.SubTipos != null)
                {
                    var sub = sis.SubTipos.FirstOrDefault(st => st.TipoId == tipoParaSub);
                    if (sub?.CorEscolhida != null)
                        cor = sub.CorEscolhida;
                }

                // One settings object per group, applied to each of its pipes.
                var ogs = _CriarOverride(cor, solidFillId);

                int n = 0;
                foreach (var tubo in kvp.Value)
                {
                    // n counts only the pipes whose override was applied.
                    try { vista.SetElementOverrides(tubo.Id, ogs); n++; }
                    catch { }
                }
                onLog?.Invoke($"[Colorizador] Override vista '{sis.Nome}' / tipoOriginal={tipoParaSub}: {n} tubos");
            }
        }
    }

    /// <summary>
    /// Override por Família (PipeType) na vista: pinta os tubos de cada tipo com a cor.
    /// </summary>
    public static void AplicarOverridesNaVistaPorFamilia(
        Document doc, View vista,
        List<TipoTuboInfo> tipos, System.Action<string>? onLog = null)
    {
        if (doc == null || vista == null || tipos == null) return;

        ElementId solidFillId = _ResolverSolidFillId(doc);
        var tubosPorTipo = _AgruparTubosPorTipo(doc);

        foreach (var tipo in tipos)
        {
            if (tipo.TipoId == null || tipo.CorEscolhida == null) continue;
            // Listed types with no pipes in the model are skipped without a log entry.
            if (!tubosPorTipo.TryGetValue(tipo.TipoId, out var tubos)) continue;

            var ogs = _CriarOverride(tipo.CorEscolhida, solidFillId);

            int n = 0;
            foreach (var tubo in tubos)
            {
                try { vista.SetElementOverrides(tubo.Id, ogs); n++; }
                catch { }
            }
            onLog?.Invoke($"[Colorizador] Override vista tipo '{tipo.Nome}': {n} tubos");
        }
    }

    /// <summary>
    /// Each setter has its own catch, so a rejected setting does not stop the rest. The color goes
    /// to projection lines and to the surface and cut foreground patterns.
    /// </summary>
    private static OverrideGraphicSettings _CriarOverride(Color cor, ElementId solidFillId)
    {
        var ogs = new OverrideGraphicSettings();
        try { ogs.SetProjectionLineColor(cor); } catch { }
        try { ogs.SetSurfaceForegroundPatternColor(cor); } catch { }
        try { ogs.SetCutForegroundPatternColor(cor); } catch { }

        // Pattern ids are set only when a solid fill exists; otherwise only the colors change.
        if (solidFillId != null && solidFillId != ElementId.InvalidElementId)
        {
            try { ogs.SetSurfaceForegroundPatternId(solidFillId); } catch { }
            try { ogs.SetCutForegroundPatternId(solidFillId); } catch { }
            try { ogs.SetSurfaceForegroundPatternVisible(true); } catch { }
            try { ogs.SetCutForegroundPatternVisible(true); } catch { }
        }

        return ogs;
    }

    /// <summary>
    /// Returns the first fill pattern element whose pattern is a solid fill, or InvalidElementId
    /// when none is found or the scan throws.
    /// </summary>
    private static ElementId _ResolverSolidFillId(Document doc)
    {
        try
        {
            var fpEs = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement));
            foreach (var e in fpEs)
            {
                var fpe = e as FillPatternElement;
                var fp = fpe?.GetFillPattern();
                if (fp != null && fp.IsSolidFill)
                    return e.Id;
            }
        }
        catch { }

        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Drops the listed characters, trims the ends and cuts the result to 40 characters. Null,
    /// empty or fully removed names become "Sistema". Example: "AF: Fria / 25" becomes "AF Fria
    /// 25".
    /// </summary>
    private static string _SanitizarNome(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return "Sistema";
        var invalid = new[] { ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '"', '\\', '/', '\n', '\r', '\t' };
        var limpo = new string(nome.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        if (limpo.Length > 40) limpo = limpo.Substring(0, 40);
        return string.IsNullOrEmpty(limpo) ? "Sistema" : limpo;
    }
}
