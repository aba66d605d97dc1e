/*
 * Picks the annotation FamilySymbol used to tag each pipe, and provides the element and connector
 * helpers the detailing code uses. CarregarFamiliaTag has to run first. It loads missing families
 * and splits the _tiposExternos mapping into per-item family and naming maps. It also fills
 * _cacheSyms with the symbols of every needed family and collects the editable shared text
 * parameters of those families before GarantirBindingsNoPipe runs. GetSymParaTubo then reads those
 * caches, or the single fallback symbol _tipoUnico, for each pipe entry. The other helpers
 * normalize text for discipline matching, classify elements, walk connectors and test whether a
 * pipe is vertical.
 */
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DetalharColunas {
    public partial class Detalhamento {

        /// <summary>
        /// Returns true when the configured primary family is in the document or an automatic
        /// fallback symbol was chosen, and false after the error dialogs. It rebuilds
        /// _familiaPorItem, _nomenclaturaPorItem and _paramsSharedDaTag, adds entries to _cacheSyms
        /// without clearing it, and may set _tipoUnico.
        /// </summary>
        private bool CarregarFamiliaTag() {
            ResolverConfiguracao();

            // Antes de ler a configuração do sistema, tenta carregar proativamente as famílias
            // padrão, a efetiva e qualquer família mapeada por item —
            // caso seja a primeira execução após instalação do ArtemisX.
            // Idempotente: pula se família já está no documento.
            // Assim os símbolos definidos pelo usuário viram candidatos em cacheSyms.
            try {
                // All loads share one empty catch, so an exception from the default-family action
                // or any single load skips every load after it in this block.
                CarregarFamiliasPadraoAction.Execute(_doc);
                if (!string.IsNullOrEmpty(_famEfetiva))
                    _TentarCarregarFamiliaPorNome(_famEfetiva);
                if (_tiposExternos != null) {
                    foreach (var kv in _tiposExternos) {
                        // A key such as "AF|__familia__" carries a family name as its value, and
                        // that family is loaded as well; empty values are ignored.
                        if (kv.Key.EndsWith("|__familia__", StringComparison.Ordinal) && !string.IsNullOrEmpty(kv.Value))
                            _TentarCarregarFamiliaPorNome(kv.Value);
                    }
                }
            } catch { }

            try {
                // Diagnostic line appended under the roaming AppData folder; any write failure is
                // swallowed so logging can never stop the command.
                File.AppendAllText(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                    $"  _famEfetiva='{_famEfetiva}'  _modoOrganizacao='{_modoOrganizacao}'  _tiposExternos.Count={_tiposExternos?.Count ?? -1}\n");
            } catch { }

            // Famílias como containers de tipos, e mapeamentos por item (famílias + nomenclaturas)
            var famNomesNecessarios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The primary family is always in the required set, so its symbols reach _cacheSyms
            // and can set achouPrincipal.
            if (!string.IsNullOrEmpty(_famEfetiva)) famNomesNecessarios.Add(_famEfetiva);
            _familiaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _nomenclaturaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_tiposExternos != null) {
                foreach (var kv in _tiposExternos) {
                    if (kv.Key.EndsWith("|__familia__", StringComparison.Ordinal) && !string.IsNullOrEmpty(kv.Value)) {
                        // The range drops the suffix, so "AF|__familia__" yields the item "AF".
                        // The case-insensitive dictionary means "af" and "AF" collapse into one
                        // entry, and the last one seen wins.
                        var item = kv.Key[..^"|__familia__".Length];
                        _familiaPorItem[item] = kv.Value;
                        famNomesNecessarios.Add(kv.Value);
                    } else if (kv.Key.EndsWith("|__nomenclatura__", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(kv.Value)) {
                        var item = kv.Key[..^"|__nomenclatura__".Length];
                        // Naming values are trimmed, and whitespace-only values were already
                        // rejected by the condition above.
                        _nomenclaturaPorItem[item] = kv.Value.Trim();
                    }
                }
            }

            // Indexa símbolos das famílias necessárias com chave composta ("<familia>||<tipo>")
            // para suportar múltiplos tipos por família sem colisão.
            bool achouPrincipal = false;
            // Family names are matched through the set's case-insensitive comparer, so "Tag Tubo"
            // and "tag tubo" both count as needed.
            foreach (Family fam in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()) {
                if (!famNomesNecessarios.Contains(fam.Name)) continue;
                bool eh_primario = string.Equals(fam.Name,_famEfetiva,StringComparison.OrdinalIgnoreCase);
                if (eh_primario) achouPrincipal = true;
                foreach (ElementId sid in fam.GetFamilySymbolIds()) {
                    FamilySymbol sym = _doc.GetElement(sid) as FamilySymbol;
                    if (sym == null) continue;
                    // Symbols without a type name are skipped because the name is part of every
                    // cache key.
                    string tipo = sym.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    if (string.IsNullOrEmpty(tipo)) continue;
                    // The composite key, such as "Tag Tubo||Esgoto - Sobe", keeps equal type names
                    // in different families apart. GetSymParaTubo builds the same form as famItem
                    // + "||" + tipo.
                    _cacheSyms[fam.Name + "||" + tipo] = sym;
                    // Only the primary family writes bare type-name keys, so a direct lookup by
                    // type name in GetSymParaTubo resolves to the primary family's symbol.
                    if (eh_primario) _cacheSyms[tipo] = sym; // chave legada: permite lookup por nome de tipo
                }
            }

            // Coleta parâmetros compartilhados (tipo String) de cada família de tag.
            // Para cada família necessária, abre o documento da família, lê os SharedParameterElement
            // e os FamilyManager.Parameters compartilhados, filtra nomes excluídos e fecha o documento sem salvar.
            _paramsSharedDaTag.Clear();
            // Shared by both passes and by every family, so each GUID enters _paramsSharedDaTag
            // once, under the first name found for it.
            var guidsAdicionados = new HashSet<Guid>();
            int fEditadas = 0, fFalharam = 0;
            foreach (Family fam in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()) {
                if (!famNomesNecessarios.Contains(fam.Name)) continue;
                try {
                    // EditFamily opens a separate family document; the inner finally closes it
                    // whether or not reading succeeds.
                    Document famDoc = _doc.EditFamily(fam);
                    // A null document counts as a failure and the family is skipped.
                    if (famDoc == null) { fFalharam++; continue; }
                    fEditadas++;
                    try {
                        // (a) SharedParameterElement com tipo de dado texto
                        foreach (var spe in new FilteredElementCollector(famDoc)
                                                .OfClass(typeof(SharedParameterElement))
                                                .Cast<SharedParameterElement>()) {
                            try {
                                var idef = spe.GetDefinition() as InternalDefinition;
                                if (idef == null) continue;
                                if (guidsAdicionados.Contains(spe.GuidValue)) continue;
                                string pNome = idef.Name ?? "";
                                if (string.IsNullOrWhiteSpace(pNome)) continue;
                                // _NomeContemExcluido receives the lowercase name, so its
                                // exclusion terms are compared against lowercase text.
                                if (_NomeContemExcluido(pNome.ToLowerInvariant())) continue;
                                bool eString = false;
                                try {
                                    var dtId = idef.GetDataType();
                                    // Only definitions whose data type is exactly text are kept;
                                    // if GetDataType throws, the parameter is treated as not text.
                                    eString = dtId != null && dtId == SpecTypeId.String.Text;
                                } catch { }
                                if (!eString) continue;
                                guidsAdicionados.Add(spe.GuidValue);
                                _paramsSharedDaTag.Add((spe.GuidValue, pNome));
                            } catch { }
                        }
                        // (b) FamilyParameters IsShared=true tipo String e editáveis
                        foreach (FamilyParameter fp in famDoc.FamilyManager.Parameters) {
                            try {
                                // This second pass keeps shared parameters that store strings and
                                // are writable, which can include ones the element pass did not
                                // yield.
                                if (!fp.IsShared) continue;
                                if (fp.StorageType != StorageType.String) continue;
                                if (fp.IsReadOnly) continue;
                                if (guidsAdicionados.Contains(fp.GUID)) continue;
                                string fpNome = fp.Definition?.Name ?? "";
                                if (_NomeContemExcluido(fpNome.ToLowerInvariant())) continue;
                                guidsAdicionados.Add(fp.GUID);
                                _paramsSharedDaTag.Add((fp.GUID, fpNome));
                            } catch { }
                        }
                    } finally {
                        // Closing with false discards any change to the family document; a failure
                        // to close is ignored.
                        try { famDoc.Close(false); } catch { }
                    }
                } catch { fFalharam++; }
            }

            // Logs how many family documents opened, how many failed, and the running count of
            // collected parameters.
            try {
                File.AppendAllText(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                    $"  EditFamily: abertas={fEditadas} falharam={fFalharam}  sharedParamsColetados={_paramsSharedDaTag.Count}\n");
            } catch { }

            // Garante bindings no pipe para cada shared param STRING coletado.
            GarantirBindingsNoPipe();

            // Dumps the required families, the item-to-family map and every collected parameter
            // name with its GUID.
            try {
                File.AppendAllText(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                    $"  Familias necessarias={string.Join(",", famNomesNecessarios)}  achouPrincipal={achouPrincipal}  _cacheSyms.Count={_cacheSyms.Count}  _familiaPorItem.Count={_familiaPorItem.Count}  sharedTagParams={_paramsSharedDaTag.Count}\n");
                string dbgFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt");
                foreach (var kv in _familiaPorItem) File.AppendAllText(dbgFile, $"    fam[{kv.Key}] = {kv.Value}\n");
                foreach (var (gv, pn) in _paramsSharedDaTag) File.AppendAllText(dbgFile, $"    sharedParam: '{pn}' {{{gv}}}\n");
            } catch { }

            // Success depends only on the primary family. Missing per-item families do not fail
            // here; their lookups in GetSymParaTubo just miss and fall through.
            if (achouPrincipal) return true;

            // RETROCOMPAT: se _famExterna foi fornecida (chamada explícita), o usuário
            // ESCOLHEU uma família específica. Se ela não existe, NÃO substituímos por
            // outra — falha clara. Só usa fallback automático se _famExterna for null
            // (chamada por código que aceita qualquer família de anotação disponível).
            if (!string.IsNullOrEmpty(_famExterna)) {
                // _Mostrar decides whether the dialog is shown; false is returned either way.
                if (_Mostrar(true))
                    TaskDialog.Show("ArtemisX — Família nao encontrada",
                        $"A família configurada '{_famEfetiva}' nao foi encontrada no projeto.\n\n" +
                        $"Solucoes:\n" +
                        $"  - Importe a família no projeto (botao 'Importar Família' nas Preferências).\n" +
                        $"  - Verifique se o nome da família bate exatamente (incluindo acentos, espacos e maiusculas).\n" +
                        $"  - Verifique tambem cada Família mapeada por sistema/tubulação no painel de Mapeamento.");
                return false;
            }

            // FALLBACK AUTOMATICO (so executa se _famExterna for null):
            // usa qualquer FamilySymbol de anotação das categorias listadas,
            // escolhendo o primeiro em ordem alfabética de rótulo.
            var categoriasIncluídas = new HashSet<long>() {
                -2008047,
                -2000150,
                -2008060,
                -2008056,
                -2005010
            };

            // Candidates keep a display label next to the symbol so they can be sorted and shown
            // in the warning.
            var candidatosFallback = new List<(string rotulo, FamilySymbol sym)>();
            foreach (FamilySymbol sym in new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()) {
                try {
                    Category cat = sym.Category;
                    // Rejects symbols without a category or outside annotation categories before
                    // the id check below.
                    if (cat == null || cat.CategoryType != CategoryType.Annotation) continue; // só anotação
                    // ElementIdCompat.ValorId gives the category id as a number, compared against
                    // the fixed set above.
                    if (!categoriasIncluídas.Contains(ElementIdCompat.ValorId(cat.Id))) continue;
                    string fam = sym.Family.Name;
                    string tipo = sym.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? "";
                    // The label is "Family : Type", or just the family name when the type name is
                    // empty.
                    string label = string.IsNullOrEmpty(tipo) ? fam : fam + " : " + tipo;
                    candidatosFallback.Add((label, sym));
                } catch { }
            }

            // No usable annotation symbol at all ends the command with false.
            if (candidatosFallback.Count == 0) {
                if (_Mostrar(ERRO_FAMILIA_NAO_ENCONTRADA_ATIVO)) TaskDialog.Show(ERRO_FAMILIA_NAO_ENCONTRADA_TITULO, ERRO_FAMILIA_NAO_ENCONTRADA_MSG);
                return false;
            }

            // Ordinal case-insensitive order, so "a Tag : X" comes before "B Tag : Y".
            candidatosFallback.Sort((a, b) => string.Compare(a.rotulo, b.rotulo, StringComparison.OrdinalIgnoreCase));
            // Once _tipoUnico is set, GetSymParaTubo returns it for every pipe and ignores all
            // mappings.
            _tipoUnico = candidatosFallback[0].sym;
            if (_Mostrar(AVISO_FAMILIA_FALLBACK_ATIVO))
                TaskDialog.Show(AVISO_FAMILIA_FALLBACK_TITULO, $"Família '{_famEfetiva}' nao encontrada.\nUsando: {candidatosFallback[0].rotulo}");
            return true;
        }

        /// <summary>
        /// Tenta carregar uma família (.rfa) do diretório central do ArtemisX (AppData) ou do
        /// repositório de desenvolvimento (W:\\Meu Drive\\Artemis\\Artemis\\Families).
        /// Usado quando a configuração do usuário referencia uma família que ainda
        /// não foi carregada no documento — situação típica em primeira execução pós-instalação.
        /// Idempotente: pula se a família já existir no documento.
        /// </summary>
        private void _TentarCarregarFamiliaPorNome(string nomeFamilia) {
            // Null document or blank name does nothing.
            if (_doc == null || string.IsNullOrWhiteSpace(nomeFamilia)) return;
            try {
                // Returns as soon as a family with the same name (any case) exists. If the scan
                // throws, the search continues and may load a family that is already present.
                foreach (Family f in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()) {
                    if (string.Equals(f.Name, nomeFamilia, StringComparison.OrdinalIgnoreCase)) return;
                }
            } catch { }
            // Directories are tried in this order, and the first match stops the search.
            string[] dirs = new[] {
                @"W:\Meu Drive\Artemis\Artemis\Families",
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "Familias")
            };
            string pathRfa = null;
            foreach (var d in dirs) {
                // Missing directories are skipped silently.
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                // The exact file name is tried first, and a case-insensitive scan of top-level
                // .rfa files is the second attempt.
                var direto = System.IO.Path.Combine(d, nomeFamilia + ".rfa");
                if (File.Exists(direto)) { pathRfa = direto; break; }
                try {
                    foreach (var f in Directory.GetFiles(d, "*.rfa", SearchOption.TopDirectoryOnly)) {
                        var nomeSemExt = System.IO.Path.GetFileNameWithoutExtension(f);
                        if (string.Equals(nomeSemExt, nomeFamilia, StringComparison.OrdinalIgnoreCase)) { pathRfa = f; break; }
                    }
                } catch { }
                if (pathRfa != null) break;
            }
            if (pathRfa == null) return;
            try {
                // LoadFamily needs an open transaction. The transaction is committed only when
                // LoadFamily reports success and rolled back otherwise; the loaded family output
                // is discarded.
                using (Transaction t = new Transaction(_doc, "ArtemisX — Carregar Familia '" + nomeFamilia + "'")) {
                    t.Start();
                    if (_doc.LoadFamily(pathRfa, new FamilyLoadOptions(), out _)) t.Commit();
                    else t.RollBack();
                }
            } catch (Exception) {
                // Falha silenciosa: o chamador segue com o fallback
            }
        }

        /// <summary>
        /// Walks _kwDisciplinaTexto in its stored order and returns the first discipline whose
        /// keyword is a substring of the accent-free lowercase text, or "" when none matches.
        /// Keywords must be lowercase and unaccented to match at all.
        /// </summary>
        private static string _DisciplinaPorTexto(string texto) {
            string t = _SemAcentos(texto);
            foreach (var (disc, kws) in _kwDisciplinaTexto)
                foreach (string kw in kws) if (t.Contains(kw)) return disc;
            return "";
        }

        private static string _SemAcentos(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits "á" into "a" plus a combining mark; dropping NonSpacingMark characters
            // then gives "água" → "agua", and the result is lowercased.
            string norm = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(norm.Length);
            foreach (char c in norm)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Tests run in order and the first match wins. For example, sistema "Água Quente
        /// Recirculação" becomes "agua quente recirculacao": it matches nothing before the
        /// hot-water test, so it is "Agua Quente" even though "agua" is present.
        /// </summary>
        private string IdentificarDisciplina(string classif, string sistema) {
            string cl  = _SemAcentos(classif);
            string sis = _SemAcentos(sistema);
            string raw = cl + " " + sis;
            // Ventilacao — `cl.Contains("vent")` pega "VNT" e "VENT" na classificação.
            if (raw.Contains("ventila") || cl.Contains("vent")) return "Ventilacao";
            // Irrigation and drainage map to the same discipline as storm water.
            if (raw.Contains("pluvial"))                 return "Pluvial";
            if (raw.Contains("irrigac") || raw.Contains("drenag")) return "Pluvial";
            if (raw.Contains("sanitario") || raw.Contains("esgot")) return DISCIPLINA_PADRAO;
            if (raw.Contains("quente")   || raw.Contains("recircula")) return "Agua Quente";
            // The bare "agua" check looks only at the system, and it runs after the hot-water test
            // so hot water is not caught here. Text with no match falls to DISCIPLINA_PADRAO.
            if (raw.Contains("fria")     || raw.Contains("frio") || raw.Contains("abastecimento") || sis.Contains("agua")) return "Agua Fria";
            return DISCIPLINA_PADRAO;
        }

        /// <summary>
        /// Resolution order: the single fallback symbol, then the custom mapping (exact keys, then
        /// keyword-equivalent keys), then the discipline defaults, then any cached symbol. Null
        /// comes back only when the cache is empty.
        /// </summary>
        private FamilySymbol GetSymParaTubo(TuboEntry entrada) {
            if (_tipoUnico != null) return _tipoUnico;
            string disc     = entrada.disciplina;
            // Any value other than exactly "SOBE" is treated as "Desce".
            string sentido  = entrada.sentido == "SOBE" ? "Sobe" : "Desce";
            // Caminho novo: _tiposExternos (mapeamento editável por sistema/tubulação) +
            // _familiaPorItem (mapeamento da família container por item)
            if (_famExterna != null && _tiposExternos != null) {
                // O item do eixo selecionado pelo usuário é consultado primeiro; o outro eixo em seguida.
                bool eixoFamilia = string.Equals(_modoOrganizacao, "familia", StringComparison.OrdinalIgnoreCase);
                // With mode "familia" the pipe family is the secondary item and the system the
                // principal; any other mode swaps them.
                string secundario = eixoFamilia ? (entrada.familiaTubo  ?? "") : (entrada.sistema    ?? "");
                string principal  = eixoFamilia ? (entrada.sistema      ?? "") : (entrada.familiaTubo ?? "");

                string kItemSentido = secundario + "|" + sentido;
                string kDiscSentido = disc + "|" + sentido;
                string kHorSentido  = principal + "|" + sentido;
                string kItemPassa   = secundario + "|Passa";
                string kDiscPassa   = disc + "|Passa";
                string kHorPassa    = principal + "|Passa";

                string tipoMatch = null;
                string eixoMatch = null; // item do eixo selecionado | item do outro eixo | disciplina | null
                // Keys are tried in a fixed order: secondary, principal, discipline with the
                // direction, then the same three with "Passa". For example, in mode "familia" with
                // familiaTubo "PVC", sistema "AF" and Sobe, the keys are "PVC|Sobe", "AF|Sobe",
                // disc+"|Sobe", then "PVC|Passa" and so on.
                if (_tiposExternos.TryGetValue(kItemSentido, out var t1)) { tipoMatch = t1; eixoMatch = secundario; }
                else if (_tiposExternos.TryGetValue(kHorSentido,  out var t3)) { tipoMatch = t3; eixoMatch = principal; }
                else if (_tiposExternos.TryGetValue(kDiscSentido, out var t2)) { tipoMatch = t2; eixoMatch = disc; }
                else if (_tiposExternos.TryGetValue(kItemPassa,   out var t4)) { tipoMatch = t4; eixoMatch = secundario; }
                else if (_tiposExternos.TryGetValue(kHorPassa,    out var t6)) { tipoMatch = t6; eixoMatch = principal; }
                else if (_tiposExternos.TryGetValue(kDiscPassa,   out var t5)) { tipoMatch = t5; eixoMatch = disc; }

                // Sem correspondência direta: procura uma chave do mapeamento cuja disciplina (por texto) coincida.
                // Ex.: tubo "Sanitario" (sem acento, classif PT) → procura chave "Esgoto" — mesmo conceito.
                if (string.IsNullOrEmpty(tipoMatch)) {
                    // Null fields concatenate as empty text, so the call never receives null.
                    string keyFromText = _DisciplinaPorTexto(entrada.sistema + " " + entrada.familiaTubo + " " + entrada.classif);
                    if (!string.IsNullOrEmpty(keyFromText)) {
                        string bestTipo = null, bestKW = null;
                        foreach (var kv in _tiposExternos) {
                            // LastIndexOf splits on the final bar, so an item name that contains
                            // "|" stays whole.
                            int sep = kv.Key.LastIndexOf('|');
                            if (sep < 0) continue;
                            string kv_item = kv.Key[..sep];
                            string kv_sentido = kv.Key[(sep + 1)..];
                            // Skips the "__familia__" and "__nomenclatura__" entries, whose suffix
                            // starts with two underscores.
                            if (kv_sentido.StartsWith("__")) continue;
                            bool sentOK = string.Equals(kv_sentido, sentido, StringComparison.OrdinalIgnoreCase);
                            bool passaOK = string.Equals(kv_sentido, "Passa", StringComparison.OrdinalIgnoreCase);
                            if (!(sentOK || passaOK)) continue;
                            string kv_disc = _DisciplinaPorTexto(kv_item);
                            if (kv_disc != keyFromText) continue;
                            // A key with the exact direction wins at once. A "Passa" key is only
                            // held as the first candidate and can be replaced by a later direction
                            // match.
                            if (sentOK) { bestTipo = kv.Value; bestKW = kv_item; break; }
                            if (bestTipo == null) { bestTipo = kv.Value; bestKW = kv_item; }
                        }
                        if (!string.IsNullOrEmpty(bestTipo)) {
                            tipoMatch = bestTipo;
                            eixoMatch = bestKW;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(tipoMatch)) {
                    // The family-qualified lookup runs only when the matched item has a family in
                    // _familiaPorItem; a miss there falls through to the bare type name.
                    if (!string.IsNullOrEmpty(eixoMatch) && _familiaPorItem.TryGetValue(eixoMatch, out var famItem) && !string.IsNullOrEmpty(famItem)) {
                        // Prefere o tipo dentro da família mapeada para o item; sem ele, segue para o lookup por nome de tipo.
                        try {
                            File.AppendAllText(System.IO.Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                                $"  GetSym tubo {ElementIdCompat.ValorId(entrada.el.Id)} sist='{entrada.sistema}' fam='{entrada.familiaTubo}' itemRef='{eixoMatch}' famItem='{famItem}' tipo='{tipoMatch}'\n");
                        } catch { }
                        // Uses the same "<familia>||<tipo>" form stored by CarregarFamiliaTag.
                        if (_cacheSyms.TryGetValue(famItem + "||" + tipoMatch, out var symFam)) return symFam;
                    }
                    // Bare type keys exist only for the primary family.
                    if (_cacheSyms.TryGetValue(tipoMatch, out var symDirect)) return symDirect;
                }
            }
            // Fallback de disciplina (sem mapeamento custom): tenta o tipo padrão da disciplina,
            // depois qualquer símbolo cujo nome contenha a disciplina e o sentido, depois o primeiro disponível.
            string tipoFall = _tiposEfetivos.ContainsKey(disc) ? _tiposEfetivos[disc] : (_tiposEfetivos.ContainsKey(DISCIPLINA_PADRAO) ? _tiposEfetivos[DISCIPLINA_PADRAO] : "");
            // The "{sentido}" placeholder is filled in, so "Tag Esgoto - {sentido}" becomes "Tag
            // Esgoto - Desce".
            string tipoEsp  = tipoFall.Replace("{sentido}", sentido);
            if (_cacheSyms.TryGetValue(tipoEsp, out var sym)) return sym;
            // Keyword per known discipline; any other discipline uses its own lowercase name.
            var kwTubo = new Dictionary<string, string> { {"Ventilacao","ventila"},{"Pluvial","pluvial"},{DISCIPLINA_PADRAO,"esgoto"},{"Agua Quente","quente"},{"Agua Fria","fria"} };
            string discKw  = kwTubo.ContainsKey(disc) ? kwTubo[disc] : disc.ToLower();
            string sentKw  = sentido.ToLower();
            // Substring match over every cache key, composite keys included; when several match,
            // the dictionary's enumeration order decides.
            foreach (var kv in _cacheSyms) {
                string kl = kv.Key.ToLower();
                if (kl.Contains(discKw) && kl.Contains(sentKw)) return kv.Value;
            }
            // Strips the last " - " suffix, so "Tag AF - Sobe" becomes "Tag AF", then tries the
            // Sobe variant before the Desce one.
            string tipoBase = tipoEsp.Contains(" - ") ? tipoEsp[..tipoEsp.LastIndexOf(" - ")] : tipoEsp;
            if (_cacheSyms.TryGetValue(tipoBase + " - Sobe",  out var s1)) return s1;
            if (_cacheSyms.TryGetValue(tipoBase + " - Desce", out var s2)) return s2;
            // Último recurso: qualquer FamilySymbol em cache
            if (_cacheSyms.Count > 0) {
                try { File.AppendAllText(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                    $"  FALLBACK tubo {ElementIdCompat.ValorId(entrada.el.Id)} sist='{entrada.sistema}' fam='{entrada.familiaTubo}' disc='{entrada.disciplina}' {sentido} — usando primeiro tipo disponivel\n"); } catch { }
                // Returns the first entry in enumeration order.
                foreach (var kv in _cacheSyms) return kv.Value;
            }
            try { File.AppendAllText(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt"),
                $"  NULL tubo {ElementIdCompat.ValorId(entrada.el.Id)} sist='{entrada.sistema}' fam='{entrada.familiaTubo}' disc='{entrada.disciplina}' {sentido} — cacheSyms vazio e _tipoUnico null\n"); } catch { }
            // Null reaches the caller only when nothing is cached and no fallback symbol was set.
            return null;
        }

        /// <summary>
        /// Returns -1 when the category is missing or reading its id throws; the numeric id is
        /// narrowed to int.
        /// </summary>
        private int CatId(Element el) {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); } catch { return -1; }
        }

        /// <summary>
        /// Family name of the element's type, or "" when the type is missing or reading it fails.
        /// </summary>
        private string FamName(Element el) {
            try {
                ElementType type = _doc.GetElement(el.GetTypeId()) as ElementType;
                return type?.FamilyName ?? "";
            } catch { return ""; }
        }

        private string PipeTypeName(Element el) {
            // Nome do tipo do elemento (ex.: PipeType.Name).
            try {
                // "" when the element has no ElementType or the lookup throws.
                Element type = _doc.GetElement(el.GetTypeId()) as ElementType;
                return type?.Name ?? "";
            } catch { return ""; }
        }

        private bool EhAcessorioGaveta(Element el) {
            // Requires an accessory category and a lowercase family name containing
            // KEYWORD_ACESSORIO as a substring.
            return _catAcessorio.Contains(CatId(el)) && FamName(el).ToLower().Contains(KEYWORD_ACESSORIO);
        }

        private bool EhPecaSanitaria(Element el) => CatId(el) == CAT_FIXTURE;

        // Retorna o ConnectorManager do elemento (tubo ou peça) — uniformiza MEPCurve e FamilyInstance
        private ConnectorManager GetConnMgr(Element el) {
            // Elements that are neither MEPCurve nor FamilyInstance, or instances without an
            // MEPModel, give null.
            try {
                if (el is MEPCurve mc) return mc.ConnectorManager;
                if (el is FamilyInstance fi) return fi.MEPModel?.ConnectorManager;
            } catch { }
            return null;
        }

        // Retorna todos os elementos conectados a `el`, exceto `vindoDe` (pelo parâmetro vindoDeId)
        private List<Element> GetConectados(Element el, long vindoDeId) {
            // A neighbour reached through several connectors or references is added once per
            // reference, so the list can repeat elements.
            var resultado = new List<Element>();
            try {
                ConnectorManager cm = GetConnMgr(el);
                if (cm == null) return resultado;
                foreach (Connector c in cm.Connectors) {
                    foreach (Connector ref_ in c.AllRefs) {
                        Element owner = ref_.Owner;
                        // AllRefs can point back to the element itself; those references are
                        // skipped.
                        if (owner.Id == el.Id) continue;
                        // Excludes the element the traversal came from; passing an id no neighbour
                        // has keeps them all.
                        if (ElementIdCompat.ValorId(owner.Id) == vindoDeId) continue;
                        resultado.Add(owner);
                    }
                }
            } catch { }
            return resultado;
        }

        /// <summary>
        /// A pipe counts as vertical when its Z span is more than twice the larger horizontal span.
        /// For example, dZ=3 with dX=1 and dY=0.5 gives 3 &gt; 2, so true; dZ=1.5 gives false.
        /// </summary>
        private bool TuboEhVertical(Element el) {
            try {
                Curve c = (el.Location as LocationCurve)?.Curve;
                if (c == null) return false;
                XYZ p1 = c.GetEndPoint(0), p2 = c.GetEndPoint(1);
                double dZ = Math.Abs(p2.Z - p1.Z);
                double dX = Math.Abs(p2.X - p1.X);
                double dY = Math.Abs(p2.Y - p1.Y);
                // A flat pipe (Z span at most 1e-6 internal units) is never vertical. Elements
                // without a curve location also return false.
                if (dZ <= 1e-6) return false;
                return dZ > Math.Max(dX, dY) * 2.0;
            } catch { return false; }
        }

    }
}
