/*
 * Finds pipes and pipe-family instances whose system, type or text parameters hold empty or
 * placeholder values, and repairs them. Varrer walks the model and returns a flat list of
 * ProblemaDetectado with one entry per defect, so one element can appear several times. Corrigir
 * takes that list back together with user-chosen fallback system and type ids and two switches,
 * and fixes each entry according to its Tipo. The two Listar methods supply candidate fallbacks,
 * filtered by the same EhLixo test. Corrigir edits the document, so it must run inside an open
 * transaction; Varrer only reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProdutividadeArtemis.CorrigirInexistentes
{
    /// <summary>
    /// One defect found by Varrer. CategoriaElemento is "Tubo" for pipes, or the category name
    /// ("Elemento" when there is none) for family instances; Descricao is a display label built
    /// from it and the element id.
    /// </summary>
    public class ProblemaDetectado
    {
        public ElementId ElementoId;
        public TipoProblema Tipo;
        public string Descricao;
        public string CategoriaElemento;
    }

    public class ResumoCorrecao
    {
        /// <summary>
        /// Corrigir keeps at most the first ten caught exception messages in Avisos, while Falhas
        /// counts every failure.
        /// </summary>
        public int Corrigidos;
        public int Falhas;
        public List<string> Avisos = new List<string>();
    }

    public static class CorrigirInexistentesAction
    {
        /// <summary>
        /// EhLixo matches these as substrings of the lowercased, trimmed text, so "Sistema N/A"
        /// becomes "sistema n/a" and is flagged. Entries must stay lowercase or they can never
        /// match.
        /// </summary>
        private static readonly string[] TERMOS_LIXO =
        {
            "<inexistente>", "<undefined>", "<none>", "(inexistente)", "(none)",
            "n/a", "n/d", "—", "indefinido"
        };

        /// <summary>
        /// Candidate fallback systems for Corrigir: drops any whose name EhLixo flags and sorts the
        /// rest by name, ignoring case.
        /// </summary>
        public static List<PipingSystemType> ListarSistemasDisponiveis(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .Where(s => !EhLixo(s.Name))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Same filtering and ordering as ListarSistemasDisponiveis, applied to pipe types.
        /// </summary>
        public static List<PipeType> ListarPipeTypesDisponiveis(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(PipeType))
                .Cast<PipeType>()
                .Where(t => !EhLixo(t.Name))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fixes each entry by its Tipo. Entries whose fix is switched off, or whose fallback id is
        /// null or invalid, are skipped and counted nowhere. Each element is fetched again by id
        /// and skipped if it is gone, for example after an earlier entry in the same run deleted
        /// it.
        /// </summary>
        public static ResumoCorrecao Corrigir(
            Document doc,
            List<ProblemaDetectado> problemas,
            ElementId sistemaFallbackId,
            ElementId tipoFallbackId,
            bool limparParametros,
            bool deletarOrfaos)
        {
            ResumoCorrecao r = new ResumoCorrecao();
            // A null list yields an all-zero summary.
            if (problemas == null) return r;

            foreach (ProblemaDetectado p in problemas)
            {
                Element el = doc.GetElement(p.ElementoId);
                if (el == null) continue;

                try
                {
                    switch (p.Tipo)
                    {
                        case TipoProblema.SistemaInexistente:
                        case TipoProblema.SemMEPSystem:
                            // This continue moves on to the next problem, not just out of the
                            // switch.
                            if (sistemaFallbackId == null || sistemaFallbackId == ElementId.InvalidElementId) continue;
                            Parameter pSis = el.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                            // A missing or read-only parameter leaves the element untouched and
                            // counts as neither fixed nor failed.
                            if (pSis != null && !pSis.IsReadOnly)
                            {
                                pSis.Set(sistemaFallbackId);
                                r.Corrigidos++;
                            }
                            break;

                        case TipoProblema.TipoInexistente:
                            if (tipoFallbackId == null || tipoFallbackId == ElementId.InvalidElementId) continue;
                            // Only pipes and family instances get the new type; other element
                            // kinds pass through unchanged and uncounted. Failures here raise
                            // Falhas but add no message to Avisos.
                            if (el is Pipe)
                            {
                                try
                                {
                                    el.ChangeTypeId(tipoFallbackId);
                                    r.Corrigidos++;
                                }
                                catch { r.Falhas++; }
                            }
                            else if (el is FamilyInstance)
                            {
                                try
                                {
                                    el.ChangeTypeId(tipoFallbackId);
                                    r.Corrigidos++;
                                }
                                catch { r.Falhas++; }
                            }
                            break;

                        case TipoProblema.ParametroLixo:
                            // Counted once per entry, whether or not LimparParametros changed any
                            // value. An element with two flagged parameters is cleared on its
                            // first entry and counted again on the second.
                            if (!limparParametros) continue;
                            LimparParametros(el);
                            r.Corrigidos++;
                            break;

                        case TipoProblema.SimboloNulo:
                            // Deletion removes the instance, so any later entry for the same id
                            // hits the el == null skip.
                            if (!deletarOrfaos) continue;
                            try
                            {
                                doc.Delete(el.Id);
                                r.Corrigidos++;
                            }
                            catch { r.Falhas++; }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions not caught by the inner handlers land here. Each one raises
                    // Falhas, but only the first ten messages are kept.
                    r.Falhas++;
                    if (r.Avisos.Count < 10) r.Avisos.Add(ex.Message);
                }
            }

            return r;
        }

        /// <summary>Varre tubos e peças (conexões, acessórios, aparelhos) atrás de sistema ausente ou
        /// inexistente, tipo inexistente, instância sem símbolo e parâmetros de texto com valor lixo.</summary>
        public static List<ProblemaDetectado> Varrer(Document doc)
        {
            List<ProblemaDetectado> r = new List<ProblemaDetectado>();

            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                string rotulo = "Tubo " + p.Id.ValorId().ToString();
                string sistema = LerNomeSistema(p);
                // An empty name from LerNomeSistema means no readable system. A non-empty
                // placeholder name means a system exists but is named like a placeholder.
                if (sistema == "")
                    r.Add(new ProblemaDetectado { ElementoId = p.Id, Tipo = TipoProblema.SemMEPSystem, CategoriaElemento = "Tubo", Descricao = rotulo + " — sem sistema" });
                else if (EhLixo(sistema))
                    r.Add(new ProblemaDetectado { ElementoId = p.Id, Tipo = TipoProblema.SistemaInexistente, CategoriaElemento = "Tubo", Descricao = rotulo + " — sistema \"" + sistema + "\"" });

                // A null PipeType gives a null name, which EhLixo treats as a placeholder, so the
                // pipe is reported with an empty quoted type.
                string tipo = p.PipeType?.Name;
                if (EhLixo(tipo))
                    r.Add(new ProblemaDetectado { ElementoId = p.Id, Tipo = TipoProblema.TipoInexistente, CategoriaElemento = "Tubo", Descricao = rotulo + " — tipo \"" + (tipo ?? "") + "\"" });

                ChecarParametrosLixo(p, r, "Tubo");
            }

            // Family instances in these three categories get only symbol and parameter checks,
            // never a system check.
            BuiltInCategory[] categorias = { BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures };
            foreach (BuiltInCategory bic in categorias)
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()
                             .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    string cat = fi.Category?.Name ?? "Elemento";
                    string rotulo = cat + " " + fi.Id.ValorId().ToString();
                    FamilySymbol simbolo = fi.Symbol;
                    // A null symbol is reported as SimboloNulo and its name is not tested; only a
                    // present symbol can yield TipoInexistente.
                    if (simbolo == null)
                        r.Add(new ProblemaDetectado { ElementoId = fi.Id, Tipo = TipoProblema.SimboloNulo, CategoriaElemento = cat, Descricao = rotulo + " — sem tipo (símbolo nulo)" });
                    else if (EhLixo(simbolo.Name))
                        r.Add(new ProblemaDetectado { ElementoId = fi.Id, Tipo = TipoProblema.TipoInexistente, CategoriaElemento = cat, Descricao = rotulo + " — tipo \"" + simbolo.Name + "\"" });

                    ChecarParametrosLixo(fi, r, cat);
                }
            }
            return r;
        }

        /// <summary>
        /// Resolves the pipe's system type parameter to the name of the referenced element. A
        /// missing or valueless parameter, an invalid id, a missing element, a null name or any
        /// exception all give "", which Varrer reports as SemMEPSystem.
        /// </summary>
        private static string LerNomeSistema(Pipe p)
        {
            try
            {
                Parameter par = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (par != null && par.HasValue)
                {
                    ElementId sid = par.AsElementId();
                    if (sid != null && sid != ElementId.InvalidElementId)
                    {
                        Element se = p.Document.GetElement(sid);
                        return se?.Name ?? "";
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Null, empty and whitespace-only text count as placeholder. Otherwise the result is true
        /// when any TERMOS_LIXO entry occurs anywhere in the text.
        /// </summary>
        private static bool EhLixo(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string l = s.ToLowerInvariant().Trim();
            return TERMOS_LIXO.Any(t => l.Contains(t));
        }

        /// <summary>
        /// Each flagged parameter adds its own entry, so one element can yield several
        /// ParametroLixo problems. Names are looked up by display name in both English and
        /// Portuguese, and only string parameters are read. An empty value is not flagged, but a
        /// whitespace-only one is, because it passes the IsNullOrEmpty check and EhLixo then flags
        /// it.
        /// </summary>
        private static void ChecarParametrosLixo(Element e, List<ProblemaDetectado> destino, string cat)
        {
            string[] paramNomes = { "Comments", "Comentarios", "Comentários", "Mark", "Marca", "Type Mark" };
            foreach (string nome in paramNomes)
            {
                try
                {
                    Parameter par = e.LookupParameter(nome);
                    if (par == null || !par.HasValue) continue;
                    if (par.StorageType != StorageType.String) continue;
                    string val = par.AsString();
                    if (string.IsNullOrEmpty(val)) continue;
                    if (EhLixo(val))
                    {
                        destino.Add(new ProblemaDetectado
                        {
                            ElementoId = e.Id,
                            Tipo = TipoProblema.ParametroLixo,
                            CategoriaElemento = cat,
                            Descricao = cat + " " + e.Id.ValorId().ToString() + " — " + nome + ": \"" + val + "\""
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Blanks the same named parameters when they hold a placeholder value and are writable.
        /// Each parameter is tried on its own, so one failure does not stop the rest.
        /// </summary>
        private static void LimparParametros(Element e)
        {
            string[] paramNomes = { "Comments", "Comentarios", "Comentários", "Mark", "Marca", "Type Mark" };
            foreach (string nome in paramNomes)
            {
                try
                {
                    Parameter par = e.LookupParameter(nome);
                    if (par == null || !par.HasValue) continue;
                    if (par.StorageType != StorageType.String) continue;
                    string val = par.AsString();
                    if (!string.IsNullOrEmpty(val) && EhLixo(val) && !par.IsReadOnly)
                        par.Set("");
                }
                catch { }
            }
        }
    }
}
