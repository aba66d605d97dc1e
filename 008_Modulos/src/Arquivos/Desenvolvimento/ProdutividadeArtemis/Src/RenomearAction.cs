/*
 * Renames views, sheets and viewport detail numbers from a template with braced placeholders, in
 * two steps. Preview gathers the elements for the chosen target, resolves the template for each
 * one with a running counter, and returns items that hold both the current and the proposed text.
 * Aplicar then writes those items back to the document. It skips blank or unchanged entries and
 * swallows errors per item, so it must run inside an open Revit transaction. ListarPlaceholders
 * and ListarParametrosDisponiveis supply the tokens a template can use. ResolverTemplate fills
 * fixed tokens first, then any leftover braces from same-named element parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Renomear
{
    /// <summary>
    /// Renomeia Vistas, Pranchas e Detalhes do documento segundo um
    /// template com placeholders.
    /// </summary>
    public static class RenomearAction
    {
        /// <summary>Placeholders por alvo (nome exibido entre chaves).</summary>
        public static List<string> ListarPlaceholders(AlvoRenomeacao alvo)
        {
            // Every target gets these three base tokens, and the switch adds target-specific ones;
            // {disciplina} and {n} appear in both target lists.
            var r = new List<string> { "{nome}", "{data}", "{projeto}" };
            switch (alvo)
            {
                case AlvoRenomeacao.NomeVista:
                case AlvoRenomeacao.TituloNoCarimbo:
                case AlvoRenomeacao.DetalheNaPrancha:
                    r.AddRange(new[] { "{tipo}", "{escala}", "{disciplina}", "{nivel}", "{n}" });
                    break;
                case AlvoRenomeacao.NomePrancha:
                case AlvoRenomeacao.NumeroPrancha:
                    r.AddRange(new[] { "{numero}", "{disciplina}", "{revisao}", "{n}" });
                    break;
            }
            return r;
        }

        /// <summary>Lista dos parâmetros disponíveis no elemento alvo.</summary>
        public static List<string> ListarParametrosDisponiveis(Document doc, AlvoRenomeacao alvo)
        {
            // One sample element stands in for the whole target class, and its parameter names
            // become the list; since ViewSheet is a View, the view sample may itself be a sheet.
            Element exemplar = null;
            switch (alvo)
            {
                case AlvoRenomeacao.NomeVista:
                case AlvoRenomeacao.TituloNoCarimbo:
                    exemplar = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate);
                    break;
                case AlvoRenomeacao.DetalheNaPrancha:
                    exemplar = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().FirstOrDefault();
                    break;
                case AlvoRenomeacao.NomePrancha:
                case AlvoRenomeacao.NumeroPrancha:
                    exemplar = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                        .FirstOrDefault(s => !s.IsTemplate);
                    break;
            }
            // A document with no element of the target class yields an empty list rather than
            // null.
            if (exemplar == null) return new List<string>();
            // The case-insensitive set collapses names differing only in case, and the braces make
            // each entry a token that ResolverTemplate's regex pass resolves against the element
            // parameter of that name.
            var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in exemplar.Parameters)
            {
                if (p?.Definition == null) continue;
                nomes.Add("{" + p.Definition.Name + "}");
            }
            return nomes.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<ItemRenomeacao> Preview(Document doc, AlvoRenomeacao alvo, string template)
        {
            var itens = new List<ItemRenomeacao>();
            // The {n} counter starts at 1 and increases once per item emitted, so it follows the
            // sort order: views by name, sheets by sheet number, viewports in collector order.
            int n = 1;
            switch (alvo)
            {
                case AlvoRenomeacao.NomeVista:
                case AlvoRenomeacao.TituloNoCarimbo:
                    // Templates, sheets and browser or internal views are excluded, leaving only
                    // views whose name or sheet title is editable.
                    var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && !(v is ViewSheet))
                        .Where(v => v.ViewType != ViewType.SystemBrowser && v.ViewType != ViewType.ProjectBrowser
                                    && v.ViewType != ViewType.Internal)
                        .OrderBy(v => v.Name).ToList();
                    foreach (var v in vistas)
                    {
                        // For TituloNoCarimbo the current value is the title-on-sheet parameter,
                        // which is often empty, so null becomes "".
                        var atual = alvo == AlvoRenomeacao.NomeVista ? v.Name : LerTituloCarimbo(v);
                        var novo = ResolverTemplate(doc, template, v, n);
                        itens.Add(new ItemRenomeacao
                        {
                            ElementoId = v.Id,
                            NomeAtual = atual ?? "",
                            NomeNovo = novo,
                            Detalhe = v.ViewType.ToString()
                        });
                        n++;
                    }
                    break;

                case AlvoRenomeacao.DetalheNaPrancha:
                    var viewports = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
                    foreach (var vp in viewports)
                    {
                        // Either lookup may return null; ResolverTemplate then treats the view
                        // name and parameters as empty, and the detail column shows "?".
                        var v = doc.GetElement(vp.ViewId) as View;
                        var sheet = doc.GetElement(vp.SheetId) as ViewSheet;
                        // The detail number is read by its English parameter name, then its
                        // Portuguese one; a viewport with neither shows "".
                        var atualDetNum = vp.LookupParameter("Detail Number")?.AsString()
                                          ?? vp.LookupParameter("Numero do Detalhe")?.AsString()
                                          ?? "";
                        // The template resolves against the placed view, not the viewport, so
                        // parameter tokens read view parameters, and the sheet adds
                        // {numero_prancha} and {nome_prancha}.
                        var novoNum = ResolverTemplate(doc, template, v, n, sheet);
                        itens.Add(new ItemRenomeacao
                        {
                            ElementoId = vp.Id,
                            NomeAtual = atualDetNum,
                            NomeNovo = novoNum,
                            Detalhe = (sheet?.SheetNumber ?? "?") + " · " + (v?.Name ?? "?")
                        });
                        n++;
                    }
                    break;

                case AlvoRenomeacao.NomePrancha:
                case AlvoRenomeacao.NumeroPrancha:
                    var pranchas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                        .Where(s => !s.IsTemplate).OrderBy(s => s.SheetNumber).ToList();
                    foreach (var s in pranchas)
                    {
                        var atual = alvo == AlvoRenomeacao.NomePrancha ? s.Name : s.SheetNumber;
                        var novo = ResolverTemplate(doc, template, s, n);
                        itens.Add(new ItemRenomeacao
                        {
                            ElementoId = s.Id,
                            NomeAtual = atual ?? "",
                            NomeNovo = novo,
                            Detalhe = s.SheetNumber + " — " + s.Name
                        });
                        n++;
                    }
                    break;
            }
            return itens;
        }

        /// <summary>
        /// Returns how many elements were actually changed, and expects the list built by Preview
        /// for the same target.
        /// </summary>
        public static int Aplicar(Document doc, AlvoRenomeacao alvo, List<ItemRenomeacao> itens)
        {
            int feitos = 0;
            foreach (var it in itens)
            {
                // The comparison is case-sensitive, so "Planta 01" replacing "planta 01" is still
                // written.
                if (string.IsNullOrWhiteSpace(it.NomeNovo) || it.NomeNovo == it.NomeAtual) continue;
                var el = doc.GetElement(it.ElementoId);
                // Elements deleted since the preview are skipped.
                if (el == null) continue;
                // Any exception, such as Revit rejecting a name, leaves that item uncounted and
                // moves on to the next.
                try
                {
                    switch (alvo)
                    {
                        case AlvoRenomeacao.NomeVista:
                            if (el is View vista && !vista.IsTemplate && !(vista is ViewSheet))
                            {
                                vista.Name = it.NomeNovo;
                                feitos++;
                            }
                            break;
                        case AlvoRenomeacao.TituloNoCarimbo:
                            // The built-in view description parameter is tried first, then the
                            // English and Portuguese parameter names, matching LerTituloCarimbo.
                            var paramTitulo = el.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)
                                              ?? el.LookupParameter("Title on Sheet")
                                              ?? el.LookupParameter("Titulo na Folha");
                            // Sheets are excluded so the title of a sheet element is never changed
                            // under this target.
                            if (paramTitulo != null && !paramTitulo.IsReadOnly && !(el is ViewSheet))
                            {
                                paramTitulo.Set(it.NomeNovo);
                                feitos++;
                            }
                            break;
                        case AlvoRenomeacao.DetalheNaPrancha:
                            // Read-only or missing detail-number parameters are skipped without
                            // counting.
                            var pDt = el.LookupParameter("Detail Number") ?? el.LookupParameter("Numero do Detalhe");
                            if (pDt != null && !pDt.IsReadOnly)
                            {
                                pDt.Set(it.NomeNovo);
                                feitos++;
                            }
                            break;
                        case AlvoRenomeacao.NomePrancha:
                            if (el is ViewSheet sh)
                            {
                                sh.Name = it.NomeNovo;
                                feitos++;
                            }
                            break;
                        case AlvoRenomeacao.NumeroPrancha:
                            if (el is ViewSheet sh2)
                            {
                                sh2.SheetNumber = it.NomeNovo;
                                feitos++;
                            }
                            break;
                    }
                }
                catch { }
            }
            return feitos;
        }

        /// <summary>
        /// An empty or whitespace template returns the element's own name unchanged.
        /// </summary>
        private static string ResolverTemplate(Document doc, string template, Element host, int n,
                                                ViewSheet sheetContext = null)
        {
            if (string.IsNullOrWhiteSpace(template)) return host?.Name ?? "";
            string r = template;

            // Fixed tokens are replaced before the regex pass so that pass only sees placeholders
            // left over.
            r = r.Replace("{nome}", host?.Name ?? "");
            // The date token uses the current local clock in day-month-year order separated by
            // hyphens.
            r = r.Replace("{data}", DateTime.Now.ToString("dd-MM-yyyy"));
            r = r.Replace("{n}", n.ToString());
            r = r.Replace("{projeto}", LerProjeto(doc));

            // A ViewSheet is also a View, so sheets pass through this block too; {tipo} and
            // {escala} work for sheets, and {disciplina} is already consumed here.
            if (host is View v)
            {
                r = r.Replace("{tipo}", v.ViewType.ToString());
                r = r.Replace("{escala}", v.Scale.ToString());
                r = r.Replace("{disciplina}", v.LookupParameter("Discipline")?.AsValueString() ?? "");
                // {nivel} has a value only for plan views with a generating level; otherwise it is
                // emptied.
                r = r.Replace("{nivel}", v is ViewPlan vp && vp.GenLevel != null ? vp.GenLevel.Name : "");
            }
            if (host is ViewSheet sh)
            {
                r = r.Replace("{numero}", sh.SheetNumber ?? "");
                r = r.Replace("{disciplina}", sh.LookupParameter("Discipline")?.AsValueString() ?? "");
                r = r.Replace("{revisao}", sh.LookupParameter("Current Revision")?.AsString() ?? "");
            }
            if (sheetContext != null)
            {
                r = r.Replace("{numero_prancha}", sheetContext.SheetNumber ?? "");
                r = r.Replace("{nome_prancha}", sheetContext.Name ?? "");
            }

            // Substitui os {...} restantes pelo parâmetro homônimo do elemento host (ou vazio)
            var rx = new Regex(@"\{([^}]+)\}");
            // Each leftover {key} becomes the formatted value of the host parameter named key,
            // falling back to its raw string, or "" when the parameter is absent, has no value or
            // throws.
            r = rx.Replace(r, m =>
            {
                var key = m.Groups[1].Value;
                try
                {
                    var p = host?.LookupParameter(key);
                    if (p != null && p.HasValue)
                        return p.AsValueString() ?? p.AsString() ?? "";
                }
                catch { }
                return "";
            });

            // Limpa espaços duplos / " - -" residuais
            r = Regex.Replace(r, @"\s+", " ");
            r = Regex.Replace(r, @"\s*-\s*-\s*", " - ");
            r = r.Trim();
            return r;
        }

        /// <summary>
        /// Uses the Project Information name when it is set; otherwise, or if reading it throws,
        /// the document title is used.
        /// </summary>
        private static string LerProjeto(Document doc)
        {
            try
            {
                if (doc.ProjectInformation != null
                    && !string.IsNullOrWhiteSpace(doc.ProjectInformation.Name))
                    return doc.ProjectInformation.Name;
            }
            catch { }
            return doc?.Title ?? "";
        }

        /// <summary>
        /// Any failure reading the title parameter yields "" instead of an exception.
        /// </summary>
        private static string LerTituloCarimbo(View v)
        {
            try
            {
                var p = v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)
                        ?? v.LookupParameter("Title on Sheet")
                        ?? v.LookupParameter("Titulo na Folha");
                return p?.AsString() ?? "";
            }
            catch { }
            return "";
        }
    }
}
