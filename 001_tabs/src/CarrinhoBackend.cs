/*
 * Builds a purchase list of pipe and fitting quantities from a Revit model, and provides the
 * helpers the configuration windows use. Each element of the chosen categories is assigned to a
 * level band by the height of its bounding-box centre. It is then described by a key of family,
 * type, angle bucket and diameter, and named through a stored dictionary; keys that have no name
 * yet are sent to a mapping dialog. Named items are grouped per band, optionally with a grand
 * total, raised by a safety margin and rounded up to whole pieces or standard bars. The results
 * are written as an HTML page and an XML spreadsheet in the temp folder. IsolarUmaAmostra,
 * ColetarChavesDoProjeto and ColetarItens build the key the same way and GerarSugestaoInteligente
 * parses it back, so a change to its format must be made in all four alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarCarrinhoFE;
using Artemis.Acesso.DTO;

namespace ComprasDoMeuJeito
{
    /// <summary>
    /// Keeps no state between calls apart from one constant. Each method works only on the document
    /// and arguments it is given, and ColetarItens reloads settings and the dictionary from their
    /// managers every time it runs.
    /// </summary>
    public static class CarrinhoBackend
    {
        /// <summary>
        /// Length of one stock bar. AgruparResumo divides margin-inclusive linear totals by it to
        /// count bars, and the HTML info box prints it.
        /// </summary>
        public const double BARRA_PADRAO = 6.0; // metros

        // LISTA OS NOMES DE PARÂMETROS DISPONÍVEIS NOS TIPOS E INSTÂNCIAS DA CATEGORIA
        public static List<string> ExtrairParametrosDaCategoria(Document doc, BuiltInCategory cat)
        {
            // A set, so a parameter name shared by many types or instances is listed only once.
            HashSet<string> nomes = new HashSet<string>();

            // Type parameters are read from every element type of the category.
            foreach (Element tipo in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsElementType().ToElements())
            {
                foreach (Parameter p in tipo.Parameters)
                {
                    nomes.Add(p.Definition.Name);
                }
            }

            // Uma instância de cada tipo basta para conhecer os parâmetros de instância
            HashSet<Autodesk.Revit.DB.ElementId> tiposVistos = new HashSet<Autodesk.Revit.DB.ElementId>();
            foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
            {
                // Add returns false for a type already seen, so only the first instance found for
                // each type has its parameters scanned.
                if (tiposVistos.Add(el.GetTypeId()))
                {
                    foreach (Parameter p in el.Parameters)
                    {
                        nomes.Add(p.Definition.Name);
                    }
                }
            }

            // Sorted with the default string comparer before being returned.
            List<string> lista = nomes.ToList();
            lista.Sort();
            return lista;
        }

        // ISOLA NA VISTA 3D OS ELEMENTOS DA FAIXA DE NÍVEL SELECIONADA
        public static void IsolarNoRevit(UIApplication app, ListBox lstNiveis, BuiltInCategory[] cats, Dispatcher dispatcher)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            NivelNode node = null;
            // The list box belongs to the UI thread, so its selection is read through the
            // dispatcher. If the selected item is not a CheckBox, or its Tag is not a NivelNode,
            // node stays null and the method returns without touching the model.
            dispatcher.Invoke(() =>
            {
                if (lstNiveis.SelectedItem is CheckBox chk) node = chk.Tag as NivelNode;
            });

            if (node == null) return;

            // Offsets are stored in metres and divided by 0.3048 to get feet, the unit of model
            // coordinates. For example, an OffsetBase of 0.6096 m raises the band bottom by 2 ft,
            // and a negative value lowers it.
            double offsetBase = node.OffsetBase / 0.3048;
            double offsetTopo = node.OffsetTopo / 0.3048;
            // The band runs from the first bound's ZMin to the last bound's ZMax, each shifted by
            // its own offset.
            double zMin = node.Bounds.First().ZMin + offsetBase;
            double zMax = node.Bounds.Last().ZMax + offsetTopo;

            List<Autodesk.Revit.DB.ElementId> ids = new List<Autodesk.Revit.DB.ElementId>();

            foreach (BuiltInCategory cat in cats)
            {
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    // Elements with no model bounding box are skipped because they have no height
                    // to test.
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb == null) continue;

                    // Membership uses the centre height and a half-open range, so an element
                    // centred exactly at zMax is left out of this band. ColetarItens uses the same
                    // test, so the isolated set matches what the report counts for the band.
                    double centerPointZ = (bb.Min.Z + bb.Max.Z) / 2.0;
                    if (centerPointZ >= zMin && centerPointZ < zMax)
                    {
                        ids.Add(el.Id);
                    }
                }
            }

            // When nothing falls in the band, a message names the band and no view is created or
            // changed.
            if (ids.Count == 0)
            {
                TaskDialog.Show("ArtemisX", $"Nenhum elemento encontrado na zona de captura ({node.Name}).");
                return;
            }

            // The active view is reused when it is 3D. Otherwise a new isometric view is created
            // and named with the current hour, minute and second.
            View3D vista = uidoc.ActiveView as View3D;
            if (vista == null)
            {
                using (Transaction t = new Transaction(doc, "Criar 3D Artemis"))
                {
                    t.Start();
                    // The first 3D view family type in the document is used to create the view.
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    vista = View3D.CreateIsometric(doc, vft.Id);
                    vista.Name = "ArtemisX 3D - " + DateTime.Now.ToString("HHmmss");
                    t.Commit();
                }
                // The new view is activated only after its creation transaction has committed,
                // because Revit does not allow changing the active view while a transaction is
                // open.
                uidoc.ActiveView = vista;
            }

            using (Transaction t = new Transaction(doc, "Isolar Pavimento"))
            {
                t.Start();
                // Detail level and display style are best-effort: if the view rejects either
                // change, the exception is swallowed and isolation still runs.
                try { vista.DetailLevel = ViewDetailLevel.Fine; } catch {}
                try { vista.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch {}

                // Any temporary hide/isolate already on the view is switched off first, so the
                // view ends up showing only the new set.
                if (vista.IsTemporaryHideIsolateActive()) vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                vista.IsolateElementsTemporary(ids);

                t.Commit();
            }
        }

        // FUNÇÃO NOVA: ENCONTRAR NO 3D (isolar amostra crua na janela 3D)
        public static void IsolarUmaAmostra(UIApplication app, string chaveAlvo, BuiltInCategory[] cats, Dispatcher dispatcher)
        {
            UIDocument uidoc = app.ActiveUIDocument; 
            Document doc = uidoc.Document;

            string chaveLimpa = chaveAlvo ?? "";
            // Remove prefixos indesejados caso tenha clicado numa linha não respectiva
            if (chaveLimpa.StartsWith("[FALTA"))
            {
                 // The key is cut after the first '] ', because the key rebuilt below never
                 // carries the missing-parameter prefix. For example, '[FALTA COD] Tubo || PVC ||
                 // 50mm' becomes 'Tubo || PVC || 50mm'.
                 int idx = chaveLimpa.IndexOf("] ");
                 if (idx >= 0) chaveLimpa = chaveLimpa.Substring(idx + 2);
            }

            Element elmAlvo = null;

            // Encontrar a amostra (varre apenas as categorias informadas)
            foreach (BuiltInCategory cat in cats) 
            {
                // Once a match is found, the remaining categories are not scanned, so the first
                // matching element in category order is the one used.
                if (elmAlvo != null) break;
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements()) 
                {
                    Autodesk.Revit.DB.ElementId typeId = el.GetTypeId();
                    ElementType type = doc.GetElement(typeId) as ElementType;
                    string familyName = type?.FamilyName ?? "Desconhecido";
                    string typeName = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    string anguloStr = "";
                    string catLower = (familyName + " " + typeName).ToLower();
                    
                    // Only names that look like bends, elbows, junctions or tees get an angle. The
                    // test is a substring match on the combined lowercase family and type names.
                    if (catLower.Contains("curva") || catLower.Contains("joelho") || catLower.Contains("cotovelo") || catLower.Contains("juncao") || catLower.Contains("te"))
                    {
                        double? numAngle = _GetNumericAngle(el, type);
                        if (numAngle.HasValue) 
                        {
                            double a = numAngle.Value;
                            // Angles are bucketed with a ±2° tolerance: 43–47 and 133–137 become
                            // '45', 88–92 becomes '90', and anything else is kept as
                            // '[INEXISTENTE: x]' rounded to one decimal. For example, 135.4 gives
                            // '45' and 60.04 gives '[INEXISTENTE: 60]'.
                            if ((a >= 43 && a <= 47) || (a >= 133 && a <= 137)) anguloStr = "45";
                            else if (a >= 88 && a <= 92) anguloStr = "90";
                            else anguloStr = $"[INEXISTENTE: {Math.Round(a, 1)}]";
                        }
                    }

                    // Builds the key as 'Family || Type || Angle || Diameter', collapsing an empty
                    // angle slot and trimming trailing separators. For example, an empty angle
                    // with '50mm' gives 'Tubo || PVC || 50mm'. If both are empty the result is
                    // 'Tubo || PVC', and an angle of '90' with no diameter gives 'Tubo || PVC ||
                    // 90'.
                    string compilado = $"{familyName} || {typeName} || {anguloStr} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                    // The comparison ignores case, matching the case-insensitive key set built by
                    // ColetarChavesDoProjeto.
                    if (compilado.Equals(chaveLimpa, StringComparison.OrdinalIgnoreCase)) 
                    {
                        elmAlvo = el;
                        break;
                    }
                }
            }

            // When no element matches, only the message is shown and no view is created or
            // changed.
            if (elmAlvo == null)
            {
                dispatcher.Invoke(() => 
                    TaskDialog.Show("ArtemisX - Encontrar no 3D", 
                        $"Nao foi encontrada nenhuma amostra para a chave:\n\n{chaveLimpa}\n\nVerifique se o item ainda existe no modelo aberto."));
                return;
            }

            // --- Buscar se ja existe uma vista 3D ISOLADA guardada para isso (para evitar poluicao) ---
            View3D vistaAlvo = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                            .Cast<View3D>()
                            .FirstOrDefault(v => !v.IsTemplate && v.Name == "ArtemisX - Encontrar Amostra");

            // The view is looked up by exact, case-sensitive name with templates excluded. A view
            // that was renamed is therefore not found, and another one is created.
            if (vistaAlvo == null)
            {
                // Se a vista nao existe (ou foi deletada pelo usuario), cria uma nova
                using (Transaction t = new Transaction(doc, "Criar 3D Artemis - Encontrar Amostra"))
                {
                    t.Start();
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    // If the document has no 3D view family type, vistaAlvo stays null and the
                    // transaction commits with no change. The switch and isolation below are then
                    // skipped, but ShowElements still runs.
                    if (vft != null) 
                    {
                        vistaAlvo = View3D.CreateIsometric(doc, vft.Id);
                        // A naming failure is ignored, and the view keeps the default name it was
                        // created with.
                        try { vistaAlvo.Name = "ArtemisX - Encontrar Amostra"; } catch {}
                    }
                    t.Commit();
                }
            }

            // Trocar para a vista 3D respectiva e isolar
            if (vistaAlvo != null) 
            {
                // The view is activated before the isolation transaction starts, and only when it
                // is not already the active view.
                if (uidoc.ActiveView?.Id != vistaAlvo.Id) 
                {
                    uidoc.ActiveView = vistaAlvo;
                }

                using (Transaction t = new Transaction(doc, "Isolar Amostra")) 
                {
                    t.Start();
                    try { vistaAlvo.DetailLevel = ViewDetailLevel.Fine; } catch {}
                    // RealisticWithEdges is used here, while band isolation uses ShadingWithEdges.
                    try { vistaAlvo.DisplayStyle = DisplayStyle.RealisticWithEdges; } catch {}

                    if (vistaAlvo.IsTemporaryHideIsolateActive()) vistaAlvo.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    // Only the single sample is isolated, after any earlier temporary isolation on
                    // this view has been cleared.
                    vistaAlvo.IsolateElementsTemporary(new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>{ elmAlvo.Id });
                    
                    t.Commit();
                }
            }

            // Centraliza a amostra na visão
            try
            {
                // Zooms the active view to the element. Any error is swallowed, so a sample that
                // cannot be shown leaves the view isolated but unzoomed.
                uidoc.ShowElements(elmAlvo);
            }
            catch { }
        }

        // Gera o nome padrão sugerido com base nos dados
        public static string GerarSugestaoInteligente(string chave) 
        {
            // Blank or null keys give an empty suggestion.
            if (string.IsNullOrWhiteSpace(chave)) return "";
            
            // Splits on the exact ' || ' separator used when keys are compiled. Missing parts
            // become empty and parts beyond the fourth are ignored.
            string[] parts = chave.Split(new[] { " || " }, StringSplitOptions.None);
            string fam = parts.Length > 0 ? parts[0] : "";
            string typ = parts.Length > 1 ? parts[1] : "";
            string ang = parts.Length > 2 ? parts[2] : "";
            string diam = parts.Length > 3 ? parts[3] : "";
            // A chave sem ângulo perde a posição vazia ("Fam || Tipo || 50 mm"): a terceira parte é o diâmetro
            if (parts.Length == 3 && ang != "45" && ang != "90" && !ang.Contains("INEXISTENTE")) { diam = ang; ang = ""; }

            // Worked example: the key 'Joelho || PVC 45_90 || 90 || 50mm' gives the base 'Joelho -
            // PVC 45_90'. The curve rule turns '45_90' into '90', and since '50' is absent, ' -
            // 50mm' is appended, giving 'Joelho - PVC 90 - 50mm'. An empty type leaves just the
            // family as the base.
            string nomeBase = string.IsNullOrEmpty(typ) ? fam : $"{fam} - {typ}";
            string updated = nomeBase;

            // Regras para Te / Juncao
            if (updated.IndexOf("Te_Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Repeats the naming rules that ColetarItens applies when no configured parameter
                // supplied the name, so the suggestion matches what the report would produce. An
                // explicit 'Te_Juncao' becomes 'Te' at 90° and 'Juncao' at 45°.
                if (ang == "90") updated = Regex.Replace(updated, "Te_Juncao", "Te", RegexOptions.IgnoreCase);
                else if (ang == "45") updated = Regex.Replace(updated, "Te_Juncao", "Juncao", RegexOptions.IgnoreCase);
            }
            // The guard is a case-insensitive substring test, while the replacements use word
            // boundaries. At 90° a standalone 'Juncao' or 'Te / Juncao' becomes 'Te', and at 45° a
            // standalone 'Te' becomes 'Juncao'. An empty or '[INEXISTENTE…]' angle changes
            // nothing.
            if (updated.IndexOf("Te", StringComparison.OrdinalIgnoreCase) >= 0 || updated.IndexOf("Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (ang == "90") updated = Regex.Replace(updated, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", RegexOptions.IgnoreCase);
                else if (ang == "45") updated = Regex.Replace(updated, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", RegexOptions.IgnoreCase);
            }

            // Regras para Curva / Joelho - substitui angulo
            if ((updated.IndexOf("Joelho", StringComparison.OrdinalIgnoreCase) >= 0 || updated.IndexOf("Curva", StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(ang) && !ang.Contains("INEXISTENTE"))
            {
                // A combined '45_90' or '45/90' marker is replaced by the measured angle.
                // Otherwise the angle is inserted after every 'Joelho' or 'Curva' unless its
                // digits already appear somewhere in the name. For example, 'Curva Longa' with
                // '45' becomes 'Curva 45 Longa'.
                if (updated.Contains("45_90") || updated.Contains("45/90"))
                {
                    updated = Regex.Replace(updated, "45_90|45/90", ang, RegexOptions.IgnoreCase);
                }
                else if (!updated.Contains(ang)) 
                {
                     updated = Regex.Replace(updated, @"(Joelho|Curva)", "$1 " + ang, RegexOptions.IgnoreCase);
                }
            }

            // Adiciona o diametro no final se ainda nao estiver no nome
            if (!string.IsNullOrEmpty(diam) && !updated.Contains(diam.Replace("mm", "")))
            {
                // The presence check strips 'mm' and looks for the bare number anywhere in the
                // name. So '50mm' is not appended again to 'Tubo 50', but is appended to 'Tubo
                // PVC'.
                updated += " - " + diam;
            }

            // Limpeza de espaços duplos
            return Regex.Replace(updated, @"\s+", " ").Trim();
        }

        // COLETA O UNIVERSO COMPLETO DE CHAVES DO PROJETO PARA MOSTRAR O QUE FALTA MAPEAR
        public static HashSet<string> ColetarChavesDoProjeto(UIApplication app, BuiltInCategory[] cats)
        {
            Document doc = app.ActiveUIDocument.Document;
            // A case-insensitive set, so keys that differ only in letter case count as one.
            HashSet<string> chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (BuiltInCategory cat in cats)
            {
                // Unlike ColetarItens, every instance in the categories is keyed, whatever its
                // level band, and no missing-parameter prefix is added.
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    Autodesk.Revit.DB.ElementId typeId = el.GetTypeId();
                    ElementType type = doc.GetElement(typeId) as ElementType;
                    string familyName = type?.FamilyName ?? "Desconhecido";
                    string typeName = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    string anguloStr = "";
                    string catLower = (familyName + " " + typeName).ToLower();
                    
                    if (catLower.Contains("curva") || catLower.Contains("joelho") || catLower.Contains("cotovelo") || catLower.Contains("juncao") || catLower.Contains("te"))
                    {
                        double? numAngle = _GetNumericAngle(el, type);
                        if (numAngle.HasValue) 
                        {
                            double a = numAngle.Value;
                            if ((a >= 43 && a <= 47) || (a >= 133 && a <= 137)) anguloStr = "45";
                            else if (a >= 88 && a <= 92) anguloStr = "90";
                            else anguloStr = $"[INEXISTENTE: {Math.Round(a, 1)}]";
                        }
                    }

                    string compilado = $"{familyName} || {typeName} || {anguloStr} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                    // Empty keys are not added to the set.
                    if (!string.IsNullOrWhiteSpace(compilado)) 
                    {
                        chaves.Add(compilado);
                    }
                }
            }
            return chaves;
        }

        // GERAÇÃO DA LISTA E DOS RELATÓRIOS
        public static void GerarLista(UIApplication app,
                                      List<NivelNode> nodesAtivos,
                                      BuiltInCategory[] cats,
                                      bool exportarHtml, bool exportarExcel,
                                      bool totalGeral,
                                      string margemStr,
                                      Window ownerWindow,
                                      TextBlock lblStatus)
        {
            // A janela só repassa: a coleta e os relatórios ficam em GerarRelatorios; aqui, diálogos e abrir os arquivos.
            List<string> arquivos = GerarRelatorios(app.ActiveUIDocument.Document, nodesAtivos, cats, exportarHtml, exportarExcel, totalGeral, margemStr,
                pendentes => _PerguntarMapeamento(pendentes, ownerWindow),
                aviso => MessageBox.Show(aviso, "Artemis", MessageBoxButton.OK, MessageBoxImage.Information),
                texto => ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = texto; }));

            // GerarRelatorios was given three callbacks: the mapping dialog shown over the owner
            // window, a message box for warnings, and a status setter marshalled to the window's
            // thread, which does nothing when the window is null. Each file written is then opened
            // with the shell's default program for its extension, and an empty list opens nothing.
            foreach (string arquivo in arquivos)
                Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
        }

        // Abre o Mapeamento para as chaves novas; null = o usuário cancelou
        internal static List<SugestaoNome> _PerguntarMapeamento(List<SugestaoNome> pendentes, Window ownerWindow)
        {
            // Starts as an empty list, not null. If ownerWindow is null the dialog is never shown,
            // and ColetarItens receives an empty result, which it treats as a finished mapping
            // with no new names rather than as a cancel.
            List<SugestaoNome> resultados = new List<SugestaoNome>();
            // Invoke blocks until the modal dialog closes, so the caller receives the user's
            // choices synchronously even when it runs off the UI thread.
            ownerWindow?.Dispatcher.Invoke(() =>
            {
                var mw = new MapeamentoWindow(pendentes)
                {
                    Owner = ownerWindow
                };
                // Only an accepted dialog (ShowDialog returns true) hands back its Resultados.
                // Closing or cancelling returns null, which ColetarItens treats as a cancel.
                resultados = mw.ShowDialog() == true ? mw.Resultados : null;
            });
            return resultados;
        }

        // Coleta os elementos das faixas ativas, nomeia pelo dicionário e grava HTML/XLS no %TEMP%.
        // Devolve os arquivos gravados (vazio quando não há elementos ou o mapeamento foi cancelado).
        public static List<string> GerarRelatorios(Document doc,
                                      List<NivelNode> nodesAtivos,
                                      BuiltInCategory[] cats,
                                      bool exportarHtml, bool exportarExcel,
                                      bool totalGeral,
                                      string margemStr,
                                      Func<List<SugestaoNome>, List<SugestaoNome>> mapear,
                                      Action<string> avisar,
                                      Action<string> status)
        {
            var arquivos = new List<string>();
            
            // The margin defaults to 10 % and is read as a percentage in the current culture's
            // number format. For example, '15' gives 0.15, while '' or 'abc' keep 0.10; a negative
            // value lowers the purchase quantities.
            double margemSeguranca = 0.10;
            if (double.TryParse(margemStr, out double m)) margemSeguranca = m / 100.0;

            // Null means there were no valid elements or the mapping was cancelled. ColetarItens
            // has already warned or set the status, so an empty file list is returned and nothing
            // is written.
            List<_Item> itensPorPavimento = ColetarItens(doc, nodesAtivos, cats, mapear, avisar, status);
            if (itensPorPavimento == null) return arquivos;

            // GROUPING
            Dictionary<string, List<ResumoItem>> porPavimento = itensPorPavimento
                .GroupBy(i => i.Pavimento)
                .ToDictionary(g => g.Key, g => AgruparResumo(g, margemSeguranca));

            // The grand total regroups all items across bands rather than adding up the per-band
            // results, so it can be smaller than the sum of the bands. For example, two bands with
            // 2.5 m each give 2.75 m and 1 bar apiece, 2 bars in all, while the total of 5 m gives
            // 5.5 m and 1 bar. The total entry is placed ahead of the band entries in a new
            // dictionary.
            if (totalGeral)
            {
                List<ResumoItem> todosTotal = AgruparResumo(itensPorPavimento, margemSeguranca);
                porPavimento = new Dictionary<string, List<ResumoItem>> { { "TOTAL GERAL", todosTotal } }
                                .Concat(porPavimento)
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            // Both files share one timestamp, so the HTML and the spreadsheet from the same run
            // have matching names in the temp folder.
            string docTitle = doc.Title ?? "Modelo";
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string tempPath = Path.GetTempPath();

            if (exportarHtml)
            {
                string file = Path.Combine(tempPath, $"Artemis_Carrinho_{stamp}.html");
                GerarHtml(file, docTitle, porPavimento, margemSeguranca, totalGeral);
                arquivos.Add(file);
            }

            if (exportarExcel)
            {
                string filex = Path.Combine(tempPath, $"Artemis_Carrinho_{stamp}.xls");
                GerarXmlExcel(filex, docTitle, porPavimento);
                arquivos.Add(filex);
            }

            // The status is set even when both export flags are false and no file was written.
            status("Relatorios gerados!");
            return arquivos;
        }

        // Coleta os elementos das faixas ativas e os nomeia pelo dicionário (um _Item por elemento).
        // Devolve null quando não há elementos ou o mapeamento foi cancelado.
        public static List<_Item> ColetarItens(Document doc,
                                      List<NivelNode> nodesAtivos,
                                      BuiltInCategory[] cats,
                                      Func<List<SugestaoNome>, List<SugestaoNome>> mapear,
                                      Action<string> avisar,
                                      Action<string> status)
        {
            // Settings are reloaded on every call: the per-category parameter names keyed by the
            // BuiltInCategory name, the key-to-name dictionary, and the per-key entries whose
            // Incluir flag can remove a key from the list.
            var categoriasConfig = ParametrosManager.Carregar();
            var dicionarioApp = NomenclaturaManager.CarregarDicionario();
            var statusDicionario = NomenclaturaManager.CarregarComStatus(); // "Listar" desmarcado no Dicionario = fora da lista
            // Holds one pending suggestion per unmapped key, so the dialog shows each new key once
            // however many elements share it.
            var novosMapeamentos = new Dictionary<string, SugestaoNome>();

            // Elements are kept here until the mapping dialog has run, because their final names
            // may come from it.
            var elementosValidos = new List<Tuple<Element, NivelNode, string, string>>(); // El, NivelNode, Chave, NomeFinal
            bool salvouDicionario = false;

            // VARRE TODAS AS CATEGORIAS E NÍVEIS ATIVOS
            foreach (BuiltInCategory cat in cats)
            {
                string catKey = cat.ToString();
                // Resolve nome do parametro de lista configurado na tela
                string parametroAlvo = categoriasConfig.ContainsKey(catKey) ? categoriasConfig[catKey] : "Automatico";

                // All instances of the category in the document are read; nothing is filtered by
                // view.
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    
                    // Determina o nivel proximo caindo no centro do BB
                    double centerPointZ = (bb.Min.Z + bb.Max.Z) / 2.0;

                    // Each element goes to the first active band, in list order, whose half-open
                    // range holds its centre height. Overlapping bands therefore never count an
                    // element twice, and elements outside every band are dropped.
                    NivelNode nodeAlvo = null;
                    foreach (NivelNode node in nodesAtivos)
                    {
                        // Metres are converted to feet as in IsolarNoRevit; for example, an
                        // OffsetTopo of −0.3048 m lowers the band top by 1 ft.
                        double offsetBase = node.OffsetBase / 0.3048;
                        double offsetTopo = node.OffsetTopo / 0.3048;

                        if (centerPointZ >= node.Bounds.First().ZMin + offsetBase && centerPointZ < node.Bounds.Last().ZMax + offsetTopo)
                        {
                            nodeAlvo = node;
                            break;
                        }
                    }

                    if (nodeAlvo == null) continue;

                    // EXTRAI O PADRÃO DO ELEMENTO
                    Autodesk.Revit.DB.ElementId typeId = el.GetTypeId();
                    ElementType type = doc.GetElement(typeId) as ElementType;
                    string familyName = type?.FamilyName ?? "Desconhecido";
                    string typeName = type?.Name ?? "?";
                    string diam = _GetDiametroMult(el, type);
                    
                    string anguloStr = "";
                    
                    // Tentativa 100% numerica de arrancar o angulo, caso possua as geometrias ou parâmetros padrão
                    string catLower = (familyName + " " + typeName).ToLower();
                    // Uses the same angle bucketing as IsolarUmaAmostra and
                    // ColetarChavesDoProjeto, so the keys built here agree with theirs apart from
                    // the missing-parameter prefix.
                    if (catLower.Contains("curva") || catLower.Contains("joelho") || catLower.Contains("cotovelo") || catLower.Contains("juncao") || catLower.Contains("te"))
                    {
                        double? numAngle = _GetNumericAngle(el, type);
                        if (numAngle.HasValue) 
                        {
                            double a = numAngle.Value;
                            // Arredondamento pra tolerar pequenos desvios de precisão
                            if ((a >= 43 && a <= 47) || (a >= 133 && a <= 137)) anguloStr = "45";
                            else if (a >= 88 && a <= 92) anguloStr = "90";
                            else anguloStr = $"[INEXISTENTE: {Math.Round(a, 1)}]"; // Captura exata para mudar no configurador
                        }
                    }

                    // PRIORIDADE 1: Parâmetro Customizado do Usuário na Window Config
                    string nomeFinal = null;
                    bool returnParam = false;
                    string prefixoError = "";
                    
                    // 'Automatico' means no parameter is configured for the category. Otherwise
                    // the named parameter is read from the instance first, then from the type.
                    if (parametroAlvo != "Automatico")
                    {
                        Parameter p = el.LookupParameter(parametroAlvo);
                        if (p == null) p = type?.LookupParameter(parametroAlvo);

                        // The value must be a non-blank string. AsString returns null for numeric
                        // storage, so a numeric parameter is treated as missing.
                        if (p != null && p.HasValue && !string.IsNullOrWhiteSpace(p.AsString()))
                        {
                            nomeFinal = p.AsString().Trim();
                            returnParam = true;
                        }
                        else
                        {
                            // This prefix is later put in front of both the name and the key.
                            // Elements missing the configured value therefore get their own key
                            // and report rows, and the HTML shows them in red.
                            prefixoError = $"[FALTA {parametroAlvo.ToUpper()}] ";
                        }
                    }

                    // PRIORIDADE 2: Padrões Inteligentes do Revit
                    if (string.IsNullOrEmpty(nomeFinal))
                    {
                        // Uses the words shared by the description or keynote parameters; see
                        // _ExtrairNomePadrao.
                        nomeFinal = _ExtrairNomePadrao(el, type);
                    }

                    // PRIORIDADE 3: Fallback padrão: Família - Tipo
                    if (string.IsNullOrEmpty(nomeFinal) || nomeFinal.Length < 3) 
                    {
                        // Names shorter than three characters are also replaced by the family-type
                        // fallback.
                        nomeFinal = $"{familyName} - {typeName}"; // fallback inicial
                    }

                    // REGRAS DINÂMICAS DE PADRONIZAÇÃO (Te_Juncao e Curva)
                    
                    // 1. Te_Juncao
                    if (nomeFinal.IndexOf("Te_Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Te_Juncao is resolved even for names taken from the configured
                        // parameter, whereas the rules in the block below are not applied to them.
                        if (anguloStr == "90") nomeFinal = Regex.Replace(nomeFinal, "Te_Juncao", "Te", RegexOptions.IgnoreCase);
                        else if (anguloStr == "45") nomeFinal = Regex.Replace(nomeFinal, "Te_Juncao", "Juncao", RegexOptions.IgnoreCase);
                    }

                    // As regras seguintes sao ignoradas se o nome foi preenchido pelo usuario direto
                    if (!returnParam)
                    {
                        // 2. Geral Te / Juncao (Casa ultimo)
                        if (nomeFinal.IndexOf("Te", StringComparison.OrdinalIgnoreCase) >= 0 || nomeFinal.IndexOf("Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Word-bounded replacements driven by the angle bucket, identical to
                            // those in GerarSugestaoInteligente.
                            if (anguloStr == "90") nomeFinal = Regex.Replace(nomeFinal, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", RegexOptions.IgnoreCase);
                            else if (anguloStr == "45") nomeFinal = Regex.Replace(nomeFinal, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", RegexOptions.IgnoreCase);
                        }

                        // 3. Curva/Joelho recebe o angulo
                        if ((nomeFinal.IndexOf("Joelho", StringComparison.OrdinalIgnoreCase) >= 0 || nomeFinal.IndexOf("Curva", StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(anguloStr) && !anguloStr.Contains("INEXISTENTE"))
                        {
                            if (nomeFinal.Contains("45_90") || nomeFinal.Contains("45/90"))
                            {
                                nomeFinal = Regex.Replace(nomeFinal, "45_90|45/90", anguloStr ?? "", RegexOptions.IgnoreCase);
                            }
                            else if (!nomeFinal.Contains(anguloStr)) 
                            {
                                 nomeFinal = Regex.Replace(nomeFinal, @"(Joelho|Curva)", "$1 " + anguloStr, RegexOptions.IgnoreCase);
                            }
                        }

                        // Adicionar bitola no final se nao existir
                        if (!string.IsNullOrEmpty(diam) && !nomeFinal.Contains(diam.Replace("mm", "")))
                        {
                            // The diameter is appended unless its number already appears in the
                            // name. For example, 'Tubo PVC' with '50mm' becomes 'Tubo PVC - 50mm'.
                            nomeFinal = $"{nomeFinal} - {diam}";
                        }
                    }

                    // Normalizacao final do nome
                    nomeFinal = prefixoError + Regex.Replace(nomeFinal, @"\s+", " ").Trim();

                    // OMITIR PEÇAS "NOT" DAS LISTAS (Busca completa ignorando espaços, - e _)
                    string normalizedName = $"{nomeFinal} {familyName} {typeName}".ToLower().Replace(" ", "").Replace("-", "").Replace("_", "").Replace("ã", "a").Replace("õ", "o");
                    // For example, 'Não Listar' in the name, family or type normalizes to
                    // 'naolistar', and the element is dropped before any key or dictionary work.
                    if (normalizedName.Contains("naolistar") || normalizedName.Contains("naoutilizar")) 
                    {
                        continue; // Não inclui na lista de materiais
                    }

                    // The key carries the same prefix as the name. One type with and without the
                    // configured value therefore yields two different keys, each needing its own
                    // dictionary entry.
                    string chaveCompilada = $"{prefixoError}{familyName} || {typeName} || {anguloStr} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                    // Keys marked not to be listed are skipped after the name is built but before
                    // unmapped keys are collected, so they never reach the mapping dialog.
                    if (statusDicionario.TryGetValue(chaveCompilada, out var entradaDic) && !entradaDic.Incluir) continue;

                    // COLETOR DE NÃO-MAPEADOS
                    if (!dicionarioApp.ContainsKey(chaveCompilada))
                    {
                        // An unmapped key whose name came cleanly from the configured parameter is
                        // stored straight into the dictionary. Every other unmapped key waits for
                        // the mapping dialog, seeded with the computed name as its first
                        // suggestion.
                        if (returnParam && string.IsNullOrEmpty(prefixoError))
                        {
                            // Se conseguiu ler o parametro, auto-adiciona pro JSON atual pro usuario completar depois
                             dicionarioApp[chaveCompilada] = nomeFinal;
                             salvouDicionario = true;
                        }
                        else if (!novosMapeamentos.ContainsKey(chaveCompilada))
                        {
                            novosMapeamentos[chaveCompilada] = new SugestaoNome
                            {
                                ChaveOriginal = chaveCompilada,
                                FamiliaOriginal = familyName,
                                TipoOriginal = typeName,
                                Diametro = diam,
                                Angulo = anguloStr,
                                Sugestoes = new List<string> { nomeFinal }
                            };
                        }
                    }

                    elementosValidos.Add(Tuple.Create(el, nodeAlvo, chaveCompilada, nomeFinal));
                }
            }

            // The automatic additions are saved in one write, however many keys were added.
            if (salvouDicionario)
            {
                // Se usou o parametro do Revit, salva silenciosamente
                NomenclaturaManager.SalvarDicionario(dicionarioApp);
            }

            // Reached also when every element was excluded by name, by the dictionary status, or
            // by falling outside the bands.
            if (elementosValidos.Count == 0)
            {
                avisar("Nenhum elemento válido encontrado nas faixas marcadas (ou todos foram excluídos).");
                status("");
                return null;
            }

            // Prompt de mapeamento caso existam NOVOS PADROES sem nome
            if (novosMapeamentos.Count > 0)
            {
                // Suggestions reach the dialog sorted by key. A null answer aborts and returns
                // nothing, but entries auto-added above have already been saved.
                List<SugestaoNome> resultados = mapear(novosMapeamentos.Values.OrderBy(x => x.ChaveOriginal).ToList());
                if (resultados == null)
                {
                    status("Cancelado.");
                    return null;
                }
                foreach (var res in resultados)
                {
                    // Each chosen name overwrites the entry for its key, and the whole dictionary
                    // is saved before any item is built.
                    dicionarioApp[res.ChaveOriginal] = res.NomeEscolhido;
                }
                NomenclaturaManager.SalvarDicionario(dicionarioApp);
            }

            List<_Item> itensPorPavimento = new List<_Item>();

            foreach (var t in elementosValidos)
            {
                Element el = t.Item1;
                NivelNode node = t.Item2;
                string chave = t.Item3;
                // The dictionary name wins over the computed one. The computed name is used only
                // for keys that are still missing, such as those the dialog did not return.
                string nomeDone = dicionarioApp.ContainsKey(chave) ? dicionarioApp[chave] : t.Item4;

                // Unidade (comprimento ou quantidade)
                bool isLinear = el.Category.Id.ValorId() == (long)BuiltInCategory.OST_PipeCurves;
                double qtd = 0;

                // Only pipe curves are measured, by length in metres; every other element counts
                // as one piece. A pipe with no length value still becomes a metre item with
                // quantity 0.
                if (isLinear)
                {
                    // Converte para metros mostrando valor real no Revit
                    Parameter p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (p != null && p.HasValue) qtd = (p.AsDouble() * 0.3048); // pés para m
                }

                // Each element becomes one item tagged with its band name. Grouping, margin and
                // rounding happen later in AgruparResumo.
                itensPorPavimento.Add(new _Item 
                { 
                    Pavimento = node.Name, 
                    Descricao = nomeDone, 
                    Unidade = isLinear ? "m" : "un", 
                    Quantidade = isLinear ? qtd : 1,
                    Categoria = el.Category?.Name
                });
            }

            return itensPorPavimento;
        }

        // FUNÇÃO AUXILIAR PARA EXTRAIR METADADOS PADRÃO (DESCRICAO -> FAMÍLIA-TIPO)
        public static string _ExtrairNomePadrao(Element el, ElementType type)
        {
            // Parameter names are lowercased and compared with this list. 'Description' and
            // 'DESCRICAO' match, but an accented 'Descrição' does not.
            string[] keys = new string[] { "descricao", "description", "descricao do produto", "nome do produto", "keynote" };
            List<string> foundValues = new List<string>();

            // Primeiro: Coleciona todos os parâmetros relevantes
            if (type != null)
            {
                // Type values are collected before instance values, which sets the word order of a
                // combined name. Values of two characters or fewer are ignored.
                foreach (Parameter p in type.Parameters)
                {
                    if (p.HasValue && p.StorageType == StorageType.String)
                    {
                        if (keys.Contains(p.Definition.Name.ToLower()))
                        {
                            string val = p.AsString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(val) && val.Length > 2) foundValues.Add(val);
                        }
                    }
                }
            }

            foreach (Parameter p in el.Parameters)
            {
                if (p.HasValue && p.StorageType == StorageType.String)
                {
                    if (keys.Contains(p.Definition.Name.ToLower()))
                    {
                        string val = p.AsString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(val) && val.Length > 2) foundValues.Add(val);
                    }
                }
            }

            if (foundValues.Count == 0) return null;
            // A single value is returned as it is, without the shared-word filter.
            if (foundValues.Count == 1) return foundValues[0];

            // Se temos mais de um parâmetro, mantemos apenas as palavras que aparecem em mais de um deles
            Dictionary<string, int> wordCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counting splits on punctuation as well as spaces. The inner HashSet counts each word
            // at most once per value, so a count is the number of values that contain the word.
            char[] splitters = new char[] { ' ', ',', ';', '.', '/', '\\', '|', '-', '_' };
            
            foreach (string val in foundValues)
            {
                var words = val.Split(splitters, StringSplitOptions.RemoveEmptyEntries);
                foreach (var w in new HashSet<string>(words, StringComparer.OrdinalIgnoreCase))
                {
                    if (!wordCounts.ContainsKey(w)) wordCounts[w] = 0;
                    wordCounts[w]++;
                }
            }

            List<string> finalWords = new List<string>();
            HashSet<string> included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Output words follow their first appearance across values, each kept once. For
            // example, 'Joelho 90 PVC Esgoto' and 'Joelho PVC 50' give counts of 2 for Joelho and
            // PVC and 1 for the rest, so the result is 'Joelho PVC'.
            foreach (string val in foundValues)
            {
                var words = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var w in words)
                {
                    // Here words are split only on spaces, and separators are trimmed from their
                    // ends only. A token such as 'PVC-50' is therefore looked up whole and is not
                    // matched by the separate counts for 'PVC' and '50'.
                    string cleanW = w.Trim(splitters);
                    if (string.IsNullOrWhiteSpace(cleanW)) continue;
                    
                    // Se a palavra aparece em mais de um parâmetro, incluimos
                    if (wordCounts.TryGetValue(cleanW, out int count) && count > 1)
                    {
                        if (included.Add(cleanW)) finalWords.Add(w.Trim(splitters));
                    }
                }
            }

            // Returning null when no word is shared lets ColetarItens fall back to the family-type
            // name.
            if (finalWords.Count > 0)
            {
                return string.Join(" ", finalWords);
            }

            // Se não há palavras repetidas, não há nome padrão
            return null;
        }

        /// <summary>
        /// Returns the first non-blank value among the listed size and diameter parameters,
        /// checking the instance in list order and then the same list on the type, formatted by
        /// _FormatDiam. It returns an empty string when none has a value. AsValueString gives
        /// display text with units, such as '50 mm', and AsString is tried when that is null.
        /// </summary>
        public static string _GetDiametroMult(Element el, ElementType type)
        {

            // Checa tanto no elemento direto quanto no Type
            Parameter[] paramsToCheck = new[] {
                el.LookupParameter("Tamanho"),
                el.LookupParameter("Size"),
                el.LookupParameter("Tamanho Principal"),
                el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
                el.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM),
                el.LookupParameter("Diametro"),
                el.LookupParameter("Diametro Nominal"),
                el.LookupParameter("DN")
            };

            foreach (Parameter p in paramsToCheck)
            {
                if (p != null && p.HasValue) 
                {
                    string v = p.AsValueString() ?? p.AsString();
                    if (!string.IsNullOrWhiteSpace(v)) return _FormatDiam(v);
                }
            }
            if (type != null)
            {
                Parameter[] paramsToCheckType = new[] {
                    type.LookupParameter("Tamanho"),
                    type.LookupParameter("Size"),
                    type.LookupParameter("Tamanho Principal"),
                    type.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
                    type.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM),
                    type.LookupParameter("Diametro"),
                    type.LookupParameter("Diametro Nominal"),
                    type.LookupParameter("DN")
                };
                foreach (Parameter p in paramsToCheckType)
                {
                    if (p != null && p.HasValue) 
                    {
                        string v = p.AsValueString() ?? p.AsString();
                        if (!string.IsNullOrWhiteSpace(v)) return _FormatDiam(v);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Appends 'mm' only when no unit marker (mm, an inch quote, a foot apostrophe or 'pol') is
        /// present: '50' becomes '50mm', while '50 mm' and '2"' stay as they are. The result is
        /// part of every key, so changing this changes which dictionary entries match.
        /// </summary>
        public static string _FormatDiam(string val)
        {
            val = val.Trim();
            if (!val.ToLower().Contains("mm") && !val.Contains("\"") && !val.Contains("'") && !val.Contains("pol")) 
            {
                // Sem unidade: assume milímetros
                val += "mm";
            }
            return val;
        }

        // EXTRAI ÂNGULO NUMÉRICO EXATO DO PARÂMETRO DO ELEMENTO
        public static double? _GetNumericAngle(Element el, ElementType type)
        {
            // The names are tried in this order on the instance, then on the type, before the
            // generic scan. The first parameter with a convertible value wins, even when that
            // value is 0.
            string[] angleParamNames = new[] {
                "Angulo", "Ângulo", "Angle", "Angulo Principal", "Ângulo Principal", 
                "Angulo da Conexao", "Ângulo da Conexão", "Junction Angle", "Junction Angle 1", 
                "Junction Angle 2", "Bend Angle", "Branch Angle", "Curve Angle"
            };

            foreach (string pName in angleParamNames)
            {
                double? val = _ExtrairAngulo(el.LookupParameter(pName));
                if (val.HasValue) return val;
            }

            if (type != null)
            {
                foreach (string pName in angleParamNames)
                {
                    double? val = _ExtrairAngulo(type.LookupParameter(pName));
                    if (val.HasValue) return val;
                }
            }

            // Varredura generica por qualquer parâmetro que contenha 'angul', 'ângul' ou 'angle'
            double? foundGeneric = _BuscarAnguloEmTodos(el);
            if (foundGeneric.HasValue) return foundGeneric;

            if (type != null)
            {
                foundGeneric = _BuscarAnguloEmTodos(type);
                if (foundGeneric.HasValue) return foundGeneric;
            }

            return null;
        }

        // Converte o valor do parâmetro em graus
        private static double? _ExtrairAngulo(Parameter p)
        {
            // Double storage holds radians and is converted to degrees (0.7854 → 45.0). Strings
            // lose the degree sign and have a decimal comma turned into a point before invariant
            // parsing ('22,5°' → 22.5). Integers are taken as degrees, and any other storage type
            // or an exception gives null.
            if (p == null || !p.HasValue) return null;
            try
            {
                if (p.StorageType == StorageType.Double)
                    return p.AsDouble() * (180.0 / Math.PI);

                if (p.StorageType == StorageType.String)
                {
                    string strVal = p.AsString() ?? "";
                    strVal = strVal.Replace("°", "").Replace(",", ".").Trim();
                    if (double.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                        return parsed;
                }

                if (p.StorageType == StorageType.Integer)
                    return (double)p.AsInteger();
            }
            catch { }
            return null;
        }

        // Varredura: procura em todos os parametros do elemento algum com nome contendo 'angul' ou 'angle'
        private static double? _BuscarAnguloEmTodos(Element el)
        {
            if (el == null) return null;
            try
            {
                // An error on one parameter is ignored and the scan moves on to the next.
                foreach (Parameter p in el.Parameters)
                {
                    try
                    {
                        string pName = (p.Definition?.Name ?? "").ToLowerInvariant();
                        // Names are lowercased with the invariant culture. Values of 0.5° or less
                        // and 359.5° or more are skipped, so a zero-valued angle parameter does
                        // not end the search.
                        if (!pName.Contains("angul") && !pName.Contains("ângul") && !pName.Contains("angle")) continue;
                        double? val = _ExtrairAngulo(p);
                        if (val.HasValue && val.Value > 0.5 && val.Value < 359.5)
                            return val.Value;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Items with the same description and unit are summed. Grouping uses ordinary
        /// case-sensitive string equality, so descriptions that differ only in case stay separate
        /// rows.
        /// </summary>
        public static List<ResumoItem> AgruparResumo(IEnumerable<_Item> itens, double margem)
        {
            return itens.GroupBy(i => new { i.Descricao, i.Unidade })
                        .Select(g =>
                        {
                            double qtdBruto = g.Sum(x => x.Quantidade);
                            double qtdCompra = Math.Round(qtdBruto * (1.0 + margem), 6); // tira o resíduo binário (10 un x 1,10 = 11,000000000000002) antes de arredondar para cima
                            int barras = 0;
                            // Metre items take their bar count from the margin-inclusive length
                            // and are rounded up to the centimetre; piece items round up to whole
                            // pieces. With a 0.10 margin: 5 m gives 5.5 m and 1 bar, 14 m gives
                            // 15.4 m and 3 bars, and 7 un gives 7.7, then 8.
                            if (g.Key.Unidade == "m")
                            {
                                barras = (int)Math.Ceiling(qtdCompra / BARRA_PADRAO);
                                qtdCompra = Math.Ceiling(qtdCompra * 100) / 100.0;
                            }
                            else qtdCompra = Math.Ceiling(qtdCompra);

                            return new ResumoItem
                            {
                                Descricao = g.Key.Descricao,
                                Unidade = g.Key.Unidade,
                                QtdOriginal = qtdBruto,
                                QtdCompra = qtdCompra,
                                Barras = barras
                            };
                        })
                        .OrderBy(r => r.Descricao.Trim())
                        .ToList();
        }

        // --- HTML ---
        public static void GerarHtml(string path, string titulo, Dictionary<string, List<ResumoItem>> dados, double margem, bool totalGeral)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine($"<title>Carrinho de Compras - {_Esc(titulo)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1E3A6A;background:#F0F2F8}");
            sb.AppendLine(".container{background:#fff;padding:24px;border-radius:12px;box-shadow:0 4px 12px rgba(0,0,0,0.1)}");
            sb.AppendLine("h1{font-size:22px;border-bottom:3px solid #00D9FF;padding-bottom:8px;color:#0D1B3E}");
            sb.AppendLine("h2{font-size:16px;color:#1E50A0;margin-top:32px;background:#E8F0FF;padding:8px;border-radius:4px}");
            sb.AppendLine(".h2-total{background:#1E50A0;color:white}");
            sb.AppendLine(".info{background:#F5F7FC;border:1px solid #C0C8DC;border-radius:8px;padding:12px;margin:16px 0;font-size:12px}");
            sb.AppendLine("table{table-layout:fixed;border-collapse:collapse;width:100%;margin-top:12px}");
            sb.AppendLine("th{background:#1E50A0;color:white;padding:8px;text-align:center;font-size:12px}");
            sb.AppendLine("td{padding:8px;border-bottom:1px solid #E0E4EC;font-size:11px;text-align:center}");
            sb.AppendLine("td:first-child,th:first-child{text-align:left}");
            sb.AppendLine("tr:nth-child(even){background:#F8FAFC}");
            sb.AppendLine(".total-row{background:#E8F5E8!important;font-weight:bold}");
            sb.AppendLine(".footer{margin-top:24px;font-size:10px;color:#9BA8C0;text-align:center}");
            sb.AppendLine("</style></head><body><div class='container'>");
            sb.AppendLine("<h1>Carrinho de Compras</h1>");
            sb.AppendLine($"<div class='info'><strong>Projeto:</strong> {_Esc(titulo)}<br/>");
            sb.AppendLine($"<strong>Margem de Seguranca:</strong> {margem * 100}% | <strong>Barra Padrao:</strong> {BARRA_PADRAO}m</div>");

            foreach (var kvp in dados)
            {
                // The grand-total section gets the dark header class; every other section gets an
                // empty class.
                string cls = kvp.Key == "TOTAL GERAL" ? "h2-total" : "";
                sb.AppendLine($"<h2 class='{cls}'>{kvp.Key}</h2>");
                
                sb.AppendLine("<table><colgroup><col style='width:40%'><col style='width:10%'><col style='width:15%'><col style='width:20%'><col style='width:15%'></colgroup>");
                sb.AppendLine("<tr><th>Material / Peca</th><th>Un.</th><th>Qtd Modelo</th><th>Qtd Compra (+margem)</th><th>Barras (6m)</th></tr>");
                
                double subTotalMetros = 0;
                int subTotalUnidade = 0;
                int subTotalBarras = 0;

                foreach (var item in kvp.Value)
                {
                    string descColorIni = _Esc(item.Descricao);
                    // Descriptions that carry the missing-parameter prefix are drawn in bold red.
                    if (item.Descricao.StartsWith("[FALTA")) descColorIni = "<span style='color:#C83C3C;font-weight:bold;'>" + descColorIni + "</span>";
                    
                    sb.Append($"<tr><td>{descColorIni}</td><td>{item.Unidade}</td>");
                    // Metres print with two decimals and pieces with none, in the current
                    // culture's number format.
                    sb.Append($"<td>{(item.Unidade == "m" ? item.QtdOriginal.ToString("F2") : item.QtdOriginal.ToString("F0"))}</td>");
                    sb.Append($"<td>{(item.Unidade == "m" ? item.QtdCompra.ToString("F2") : item.QtdCompra.ToString("F0"))}</td>");
                    sb.Append($"<td>{(item.Barras > 0 ? item.Barras.ToString() : "-")}</td></tr>\n");

                    // Subtotals add purchase quantities: metres as decimals, pieces converted to
                    // int (they are already whole after AgruparResumo), and bars.
                    if (item.Unidade == "m") subTotalMetros += item.QtdCompra;
                    else subTotalUnidade += (int)item.QtdCompra;
                    subTotalBarras += item.Barras;
                }

                sb.AppendLine($"<tr class='total-row'><td>TOTAL: {kvp.Key}</td><td>-</td><td>-</td>");
                sb.AppendLine($"<td>{subTotalUnidade} pecas<br/>{subTotalMetros.ToString("F2")} m</td>");
                sb.AppendLine($"<td>{subTotalBarras} barras</td></tr>");
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<p class='footer'>Gerado por ArtemisX. (Ctrl+P para salvar como PDF)</p>");
            sb.AppendLine("</div></body></html>");
            // Written as UTF-8, although _Esc has already turned non-ASCII text into numeric
            // references.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        // --- EXCEL ---
        public static void GerarXmlExcel(string path, string titulo, Dictionary<string, List<ResumoItem>> dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // Produces the XML spreadsheet format announced by the mso-application instruction,
            // with one worksheet per dictionary entry.
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine(" <Styles>");
            sb.AppendLine("  <Style ss:ID=\"Header\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/><Font ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"#1E50A0\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"Center\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"TotalRow\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\"/><Interior ss:Color=\"#E8F5E8\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"TotalRowLeft\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\"/><Font ss:Bold=\"1\"/><Interior ss:Color=\"#E8F5E8\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine(" </Styles>");

            foreach (var kvp in dados)
            {
                // Characters not allowed in worksheet names are removed and the name is cut to 31
                // characters, the worksheet-name length limit.
                string wsSafeName = kvp.Key.Replace(":", "").Replace("/", "").Replace("\\", "").Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
                if (wsSafeName.Length > 31) wsSafeName = wsSafeName.Substring(0, 31);
                
                sb.AppendLine($" <Worksheet ss:Name=\"{_Esc(wsSafeName)}\"><Table>");
                sb.AppendLine("   <Column ss:Width=\"300\"/><Column ss:Width=\"60\"/><Column ss:Width=\"100\"/><Column ss:Width=\"150\"/><Column ss:Width=\"100\"/>");
                sb.AppendLine("   <Row ss:Height=\"20\">");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Material / Peca</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Unidade</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Qtd Modelo</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Qtd Compra (+margem)</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Barras (6m)</Data></Cell>");
                sb.AppendLine("   </Row>");
                
                double subTotalMetros = 0;
                int subTotalUnidade = 0;
                int subTotalBarras = 0;

                foreach (var item in kvp.Value)
                {
                    // Every cell is typed as String, so quantities land in the sheet as text in
                    // the current culture's number format.
                    string q1 = (item.Unidade == "m" ? item.QtdOriginal.ToString("F2") : item.QtdOriginal.ToString("F0"));
                    string q2 = (item.Unidade == "m" ? item.QtdCompra.ToString("F2") : item.QtdCompra.ToString("F0"));
                    string q3 = item.Barras > 0 ? item.Barras.ToString() : "-";

                    sb.AppendLine("   <Row>");
                    sb.AppendLine($"    <Cell><Data ss:Type=\"String\">{_Esc(item.Descricao)}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{item.Unidade}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{q1}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{q2}</Data></Cell>");
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{q3}</Data></Cell>");
                    sb.AppendLine("   </Row>");

                    if (item.Unidade == "m") subTotalMetros += item.QtdCompra;
                    else subTotalUnidade += (int)item.QtdCompra;
                    subTotalBarras += item.Barras;
                }

                sb.AppendLine("   <Row ss:Height=\"30\">");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRowLeft\"><Data ss:Type=\"String\">TOTAL: {_Esc(kvp.Key)}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
                // &#10; is a line break inside the cell, and it displays because the TotalRow
                // style wraps text.
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{subTotalUnidade} pecas&#10;{subTotalMetros.ToString("F2")} m</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{subTotalBarras} barras</Data></Cell>");
                sb.AppendLine("   </Row>");
                sb.AppendLine("  </Table></Worksheet>");
            }
            sb.AppendLine("</Workbook>");
            // UTF8Encoding(true) writes a byte-order mark before the XML declaration.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and the double quote, and turns every character above 127 into
        /// a decimal numeric reference. A surrogate pair becomes one reference for its full code
        /// point, and the loop skips its low half. For example, 'Água &amp; Esgoto' becomes
        /// '&amp;#193;gua &amp;amp; Esgoto'.
        /// </summary>
        public static string _Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s, i))
                {
                    int utf32 = char.ConvertToUtf32(s, i);
                    sb.Append($"&#{utf32};");
                    i++;
                }
                else
                {
                    char c = s[i];
                    if (c == '&') sb.Append("&amp;");
                    else if (c == '<') sb.Append("&lt;");
                    else if (c == '>') sb.Append("&gt;");
                    else if (c == '"') sb.Append("&quot;");
                    else if (c > 127) sb.Append($"&#{(int)c};");
                    else sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
