/*
 * Previews, edits and saves sheet layout templates, and switches the main window between its
 * sections. _AbrirEditorLayout either picks the selected group's template or builds a new copy,
 * stores it in _editingTemplate and opens the "Editor" section. _RefreshEditorCanvas redraws that
 * template from scratch, and _AddEditorRegion adds regions to it. _SaveEditedLayout writes the
 * template into _layoutManager, links it to the originating group, records its sheet settings in
 * preferencias.cfg and saves the custom-template file; it then clears the editing state and
 * returns to "Agrupar". _CarregarLayoutDoCfg reads those cfg keys back into a template, and
 * _TrocarSecao with its nav helpers swaps the visible page and the highlighted sidebar item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CriarPranchasEngine;
using Artemis.FrontEnd.CriarPranchas.Splash;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Rebuilds the whole preview on every call. It resolves the sheet size in mm and computes
        /// one uniform mm-to-pixel scale. It then draws the sheet, the dashed usable area, each
        /// region and the optional stamp, in that stacking order. The pixel offsets it computes are
        /// stored in fields for the canvas handler.
        /// </summary>
        private void _RefreshEditorCanvas()
        {
            // Returns before clearing, so without a template the canvas keeps whatever was last
            // drawn.
            if (_editorCanvas == null || _editingTemplate == null) return;
            _editorCanvas.Children.Clear();

            double sheetW = _editingTemplate.LarguraMm;
            double sheetH = _editingTemplate.AlturaMm;

            // Aplica defaults de folha caso o template ainda esteja zerado
            if (sheetW <= 0 || sheetH <= 0)
            {
                // Fallback order for the base size is the template's named size, then "A1", then
                // the first standard size. Only "Retrato" gives portrait (width is the shorter
                // side); any other value, including null, gives landscape.
                var sheets = SheetSize.GetStandardSizes();
                var baseSz = sheets.FirstOrDefault(s => s.Name == _editingTemplate.SheetSizeName)
                          ?? sheets.FirstOrDefault(s => s.Name == "A1")
                          ?? sheets[0];
                if (_editingTemplate.Orientacao == "Retrato")
                { sheetW = Math.Min(baseSz.WidthMm, baseSz.HeightMm); sheetH = Math.Max(baseSz.WidthMm, baseSz.HeightMm); }
                else
                { sheetW = Math.Max(baseSz.WidthMm, baseSz.HeightMm); sheetH = Math.Min(baseSz.WidthMm, baseSz.HeightMm); }
                // Drawing mutates the template: a zero-sized template keeps these derived
                // dimensions afterwards, so they are saved later with it.
                _editingTemplate.LarguraMm = sheetW;
                _editingTemplate.AlturaMm = sheetH;
            }

            // Margens dinamicas do template
            double mLeft   = Math.Max(0, _editingTemplate.MargemEsq);
            // Negative margins count as zero, and the usable area never drops below 1 mm. Example:
            // 841 x 594 with left 25, right 7, top 7 and bottom 7 gives a usable area of 809 x 580
            // mm.
            double mRight  = Math.Max(0, _editingTemplate.MargemDir);
            double mTop    = Math.Max(0, _editingTemplate.MargemSup);
            double mBottom = Math.Max(0, _editingTemplate.MargemInf);
            double usableW = Math.Max(1, sheetW - mLeft - mRight);
            double usableH = Math.Max(1, sheetH - mTop  - mBottom);

            // Area visivel do Canvas com padding fixo para a folha nao encostar nas bordas
            double cW      = _editorCanvas.Width;
            double cH      = _editorCanvas.Height;
            // A fixed 15 px gap is kept on every side, so the sheet may use the canvas size minus
            // 30 px on each axis.
            double pad     = 15;
            double availW  = cW - pad * 2;
            double availH  = cH - pad * 2;

            // Escala preservando aspecto
            double scaleW  = availW / sheetW;
            double scaleH  = availH / sheetH;
            // The smaller scale makes the whole sheet fit without distortion. Example: a 600 x 450
            // canvas leaves 570 x 420; 570/841 ≈ 0.678 and 420/594 ≈ 0.707, so 0.678 wins and the
            // sheet is drawn at about 570 x 402.7 px.
            double pxPerMm = Math.Min(scaleW, scaleH);

            double sheetDrawW = sheetW * pxPerMm;
            double sheetDrawH = sheetH * pxPerMm;
            // Centering gives the spare space to the axis that did not limit the scale; in the
            // example, sheetX = 15 and sheetY ≈ 23.6.
            double sheetX     = (cW - sheetDrawW) / 2;
            double sheetY     = (cH - sheetDrawH) / 2;

            // Folha
            var sheet = new Rectangle
            {
                Width = sheetDrawW, Height = sheetDrawH,
                Fill = Brushes.White,
                Stroke = _Brush("#333333"), StrokeThickness = 1.5
            };
            Canvas.SetLeft(sheet, sheetX);
            Canvas.SetTop(sheet, sheetY);
            _editorCanvas.Children.Add(sheet);

            // Retangulo da area util (delimitado por margens), tracejado
            double usableX = sheetX + mLeft * pxPerMm;
            // The usable rectangle starts inside the sheet, shifted by the left and top margins
            // converted with the same scale.
            double usableY = sheetY + mTop  * pxPerMm;
            double usableDrawW = usableW * pxPerMm;
            double usableDrawH = usableH * pxPerMm;
            var usableRect = new Rectangle
            {
                Width = usableDrawW, Height = usableDrawH,
                Fill = Brushes.Transparent,
                Stroke = _Brush("#9CA3AF"), StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 2 }
            };
            Canvas.SetLeft(usableRect, usableX);
            Canvas.SetTop(usableRect, usableY);
            _editorCanvas.Children.Add(usableRect);

            // Guarda offsets para o canvas handler
            _sheetOffsetX      = sheetX;
            _sheetOffsetY      = sheetY;
            _sheetMarginLeftPx = mLeft * pxPerMm;
            _sheetMarginTopPx  = mTop  * pxPerMm;
            _usableWidthPx     = usableDrawW;
            _usableHeightPx    = usableDrawH;

            // Regioes (dentro da area util, Y medido a partir da base)
            foreach (var reg in _editingTemplate.Regions)
            {
                // Region coordinates are percentages of the usable area with Y counted up from the
                // bottom, while canvas Y grows downward. The top edge is therefore at (100 - Y -
                // H)%. Example: YPercent 0 with HeightPercent 25 puts the top at 75% of the usable
                // height, so the region sits on the bottom edge.
                double rx = usableX + reg.XPercent      / 100.0 * usableDrawW;
                double ry = usableY + (100.0 - reg.YPercent - reg.HeightPercent) / 100.0 * usableDrawH;
                double rw = reg.WidthPercent            / 100.0 * usableDrawW;
                double rh = reg.HeightPercent           / 100.0 * usableDrawH;

                // The region type's color string is parsed here; the fill reuses it with alpha 50
                // of 255 so overlapping regions stay visible.
                Color rc = (Color)ColorConverter.ConvertFromString(LayoutManager.GetRegionTypeColor(reg.RegionType));
                // A minimum of 1 px keeps zero-sized regions visible as a line.
                var rect = new Rectangle
                {
                    Width = Math.Max(rw, 1), Height = Math.Max(rh, 1),
                    Fill = new SolidColorBrush(Color.FromArgb(50, rc.R, rc.G, rc.B)),
                    Stroke = new SolidColorBrush(rc), StrokeThickness = 1.5
                };
                Canvas.SetLeft(rect, rx);
                Canvas.SetTop(rect, ry);
                _editorCanvas.Children.Add(rect);

                // Regions narrower than 60 px get a smaller font. The label is inset 2 px and
                // wraps within the region width minus 4 px.
                var lbl = new TextBlock
                {
                    Text = reg.Name,
                    FontSize = rw > 60 ? 8 : 6.5,
                    Foreground = new SolidColorBrush(rc),
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    TextWrapping = TextWrapping.Wrap,
                    Width = Math.Max(rw - 4, 1)
                };
                Canvas.SetLeft(lbl, rx + 2);
                Canvas.SetTop(lbl, ry + 2);
                _editorCanvas.Children.Add(lbl);
            }

            // Carimbo: bloco de identificacao (renderizado apenas se TemCarimbo)
            if (_editingTemplate.TemCarimbo)
            {
                // The stamp's origin is clamped to 0..100%, and its size is limited to the
                // remaining percentage, so it never extends past the usable area. Example:
                // CarimboX 90 with CarimboW 25 gives sw = min(10, 25) = 10.
                double sx = Math.Max(0, Math.Min(100, _editingTemplate.CarimboX));
                double sy = Math.Max(0, Math.Min(100, _editingTemplate.CarimboY));
                double sw = Math.Max(1, Math.Min(100 - sx, _editingTemplate.CarimboW));
                double sh = Math.Max(1, Math.Min(100 - sy, _editingTemplate.CarimboH));

                // Usable mm times percent times pxPerMm equals the usable pixel size times
                // percent, so the stamp uses the same grid as the regions, with Y again measured
                // from the bottom. The defaults X 75, Y 0, W 25 and H 15 put it in the
                // bottom-right corner.
                double cx = usableX + usableW * sx / 100.0 * pxPerMm;
                double cy = usableY + usableH * (100 - sy - sh) / 100.0 * pxPerMm;
                double cw = usableW * sw / 100.0 * pxPerMm;
                double ch = usableH * sh / 100.0 * pxPerMm;

                var stamp = new Rectangle
                {
                    Width = Math.Max(cw, 1), Height = Math.Max(ch, 1),
                    Fill = _Brush("#FFF8E0"), Stroke = _Brush("#C87820"),
                    StrokeThickness = 1.5
                };
                Canvas.SetLeft(stamp, cx);
                Canvas.SetTop(stamp, cy);
                _editorCanvas.Children.Add(stamp);

                // The inner border is drawn only when the stamp is over 6 px on both axes, which
                // keeps cw - 4 and ch - 4 positive.
                if (cw > 6 && ch > 6)
                {
                    var innerRect = new Rectangle
                    {
                        Width = cw - 4, Height = ch - 4,
                        Fill = Brushes.Transparent,
                        Stroke = _Brush("#C87820"), StrokeThickness = 0.6
                    };
                    Canvas.SetLeft(innerRect, cx + 2);
                    Canvas.SetTop(innerRect, cy + 2);
                    _editorCanvas.Children.Add(innerRect);
                }

                // The caption appears only when the stamp is wider than 50 px and taller than 18
                // px.
                if (cw > 50 && ch > 18)
                {
                    var instLbl = new TextBlock
                    {
                        Text = "Carimbo / Bloco de Identificacao",
                        FontSize = 9,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = _Brush("#8C5810"),
                        FontFamily = new FontFamily("Segoe UI"),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Width = Math.Max(cw - 8, 1)
                    };
                    Canvas.SetLeft(instLbl, cx + 4);
                    // Centers a text block assumed to be about 24 px tall, never closer than 4 px
                    // to the top. Example: ch = 60 gives an offset of 18.
                    Canvas.SetTop(instLbl, cy + Math.Max((ch - 24) / 2.0, 4));
                    _editorCanvas.Children.Add(instLbl);
                }
            }
        }

        /// <summary>
        /// The new region is a 25% square at the bottom-left, because Y counts from the base. Its
        /// name uses count + 1, so after a deletion two regions can share a name. The region list
        /// is refreshed before the canvas.
        /// </summary>
        private void _AddEditorRegion()
        {
            if (_editingTemplate == null) return;
            _editingTemplate.Regions.Add(new LayoutRegion
            {
                Name = "Regiao " + (_editingTemplate.Regions.Count + 1),
                RegionType = "livre", XPercent = 0, YPercent = 0,
                WidthPercent = 25, HeightPercent = 25
            });
            _RefreshEditorRegions();
            _RefreshEditorCanvas();
        }

        private void _AbrirEditorLayout(bool novo)
        {
            // Only the group selected for preview supplies a template; _editingGroupIndex
            // remembers that group so saving can link the result back to it.
            LayoutTemplate tpl = null;

            if (_selectedGroupForPreview >= 0 && _selectedGroupForPreview < _groups.Count)
            {
                var grupo = _groups[_selectedGroupForPreview];
                if (!string.IsNullOrEmpty(grupo.LayoutTemplateId))
                    tpl = _layoutManager.GetTemplate(grupo.LayoutTemplateId);
                _editingGroupIndex = _selectedGroupForPreview;
            }
            else
            {
                _editingGroupIndex = -1;
            }

            // Built-in templates are never edited in place: they, a missing template, and an
            // explicit request for a new one all produce a fresh user copy. Any other template is
            // edited as the live object.
            if (novo || tpl == null || tpl.IsBuiltIn)
            {
                // The id is "user_" plus the first 8 hex digits of a GUID in "N" format. Regions
                // are cloned so the copy shares no region objects with its source.
                _editingTemplate = new LayoutTemplate
                {
                    Id = "user_" + Guid.NewGuid().ToString("N")[..8],
                    Name = tpl != null ? tpl.Name + " (copia)" : "Novo Layout",
                    SheetSizeName = tpl?.SheetSizeName ?? "A1",
                    IsBuiltIn = false,
                    // Propaga defaults de folha para nao abrir zerado
                    Orientacao  = tpl?.Orientacao  ?? "Paisagem",
                    LarguraMm   = tpl != null ? tpl.LarguraMm : 841,
                    AlturaMm    = tpl != null ? tpl.AlturaMm  : 594,
                    MargemSup   = tpl?.MargemSup   ?? 7,
                    MargemInf   = tpl?.MargemInf   ?? 7,
                    MargemEsq   = tpl?.MargemEsq   ?? 25,
                    MargemDir   = tpl?.MargemDir   ?? 7,
                    TemCarimbo  = tpl?.TemCarimbo  ?? false,
                    CarimboX    = tpl?.CarimboX    ?? 75,
                    CarimboY    = tpl?.CarimboY    ?? 0,
                    CarimboW    = tpl?.CarimboW    ?? 25,
                    CarimboH    = tpl?.CarimboH    ?? 15,
                    Regions     = tpl != null ? tpl.Regions.Select(r => r.Clone()).ToList() : new List<LayoutRegion>()
                };
            }
            else
            {
                _editingTemplate = tpl;
            }
            _TrocarSecao("Editor");
        }

        // Layouts do usuario (LayoutManager), ao lado do preferencias.cfg
        private static string _CaminhoLayouts => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "pranchas_layouts.cfg");

        /// <summary>
        /// The save order matters. Template data reaches the manager first, then the group link is
        /// set while _editingGroupIndex is still valid. Next the cfg and the custom-template file
        /// are written, and only then is the editing state cleared.
        /// </summary>
        private void _SaveEditedLayout()
        {
            if (_editingTemplate == null) return;
            // The name is taken from the text box only here, so renaming has no effect until save.
            _editingTemplate.Name = _txtTemplateName.Text;

            // Salva o template no _layoutManager
            var existing = _layoutManager.GetTemplate(_editingTemplate.Id);
            // A template with the same id already in the manager is updated field by field; a new
            // copy is added as-is.
            if (existing != null)
            {
                existing.Name = _editingTemplate.Name;
                existing.SheetSizeName = _editingTemplate.SheetSizeName;
                // Regions are cloned again so the stored template and the editor copy do not share
                // region objects.
                existing.Regions = _editingTemplate.Regions.Select(r => r.Clone()).ToList();
                // Persiste tambem orientacao/dimensoes/margens/carimbo
                existing.Orientacao = _editingTemplate.Orientacao;
                existing.LarguraMm  = _editingTemplate.LarguraMm;
                existing.AlturaMm   = _editingTemplate.AlturaMm;
                existing.MargemSup  = _editingTemplate.MargemSup;
                existing.MargemInf  = _editingTemplate.MargemInf;
                existing.MargemEsq  = _editingTemplate.MargemEsq;
                existing.MargemDir  = _editingTemplate.MargemDir;
                existing.TemCarimbo = _editingTemplate.TemCarimbo;
                existing.CarimboX   = _editingTemplate.CarimboX;
                existing.CarimboY   = _editingTemplate.CarimboY;
                existing.CarimboW   = _editingTemplate.CarimboW;
                existing.CarimboH   = _editingTemplate.CarimboH;
            }
            else
            {
                _layoutManager.AddTemplate(_editingTemplate);
            }

            // Atualiza o grupo correspondente se estava editando de um preview
            if (_editingGroupIndex >= 0 && _editingGroupIndex < _groups.Count)
                _groups[_editingGroupIndex].LayoutTemplateId = _editingTemplate.Id;

            // Persiste tambem no preferencias.cfg
            _SalvarLayoutNoCfg(existing ?? _editingTemplate);
            _layoutManager.SaveCustomTemplates(_CaminhoLayouts);

            // After clearing, _RefreshEditorCanvas and _AddEditorRegion do nothing until the
            // editor is opened again.
            _editingTemplate = null;
            _editingGroupIndex = -1;
            _TrocarSecao("Agrupar");
        }

        // ----------------------------------------------------------------
        // Persiste template de layout no preferencias.cfg
        // usando as chaves prancha_layout_*.
        // ----------------------------------------------------------------
        private void _SalvarLayoutNoCfg(LayoutTemplate tpl)
        {
            // The cfg holds one block for a single template: every save removes the old
            // prancha_layout_ lines and the header comment and appends the new set. All other
            // lines are kept in order. Any exception is swallowed, so a failed write leaves the
            // file untouched and the caller is not told.
            if (tpl == null) return;
            try
            {
                string dir  = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                string path = System.IO.Path.Combine(dir, "preferencias.cfg");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var linhas = new List<string>();
                if (File.Exists(path))
                {
                    foreach (var ln in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                    {
                        var t0 = ln.Trim();
                        // Remove chaves prancha_layout_* antigas; sao regravadas abaixo.
                        if (!t0.StartsWith("prancha_layout_") && !t0.StartsWith("# Prancha Layout"))
                            linhas.Add(ln);
                    }
                }

                linhas.Add("");
                linhas.Add("# Prancha Layout — Configuracao da Folha (ultimo template editado)");
                // Invariant culture with "F2" always writes a dot decimal, e.g. 841 becomes
                // "841.00". This is what _CarregarLayoutDoCfg parses, whatever the user's locale.
                var ci = CultureInfo.InvariantCulture;
                linhas.Add("prancha_layout_template_id="      + tpl.Id);
                linhas.Add("prancha_layout_template_nome="    + tpl.Name);
                linhas.Add("prancha_layout_tamanho="          + (tpl.SheetSizeName ?? "A1"));
                linhas.Add("prancha_layout_orientacao="       + (tpl.Orientacao    ?? "Paisagem"));
                linhas.Add("prancha_layout_largura_mm="       + tpl.LarguraMm.ToString("F2", ci));
                linhas.Add("prancha_layout_altura_mm="        + tpl.AlturaMm.ToString("F2",  ci));
                linhas.Add("prancha_layout_margem_sup_mm="    + tpl.MargemSup.ToString("F2", ci));
                linhas.Add("prancha_layout_margem_inf_mm="    + tpl.MargemInf.ToString("F2", ci));
                linhas.Add("prancha_layout_margem_esq_mm="    + tpl.MargemEsq.ToString("F2", ci));
                linhas.Add("prancha_layout_margem_dir_mm="    + tpl.MargemDir.ToString("F2", ci));
                // The stamp flag is written as "1" or "0".
                linhas.Add("prancha_layout_tem_carimbo="      + (tpl.TemCarimbo ? "1" : "0"));
                linhas.Add("prancha_layout_carimbo_x_pct="    + tpl.CarimboX.ToString("F2",  ci));
                linhas.Add("prancha_layout_carimbo_y_pct="    + tpl.CarimboY.ToString("F2",  ci));
                linhas.Add("prancha_layout_carimbo_w_pct="    + tpl.CarimboW.ToString("F2",  ci));
                linhas.Add("prancha_layout_carimbo_h_pct="    + tpl.CarimboH.ToString("F2",  ci));

                File.WriteAllLines(path, linhas.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }

        // ----------------------------------------------------------------
        // Carrega chaves prancha_layout_* do cfg para o template
        // quando ele tem o mesmo id ou ainda esta sem dimensoes.
        // ----------------------------------------------------------------
        private void _CarregarLayoutDoCfg(LayoutTemplate tpl)
        {
            // Each non-blank, non-# line with an '=' after its first character becomes a key/value
            // pair. Keys are matched without regard to case, and a later duplicate key overrides
            // an earlier one. Errors are swallowed, leaving any values applied so far.
            if (tpl == null) return;
            try
            {
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
                if (!File.Exists(path)) return;

                var cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ln in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    var t0 = ln.Trim();
                    if (string.IsNullOrEmpty(t0) || t0.StartsWith("#")) continue;
                    int i = t0.IndexOf('=');
                    if (i < 1) continue;
                    cfg[t0.Substring(0, i).Trim()] = t0.Substring(i + 1).Trim();
                }

                // Aplica apenas quando template vazio ou mesmo id.
                bool mesmoId = cfg.TryGetValue("prancha_layout_template_id", out var cfgId) && !string.IsNullOrEmpty(cfgId) && cfgId == tpl.Id;
                // The stored values are applied when the cfg names this template's id, or when the
                // template has no valid dimensions yet. In every other case the template is left
                // untouched.
                bool templateVazio = !mesmoId && (tpl.LarguraMm <= 0 || tpl.AlturaMm <= 0);
                if (!mesmoId && !templateVazio) return;

                var ci = CultureInfo.InvariantCulture;
                // Each key is applied independently, only if present and, for numbers, parsable;
                // missing or bad entries keep the template's current value.
                if (cfg.TryGetValue("prancha_layout_tamanho", out var tamanho) && !string.IsNullOrEmpty(tamanho))
                    tpl.SheetSizeName = tamanho;
                if (cfg.TryGetValue("prancha_layout_orientacao", out var orient) && !string.IsNullOrEmpty(orient))
                    tpl.Orientacao = orient;
                // Commas become dots before parsing, so "841,5" reads as 841.5.
                if (cfg.TryGetValue("prancha_layout_largura_mm", out var lw) && double.TryParse(lw.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var lwV))
                    tpl.LarguraMm = lwV;
                if (cfg.TryGetValue("prancha_layout_altura_mm", out var lh) && double.TryParse(lh.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var lhV))
                    tpl.AlturaMm = lhV;
                if (cfg.TryGetValue("prancha_layout_margem_sup_mm", out var ms) && double.TryParse(ms.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var msV))
                    tpl.MargemSup = msV;
                if (cfg.TryGetValue("prancha_layout_margem_inf_mm", out var mi) && double.TryParse(mi.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var miV))
                    tpl.MargemInf = miV;
                if (cfg.TryGetValue("prancha_layout_margem_esq_mm", out var me) && double.TryParse(me.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var meV))
                    tpl.MargemEsq = meV;
                if (cfg.TryGetValue("prancha_layout_margem_dir_mm", out var md) && double.TryParse(md.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var mdV))
                    tpl.MargemDir = mdV;
                // Any value other than "1" or "true" (any case) turns the stamp off; an absent key
                // leaves it unchanged.
                if (cfg.TryGetValue("prancha_layout_tem_carimbo", out var tc))
                    tpl.TemCarimbo = tc == "1" || tc.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (cfg.TryGetValue("prancha_layout_carimbo_x_pct", out var cx) && double.TryParse(cx.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var cxV))
                    tpl.CarimboX = cxV;
                if (cfg.TryGetValue("prancha_layout_carimbo_y_pct", out var cy) && double.TryParse(cy.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var cyV))
                    tpl.CarimboY = cyV;
                if (cfg.TryGetValue("prancha_layout_carimbo_w_pct", out var cw) && double.TryParse(cw.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var cwV))
                    tpl.CarimboW = cwV;
                if (cfg.TryGetValue("prancha_layout_carimbo_h_pct", out var ch) && double.TryParse(ch.Replace(",", "."), System.Globalization.NumberStyles.Float, ci, out var chV))
                    tpl.CarimboH = chV;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears the content area, records the section and resets all four nav items before the
        /// chosen one is highlighted. "Layout" is treated as "Agrupar", and _secaoAtual is
        /// overwritten to match. "Editor" highlights the Agrupar item because it has no nav item of
        /// its own. An unknown name leaves the content empty with nothing highlighted.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            if (_conteudoPrincipal == null) return;
            _conteudoPrincipal.Children.Clear();
            _secaoAtual = secao;
            _AtualizarVisibilidadeRodape(secao);

            _ResetNavItem(_navVistas);
            _ResetNavItem(_navAgrupar);
            _ResetNavItem(_navLayout);
            _ResetNavItem(_navGerar);

            switch (secao)
            {
                case "Vistas":
                    _conteudoPrincipal.Children.Add(_pageVistas);
                    _SetNavItemAtivo(_navVistas);
                    if (_lblTituloHeader != null) _lblTituloHeader.Text = "Selecionar Vistas e Tabelas";
                    break;
                case "Agrupar":
                case "Layout":
                    _secaoAtual = "Agrupar";
                    _RefreshPaginaAgrupar();
                    _conteudoPrincipal.Children.Add(_pageAgrupar);
                    _SetNavItemAtivo(_navAgrupar);
                    if (_lblTituloHeader != null) _lblTituloHeader.Text = "Agrupar e Configurar Layouts";
                    break;
                case "Editor":
                    _RefreshPaginaEditor();
                    _conteudoPrincipal.Children.Add(_pageEditor);
                    _SetNavItemAtivo(_navAgrupar);
                    if (_lblTituloHeader != null) _lblTituloHeader.Text = "Editor de Layout";
                    break;
                case "Gerar":
                    _RefreshPaginaGerar();
                    _conteudoPrincipal.Children.Add(_pageGerar);
                    _SetNavItemAtivo(_navGerar);
                    if (_lblTituloHeader != null) _lblTituloHeader.Text = "Revisar e Gerar Pranchas";
                    break;
                case "Splash":
                    // The splash page is created once and reused; its callback expands the window
                    // to full mode.
                    if (_splashPage == null)
                        _splashPage = new SplashPageCP(() => _ExpandToFull());
                    _conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    break;
            }
        }

        /// <summary>
        /// The first TextBlock found keeps the cyan color, and every later one gets the muted
        /// color; the background becomes transparent.
        /// </summary>
        private void _ResetNavItem(Border b)
        {
            if (b == null) return;
            b.Background = Brushes.Transparent;
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1) texts[0].Foreground = _Brush("#00D9FF");
            for (int i = 1; i < texts.Count; i++) texts[i].Foreground = _Brush("#C8BADC");
        }

        /// <summary>
        /// Same TextBlock order as _ResetNavItem, but with a teal background and white for every
        /// TextBlock after the first.
        /// </summary>
        private void _SetNavItemAtivo(Border b)
        {
            if (b == null) return;
            b.Background = new SolidColorBrush(Color.FromRgb(0, 131, 158));
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1) texts[0].Foreground = _Brush("#00D9FF");
            for (int i = 1; i < texts.Count; i++) texts[i].Foreground = Brushes.White;
        }

        /// <summary>
        /// Walks the visual tree depth-first in child order and yields each TextBlock before
        /// searching its own children. This order decides which TextBlock counts as "first" in the
        /// nav helpers.
        /// </summary>
        private IEnumerable<TextBlock> _FindTextBlocks(DependencyObject parent)
        {
            if (parent == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb) yield return tb;
                foreach (var inner in _FindTextBlocks(child)) yield return inner;
            }
        }

        private void _ExpandToFull()
        {
            // In full mode this only navigates to "Vistas"; the resizing below runs at most once
            // per compact period.
            if (!_isCompact) { _TrocarSecao("Vistas"); return; }
            // The flag is cleared before any layout changes, so a repeated call takes the early
            // return.
            _isCompact = false;
            // The window is set to 1200 x 750 and centered using the work area's width and height.
            _window.Width = 1200; _window.Height = 750;
            _window.Left  = (SystemParameters.WorkArea.Width  - 1200) / 2;
            _window.Top   = (SystemParameters.WorkArea.Height - 750)  / 2;
            // Widens the sidebar column and sets the header and footer rows to fixed heights for
            // the full layout.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(80);
            _rightGrid.RowDefinitions[0].Height = new GridLength(54);
            _rightGrid.RowDefinitions[2].Height = new GridLength(52);
            _compactButtons.Visibility = Visibility.Collapsed;
            // The LED canvas is hidden and emptied only if it exists.
            if (_ledCanvas != null) { _ledCanvas.Visibility = Visibility.Collapsed; _ledCanvas.Children.Clear(); }
            _rootBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D1B3E"));
            // Navigation happens after the layout switch, and the sidebar logo animation starts
            // last.
            _TrocarSecao("Vistas");
            _StartSidebarLogoAnimation();
        }
    }
}
