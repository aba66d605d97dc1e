/*
 * Gathers the printable views and schedules of a Revit document as PlaceableItem records and lists
 * its title block types. It also defines the sheet size, layout and grouping data used to arrange
 * those items on sheets. CollectAll classifies plain views and schedules separately, then flags
 * items already placed on a sheet, then sorts the result. Layout regions store position and size
 * as percentages of a sheet's usable area and become millimetres only when measured against a
 * SheetSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Item posicionavel: vista ou tabela</summary>
    public class PlaceableItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public PlaceableType Type { get; set; }
        public string TypeLabel { get; set; }
        public string IconSymbol { get; set; }
        public string Discipline { get; set; }
        public string Scale { get; set; }
        /// <summary>
        /// Crop box width in millimetres. It stays 0 when the crop box is inactive or cannot be
        /// read, and always for schedules.
        /// </summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        /// <summary>
        /// Set only by _MarkPlacedItems; false until CollectAll has run it.
        /// </summary>
        public bool IsOnSheet { get; set; }
        /// <summary>
        /// Number of the first sheet found holding this view, in sheet collector order.
        /// </summary>
        public string SheetNumber { get; set; }
        /// <summary>
        /// True for legends and for every schedule; false for all other view types.
        /// </summary>
        public bool CanBePlacedMultiple { get; set; }
        /// <summary>
        /// Example: scale "1:50" and label "Corte" give "1:50 | Corte"; schedules show "—" in the
        /// scale slot.
        /// </summary>
        public string DisplayInfo => $"{Scale} | {TypeLabel}";
    }

    /// <summary>Coleta vistas e tabelas do projeto</summary>
    public class ViewCollector
    {
        /// <summary>
        /// Every collector in this class queries this document; it is never reassigned after
        /// construction.
        /// </summary>
        private readonly Document _doc;

        public ViewCollector(Document doc)
        {
            _doc = doc;
        }

        public List<PlaceableItem> CollectAll()
        {
            var items = new List<PlaceableItem>();
            // Templates and views that cannot be printed are excluded here, so they never reach
            // the classifiers.
            var views = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .ToList();

            foreach (var view in views)
            {
                // ViewSheet and ViewSchedule are both View subclasses, so this collector returns
                // them too. Schedules are skipped so they are not listed twice, because the second
                // collector handles them with their own classification.
                if (view is ViewSheet) continue;
                if (view is ViewSchedule) continue;
                
                var item = _ClassifyView(view);
                if (item != null)
                    items.Add(item);
            }

            // Revision schedules embedded in title blocks are filtered out, leaving only schedules
            // that can be placed on their own.
            var schedules = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule)
                .ToList();

            foreach (var sched in schedules)
            {
                var item = _ClassifySchedule(sched);
                if (item != null)
                    items.Add(item);
            }

            // Runs after both lists are filled, so placement is checked for views and schedules
            // alike.
            _MarkPlacedItems(items);

            // Sorted first by the numeric order of the PlaceableType enum, then by name within
            // each type.
            return items.OrderBy(i => i.Type).ThenBy(i => i.Name).ToList();
        }

        /// <summary>
        /// Maps the view type to an enum value, label and icon, then reads scale, discipline and
        /// crop size. Failures in these reads are swallowed and leave default values.
        /// </summary>
        private PlaceableItem _ClassifyView(View view)
        {
            PlaceableType typeEnum;
            string typeLabel;
            string icon;
            bool canPlaceMultiple = false;

            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                    typeEnum = PlaceableType.PlantaBaixa;
                    typeLabel = "Planta Baixa";
                    icon = "▣";
                    break;
                case ViewType.CeilingPlan:
                    typeEnum = PlaceableType.PlantaForro;
                    typeLabel = "Planta Forro";
                    icon = "▣";
                    break;
                case ViewType.AreaPlan:
                    typeEnum = PlaceableType.PlantaArea;
                    typeLabel = "Planta Area";
                    icon = "▣";
                    break;
                case ViewType.Elevation:
                    typeEnum = PlaceableType.Elevacao;
                    typeLabel = "Elevacao";
                    icon = "▷";
                    break;
                case ViewType.Section:
                    typeEnum = PlaceableType.Corte;
                    typeLabel = "Corte";
                    icon = "✂";
                    break;
                case ViewType.ThreeD:
                    typeEnum = PlaceableType.Vista3D;
                    typeLabel = "Vista 3D";
                    icon = "◇";
                    break;
                case ViewType.DraftingView:
                    typeEnum = PlaceableType.Detalhe;
                    typeLabel = "Detalhe";
                    icon = "✎";
                    break;
                case ViewType.Legend:
                    typeEnum = PlaceableType.Legenda;
                    typeLabel = "Legenda";
                    icon = "☰";
                    // Only legends get true among plain views, since this is the sole branch that
                    // changes the flag.
                    canPlaceMultiple = true;
                    break;
                default:
                    // Unlisted view types fall into Outro and use the enum name itself as their
                    // label.
                    typeEnum = PlaceableType.Outro;
                    typeLabel = view.ViewType.ToString();
                    icon = "○";
                    break;
            }

            // The dash remains when the view has no VIEW_SCALE value or reading it throws. A
            // stored integer of 100 yields "1:100".
            string scale = "—";
            try
            {
                var scaleParam = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                if (scaleParam != null && scaleParam.HasValue)
                {
                    int scaleValue = scaleParam.AsInteger();
                    scale = $"1:{scaleValue}";
                }
            }
            catch { }

            string discipline = _ExtractDiscipline(view);

            // Example: a crop box 2 feet wide and 1.5 feet tall gives 609.6 mm by 457.2 mm. Views
            // without an active crop box keep 0 by 0.
            double widthMm = 0, heightMm = 0;
            try
            {
                if (view.CropBoxActive)
                {
                    var bb = view.CropBox;
                    // Coordenadas internas do Revit estão em pés; converto para mm
                    widthMm = (bb.Max.X - bb.Min.X) * 304.8;
                    heightMm = (bb.Max.Y - bb.Min.Y) * 304.8;
                }
            }
            catch { }

            return new PlaceableItem
            {
                Id = view.Id,
                Name = view.Name,
                Type = typeEnum,
                TypeLabel = typeLabel,
                IconSymbol = icon,
                Discipline = discipline,
                Scale = scale,
                WidthMm = widthMm,
                HeightMm = heightMm,
                CanBePlacedMultiple = canPlaceMultiple
            };
        }

        /// <summary>
        /// If reading the schedule definition throws, the schedule is treated as a plain Tabela
        /// rather than a material takeoff.
        /// </summary>
        private PlaceableItem _ClassifySchedule(ViewSchedule sched)
        {
            bool isMaterial = false;
            try
            {
                isMaterial = sched.Definition.IsMaterialTakeoff;
            }
            catch { }

            var typeEnum = isMaterial ? PlaceableType.ListaMateriais : PlaceableType.Tabela;
            var typeLabel = isMaterial ? "Lista de Materiais" : "Tabela";
            var icon = isMaterial ? "☷" : "≡";

            return new PlaceableItem
            {
                Id = sched.Id,
                Name = sched.Name,
                Type = typeEnum,
                TypeLabel = typeLabel,
                IconSymbol = icon,
                Discipline = _ExtractDiscipline(sched),
                Scale = "—",
                WidthMm = 0,
                HeightMm = 0,
                CanBePlacedMultiple = true
            };
        }

        /// <summary>
        /// The VIEW_DISCIPLINE display string wins unless it is empty or the literal "None".
        /// Otherwise the upper-cased name is tested against keywords in fixed order, and the first
        /// match wins. Contains matches anywhere in the name, so "PLANTA PLUVIAL" passes the
        /// earlier tests and returns "Pluvial". Short tokens such as "AF" or "AP" also match inside
        /// longer words. A null name becomes an empty string and falls through to "Geral".
        /// </summary>
        private string _ExtractDiscipline(View view)
        {
            string name = (view.Name ?? "").ToUpperInvariant();
            
            try
            {
                var discipParam = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                if (discipParam != null && discipParam.HasValue)
                {
                    string dv = discipParam.AsValueString();
                    if (!string.IsNullOrEmpty(dv) && dv != "None")
                        return dv;
                }
            }
            catch { }

            if (name.Contains("ESGOTO") || name.Contains("ESG")) return "Esgoto";
            if (name.Contains("AGUA FRIA") || name.Contains("AF") || name.Contains("A.F")) return "Agua Fria";
            if (name.Contains("AGUA QUENTE") || name.Contains("AQ") || name.Contains("A.Q")) return "Agua Quente";
            if (name.Contains("INCENDIO") || name.Contains("INC")) return "Incendio";
            if (name.Contains("GAS") || name.Contains("GLP")) return "Gas";
            if (name.Contains("PLUVIAL") || name.Contains("AP")) return "Pluvial";
            if (name.Contains("SANITARIO") || name.Contains("SAN")) return "Sanitario";
            if (name.Contains("HIDRAULIC") || name.Contains("HID")) return "Hidraulica";
            if (name.Contains("IMPLANTA")) return "Implantacao";
            if (name.Contains("COBERT")) return "Cobertura";

            return "Geral";
        }

        /// <summary>
        /// Builds a map from each placed view id to a sheet number, then copies that number onto
        /// matching items. Placeholder sheets are ignored, so views on them stay unflagged.
        /// </summary>
        private void _MarkPlacedItems(List<PlaceableItem> items)
        {
            var sheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .ToList();

            var placedViewIds = new Dictionary<ElementId, string>();

            foreach (var sheet in sheets)
            {
                var placedViews = sheet.GetAllPlacedViews();
                foreach (var vid in placedViews)
                {
                    // The first sheet seen is kept. A view placed on several sheets, such as a
                    // legend, reports only that first sheet number.
                    if (!placedViewIds.ContainsKey(vid))
                    {
                        placedViewIds[vid] = sheet.SheetNumber;
                    }
                }
            }

            foreach (var item in items)
            {
                if (placedViewIds.ContainsKey(item.Id))
                {
                    item.IsOnSheet = true;
                    item.SheetNumber = placedViewIds[item.Id];
                }
            }
        }

        /// <summary>
        /// Collects title block types, not placed instances, and returns them sorted by name.
        /// </summary>
        public List<(ElementId Id, string Name)> GetAvailableTitleBlocks()
        {
            var list = new List<(ElementId, string)>();
            var collector = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType();

            foreach (var elem in collector.ToList())
            {
                list.Add((elem.Id, elem.Name));
            }

            return list.OrderBy(x => x.Item2).ToList();
        }
    }

    /// <summary>
    /// All dimensions are in millimetres, with sheets stored landscape (width greater than height).
    /// The default left margin of 25 is wider than the other three margins of 10.
    /// </summary>
    public class SheetSize
    {
        public string Name { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double MarginLeft { get; set; } = 25;
        public double MarginRight { get; set; } = 10;
        public double MarginTop { get; set; } = 10;
        public double MarginBottom { get; set; } = 10;

        /// <summary>
        /// Example for A1: 841 − 25 − 10 = 806 mm.
        /// </summary>
        public double UsableWidth => WidthMm - MarginLeft - MarginRight;
        /// <summary>
        /// Example for A1: 594 − 10 − 10 = 574 mm.
        /// </summary>
        public double UsableHeight => HeightMm - MarginTop - MarginBottom;

        public override string ToString() => $"{Name} ({WidthMm}x{HeightMm}mm)";

        /// <summary>
        /// Returns new instances on each call, so a caller can change margins without affecting
        /// later calls.
        /// </summary>
        public static List<SheetSize> GetStandardSizes()
        {
            return new List<SheetSize>
            {
                new SheetSize { Name = "A0", WidthMm = 1189, HeightMm = 841 },
                new SheetSize { Name = "A1", WidthMm = 841, HeightMm = 594 },
                new SheetSize { Name = "A2", WidthMm = 594, HeightMm = 420 },
                new SheetSize { Name = "A3", WidthMm = 420, HeightMm = 297 },
                new SheetSize { Name = "A4", WidthMm = 297, HeightMm = 210 }
            };
        }
    }

    public class LayoutRegion
    {
        /// <summary>
        /// Id is the first 8 hex characters of a new GUID, so every new region gets a different
        /// short id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Name { get; set; }
        public string RegionType { get; set; }
        public double XPercent { get; set; }
        public double YPercent { get; set; }
        public double WidthPercent { get; set; }
        public double HeightPercent { get; set; }

        public double GetXMm(SheetSize sheet)
        {
            // Example on A1 with default margins: XPercent 50 gives 25 + 806 × 50 / 100 = 428 mm.
            return sheet.MarginLeft + (sheet.UsableWidth * XPercent / 100);
        }

        public double GetYMm(SheetSize sheet)
        {
            // Y is measured upward from the bottom margin. On A1, YPercent 0 gives 10 mm and 100
            // gives 584 mm.
            return sheet.MarginBottom + (sheet.UsableHeight * YPercent / 100);
        }

        public double GetWidthMm(SheetSize sheet)
        {
            return sheet.UsableWidth * WidthPercent / 100;
        }

        public double GetHeightMm(SheetSize sheet)
        {
            return sheet.UsableHeight * HeightPercent / 100;
        }

        /// <summary>
        /// The copy receives a fresh Id, so anything keyed by the old region Id does not follow it.
        /// </summary>
        public LayoutRegion Clone()
        {
            return new LayoutRegion
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = Name,
                RegionType = RegionType,
                XPercent = XPercent,
                YPercent = YPercent,
                WidthPercent = WidthPercent,
                HeightPercent = HeightPercent
            };
        }
    }

    /// <summary>
    /// Carries its own size and margins (defaulting to 841 × 594 with margins of 7, 7, 25 and 7),
    /// separate from the SheetSize values above.
    /// </summary>
    public class LayoutTemplate
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Name { get; set; }
        public string SheetSizeName { get; set; }
        public List<LayoutRegion> Regions { get; set; } = new List<LayoutRegion>();
        public bool IsBuiltIn { get; set; }
        public string Orientacao { get; set; } = "Paisagem";
        public double LarguraMm { get; set; } = 841.0;
        public double AlturaMm { get; set; } = 594.0;
        public double MargemSup { get; set; } = 7.0;
        public double MargemInf { get; set; } = 7.0;
        public double MargemEsq { get; set; } = 25.0;
        public double MargemDir { get; set; } = 7.0;
        public bool TemCarimbo { get; set; } = false;
        public double CarimboX { get; set; } = 75.0;
        public double CarimboY { get; set; } = 0.0;
        public double CarimboW { get; set; } = 25.0;
        public double CarimboH { get; set; } = 15.0;

        /// <summary>
        /// The copy gets a new Id and a " (copia)" suffix and is never marked built-in. Its regions
        /// are cloned one by one, so their Ids change as well.
        /// </summary>
        public LayoutTemplate Clone()
        {
            return new LayoutTemplate
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = Name + " (copia)",
                SheetSizeName = SheetSizeName,
                Regions = Regions.Select(r => r.Clone()).ToList(),
                IsBuiltIn = false,
                Orientacao = Orientacao,
                LarguraMm = LarguraMm,
                AlturaMm = AlturaMm,
                MargemSup = MargemSup,
                MargemInf = MargemInf,
                MargemEsq = MargemEsq,
                MargemDir = MargemDir,
                TemCarimbo = TemCarimbo,
                CarimboX = CarimboX,
                CarimboY = CarimboY,
                CarimboW = CarimboW,
                CarimboH = CarimboH
            };
        }
    }

    public class SheetGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Defaults to the "A1" name used in SheetSize.GetStandardSizes.
        /// </summary>
        public string SheetSizeName { get; set; } = "A1";
        public string LayoutTemplateId { get; set; }
        public string TitleBlockId { get; set; }
        public string LogoPath { get; set; }
        public List<PlaceableItem> Items { get; set; } = new List<PlaceableItem>();
        public Dictionary<string, long> RegionAssignments { get; set; } = new Dictionary<string, long>();
    }
}
