/*
 * Creates Revit sheets from the groups inside one transaction. For each group it picks the layout
 * template, works out the sheet size in millimetres, creates the sheet with the chosen title
 * block, matches the layout regions to the group's views and schedules, and places each one at its
 * region's position converted to feet. Any exception rolls back the whole transaction and resets
 * the counters, so the result reports either every sheet or none. Items that cannot be placed are
 * skipped with a warning instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Gera as pranchas: uma por grupo, com o carimbo escolhido e as vistas nas regioes do layout</summary>
    public class SheetGenerator
    {
        /// <summary>
        /// Revit lengths are in feet, so region positions in millimetres are divided by this value:
        /// 304.8 mm becomes 1.0.
        /// </summary>
        private const double MmPorPe = 304.8;
        private readonly Document _doc;

        public SheetGenerator(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Cria as pranchas dos grupos numa transacao. Cada item vai para a regiao atribuida
        /// (RegionAssignments) ou para a proxima regiao livre do mesmo tipo; vistas que ja
        /// estao em prancha ficam de fora e viram aviso.
        /// </summary>
        public GenerationResult Gerar(IList<SheetGroup> grupos, LayoutManager layouts)
        {
            var result = new GenerationResult();
            using (var t = new Transaction(_doc, "ArtemisX — Criar Pranchas"))
            {
                try
                {
                    t.Start();
                    foreach (var grupo in grupos)
                        _GerarGrupo(grupo, layouts, result);
                    t.Commit();
                    result.Success = true;
                }
                catch (Exception ex)
                {
                    // The rollback also removes the sheets made for earlier groups, so the
                    // counters and the id list are cleared to match.
                    if (t.HasStarted()) t.RollBack();
                    result.Success = false;
                    result.ErrorMessage = ex.Message;
                    result.SheetsCreated = 0;
                    result.ViewportsPlaced = 0;
                    result.CreatedSheetIds.Clear();
                }
            }
            return result;
        }

        private void _GerarGrupo(SheetGroup grupo, LayoutManager layouts, GenerationResult result)
        {
            // An empty group gets no sheet, and the other groups carry on.
            if (grupo.Items.Count == 0)
            {
                result.Warnings.Add($"Grupo '{grupo.Name}' sem vistas: prancha nao criada.");
                return;
            }

            // If the group's template id is not known, the built-in "livre" template is used
            // instead.
            var template = layouts.GetTemplate(grupo.LayoutTemplateId) ?? layouts.GetTemplate("builtin_livre");
            var padrao = SheetSize.GetStandardSizes().FirstOrDefault(s => s.Name == grupo.SheetSizeName);
            // In portrait the standard width and height are swapped: a size listed as 420 wide by
            // 297 high becomes 297 by 420. With no matching standard size, the template's own
            // dimensions are used.
            bool retrato = template.Orientacao == "Retrato";
            var size = new SheetSize
            {
                Name = grupo.SheetSizeName,
                WidthMm = padrao == null ? template.LarguraMm : retrato ? padrao.HeightMm : padrao.WidthMm,
                HeightMm = padrao == null ? template.AlturaMm : retrato ? padrao.WidthMm : padrao.HeightMm,
                MarginLeft = template.MargemEsq, MarginRight = template.MargemDir,
                MarginTop = template.MargemSup, MarginBottom = template.MargemInf
            };

            // A title block id that does not parse gives InvalidElementId, and the sheet is then
            // created without a title block.
            var titleBlockId = long.TryParse(grupo.TitleBlockId, out long tb) ? new ElementId(tb) : ElementId.InvalidElementId;
            var sheet = ViewSheet.Create(_doc, titleBlockId);
            // A blank group name falls back to "Prancha" followed by the group id.
            sheet.Name = string.IsNullOrWhiteSpace(grupo.Name) ? $"Prancha {grupo.Id}" : grupo.Name;
            result.SheetsCreated++;
            result.CreatedSheetIds.Add(sheet.Id);

            // Regiao -> item: primeiro as atribuicoes do usuario, depois as regioes livres por tipo
            var regioes = template.Regions.Where(r => r.RegionType != "divisor").ToList();
            var porRegiao = new Dictionary<LayoutRegion, PlaceableItem>();
            var itens = new List<PlaceableItem>();
            foreach (var item in grupo.Items)
            {
                // Schedules are always kept. Other views are kept only if Revit allows them on
                // this sheet; the rest produce a warning that includes the current sheet number
                // when it is known.
                if (_doc.GetElement(item.Id) is ViewSchedule || Viewport.CanAddViewToSheet(_doc, sheet.Id, item.Id)) itens.Add(item);
                else result.Warnings.Add($"'{item.Name}' ja esta em prancha{(string.IsNullOrEmpty(item.SheetNumber) ? "" : " (" + item.SheetNumber + ")")}: ignorada.");
            }
            foreach (var r in regioes)
            {
                // User assignments are applied first. An assignment whose item was filtered out
                // above, or is not in the group, is dropped and leaves the region free.
                if (grupo.RegionAssignments.TryGetValue(r.Id, out long itemId))
                {
                    var item = itens.FirstOrDefault(i => i.Id.ValorId() == itemId);
                    if (item != null) porRegiao[r] = item;
                }
            }
            // Each remaining item takes the first free region, in template order, whose type
            // accepts it. For example, with two sections, one "corte" region and one "livre"
            // region, the first section goes to "corte" and the second to "livre".
            foreach (var item in itens.Where(i => !porRegiao.ContainsValue(i)))
            {
                var livre = regioes.FirstOrDefault(r => !porRegiao.ContainsKey(r) && _TipoCabe(r.RegionType, item.Type));
                if (livre != null) porRegiao[livre] = item;
                else result.Warnings.Add($"'{item.Name}': sem regiao livre no layout '{template.Name}'.");
            }

            // If no region was filled, the sheet is deleted and the counters are undone; the
            // placement loop below then runs zero times.
            if (porRegiao.Count == 0)
            {
                _doc.Delete(sheet.Id);
                result.SheetsCreated--;
                result.CreatedSheetIds.Remove(sheet.Id);
            }
            foreach (var par in porRegiao)
            {
                var r = par.Key;
                var item = par.Value;
                // Region geometry is computed from size, so margins and orientation shift the
                // positions.
                double x = r.GetXMm(size), y = r.GetYMm(size), w = r.GetWidthMm(size), h = r.GetHeightMm(size);

                // A schedule instance is anchored at its upper-left corner (x, y + h). The code
                // takes y as the region's lower edge, with y growing upward.
                if (_doc.GetElement(item.Id) is ViewSchedule)
                {
                    // Tabela: o ponto e o canto superior esquerdo
                    ScheduleSheetInstance.Create(_doc, sheet.Id, item.Id, new XYZ(x / MmPorPe, (y + h) / MmPorPe, 0));
                    result.ViewportsPlaced++;
                    continue;
                }

                // A viewport is centred in its region. For a region with x 20, y 30, w 200 and h
                // 100 mm, the centre is (120, 80) mm, which is about (0.394, 0.262) ft.
                Viewport.Create(_doc, sheet.Id, item.Id, new XYZ((x + w / 2) / MmPorPe, (y + h / 2) / MmPorPe, 0));
                result.ViewportsPlaced++;
            }
        }

        /// <summary>
        /// Maps region type strings to item types. "livre" accepts anything, and an unknown type
        /// accepts nothing, so such regions are filled only through explicit assignments.
        /// </summary>
        private static bool _TipoCabe(string regionType, PlaceableType tipo)
        {
            switch (regionType)
            {
                case "planta": return tipo == PlaceableType.PlantaBaixa || tipo == PlaceableType.PlantaForro || tipo == PlaceableType.PlantaArea;
                case "elevacao": return tipo == PlaceableType.Elevacao;
                case "corte": return tipo == PlaceableType.Corte;
                case "3d": return tipo == PlaceableType.Vista3D;
                case "detalhe": return tipo == PlaceableType.Detalhe;
                case "legenda": return tipo == PlaceableType.Legenda;
                case "tabela": return tipo == PlaceableType.Tabela || tipo == PlaceableType.ListaMateriais;
                case "livre": return true;
                default: return false;
            }
        }
    }
}
