/*
 * Builds a Revit purchase list: instances of the given categories are assigned to level bands by
 * the Z centre of their bounding box, and each gets a key of family, type, angle class and
 * diameter joined by " || ". A name is then chosen for each key, first from the configured
 * parameter, then from description-like parameters, then from family and type, and fitting names
 * are adjusted by the detected angle. Keys with no stored name go to MapeamentoWindow, and the
 * answers are saved through NomenclaturaManager. Quantities are then grouped with a safety margin
 * and whole 6 m bars, and written as HTML and spreadsheet XML files. Other methods isolate one
 * level band or one sample element in a 3D view, and they rebuild the same key text, so the key
 * format must stay identical everywhere it is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls; 
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarCarrinhoFE; // Referencia a MapeamentoWindow
using Microsoft.Win32;

namespace ComprasDoMeuJeito
{
    /// <summary>
    /// Stateless static helpers; the only shared value is BARRA_PADRAO, the bar length in metres
    /// used for bar counts and printed in the report headers.
    /// </summary>
    public static class CarrinhoBackend
    {
        // Barra de venda: 6 metros é o padrão
        public const double BARRA_PADRAO = 6.0;

        public static List<string> ExtrairParametrosDaCategoria(Document doc, BuiltInCategory cat)
        {
            // A HashSet keeps each name once, so a parameter present on many types or instances is
            // listed once.
            HashSet<string> paramNames = new HashSet<string>();
            // First pass: reads every parameter of every type element of the category.
            var types = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsElementType().ToElements();
            foreach (var type in types)
            {
                foreach (Parameter p in type.Parameters) paramNames.Add(p.Definition.Name);
            }
            // Second pass: only the first instance of each distinct type id is read, which adds
            // instance-level parameter names. Parameters that exist only on other instances of the
            // same type are not seen.
            var instances = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
            var uniqueTypes = new HashSet<ElementId>();
            foreach (var el in instances)
            {
                ElementId typeId = el.GetTypeId();
                if (!uniqueTypes.Contains(typeId))
                {
                    uniqueTypes.Add(typeId);
                    foreach (Parameter p in el.Parameters) paramNames.Add(p.Definition.Name);
                }
            }
            // Sorted with the default string comparer so the caller gets a stable alphabetical
            // list.
            var list = paramNames.ToList();
            list.Sort();
            return list;
        }

        /// <summary>
        /// Isolates, in a 3D view, every element of the given categories whose bounding-box centre
        /// lies in the Z band of the NivelNode attached to the selected ListBox CheckBox.
        /// </summary>
        public static void IsolarNoRevit(UIApplication app, ListBox lstNiveis, BuiltInCategory[] cats, Dispatcher dispatcher)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            NivelNode node = null;
            // 1. Lê o item selecionado da ListBox
            dispatcher.Invoke(() => {
                var cb = lstNiveis.SelectedItem as CheckBox;
                if (cb != null) node = cb.Tag as NivelNode;
            });
            // Nothing selected, or a selected item without a NivelNode tag, ends the method
            // silently.
            if (node == null) return;

            // Offsets are held in metres and converted to Revit's internal feet by dividing by
            // 0.3048, e.g. an offset of 0.6096 m becomes 2.0 ft.
            double pavBase = node.OffsetBase / 0.3048;
            double pavTopo = node.OffsetTopo / 0.3048;
            
            // The band runs from the first Bounds entry's ZMin plus the base offset to the last
            // entry's ZMax plus the top offset. An empty Bounds list makes First throw.
            double zMin = node.Bounds.First().ZMin + pavBase;
            double zMax = node.Bounds.Last().ZMax + pavTopo;

            // 2. Filtra tudo que tá na zona
            List<ElementId> idsNaZona = new List<ElementId>();
            foreach (var cat in cats)
            {
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb != null)
                    {
                        // Only the centre is tested, and the interval is half-open. A box from Z 9
                        // to 11 has centre 10: it is outside a band [0, 10) and inside [10, 20),
                        // so an element on a boundary always falls into the upper band.
                        double centerZ = (bb.Min.Z + bb.Max.Z) / 2.0;
                        // get_BoundingBox(null) returns null for elements without model geometry,
                        // and those elements are skipped.
                        if (centerZ >= zMin && centerZ < zMax) idsNaZona.Add(el.Id);
                    }
                }
            }

            // With no element in the band the user is told which node was searched, and no view is
            // created or changed.
            if (idsNaZona.Count == 0)
            {
                TaskDialog.Show("ArtemisX", "Nenhum elemento encontrado na zona de captura (" + node.Name + ").");
                return;
            }

            // 3. Pega (ou cria) Vista 3D
            View3D v3d = uidoc.ActiveView as View3D;
            // When the active view is not 3D, a new isometric view is created from the first 3D
            // ViewFamilyType. Its name gets an HHmmss time suffix so that repeated runs give
            // different names.
            if (v3d == null)
            {
                using (Transaction t = new Transaction(doc, "Criar 3D Artemis"))
                {
                    t.Start();
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    v3d = View3D.CreateIsometric(doc, vft.Id);
                    v3d.Name = "ArtemisX 3D - " + DateTime.Now.ToString("HHmmss");
                    t.Commit();
                }
                // The new view is made active only after its transaction has committed.
                uidoc.ActiveView = v3d;
            }

            // 4. Isola (Detail Level Fine e Shading)
            using (Transaction t = new Transaction(doc, "Isolar Pavimento"))
            {
                t.Start();
                // A failure to set the detail level or display style is ignored, so the isolation
                // below still runs.
                try { v3d.DetailLevel = ViewDetailLevel.Fine; } catch { }
                try { v3d.DisplayStyle = DisplayStyle.Shading; } catch { }
                // Any temporary hide/isolate already active is cleared first, so the new isolate
                // shows only this band's elements.
                if (v3d.IsTemporaryHideIsolateActive()) 
                {
                    v3d.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }
                v3d.IsolateElementsTemporary(idsNaZona);
                t.Commit();
            }
            
            // 5. Mostra os elementos selecionados
            System.Collections.Generic.ICollection<ElementId> selActual = uidoc.Selection.GetElementIds();
            foreach (var item in selActual) {
                Element el = doc.GetElement(item);
                if (el != null && el.GetTypeId() != ElementId.InvalidElementId) {
                    uidoc.ShowElements(el);
                }
            }
        }

        /// <summary>
        /// Finds the first element whose rebuilt key equals chaveAlvo, ignoring case, and isolates
        /// only that element in a reusable 3D view named "ArtemisX - Encontrar Amostra" with
        /// Realistic shading.
        /// </summary>
        public static void IsolarUmaAmostra(UIApplication app, string chaveAlvo, BuiltInCategory[] cats, Dispatcher dispatcher)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Keys built by GerarLista can start with a "[FALTA ...] " marker. Everything up to
            // and including "] " is removed, e.g. "[FALTA X] Tubo || A || 50mm" becomes "Tubo || A
            // || 50mm". A null key becomes "".
            string chaveLimpa = chaveAlvo ?? "";
            if (chaveLimpa.StartsWith("[FALTA"))
            {
                int idx = chaveLimpa.IndexOf("] ");
                if (idx >= 0) chaveLimpa = chaveLimpa.Substring(idx + 2);
            }

            Element foundEl = null;
            foreach (var cat in cats)
            {
                // The inner break only leaves the element loop; this check stops the category loop
                // once a match exists.
                if (foundEl != null) break;
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    var type = doc.GetElement(el.GetTypeId()) as ElementType;
                    string fam = type?.FamilyName ?? "Desconhecido";
                    string typeName = type?.Name ?? "?";
                    string mult = _GetDiametroMult(el, type);
                    string ang = "";
                    string cFull = (fam + " " + typeName).ToLower();
                    // Angle detection is run only when the lowercased family and type text
                    // contains one of these fitting words. For every other element the angle part
                    // stays empty.
                    if (cFull.Contains("curva") || cFull.Contains("joelho") || cFull.Contains("cotovelo") || cFull.Contains("juncao") || cFull.Contains("te"))
                    {
                        var dgAngle = _GetNumericAngle(el, type);
                        if (dgAngle.HasValue)
                        {
                            double dg = dgAngle.Value;
                            // Angle classes: 43–47° or 133–137° give "45", 88–92° give "90", and
                            // any other reading is kept as text, e.g. 135.2 gives "45" and 60
                            // gives "[INEXISTENTE: 60]".
                            if ((dg >= 43 && dg <= 47) || (dg >= 133 && dg <= 137)) ang = "45";
                            else if (dg >= 88 && dg <= 92) ang = "90";
                            else ang = $"[INEXISTENTE: {Math.Round(dg, 1)}]";
                        }
                    }
                    // The key must be built exactly as in ColetarChavesDoProjeto and GerarLista.
                    // An empty angle leaves " ||  || ", which collapses to " || ", and TrimEnd
                    // drops a trailing separator when the diameter is empty. For example "Tubo ||
                    // Esgoto ||  || 50mm" becomes "Tubo || Esgoto || 50mm", and "Tubo || Esgoto ||
                    // || " becomes "Tubo || Esgoto".
                    string testeKey = (fam + " || " + typeName + " || " + ang + " || " + mult).Replace(" ||  || ", " || ").TrimEnd('|',' ');
                    if (testeKey.Equals(chaveLimpa, StringComparison.OrdinalIgnoreCase))
                    {
                        foundEl = el;
                        break;
                    }
                }
            }

            if (foundEl == null)
            {
                // The not-found message is shown through the dispatcher and nothing is isolated.
                dispatcher.Invoke(() => TaskDialog.Show("ArtemisX - Encontrar no 3D", "Nao foi encontrada nenhuma amostra para a chave:\n\n" + chaveLimpa + "\n\nVerifique se o item ainda existe no modelo aberto."));
                return;
            }

            // An existing non-template view with the fixed name is reused, so repeated searches
            // share one view.
            View3D v3d = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == "ArtemisX - Encontrar Amostra");
            if (v3d == null)
            {
                using (Transaction t = new Transaction(doc, "Criar 3D Artemis - Encontrar Amostra"))
                {
                    t.Start();
                    var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    // Without any 3D ViewFamilyType no view is created and v3d stays null. The
                    // isolation step is then skipped, but ShowElements below still runs.
                    if (vft != null)
                    {
                        v3d = View3D.CreateIsometric(doc, vft.Id);
                        // A rename failure is swallowed. A view left with another name will not be
                        // found by the name lookup next time, so a further view is created then.
                        try { v3d.Name = "ArtemisX - Encontrar Amostra"; } catch { }
                    }
                    t.Commit();
                }
            }

            if (v3d != null)
            {
                // The view is switched only when it is not already active.
                if (uidoc.ActiveView?.Id != v3d.Id)
                {
                    uidoc.ActiveView = v3d;
                }

                using (Transaction t = new Transaction(doc, "Isolar Amostra"))
                {
                    t.Start();
                    try { v3d.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    try { v3d.DisplayStyle = DisplayStyle.Realistic; } catch { }
                    // Any earlier temporary isolate is cleared so only the found element remains
                    // visible.
                    if (v3d.IsTemporaryHideIsolateActive()) v3d.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    v3d.IsolateElementsTemporary(new List<ElementId> { foundEl.Id });
                    t.Commit();
                }
            }

            try
            {
                // Zoom failures are ignored; isolation has already been committed.
                uidoc.ShowElements(foundEl);
            }
            catch { }
        }

        /// <summary>
        /// Turns a key into a readable name with the same normalisations GerarLista applies to
        /// names that do not come from the chosen parameter. The key is split on " || " by position
        /// into family, type, angle and diameter, and missing positions become "".
        /// </summary>
        public static string GerarSugestaoInteligente(string chave)
        {
            // A null, empty or blank key yields an empty suggestion.
            if (string.IsNullOrWhiteSpace(chave)) return "";
            
            var parts = chave.Split(new[] { " || " }, StringSplitOptions.None);
            string fam = parts.Length > 0 ? parts[0] : "";
            string type = parts.Length > 1 ? parts[1] : "";
            string ang = parts.Length > 2 ? parts[2] : "";
            string mult = parts.Length > 3 ? parts[3] : "";

            // With no type part the base is the family alone; otherwise it is "family - type".
            string baseQ = string.IsNullOrEmpty(type) ? fam : fam + " - " + type;
            
            // 0. PADRONIZAÇÃO ESTRITA: Te_Juncao -> Te (90°) ou Juncao (45°)
            if (baseQ.IndexOf("Te_Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "Te_Juncao" becomes "Te" for 90° and "Juncao" for 45°. For any other angle text
                // it is left unchanged.
                if (ang == "90") baseQ = Regex.Replace(baseQ, "Te_Juncao", "Te", RegexOptions.IgnoreCase);
                else if (ang == "45") baseQ = Regex.Replace(baseQ, "Te_Juncao", "Juncao", RegexOptions.IgnoreCase);
            }

            // 1. Conserta Te/Juncao (agora são entidades distintas no catálogo!)
            if (baseQ.IndexOf("Te", StringComparison.OrdinalIgnoreCase) >= 0 || baseQ.IndexOf("Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // For 90°, "te/juncao", "te_juncao" and a standalone "juncao" all become "Te". For
                // 45°, the same combined forms and a standalone "te" become "Juncao", e.g. "Te
                // PVC" with angle "45" gives "Juncao PVC". Word boundaries keep "te" inside longer
                // words untouched.
                if (ang == "90")
                    baseQ = Regex.Replace(baseQ, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", RegexOptions.IgnoreCase);
                else if (ang == "45")
                    baseQ = Regex.Replace(baseQ, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", RegexOptions.IgnoreCase);
            }

            // 2. Conserta Curvas ou Joelhos
            if ((baseQ.IndexOf("Joelho", StringComparison.OrdinalIgnoreCase) >= 0 || baseQ.IndexOf("Curva", StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(ang) && !ang.Contains("INEXISTENTE"))
            {
                // Runs only for a real angle class. A "45_90" or "45/90" placeholder is replaced
                // by the angle, e.g. "Curva 45_90 Esgoto" gives "Curva 45 Esgoto". Otherwise the
                // angle is inserted after the first word found when it is missing, e.g. "Joelho
                // PVC" with "90" gives "Joelho 90 PVC".
                if (baseQ.Contains("45_90") || baseQ.Contains("45/90"))
                    baseQ = Regex.Replace(baseQ, @"45_90|45/90", ang, RegexOptions.IgnoreCase);
                else if (!baseQ.Contains(ang))
                    baseQ = Regex.Replace(baseQ, @"(Joelho|Curva)", "$1 " + ang, RegexOptions.IgnoreCase);
            }

            // 3. Múltiplos / Diâmetro
            if (!string.IsNullOrEmpty(mult) && !baseQ.Contains(mult.Replace("mm", "")))
            {
                // The diameter is appended only when its digits (with "mm" removed) are not
                // already in the text. "Joelho 90 PVC 50" with "50mm" is kept as is, while "Joelho
                // 90 PVC" becomes "Joelho 90 PVC - 50mm".
                baseQ = baseQ + " - " + mult;
            }

            // Runs of whitespace left by the replacements collapse to single spaces.
            return Regex.Replace(baseQ, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns the keys of every instance of the given categories in the active document, with
        /// no level filtering and no "[FALTA ...]" marker. The set ignores case, so keys differing
        /// only in letter case are stored once.
        /// </summary>
        public static HashSet<string> ColetarChavesDoProjeto(UIApplication app, BuiltInCategory[] cats)
        {
            Document doc = app.ActiveUIDocument.Document;
            HashSet<string> chavesReais = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cat in cats)
            {
                var els = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in els)
                {
                    var type = doc.GetElement(el.GetTypeId()) as ElementType;
                    string fam = type?.FamilyName ?? "Desconhecido";
                    string typeName = type?.Name ?? "?";
                    string mult = _GetDiametroMult(el, type);
                    string ang = "";
                    string cFull = (fam + " " + typeName).ToLower();
                    if (cFull.Contains("curva") || cFull.Contains("joelho") || cFull.Contains("cotovelo") || cFull.Contains("juncao") || cFull.Contains("te"))
                    {
                        var dgAngle = _GetNumericAngle(el, type);
                        if (dgAngle.HasValue)
                        {
                            double dg = dgAngle.Value;
                            if ((dg >= 43 && dg <= 47) || (dg >= 133 && dg <= 137)) ang = "45";
                            else if (dg >= 88 && dg <= 92) ang = "90";
                            else ang = $"[INEXISTENTE: {Math.Round(dg, 1)}]";
                        }
                    }
                    // Same key construction as IsolarUmaAmostra and GerarLista, so these keys can
                    // be compared with stored dictionary keys.
                    string chavePura = (fam + " || " + typeName + " || " + ang + " || " + mult).Replace(" ||  || ", " || ").TrimEnd('|',' ');
                    if (!string.IsNullOrWhiteSpace(chavePura)) chavesReais.Add(chavePura);
                }
            }
            return chavesReais;
        }

        /// <summary>
        /// Main report pipeline. Elements are collected and assigned to the active bands, then
        /// named and given keys. Unknown keys are resolved through the mapping dialog, and the
        /// dictionary is saved. Quantities are grouped per band, plus an optional overall total.
        /// Finally HTML and/or spreadsheet files are written to the temp folder and opened.
        /// </summary>
        public static void GerarLista(
            UIApplication app,
            List<NivelNode> nodesAtivos, 
            BuiltInCategory[] cats, 
            bool exportarHtml, 
            bool exportarExcel, 
            bool totalGeral,
            string margemStr,
            Window ownerWindow,
            TextBlock lblStatus
        )
        {
            Document doc = app.ActiveUIDocument.Document;
            
            double margemSeguranca = 0.10; // 10% padrão
            // The margin text is a percentage parsed with the current culture, e.g. "15" gives
            // 0.15. Empty or unparsable text keeps the 10% default, and any parsed number is used
            // as it is.
            if (double.TryParse(margemStr, out double m)) margemSeguranca = m / 100.0;

            // 1. Coleta elementos
            var paramsEscolhidos = ParametrosManager.Carregar();
            Dictionary<string, string> dicionarioApp = NomenclaturaManager.CarregarDicionario();
            // Holds one pending SugestaoNome per unknown key. It is filled only for names that
            // need the user's choice.
            Dictionary<string, SugestaoNome> novosMapeamentos = new Dictionary<string, SugestaoNome>();
            
            // Every element that is counted, with its band, key and computed name. It is kept so
            // naming can be settled in the dialog before quantities are built.
            var catData = new List<(Element el, NivelNode node, string key, string sugestao)>();
            bool atualizouDicionarioAuto = false;

            foreach (var cat in cats)
            {
                string catStr = cat.ToString();
                string paramName = paramsEscolhidos.ContainsKey(catStr) ? paramsEscolhidos[catStr] : "Automatico";

                var elements = new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements();

                foreach (var el in elements)
                {
                    BoundingBoxXYZ bb = el.get_BoundingBox(null);
                    if (bb == null) continue;

                    double centerZ = (bb.Min.Z + bb.Max.Z) / 2.0;
                    NivelNode nodeHospedeiro = null;

                    // The first active node whose band contains the centre wins, so with
                    // overlapping bands the order of nodesAtivos decides. Elements outside every
                    // band are not counted.
                    foreach (var node in nodesAtivos)
                    {
                        double pavBase = node.OffsetBase / 0.3048; // Metros para Pés
                        double pavTopo = node.OffsetTopo / 0.3048; // Metros para Pés

                        double nodeMin = node.Bounds.First().ZMin + pavBase;
                        double nodeMax = node.Bounds.Last().ZMax + pavTopo;

                        if (centerZ >= nodeMin && centerZ < nodeMax)
                        {
                            nodeHospedeiro = node;
                            break;
                        }
                    }

                    if (nodeHospedeiro != null)
                    {
                        var type = doc.GetElement(el.GetTypeId()) as ElementType;
                        string fam = type?.FamilyName ?? "Desconhecido";
                        string typeName = type?.Name ?? "?";

                        string mult = _GetDiametroMult(el, type);
                        string ang = "";
                        string cFull = (fam + " " + typeName).ToLower();
                        if (cFull.Contains("curva") || cFull.Contains("joelho") || cFull.Contains("cotovelo") || cFull.Contains("juncao") || cFull.Contains("juncao") || cFull.Contains("te"))
                        {
                            var dgAngle = _GetNumericAngle(el, type);
                            if (dgAngle.HasValue)
                            {
                                double dg = dgAngle.Value;
                                if ((dg >= 43 && dg <= 47) || (dg >= 133 && dg <= 137)) ang = "45";
                                else if (dg >= 88 && dg <= 92) ang = "90";
                                else ang = $"[INEXISTENTE: {Math.Round(dg, 1)}]";
                            }
                        }

                        // Tenta usar o parâmetro escolhido (especifico ou global)
                        string valor = null;
                        bool fromParam = false;
                        string pref = "";

                        // The chosen parameter is read from the instance first and then from the
                        // type. Only a non-blank text value counts as found.
                        if (paramName != "Automatico")
                        {
                            Parameter p = el.LookupParameter(paramName);
                            if (p == null)
                            {
                                p = type?.LookupParameter(paramName);
                            }

                            if (p != null && p.HasValue && !string.IsNullOrWhiteSpace(p.AsString()))
                            {
                                valor = p.AsString().Trim();
                                fromParam = true;
                            }
                            else
                            {
                                // A missing value puts a "[FALTA PARAM] " marker on both the name
                                // and the key. Such elements get their own key and are never
                                // stored in the dictionary automatically.
                                pref = "[FALTA " + paramName.ToUpper() + "] ";
                            }
                        }

                        // Se falhar ou estiver no automático, extrai da BIM
                        if (string.IsNullOrEmpty(valor))
                        {
                            // Without a parameter value the name comes from description-like
                            // parameters, see _ExtrairNomePadrao.
                            valor = _ExtrairNomePadrao(el, type);
                        }

                        // Se MESMO ASSIM estiver vazio, monta o fallback basico
                        if (string.IsNullOrEmpty(valor) || valor.Length < 3)
                        {
                            // A name that is null or shorter than 3 characters is replaced by
                            // "family - type".
                            valor = fam + " - " + typeName;
                        }

                        // 1. Padronizar Te e Juncao IMEDIATAMENTE na fonte (antes de chegar na planilha/PDF)
                        if (valor.IndexOf("Te_Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (ang == "90") valor = Regex.Replace(valor, "Te_Juncao", "Te", RegexOptions.IgnoreCase);
                            else if (ang == "45") valor = Regex.Replace(valor, "Te_Juncao", "Juncao", RegexOptions.IgnoreCase);
                        }

                        string resultadoSugestao = valor;

                        // Names taken from the chosen parameter skip the three steps below and are
                        // kept as typed, apart from whitespace cleanup.
                        if (!fromParam)
                        {
                            // 1. Conserta Te/Juncao
                            if (resultadoSugestao.IndexOf("Te", StringComparison.OrdinalIgnoreCase) >= 0 || resultadoSugestao.IndexOf("Juncao", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (ang == "90")
                                    resultadoSugestao = Regex.Replace(resultadoSugestao, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bjuncao\b", "Te", RegexOptions.IgnoreCase);
                                else if (ang == "45")
                                    resultadoSugestao = Regex.Replace(resultadoSugestao, @"\bte\s*/\s*juncao\b|\bte_juncao\b|\bte\b", "Juncao", RegexOptions.IgnoreCase);
                            }

                            // 2. Conserta Joelho/Curva
                            if ((resultadoSugestao.IndexOf("Joelho", StringComparison.OrdinalIgnoreCase) >= 0 || resultadoSugestao.IndexOf("Curva", StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrEmpty(ang) && !ang.Contains("INEXISTENTE"))
                            {
                                if (resultadoSugestao.Contains("45_90") || resultadoSugestao.Contains("45/90"))
                                    resultadoSugestao = Regex.Replace(resultadoSugestao, @"45_90|45/90|45/90", ang, RegexOptions.IgnoreCase);
                                else if (!resultadoSugestao.Contains(ang))
                                    resultadoSugestao = Regex.Replace(resultadoSugestao, @"(Joelho|Curva)", "$1 " + ang, RegexOptions.IgnoreCase);
                            }

                            // 3. Múltiplos / Diâmetro (adiciona se ainda não consta no nome)
                            if (!string.IsNullOrEmpty(mult) && !resultadoSugestao.Contains(mult.Replace("mm", "")))
                            {
                                resultadoSugestao = resultadoSugestao + " - " + mult;
                            }
                        }

                        // The marker is added after whitespace cleanup, so it stays at the very
                        // start, where IsolarUmaAmostra and GerarHtml look for it.
                        resultadoSugestao = pref + Regex.Replace(resultadoSugestao, @"\s+", " ").Trim();

                        // REGRA PARA 'NAO LISTAR' OU 'NAO UTILIZAR': Ignora na contagem!
                        string limpaTexto = (resultadoSugestao + " " + fam + " " + typeName).ToLower().Replace(" ", "").Replace("-", "").Replace("_", "").Replace("ã", "a").Replace("õ", "o");
                        if (limpaTexto.Contains("naolistar") || limpaTexto.Contains("naoutilizar")) 
                        {
                            continue; // Ignora e não inclui no relatório nem faz pergunta na tela
                        }

                        string keyOrig = pref + fam + " || " + typeName + " || " + ang + " || " + mult;
                        // Same trimming as in the other key builders, with the marker kept at the
                        // front of the key.
                        keyOrig = keyOrig.Replace(" ||  || ", " || ").TrimEnd('|',' ');
                        
                        // Verifica se já temos dicionario
                        if (!dicionarioApp.ContainsKey(keyOrig)) 
                        {
                            // A name taken cleanly from the chosen parameter is stored straight
                            // into the dictionary. In every other case, only the first element
                            // seen for a key queues a dialog entry, and its name becomes the
                            // single suggestion.
                            if (fromParam && string.IsNullOrEmpty(pref)) 
                            {
                                // Salva direto no dicionário como auto
                                dicionarioApp[keyOrig] = resultadoSugestao;
                                atualizouDicionarioAuto = true;
                            }
                            else if (!novosMapeamentos.ContainsKey(keyOrig))
                            {
                                // Pergunta ao usuário
                                novosMapeamentos[keyOrig] = new SugestaoNome
                                {
                                    ChaveOriginal = keyOrig,
                                    FamiliaOriginal = fam,
                                    TipoOriginal = typeName,
                                    Diametro = mult,
                                    Angulo = ang,
                                    Sugestoes = new List<string> { resultadoSugestao }
                                };
                            }
                        }

                        // Elements with a pending key are still added. Their final name is looked
                        // up after the dialog.
                        catData.Add((el, nodeHospedeiro, keyOrig, resultadoSugestao));
                    }
                }
            }

            if (atualizouDicionarioAuto)
            {
                // Automatic entries are saved here only when some were added. Choices from the
                // dialog are saved separately below.
                NomenclaturaManager.SalvarDicionario(dicionarioApp);
            }

            if (catData.Count == 0)
            {
                MessageBox.Show("Nenhum elemento válido encontrado nas faixas marcadas (ou todos foram excluídos).", "Artemis", MessageBoxButton.OK, MessageBoxImage.Information);
                // Status is cleared through the window's dispatcher. With no owner window this is
                // skipped.
                ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = ""; });
                return;
            }

            // Tela de Mapeamento
            if (novosMapeamentos.Count > 0)
            {
                bool cancelou = false;
                // The dialog runs on the window's thread with entries sorted by key. With a null
                // ownerWindow the Invoke is skipped, cancelou stays false, and pending keys later
                // fall back to their suggestions.
                ownerWindow?.Dispatcher.Invoke(() => {
                    var mapWin = new MapeamentoWindow(novosMapeamentos.Values.OrderBy(x => x.ChaveOriginal).ToList());
                    mapWin.Owner = ownerWindow;
                    if (mapWin.ShowDialog() == true)
                    {
                        foreach (var res in mapWin.Resultados)
                        {
                            // Every dialog result overwrites the stored name for its key, and the
                            // whole dictionary is then saved.
                            dicionarioApp[res.ChaveOriginal] = res.NomeEscolhido;
                        }
                        NomenclaturaManager.SalvarDicionario(dicionarioApp);
                    }
                    else
                    {
                        cancelou = true;
                    }
                });

                // Cancelling stops before any file is written. Automatic entries saved earlier
                // stay saved.
                if (cancelou)
                {
                    ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = "Cancelado."; });
                    return;
                }
            }

            // 2. Formata dados
            var itens = new List<_Item>();
            foreach (var dataEl in catData)
            {
                var el = dataEl.el;
                var node = dataEl.node;
                // The stored name wins over the computed suggestion; keys without one use the
                // suggestion.
                string finalDesc = dicionarioApp.ContainsKey(dataEl.key) ? dicionarioApp[dataEl.key] : dataEl.sugestao;

                // Only pipe curves are measured. Their length in feet becomes metres, e.g. 19.685
                // ft gives about 6.0 m. Every other element counts as 1 "un". A pipe without a
                // length value counts as 0 m.
                bool isPipe = ElementIdCompat.ValorId(el.Category.Id) == (long)BuiltInCategory.OST_PipeCurves;
                double metros = 0;
                if (isPipe)
                {
                    Parameter pLen = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (pLen != null && pLen.HasValue) metros = pLen.AsDouble() * 0.3048;
                }

                itens.Add(new _Item
                {
                    Pavimento = node.Name,
                    Descricao = finalDesc,
                    Unidade = isPipe ? "m" : "un",
                    Quantidade = isPipe ? metros : 1
                });
            }

            // One summary list per band name; bands that share a name are merged into one list.
            var dict = itens.GroupBy(i => i.Pavimento)
                            .ToDictionary(g => g.Key, g => AgruparResumo(g, margemSeguranca));

            if (totalGeral)
            {
                var total = AgruparResumo(itens, margemSeguranca);
                // The "TOTAL GERAL" entry is inserted first, before the band entries are copied
                // in. Its summary groups all items across every band.
                var newDict = new Dictionary<string, List<ResumoItem>> { { "TOTAL GERAL", total } };
                foreach (var kvp in dict) newDict[kvp.Key] = kvp.Value;
                dict = newDict;
            }

            // 3. Gera arquivos
            string docName = doc.Title ?? "Modelo";
            // The timestamp in the file name keeps each run from overwriting earlier reports in
            // the temp folder.
            string timeStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string tmp = Path.GetTempPath();

            if (exportarHtml)
            {
                string p = Path.Combine(tmp, "Artemis_Carrinho_" + timeStr + ".html");
                GerarHtml(p, docName, dict, margemSeguranca, totalGeral);
                // UseShellExecute opens the file with its default application.
                Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
            }

            if (exportarExcel)
            {
                // The content is XML Spreadsheet markup saved under an .xls name, so the shell
                // hands it to the spreadsheet application.
                string p = Path.Combine(tmp, "Artemis_Carrinho_" + timeStr + ".xls");
                GerarXmlExcel(p, docName, dict);
                Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
            }

            ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = "Relatorios gerados!"; });
        }

        // ==========================================
        // EXTRATORES DE NOME DA BIM
        // ==========================================

        public static string _ExtrairNomePadrao(Element el, ElementType type)
        {
            // Collects text values of parameters whose lowercased name equals one of these names,
            // type parameters first and then instance parameters. Values of 2 characters or fewer
            // are ignored.
            string[] chavesExatas = { "descricao", "description", "descricao do produto", "nome do produto", "keynote" };
            List<string> valoresEncontrados = new List<string>();

            if (type != null)
            {
                foreach (Parameter p in type.Parameters)
                {
                    if (p.HasValue && p.StorageType == StorageType.String && chavesExatas.Contains(p.Definition.Name.ToLower()))
                    {
                        string val = p.AsString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(val) && val.Length > 2) valoresEncontrados.Add(val);
                    }
                }
            }

            foreach (Parameter p in el.Parameters)
            {
                if (p.HasValue && p.StorageType == StorageType.String && chavesExatas.Contains(p.Definition.Name.ToLower()))
                {
                    string val = p.AsString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(val) && val.Length > 2) valoresEncontrados.Add(val);
                }
            }

            // No value gives null, so the caller uses its fallback; a single value is returned as
            // is.
            if (valoresEncontrados.Count == 0) return null;
            if (valoresEncontrados.Count == 1) return valoresEncontrados[0];

            // Se houver mais de um preenchido, tenta formar um nome mais completo
            Dictionary<string, int> contagemPalavras = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            char[] delimitadores = new char[] { ' ', ',', ';', '.', '/', '\\', '|', '-', '_' };

            foreach (string v in valoresEncontrados)
            {
                var palavras = v.Split(delimitadores, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var palavra in palavras)
                {
                    if (!contagemPalavras.ContainsKey(palavra)) contagemPalavras[palavra] = 0;
                    contagemPalavras[palavra]++;
                }
            }

            // Mantém apenas palavras que aparecem em mais de um parâmetro
            List<string> partesUnidas = new List<string>();
            HashSet<string> palavrasAdicionadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string v in valoresEncontrados)
            {
                var palavras = v.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var palavra in palavras)
                {
                    // This pass splits on spaces only and trims delimiters from the ends. A piece
                    // like "PVC-50" keeps its inner hyphen, has no count, and is left out.
                    string p = palavra.Trim(delimitadores);
                    if (string.IsNullOrWhiteSpace(p)) continue;

                    // Only words found in at least two values are kept, once each, in first-seen
                    // order. "Tubo PVC 50" and "Tubo soldavel PVC" give "Tubo PVC". The same text
                    // on both type and instance counts every word twice, so that whole text is
                    // returned.
                    if (contagemPalavras.TryGetValue(p, out int c) && c > 1)
                    {
                        if (palavrasAdicionadas.Add(p))
                        {
                            partesUnidas.Add(palavra.Trim(delimitadores));
                        }
                    }
                }
            }

            // Se conseguiu achar combinações, retorna a string junta
            if (partesUnidas.Count > 0)
            {
                return string.Join(" ", partesUnidas);
            }

            // Values sharing no word give null, and the caller falls back to family and type.
            return null; // Cai no fallback padrão (Familia - Tipo)
        }

        /// <summary>
        /// Returns the first non-blank size among these instance parameters in the listed order,
        /// then the same list on the type. The formatted value with units is preferred over raw
        /// text, and "" is returned when nothing is found.
        /// </summary>
        public static string _GetDiametroMult(Element el, ElementType type)
        {
            Parameter[] sizeParams =
            {
                el.LookupParameter("Tamanho"),
                el.LookupParameter("Size"),
                el.LookupParameter("Tamanho Principal"),
                el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
                el.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM),
                el.LookupParameter("Diametro"), el.LookupParameter("Diametro Nominal"), el.LookupParameter("DN"),
            };
            foreach (var p in sizeParams)
            {
                if (p != null && p.HasValue)
                {
                    string val = p.AsValueString() ?? p.AsString();
                    if (!string.IsNullOrWhiteSpace(val)) return _FormatDiam(val);
                }
            }
            
            if (type != null)
            {
                Parameter[] typeParams =
                {
                    type.LookupParameter("Tamanho"),
                    type.LookupParameter("Size"),
                    type.LookupParameter("Tamanho Principal"),
                    type.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
                    type.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM),
                    type.LookupParameter("Diametro"), type.LookupParameter("Diametro Nominal"), type.LookupParameter("DN"),
                };
                foreach (var p in typeParams)
                {
                    if (p != null && p.HasValue)
                    {
                        string val = p.AsValueString() ?? p.AsString();
                        if (!string.IsNullOrWhiteSpace(val)) return _FormatDiam(val);
                    }
                }
            }
            return "";
        }

        public static string _FormatDiam(string val)
        {
            val = val.Trim();
            // "mm" is added only when no unit mark is present: "50" gives "50mm", while "50 mm",
            // "1/2\"" and "2 pol" stay unchanged. Only the "mm" test ignores case.
            if (!val.ToLower().Contains("mm") && !val.Contains("\"") && !val.Contains("'") && !val.Contains("pol"))
                val += "mm";
            return val;
        }

        /// <summary>
        /// Returns an angle in degrees, or null. The named parameters on the instance are tried
        /// first, then on the type, then a scan of all angle-like parameters on the instance, then
        /// on the type. A named parameter is accepted even at 0°; the scans skip readings outside
        /// 0.5–359.5°.
        /// </summary>
        public static double? _GetNumericAngle(Element el, ElementType type)
        {
            string[] angleParamNames = new string[] {
                "Angulo", "Ângulo", "Angle",
                "Angulo Principal", "Ângulo Principal",
                "Angulo da Conexao", "Ângulo da Conexão",
                "Junction Angle", "Junction Angle 1", "Junction Angle 2",
                "Bend Angle", "Branch Angle", "Curve Angle"
            };

            foreach (var paramName in angleParamNames)
            {
                var res = _ExtrairAngulo(el.LookupParameter(paramName));
                if (res.HasValue) return res.Value;
            }

            if (type != null)
            {
                foreach (var paramName in angleParamNames)
                {
                    var res = _ExtrairAngulo(type.LookupParameter(paramName));
                    if (res.HasValue) return res.Value;
                }
            }

            var elAngle = _BuscarAnguloEmTodos(el);
            if (elAngle.HasValue) return elAngle.Value;

            if (type != null)
            {
                var typeAngle = _BuscarAnguloEmTodos(type);
                if (typeAngle.HasValue) return typeAngle.Value;
            }

            return null;
        }

        private static double? _ExtrairAngulo(Parameter p)
        {
            // Missing or unset parameters give null.
            if (p == null || !p.HasValue) return null;
            try
            {
                if (p.StorageType == StorageType.Double)
                {
                    // Numeric angles are stored in radians and converted to degrees, e.g. 1.5708
                    // gives about 90.0.
                    return p.AsDouble() * 180.0 / Math.PI;
                }
                else if (p.StorageType == StorageType.String)
                {
                    // Text values lose the degree sign and use a dot as decimal mark before
                    // parsing with the invariant culture, e.g. "45,0°" gives 45.
                    string sTemp = (p.AsString() ?? "").Replace("°", "").Replace(",", ".").Trim();
                    if (double.TryParse(sTemp, NumberStyles.Any, CultureInfo.InvariantCulture, out double resDg))
                    {
                        return resDg;
                    }
                }
                else if (p.StorageType == StorageType.Integer)
                {
                    // Integer values are taken as degrees without conversion. Other storage types,
                    // and any exception, give null.
                    return (double)p.AsInteger();
                }
            }
            catch { }
            return null;
        }

        private static double? _BuscarAnguloEmTodos(Element el)
        {
            if (el == null) return null;
            try
            {
                foreach (Parameter candidate in el.Parameters)
                {
                    try
                    {
                        string defName = candidate.Definition?.Name ?? "";
                        // Matches parameter names containing "angul", "ângul" or "angle" in lower
                        // case.
                        if (defName.ToLowerInvariant().Contains("angul") ||
                            defName.ToLowerInvariant().Contains("ângul") ||
                            defName.ToLowerInvariant().Contains("angle"))
                        {
                            var resCan = _ExtrairAngulo(candidate);
                            // The first match inside 0.5–359.5° is returned, so a 0 reading is
                            // passed over. The inner try lets a failing parameter be skipped
                            // without ending the scan.
                            if (resCan.HasValue && resCan.Value > 0.5 && resCan.Value < 359.5)
                            {
                                return resCan.Value;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // ==========================================
        // MOTOR DE AGRUPAMENTO COM MARGEM
        // ==========================================
        public static List<ResumoItem> AgruparResumo(IEnumerable<_Item> itens, double margem)
        {
            // Groups by description and unit with ordinal, case-sensitive equality, sums the model
            // quantity, and applies the margin.
            return itens.GroupBy(i => new { i.Descricao, i.Unidade })
                .Select(g => {
                    double origQ = g.Sum(x => x.Quantidade);
                    double compraQ = origQ * (1.0 + margem); 
                    
                    int barras = 0;
                    if (g.Key.Unidade == "m") {
                        // For metres, bars are counted from the quantity with margin before
                        // rounding, and the quantity is rounded up to the next centimetre. At a
                        // 25% margin, 10 m becomes 12.5 m and 3 bars, since 12.5 / 6 is about
                        // 2.08. For units, 7 pieces become 8.75 and then 9.
                        barras = (int)Math.Ceiling(compraQ / BARRA_PADRAO);
                        compraQ = Math.Ceiling(compraQ * 100) / 100.0; // arredonda cm
                    } else {
                        compraQ = Math.Ceiling(compraQ); // Compra inteiro superior (conexão)
                    }

                    return new ResumoItem
                    {
                        Descricao = g.Key.Descricao, 
                        Unidade = g.Key.Unidade,
                        QtdOriginal = origQ, 
                        QtdCompra = compraQ, 
                        Barras = barras
                    };
                })
                .OrderBy(r => r.Descricao.Trim()).ToList();
        }

        // ==========================================
        // MOTOR DE EXPORTAÇÃO HTML (WEB/PDF NATIVO)
        // ==========================================

        public static void GerarHtml(string path, string titulo, Dictionary<string, List<ResumoItem>> dados, double margem, bool totalGeral)
        {
            // Writes one heading and table per dictionary entry, in enumeration order. The project
            // title and each description pass through _Esc, and descriptions with the "[FALTA"
            // marker are shown in red.
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine("<title>Carrinho de Compras - " + _Esc(titulo) + "</title>");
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
            sb.AppendLine("<div class='info'><strong>Projeto:</strong> " + _Esc(titulo) + "<br/>");
            sb.AppendLine("<strong>Margem de Seguranca:</strong> " + (margem*100) + "% | <strong>Barra Padrao:</strong> " + BARRA_PADRAO + "m</div>");

            foreach (var kvp in dados)
            {
                // Only the entry keyed exactly "TOTAL GERAL" gets the highlighted heading style.
                string cssClass = kvp.Key.Equals("TOTAL GERAL") ? "h2-total" : "";
                sb.AppendLine("<h2 class='" + cssClass + "'>" + kvp.Key + "</h2>");
                sb.AppendLine("<table><colgroup><col style='width:40%'><col style='width:10%'><col style='width:15%'><col style='width:20%'><col style='width:15%'></colgroup>");
                sb.AppendLine("<tr><th>Material / Peca</th><th>Un.</th><th>Qtd Modelo</th><th>Qtd Compra (+margem)</th><th>Barras (6m)</th></tr>");

                double vTotalM = 0; int vTotalUn = 0; int vTotalBarras = 0;

                foreach (var d in kvp.Value)
                {
                    string safeDesc = _Esc(d.Descricao);
                    if (d.Descricao.StartsWith("[FALTA")) {
                        safeDesc = "<span style='color:#C83C3C;font-weight:bold;'>" + safeDesc + "</span>";
                    }

                    sb.Append("<tr><td>" + safeDesc + "</td><td>" + d.Unidade + "</td>");
                    // Metres use 2 decimals and units none, both formatted with the current
                    // culture.
                    sb.Append("<td>" + (d.Unidade == "m" ? d.QtdOriginal.ToString("F2") : d.QtdOriginal.ToString("F0")) + "</td>");
                    sb.Append("<td>" + (d.Unidade == "m" ? d.QtdCompra.ToString("F2") : d.QtdCompra.ToString("F0")) + "</td>");
                    sb.Append("<td>" + (d.Barras > 0 ? d.Barras.ToString() : "-") + "</td></tr>\n");
                    
                    if (d.Unidade == "m") vTotalM += d.QtdCompra;
                    else vTotalUn += (int)d.QtdCompra;
                    vTotalBarras += d.Barras;
                }

                sb.AppendLine("<tr class='total-row'><td>TOTAL: " + kvp.Key + "</td><td>-</td><td>-</td>");
                sb.AppendLine("<td>" + vTotalUn + " pecas<br/>" + vTotalM.ToString("F2") + " m</td>");
                sb.AppendLine("<td>" + vTotalBarras + " barras</td></tr>");
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<p class='footer'>Gerado por ArtemisX. (Ctrl+P para salvar como PDF)</p>");
            sb.AppendLine("</div></body></html>");
            // The page is written as UTF-8, overwriting any file at the path.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes the same summaries as a SpreadsheetML workbook, with one worksheet per dictionary
        /// entry, a styled header row, one row per item and a total row.
        /// </summary>
        public static void GerarXmlExcel(string path, string titulo, Dictionary<string, List<ResumoItem>> dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sb.AppendLine(@"<?mso-application progid=""Excel.Sheet""?>");
            sb.AppendLine(@"<Workbook xmlns=""urn:schemas-microsoft-com:office:spreadsheet""");
            sb.AppendLine(@" xmlns:o=""urn:schemas-microsoft-com:office:office""");
            sb.AppendLine(@" xmlns:x=""urn:schemas-microsoft-com:office:excel""");
            sb.AppendLine(@" xmlns:ss=""urn:schemas-microsoft-com:office:spreadsheet"">");
            sb.AppendLine(@" <Styles>");
            sb.AppendLine(@"  <Style ss:ID=""Header""><Alignment ss:Horizontal=""Center"" ss:Vertical=""Center""/><Font ss:Bold=""1"" ss:Color=""#FFFFFF""/><Interior ss:Color=""#1E50A0"" ss:Pattern=""Solid""/></Style>");
            sb.AppendLine(@"  <Style ss:ID=""Center""><Alignment ss:Horizontal=""Center"" ss:Vertical=""Center""/></Style>");
            sb.AppendLine(@"  <Style ss:ID=""TotalRow""><Alignment ss:Horizontal=""Center"" ss:Vertical=""Center"" ss:WrapText=""1""/><Font ss:Bold=""1""/><Interior ss:Color=""#E8F5E8"" ss:Pattern=""Solid""/></Style>");
            sb.AppendLine(@"  <Style ss:ID=""TotalRowLeft""><Alignment ss:Horizontal=""Left"" ss:Vertical=""Center""/><Font ss:Bold=""1""/><Interior ss:Color=""#E8F5E8"" ss:Pattern=""Solid""/></Style>");
            sb.AppendLine(@" </Styles>");

            foreach (var kvp in dados)
            {
                // Removes the characters Excel forbids in sheet names and cuts the name to Excel's
                // 31-character limit.
                string sheetName = kvp.Key.Replace(":", "").Replace("/", "").Replace("\\", "").Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
                if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);

                sb.AppendLine(@" <Worksheet ss:Name=""" + _Esc(sheetName) + @"""><Table>");
                sb.AppendLine(@"   <Column ss:Width=""300""/><Column ss:Width=""60""/><Column ss:Width=""100""/><Column ss:Width=""150""/><Column ss:Width=""100""/>");
                sb.AppendLine(@"   <Row ss:Height=""20"">");
                sb.AppendLine(@"    <Cell ss:StyleID=""Header""><Data ss:Type=""String"">Material / Peca</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""Header""><Data ss:Type=""String"">Unidade</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""Header""><Data ss:Type=""String"">Qtd Modelo</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""Header""><Data ss:Type=""String"">Qtd Compra (+margem)</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""Header""><Data ss:Type=""String"">Barras (6m)</Data></Cell>");
                sb.AppendLine(@"   </Row>");

                double vTotalM = 0; int vTotalUn = 0; int vTotalBarras = 0;

                foreach (var d in kvp.Value)
                {
                    string valOrig = d.Unidade == "m" ? d.QtdOriginal.ToString("F2") : d.QtdOriginal.ToString("F0");
                    string valCompra = d.Unidade == "m" ? d.QtdCompra.ToString("F2") : d.QtdCompra.ToString("F0");
                    string barrasStr = d.Barras > 0 ? d.Barras.ToString() : "-";

                    sb.AppendLine(@"   <Row>");
                    // Every cell is typed String, so numbers appear as formatted text, not as
                    // values that can be used in formulas.
                    sb.AppendLine(@"    <Cell><Data ss:Type=""String"">" + _Esc(d.Descricao) + @"</Data></Cell>");
                    sb.AppendLine(@"    <Cell ss:StyleID=""Center""><Data ss:Type=""String"">" + d.Unidade + @"</Data></Cell>");
                    sb.AppendLine(@"    <Cell ss:StyleID=""Center""><Data ss:Type=""String"">" + valOrig + @"</Data></Cell>");
                    sb.AppendLine(@"    <Cell ss:StyleID=""Center""><Data ss:Type=""String"">" + valCompra + @"</Data></Cell>");
                    sb.AppendLine(@"    <Cell ss:StyleID=""Center""><Data ss:Type=""String"">" + barrasStr + @"</Data></Cell>");
                    sb.AppendLine(@"   </Row>");
                    
                    if (d.Unidade == "m") vTotalM += d.QtdCompra;
                    else vTotalUn += (int)d.QtdCompra;
                    vTotalBarras += d.Barras;
                }

                sb.AppendLine(@"   <Row ss:Height=""30"">");
                sb.AppendLine(@"    <Cell ss:StyleID=""TotalRowLeft""><Data ss:Type=""String"">TOTAL: " + _Esc(kvp.Key) + @"</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""TotalRow""><Data ss:Type=""String"">-</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""TotalRow""><Data ss:Type=""String"">-</Data></Cell>");
                // The &#10; entity is a line break inside the cell; the TotalRow style's WrapText
                // shows pieces and metres on two lines.
                sb.AppendLine(@"    <Cell ss:StyleID=""TotalRow""><Data ss:Type=""String"">" + vTotalUn + @" pecas&#10;" + vTotalM.ToString("F2") + @" m</Data></Cell>");
                sb.AppendLine(@"    <Cell ss:StyleID=""TotalRow""><Data ss:Type=""String"">" + vTotalBarras + @" barras</Data></Cell>");
                sb.AppendLine(@"   </Row>");
                sb.AppendLine(@"  </Table></Worksheet>");
            }

            sb.AppendLine(@"</Workbook>");
            // UTF8Encoding(true) writes a byte order mark ahead of the XML.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapes the markup characters &amp; &lt; &gt; and the double quote, and writes every
        /// non-ASCII character as a numeric reference, e.g. "Ø" gives "&amp;#216;". A surrogate
        /// pair becomes one reference to its full code point, e.g. U+1F600 gives "&amp;#128512;",
        /// and the extra i++ skips the low half.
        /// </summary>
        public static string _Esc(string s)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]))
                {
                    // A high surrogate not followed by a low one makes ConvertToUtf32 throw.
                    int cp = char.ConvertToUtf32(s, i);
                    sb.Append($"&#{cp};");
                    i++; 
                }
                else
                {
                    char c = s[i];
                    if (c == '&') sb.Append("&amp;");
                    else if (c == '<') sb.Append("&lt;");
                    else if (c == '>') sb.Append("&gt;");
                    else if (c == '"') sb.Append("&quot;");
                    else if (c > 127) sb.Append("&#" + (int)c + ";");
                    else sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
