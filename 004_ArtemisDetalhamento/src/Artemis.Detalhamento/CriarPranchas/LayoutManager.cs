/*
 * Keeps the set of sheet layout templates: five fixed built-in ones created in the constructor,
 * plus custom ones added at run time or read from a text file. Each template names a sheet size
 * and lists regions whose position and size are percentages of the sheet. Custom templates
 * round-trip through a pipe-delimited file via SaveCustomTemplates and LoadCustomTemplates.
 * Built-ins are never written to that file, and RemoveTemplate never removes them. Static helpers
 * map a region type code to a display label and a color string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    public class LayoutManager
    {
        /// <summary>
        /// Returns the live backing list, not a copy, so callers that add or remove through it
        /// bypass the IsBuiltIn handling of AddTemplate and RemoveTemplate.
        /// </summary>
        public List<LayoutTemplate> Templates => _templates;
        private List<LayoutTemplate> _templates = new List<LayoutTemplate>();

        public LayoutManager()
        {
            // Built-ins go in first, so they precede every custom template in the list and win
            // GetTemplate lookups when a custom template reuses one of their Ids.
            _LoadBuiltInTemplates();
        }

        private void _LoadBuiltInTemplates()
        {
            // In every built-in, X plus width and Y plus height stay within 100. For example, here
            // the columns span 0-30, 30-55, 55-75 and 75-100, and the upper row runs from Y 45 to
            // 45+55 = 100.
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_banheiro",
                Name = "Banheiro - Completo",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 45, WidthPercent = 30, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao", RegionType = "elevacao", XPercent = 30, YPercent = 45, WidthPercent = 25, HeightPercent = 55 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 55, YPercent = 45, WidthPercent = 20, HeightPercent = 55 },
                    new LayoutRegion { Name = "Isometrico Coord.", RegionType = "3d", XPercent = 55, YPercent = 0, WidthPercent = 20, HeightPercent = 45 },
                    new LayoutRegion { Name = "Quantitativo Tubos", RegionType = "tabela", XPercent = 75, YPercent = 55, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Quantitativo Pecas", RegionType = "tabela", XPercent = 75, YPercent = 35, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Detalhe 1", RegionType = "detalhe", XPercent = 0, YPercent = 0, WidthPercent = 30, HeightPercent = 45 },
                    new LayoutRegion { Name = "Detalhe 2", RegionType = "detalhe", XPercent = 30, YPercent = 0, WidthPercent = 25, HeightPercent = 45 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 75, YPercent = 10, WidthPercent = 25, HeightPercent = 25 }
                }
            });

            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_banheiro_simples",
                Name = "Banheiro - Simples",
                SheetSizeName = "A2",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 40, WidthPercent = 40, HeightPercent = 60 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 40, YPercent = 40, WidthPercent = 30, HeightPercent = 60 },
                    new LayoutRegion { Name = "Isometrico Coord", RegionType = "3d", XPercent = 40, YPercent = 0, WidthPercent = 30, HeightPercent = 40 },
                    new LayoutRegion { Name = "Detalhe 1", RegionType = "detalhe", XPercent = 0, YPercent = 0, WidthPercent = 40, HeightPercent = 40 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 70, YPercent = 30, WidthPercent = 30, HeightPercent = 40 },
                    new LayoutRegion { Name = "Quantitativo", RegionType = "tabela", XPercent = 70, YPercent = 0, WidthPercent = 30, HeightPercent = 30 }
                }
            });

            // The right-hand column stacks four regions at Y 15-55, 55-70, 70-85 and 85-100,
            // leaving 0-15 unassigned beside the full-height plan.
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_implantacao",
                Name = "Implantacao Geral",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 0, WidthPercent = 70, HeightPercent = 100 },
                    new LayoutRegion { Name = "Legenda Tubos", RegionType = "legenda", XPercent = 70, YPercent = 70, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Legenda Pontos", RegionType = "legenda", XPercent = 70, YPercent = 55, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Indicacao", RegionType = "legenda", XPercent = 70, YPercent = 85, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 70, YPercent = 15, WidthPercent = 30, HeightPercent = 40 }
                }
            });

            // The three elevations split the lower band at X 0-33, 33-66 and 66-100, and the two
            // tables share the 75-100 column above the 55 line.
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_elevacoes",
                Name = "Elevacoes (3 vistas)",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 55, WidthPercent = 45, HeightPercent = 45 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 45, YPercent = 55, WidthPercent = 30, HeightPercent = 45 },
                    new LayoutRegion { Name = "Elevacao 1", RegionType = "elevacao", XPercent = 0, YPercent = 0, WidthPercent = 33, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao 2", RegionType = "elevacao", XPercent = 33, YPercent = 0, WidthPercent = 33, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao 3", RegionType = "elevacao", XPercent = 66, YPercent = 0, WidthPercent = 34, HeightPercent = 55 },
                    new LayoutRegion { Name = "Quantitativo", RegionType = "tabela", XPercent = 75, YPercent = 55, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 75, YPercent = 75, WidthPercent = 25, HeightPercent = 25 }
                }
            });

            // A single region covering the whole sheet.
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_livre",
                Name = "Folha Livre",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Area 1", RegionType = "livre", XPercent = 0, YPercent = 0, WidthPercent = 100, HeightPercent = 100 }
                }
            });
        }

        public void AddTemplate(LayoutTemplate template)
        {
            // Forced to false so the template can later be removed and is included by
            // SaveCustomTemplates; a null argument throws here, and Ids are not checked for
            // duplicates.
            template.IsBuiltIn = false;
            _templates.Add(template);
        }

        public void RemoveTemplate(string templateId)
        {
            // The IsBuiltIn test shields built-ins. Every custom template with that Id is removed,
            // and an unknown Id changes nothing.
            _templates.RemoveAll(t => t.Id == templateId && !t.IsBuiltIn);
        }

        public LayoutTemplate GetTemplate(string templateId)
        {
            // Returns the first match in list order, or null when no template has the Id.
            return _templates.FirstOrDefault(t => t.Id == templateId);
        }

        public void SaveCustomTemplates(string filePath)
        {
            var custom = _templates.Where(t => !t.IsBuiltIn).ToList();
            var lines = new List<string>();

            foreach (var tpl in custom)
            {
                // Each template is written as a TEMPLATE header, one REGION line per region, then
                // an END line that LoadCustomTemplates needs in order to commit it. Fields are
                // split on '|' when read back, so a value containing '|' would shift the fields
                // after it.
                lines.Add($"TEMPLATE|{tpl.Id}|{tpl.Name}|{tpl.SheetSizeName}");
                foreach (var r in tpl.Regions)
                {
                    // Invariant formatting writes numbers with '.' as the decimal separator,
                    // matching the InvariantCulture parse on load whatever the machine's culture
                    // is; e.g. 12.5 is written as 12.5, never 12,5.
                    lines.Add(FormattableString.Invariant($"REGION|{r.Id}|{r.Name}|{r.RegionType}|{r.XPercent}|{r.YPercent}|{r.WidthPercent}|{r.HeightPercent}"));
                }
                lines.Add("END");
            }

            // Overwrites the whole file; with no custom templates the file ends up empty.
            File.WriteAllLines(filePath, lines);
        }

        public void LoadCustomTemplates(string filePath)
        {
            // A missing file is treated as having no custom templates and raises no error.
            if (!File.Exists(filePath)) return;

            var lines = File.ReadAllLines(filePath);
            // Template being built; it joins the list only when its END line arrives.
            LayoutTemplate current = null;

            // Loaded templates are appended without clearing the list, so loading the same file
            // twice yields duplicate entries.
            foreach (var line in lines)
            {
                var parts = line.Split('|');
                // The length checks skip short or malformed lines. A blank line splits to one
                // empty part and matches no branch.
                if (parts[0] == "TEMPLATE" && parts.Length >= 4)
                {
                    // A new TEMPLATE line replaces any template still open. So a template lacking
                    // END is dropped, as is one still open at end of file.
                    current = new LayoutTemplate
                    {
                        Id = parts[1],
                        Name = parts[2],
                        SheetSizeName = parts[3],
                        IsBuiltIn = false
                    };
                }
                else if (parts[0] == "REGION" && parts.Length >= 8 && current != null)
                {
                    // REGION lines arriving with no open template are ignored. A non-numeric
                    // coordinate makes double.Parse throw, and templates committed before that
                    // line stay in the list.
                    current.Regions.Add(new LayoutRegion
                    {
                        Id = parts[1],
                        Name = parts[2],
                        RegionType = parts[3],
                        XPercent = double.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture),
                        YPercent = double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture),
                        WidthPercent = double.Parse(parts[6], System.Globalization.CultureInfo.InvariantCulture),
                        HeightPercent = double.Parse(parts[7], System.Globalization.CultureInfo.InvariantCulture)
                    });
                }
                else if (parts[0] == "END" && current != null)
                {
                    // Resetting current after the add means a REGION line between END and the next
                    // TEMPLATE is ignored.
                    _templates.Add(current);
                    current = null;
                }
            }
        }

        /// <summary>
        /// Maps a region type code to its display label. Codes not listed come back unchanged, and
        /// null comes back as null.
        /// </summary>
        public static string GetRegionTypeLabel(string regionType)
        {
            switch (regionType)
            {
                case "planta": return "Planta";
                case "elevacao": return "Elevacao";
                case "corte": return "Corte";
                case "3d": return "Vista 3D";
                case "detalhe": return "Detalhe";
                case "legenda": return "Legenda";
                case "tabela": return "Tabela";
                case "livre": return "Livre";
                case "divisor": return "Divisor";
                default: return regionType;
            }
        }

        /// <summary>
        /// Returns a '#RRGGBB' color string per region type code, with one shared fallback for any
        /// other code, including null.
        /// </summary>
        public static string GetRegionTypeColor(string regionType)
        {
            switch (regionType)
            {
                case "planta": return "#2E86C1";
                case "elevacao": return "#28B463";
                case "corte": return "#E67E22";
                case "3d": return "#8E44AD";
                case "detalhe": return "#E74C3C";
                case "legenda": return "#F1C40F";
                case "tabela": return "#95A5A6";
                case "livre": return "#BDC3C7";
                case "divisor": return "#A0A8B8";
                default: return "#7F8C8D";
            }
        }
    }
}
