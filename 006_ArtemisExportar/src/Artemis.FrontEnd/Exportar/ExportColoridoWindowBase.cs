/*
 * Refreshes the colors of the system and pipe-type rows from a chosen color source, imports color
 * profiles from files, and builds the loading splash and title-bar buttons. _ReaplicarCoresAgora
 * reads the source from _FonteAtual and takes colors in one of three ways: from the cfg maps
 * through AplicadorColorizacaoVistas, from view overrides resolved on sample pipes collected by
 * the _PegarAmostras helpers, or from the model through CoresDefaultProvider. _ImportarPerfilCores
 * chooses a parser by file extension or content, gets a lowercase name-to-color map, and matches
 * row names against it with _TryMatchCor. Both flows write CorSugerida and CorEscolhida on the
 * shared _sistemas and _tipos lists, then call _RenderizarLista and set _lblStatus. The splash
 * overlay is stacked over the window's Border content and is later collapsed by _EsconderSplash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.Exportar.IFCColorido;
using Microsoft.Win32;
using Artemis.FrontEnd.Exportar;
using Color = Autodesk.Revit.DB.Color;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ---- Reaplicacao de cores a partir da fonte do chip "Fonte: ..."
        private void _ReaplicarCoresAgora()
        {
            // With no selected source the method returns at once, so no row, label or status text
            // changes.
            FonteCoresItem fonte = _FonteAtual();
            if (fonte == null) return;

            // The chip label is only replaced when the source has a non-empty label, so an
            // unlabeled source leaves the previous text in place.
            if (_lblFonteAtual != null && !string.IsNullOrEmpty(fonte.Label))
            {
                _lblFonteAtual.Text = fonte.Label;
                // [v37.8] Pulse de entrada (animação 220ms fade-in)
                if (_chipFonteAtual != null)
                {
                    // Opacity is reset to 0 first so the fade always starts from invisible, even
                    // if the chip was fully shown; BeginAnimation then drives the property up to 1
                    // over 220 ms.
                    _chipFonteAtual.Opacity = 0;
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(220),
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };
                    _chipFonteAtual.BeginAnimation(Border.OpacityProperty, fadeIn);
                }
            }

            // [v38] Aba Colorizacao => pega do preferencias.cfg, independente da vista.
            if (fonte.UsarColorizacaoTab)
            {
                Dictionary<ElementId, Color> cfgCorPorSys;
                Dictionary<ElementId, Color> cfgCorPorTipo;
                AplicadorColorizacaoVistas.LerCoresDoCfg("todos", out cfgCorPorSys, out cfgCorPorTipo);

                foreach (SistemaInfo s in _sistemas)
                {
                    Color cfgCor;
                    // A system found in the cfg gets that color; otherwise its name is resolved to
                    // a hex default and converted, and if that conversion yields null the system
                    // keeps the colors it already had.
                    if (s.SystemTypeId != null && cfgCorPorSys.TryGetValue(s.SystemTypeId, out cfgCor))
                    {
                        s.CorSugerida = cfgCor;
                        s.CorEscolhida = cfgCor;
                    }
                    else
                    {
                        Color hexFall = AplicadorColorizacaoVistas.HexToRevitColor(
                            AplicadorColorizacaoVistas.ResolverPadraoArtemis(s.Nome));
                        if (hexFall != null)
                        {
                            s.CorSugerida = hexFall;
                            s.CorEscolhida = hexFall;
                        }
                    }
                    // Subtypes only take colors found in the type map, with no name-based
                    // fallback, so an unmatched subtype keeps its previous values in this branch.
                    if (s.SubTipos != null)
                    {
                        foreach (SistemaSubTipoInfo sub in s.SubTipos)
                        {
                            Color cfgSubCor;
                            if (sub.TipoId != null && cfgCorPorTipo.TryGetValue(sub.TipoId, out cfgSubCor))
                            {
                                sub.CorSugerida = cfgSubCor;
                                sub.CorEscolhida = cfgSubCor;
                            }
                        }
                    }
                }
                // Pipe types follow the same cfg-then-name-default order as systems, but are
                // looked up in the type map.
                foreach (TipoTuboInfo t in _tipos)
                {
                    Color tCor;
                    if (t.TipoId != null && cfgCorPorTipo.TryGetValue(t.TipoId, out tCor))
                    {
                        t.CorSugerida = tCor;
                        t.CorEscolhida = tCor;
                    }
                    else
                    {
                        Color tFall = AplicadorColorizacaoVistas.HexToRevitColor(
                            AplicadorColorizacaoVistas.ResolverPadraoArtemis(t.Nome));
                        if (tFall != null)
                        {
                            t.CorSugerida = tFall;
                            t.CorEscolhida = tFall;
                        }
                    }
                }
                // The list is redrawn and the method returns here, so the view/model logic below
                // never runs for a cfg source.
                _RenderizarLista();
                _lblStatus.Text = "Cores carregadas da aba Colorizacao (preferências.cfg).";
                return;
            }

            // A source flagged UsarPrefs forces vista to null, which routes every row through the
            // model resolvers even if the source also carries a view.
            var vista = fonte.UsarPrefs ? null : fonte.Vista;
            // One gray instance is shared by every row that has a view but whose samples yield no
            // override color.
            var grayFallback = new Color(156, 163, 175);

            foreach (SistemaInfo s in _sistemas)
            {
                // Each system runs in its own try, so an exception for one system leaves its
                // colors untouched and the loop moves on to the next.
                try
                {
                    Color cor = null;
                    if (vista != null)
                    {
                        // [v36.5] Multi-amostra: pega ate 30 pipes do sistema para
                        // resolver o override da vista.
                        var amostras = _PegarAmostrasDoSistema(s.SystemTypeId, 30);
                        // With a view, up to 30 pipes of this system are sampled and the provider
                        // resolves a single view color from them.
                        cor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, vista, amostras);
                    }

                    // Three outcomes are possible: with a view and a resolved color, that color is
                    // used; with a view but no color, the gray fallback applies; without a view,
                    // ResolverCor runs with the name, classification, system type and one sample
                    // pipe, which is InvalidElementId when the system has none.
                    if (cor == null && vista == null)
                    {
                        // Modelo: usa o helper completo
                        ElementId amostraSys = _PegarTuboAmostraDoSistema(s.SystemTypeId);
                        cor = CoresDefaultProvider.ResolverCor(_doc, null,
                            s.Nome, s.Classificacao, s.SystemTypeId, amostraSys);
                    }
                    else if (cor == null && vista != null)
                    {
                        // [v36.2] Vista sem override -> cinza
                        cor = grayFallback;
                    }

                    // A null color can only reach this point on the model path; in that case the
                    // system keeps its existing colors.
                    if (cor != null)
                    {
                        s.CorSugerida = cor;
                        s.CorEscolhida = cor;
                    }

                    // [v36.5] SubTipos tambem via multi-amostra
                    if (s.SubTipos != null)
                    {
                        foreach (SistemaSubTipoInfo sub in s.SubTipos)
                        {
                            // Subtype colors are cleared before resolution, so on the model path
                            // (vista null) every subtype ends with null colors.
                            sub.CorSugerida = null;
                            sub.CorEscolhida = null;
                            if (vista == null) continue;
                            try
                            {
                                // Subtype samples must match both this system's type and the
                                // subtype's element type, capped at 20 pipes.
                                var amostrasSub = _PegarAmostrasDoSistemaETipo(s.SystemTypeId, sub.TipoId, 20);
                                // The subtype-specific resolver is given the parent system color;
                                // when it returns null, the general multi-sample view resolution
                                // is tried on the same samples.
                                Color subCor = CoresDefaultProvider.ResolverCorEspecificaSubtipo(_doc, vista, amostrasSub, cor);
                                if (subCor == null)
                                    subCor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, vista, amostrasSub);
                                // A subtype color is only kept when it differs from the parent by
                                // RGB; for example, parent 10,20,30 and subtype 10,20,30 leave the
                                // subtype null, while 10,20,31 is stored.
                                if (subCor != null && !_CoresIguais(subCor, cor))
                                {
                                    sub.CorSugerida = subCor;
                                    sub.CorEscolhida = subCor;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Pipe types mirror the system loop without subtypes: view samples are first chosen
            // across different systems, and the model path uses ResolverCorPorTipo with the type
            // name and one sample pipe.
            foreach (TipoTuboInfo t in _tipos)
            {
                try
                {
                    Color cor = null;
                    if (vista != null)
                    {
                        // [v36.5] Multi-amostra
                        var amostras = _PegarAmostrasDoTipo(t.TipoId, 30);
                        cor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, vista, amostras);
                    }

                    if (cor == null && vista == null)
                    {
                        ElementId amostraTipo = _PegarTuboAmostraDoTipo(t.TipoId);
                        cor = CoresDefaultProvider.ResolverCorPorTipo(_doc, null, t.Nome, amostraTipo);
                    }
                    else if (cor == null && vista != null)
                    {
                        cor = grayFallback;
                    }

                    if (cor != null)
                    {
                        t.CorSugerida = cor;
                        t.CorEscolhida = cor;
                    }
                }
                catch { }
            }

            // The status names the source label, even though the chip text above is only updated
            // when that label is non-empty.
            _RenderizarLista();
            _lblStatus.Text = "Cores reaplicadas a partir de: " + fonte.Label;
        }

        // [v36.1] Pega o primeiro pipe do sistema.
        private ElementId _PegarTuboAmostraDoSistema(ElementId sysTypeId)
        {
            // Scans all pipe-curve instances and returns the first Pipe whose MEP system has the
            // given type id; it returns InvalidElementId when there is no match or when the scan
            // throws.
            try
            {
                FilteredElementCollector coll = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();
                foreach (Element e in coll)
                {
                    Pipe p = e as Pipe;
                    if (p == null || p.MEPSystem == null) continue;
                    if (p.MEPSystem.GetTypeId() != sysTypeId) continue;
                    return e.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        // [v36.5] Coleta N pipes do mesmo sistema, retorna todos (max)
        private List<ElementId> _PegarAmostrasDoSistema(ElementId sysTypeId, int max = 30)
        {
            List<ElementId> lista = new List<ElementId>();
            // Keys of pipe types already taken, so the first pass picks one pipe per distinct
            // type; a pipe with a null type id uses key -1.
            HashSet<long> tiposVisitados = new HashSet<long>();
            try
            {
                FilteredElementCollector coll = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();
                // 1. Coleta 1 pipe por DIFERENTE Type
                foreach (Element e in coll)
                {
                    Pipe p = e as Pipe;
                    if (p == null || p.MEPSystem == null) continue;
                    if (p.MEPSystem.GetTypeId() != sysTypeId) continue;
                    ElementId et = e.GetTypeId();
                    long k = et != null ? et.ValorId() : -1L; // [v52] Net48
                    if (!tiposVisitados.Contains(k))
                    {
                        tiposVisitados.Add(k);
                        lista.Add(e.Id);
                        if (lista.Count >= max) break;
                    }
                }
                // 2. Se ainda nao chegou em N, completa com mais pipes do mesmo sistema
                if (lista.Count < max)
                {
                    // The second pass enumerates the same collector again and tops up with pipes
                    // not yet taken. For example, a system with 3 pipe types and 50 pipes yields 3
                    // from the first pass, then 27 more in collector order, for 30 in total.
                    foreach (Element e in coll)
                    {
                        Pipe p = e as Pipe;
                        if (p == null || p.MEPSystem == null) continue;
                        if (p.MEPSystem.GetTypeId() != sysTypeId) continue;
                        if (lista.Contains(e.Id)) continue;
                        lista.Add(e.Id);
                        if (lista.Count >= max) break;
                    }
                }
            }
            catch { }
            return lista;
        }

        // [v36.3] Para a aba Tipos de Tubo: pega o primeiro pipe com aquele Type
        private ElementId _PegarTuboAmostraDoTipo(ElementId tipoId)
        {
            try
            {
                // Only the element type id is compared, within the pipe-curve category; the first
                // match wins, and InvalidElementId is returned on no match or on exception.
                FilteredElementCollector coll = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();
                foreach (Element e in coll)
                {
                    if (e.GetTypeId() != tipoId) continue;
                    return e.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        // [v36.5] Coleta N pipes do mesmo Type + mesmo Sistema, retorna todos (max)
        private List<ElementId> _PegarAmostrasDoSistemaETipo(ElementId sysTypeId, ElementId tipoId, int max = 20)
        {
            List<ElementId> lista = new List<ElementId>();
            try
            {
                // A null system or type id gives an empty sample list, which the callers still
                // pass on to the resolvers.
                if (sysTypeId == null || tipoId == null) return lista;
                FilteredElementCollector coll = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();
                foreach (Element e in coll)
                {
                    // The type test runs before the Pipe cast and the system test, and collection
                    // stops as soon as max ids have been gathered.
                    if (e.GetTypeId() != tipoId) continue;
                    Pipe p = e as Pipe;
                    if (p == null || p.MEPSystem == null) continue;
                    if (p.MEPSystem.GetTypeId() != sysTypeId) continue;
                    lista.Add(e.Id);
                    if (lista.Count >= max) break;
                }
            }
            catch { }
            return lista;
        }

        // [v36.3] Comparar 2 Colors pelos canais RGB
        private static bool _CoresIguais(Color a, Color b)
        {
            // A null on either side counts as different, so a subtype color is never suppressed
            // when the parent color is null; only red, green and blue are compared.
            if (a == null || b == null) return false;
            return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        }

        // [v36.5] Coleta N pipes do mesmo Type, prioriza pipes de sistemas DIFERENTES
        // (para variar).
        private List<ElementId> _PegarAmostrasDoTipo(ElementId tipoId, int max = 30)
        {
            List<ElementId> lista = new List<ElementId>();
            // Keys of the system types already seen; every pipe without a system or system type
            // shares key -1, so at most one such pipe is taken in the first pass.
            HashSet<long> sistemasVistos = new HashSet<long>();
            try
            {
                FilteredElementCollector coll = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();
                // 1. Coleta 1 pipe por SISTEMA diferente (variedade)
                foreach (Element e in coll)
                {
                    if (e.GetTypeId() != tipoId) continue;
                    Pipe p = e as Pipe;
                    long sysKey = (p != null && p.MEPSystem != null && p.MEPSystem.GetTypeId() != null)
                        ? p.MEPSystem.GetTypeId().ValorId() // [v52] Net48
                        : -1L;
                    if (!sistemasVistos.Contains(sysKey))
                    {
                        sistemasVistos.Add(sysKey);
                        lista.Add(e.Id);
                        if (lista.Count >= max) break;
                    }
                }
                // 2. Se ainda nao chegou em N, completa com mais pipes do mesmo tipo
                if (lista.Count < max)
                {
                    // The top-up pass checks only the pipe type, not the system, and skips ids
                    // already listed until max is reached.
                    foreach (Element e in coll)
                    {
                        if (e.GetTypeId() != tipoId) continue;
                        if (lista.Contains(e.Id)) continue;
                        lista.Add(e.Id);
                        if (lista.Count >= max) break;
                    }
                }
            }
            catch { }
            return lista;
        }

        // ---- Importar perfil de cores (.cfg ou .json) ------------------------

        private void _ImportarPerfilCores()
        {
            // Import is ignored while an export is running.
            if (_exportando) return;
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Perfis ArtemisX (*.artemis;*.cfg;*.json)|*.artemis;*.cfg;*.json"
                       + "|Pacote ArtemisX (*.artemis;*.zip)|*.artemis;*.zip"
                       + "|Preferencias (*.cfg)|*.cfg|Perfil JSON (*.json)|*.json|Todos (*.*)|*.*",
                Title = "Importar perfil de cores"
            };
            // Cancelling the dialog returns without touching any row or the status text.
            if (ofd.ShowDialog(this) != true) return;
            try
            {
                string caminho = ofd.FileName;
                // The extension is lowercased: .artemis and .zip are read as packages, .cfg is
                // parsed directly, and anything else (.json or any other file) is sniffed by
                // content.
                string ext = System.IO.Path.GetExtension(caminho).ToLowerInvariant();
                Dictionary<string, Color> mapa;
                if (ext == ".artemis" || ext == ".zip")
                {
                    mapa = _ParsearPacoteArtemisCores(caminho);
                }
                else if (ext == ".cfg")
                {
                    string texto = File.ReadAllText(caminho);
                    mapa = _ParsearCfgMapaCores(texto);
                }
                else
                {
                    string texto = File.ReadAllText(caminho);
                    mapa = _DetectarEParsearMapaCores(texto);
                }

                // The counter covers matched systems and pipe types only; matched subtypes are
                // applied but not counted.
                int aplicados = 0;
                foreach (SistemaInfo s in _sistemas)
                {
                    Color c;
                    if (s.Nome != null && _TryMatchCor(mapa, s.Nome, out c))
                    {
                        s.CorSugerida = c;
                        s.CorEscolhida = c;
                        aplicados++;
                    }
                    if (s.SubTipos != null)
                    {
                        foreach (SistemaSubTipoInfo sub in s.SubTipos)
                        {
                            Color subC;
                            if (sub.Nome != null && _TryMatchCor(mapa, sub.Nome, out subC))
                            {
                                sub.CorSugerida = subC;
                                sub.CorEscolhida = subC;
                            }
                        }
                    }
                }
                foreach (TipoTuboInfo t in _tipos)
                {
                    Color c;
                    if (t.Nome != null && _TryMatchCor(mapa, t.Nome, out c))
                    {
                        t.CorSugerida = c;
                        t.CorEscolhida = c;
                        aplicados++;
                    }
                }
                _RenderizarLista();
                // A zero count still reports how many colors the file held, which tells a file
                // with no matching names apart from an empty one.
                _lblStatus.Text = aplicados > 0
                    ? "Perfil importado: " + aplicados + " itens aplicados."
                    : "Perfil lido (" + mapa.Count + " cores), mas nenhum item do modelo bateu.";
            }
            catch (Exception ex)
            {
                // Read, archive and parse errors end here and are shown in the status line; colors
                // applied before an exception in the matching loops remain.
                _lblStatus.Text = "Erro ao importar perfil: " + ex.Message;
            }
        }

        /// <summary>
        /// Faz o match de nome do parser JSON com o nome do item da lista (sistema
        /// ou tipo). Match exato primeiro, depois match por substring (ex: chave
        /// "sanitaria" casa com "Sanitaria - 02", etc.).
        /// </summary>
        private static bool _TryMatchCor(Dictionary<string, Color> mapa, string nomeItem, out Color cor)
        {
            // cor is null on every false return.
            cor = null;
            if (mapa == null || mapa.Count == 0) return false;
            if (string.IsNullOrWhiteSpace(nomeItem)) return false;

            // The parsers store lowercase keys in case-insensitive maps, so the lowercased name
            // can hit an exact key directly.
            string nLower = nomeItem.ToLowerInvariant();

            // 1. Match exato
            if (mapa.TryGetValue(nLower, out cor)) return true;

            // 2. Match parcial: a chave do JSON aparece como substring no nome (ou vice-versa)
            foreach (KeyValuePair<string, Color> kv in mapa)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                // Partial matching works both ways: key "agua" matches "Agua Fria", and item
                // "fria" matches key "agua fria". The first hit in dictionary enumeration order
                // wins, so overlapping keys can resolve to either color.
                if (nLower.Contains(kv.Key) || kv.Key.Contains(nLower))
                {
                    cor = kv.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Detecta se o texto é JSON ou CFG e despacha para o parser apropriado.
        /// </summary>
        private static Dictionary<string, Color> _DetectarEParsearMapaCores(string texto)
        {
            // Blank text yields an empty map, which the caller reports as zero colors.
            var mapa = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto)) return mapa;

            // Heurística: CFG tem linhas "cor_sis_*=#HEX", "cor_mat_*=#HEX" ou "cor_sigla_*=#HEX"
            if (texto.IndexOf("cor_sis_", StringComparison.OrdinalIgnoreCase) >= 0
                || texto.IndexOf("cor_mat_", StringComparison.OrdinalIgnoreCase) >= 0
                || texto.IndexOf("cor_sigla_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Any occurrence of one of the prefixes anywhere in the text, even inside a JSON
                // string, sends the whole text to the cfg parser instead of the JSON one.
                return _ParsearCfgMapaCores(texto);
            }
            return _ParsearJsonMapaCores(texto);
        }

        /// <summary>Parser do perfil JSON — formato simples chave:"#HEX".</summary>
        private static Dictionary<string, Color> _ParsearJsonMapaCores(string texto)
        {
            var mapa = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto)) return mapa;
            // The regex finds every "key":"#RRGGBB" pair anywhere in the text, with the # optional
            // and exactly six hex digits, ignoring any nesting; for example "Esgoto": "#102030"
            // gives key "esgoto" and color 16,32,48.
            var re = new System.Text.RegularExpressions.Regex(
                "\"([^\"]+)\"\\s*:\\s*\"#?([0-9A-Fa-f]{6})\"");
            foreach (System.Text.RegularExpressions.Match m in re.Matches(texto))
            {
                string k = m.Groups[1].Value.Trim().ToLowerInvariant();
                string hex = m.Groups[2].Value;
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                // A repeated key overwrites its earlier color, so the last occurrence in the text
                // wins.
                mapa[k] = new Color(r, g, b);
            }
            return mapa;
        }

        /// <summary>
        /// Parser do perfil .cfg de cores.
        /// Aceita linhas da forma "cor_sis_NOME_DO_SISTEMA=#HEX", "cor_mat_NOME_DO_TIPO=#HEX"
        /// ou "cor_sigla_SIGLA=#HEX". Ignora comentários (#...) e linhas sem '='.
        /// </summary>
        private static Dictionary<string, Color> _ParsearCfgMapaCores(string texto)
        {
            var mapa = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto)) return mapa;

            // Splitting on both CR and LF with empty entries removed handles both Windows and Unix
            // line endings.
            string[] linhas = texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in linhas)
            {
                string l = raw.Trim();
                if (string.IsNullOrEmpty(l)) continue;
                // A line that starts with # is a comment, even if it holds an '='.
                if (l.StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                // eq < 1 skips lines with no '=' and lines that start with '=', since both have no
                // key.
                if (eq < 1) continue;
                string chave = l.Substring(0, eq).Trim();
                string valor = l.Substring(eq + 1).Trim();
                if (string.IsNullOrEmpty(valor)) continue;
                // A leading # is optional; the value must then be exactly six characters, and a
                // bad hex digit is caught and the line skipped. For example
                // "cor_sis_Pluvial=#1A2B3C" gives key "pluvial" and color 26,43,60.
                if (valor.StartsWith("#")) valor = valor.Substring(1);
                if (valor.Length != 6) continue;
                byte r, g, b;
                try
                {
                    r = Convert.ToByte(valor.Substring(0, 2), 16);
                    g = Convert.ToByte(valor.Substring(2, 2), 16);
                    b = Convert.ToByte(valor.Substring(4, 2), 16);
                }
                catch { continue; }
                Color cor = new Color(r, g, b);

                string nomeOriginal = null;
                // An abbreviation key is translated through SIGLA_TO_NOME_SIS into a system name
                // when listed; otherwise the abbreviation itself becomes the key.
                if (chave.StartsWith("cor_sigla_", StringComparison.OrdinalIgnoreCase))
                {
                    string sigla = chave.Substring("cor_sigla_".Length);
                    string nomeSis;
                    // Se a sigla bate a tabela, traduz pro nome canonico do SistemaInfo
                    if (SIGLA_TO_NOME_SIS.TryGetValue(sigla, out nomeSis))
                        nomeOriginal = nomeSis;
                    else
                        nomeOriginal = sigla;
                }
                else if (chave.StartsWith("cor_sis_", StringComparison.OrdinalIgnoreCase))
                {
                    nomeOriginal = chave.Substring("cor_sis_".Length);
                }
                else if (chave.StartsWith("cor_mat_", StringComparison.OrdinalIgnoreCase))
                {
                    nomeOriginal = chave.Substring("cor_mat_".Length);
                }
                // Keys with none of the three prefixes leave nomeOriginal null and are dropped;
                // later lines for the same name override earlier ones.
                if (!string.IsNullOrWhiteSpace(nomeOriginal))
                    mapa[nomeOriginal.Trim().ToLowerInvariant()] = cor;
            }
            return mapa;
        }


        /// <summary>
        /// [v44.0] Extrai o mapa .cfg (cor_sis_/cor_mat_/cor_sigla_) de dentro de um
        /// pacote .artemis/.zip. Le o primeiro .cfg encontrado no zip e
        /// reaproveita o mesmo parser de mapa de cores do _ParsearCfgMapaCores.
        /// </summary>
        private static Dictionary<string, Color> _ParsearPacoteArtemisCores(string caminhoZip)
        {
            var mapa = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only the first entry whose path ends in .cfg is read, decoded as UTF-8, and
                // handed to _ParsearCfgMapaCores; an archive without one, or any error opening it,
                // gives an empty map.
                using (var arquivo = System.IO.Compression.ZipFile.OpenRead(caminhoZip))
                {
                    foreach (var entry in arquivo.Entries)
                    {
                        if (entry.FullName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var stream = entry.Open())
                            using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                            {
                                string texto = reader.ReadToEnd();
                                return _ParsearCfgMapaCores(texto);
                            }
                        }
                    }
                }
            }
            catch { }
            return mapa;
        }

        // ---- splash de carregamento -------------------------------------------

        private void _MontarSplash()
        {
            // The overlay background is almost opaque (alpha 235) and takes a dark or a light tint
            // depending on ArtemisTheme.IsEscuro.
            _splashOverlay = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(235,
                    Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)14 : (byte)240,
                    Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)18 : (byte)242,
                    Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? (byte)32 : (byte)248)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                CornerRadius = new System.Windows.CornerRadius(14)
            };
            var spStack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            spStack.Children.Add(new TextBlock
            {
                Text = "ARTEMISX",
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            });
            spStack.Children.Add(new TextBlock
            {
                Text = TituloJanela,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                FontSize = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 24)
            });
            spStack.Children.Add(new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Width = 280,
                Height = 6,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioBrush,
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(0)
            });
            spStack.Children.Add(new TextBlock
            {
                Text = "Coletando sistemas do modelo...",
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 12, 0, 0)
            });
            _splashOverlay.Child = spStack;

            // The overlay is only attached when Content is a Border: the root is moved into a new
            // Grid and the overlay is added after it so that it draws on top. With any other
            // content the overlay is built but never shown.
            var root = this.Content as System.Windows.Controls.Border;
            if (root != null)
            {
                var grid = new System.Windows.Controls.Grid();
                this.Content = grid;
                grid.Children.Add(root);
                grid.Children.Add(_splashOverlay);
            }
        }

        private void _EsconderSplash()
        {
            // The overlay is collapsed rather than removed, and the call does nothing if the
            // splash was never built.
            if (_splashOverlay != null)
                _splashOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        // ---- built-in title bar buttons --------------------------------------

        /// <summary>Botao da title bar com X vetorial (Path stroke cinza, fundo transparente).</summary>
        private Button _CriarBotaoTitleBar(string glyph, bool hoverVermelho)
        {
            // The icon is always the geometry from _GeomFechar; building and hover styling are
            // done by _CriarBotaoTitleBarVetor.
            Geometry iconeX = _GeomFechar();
            return _CriarBotaoTitleBarVetor(iconeX, hoverVermelho);
        }

        /// <summary>
        /// Cria botao da title bar com icone vetorial (Path stroke cinza, fundo transparente)
        /// e hover arredondado.
        /// </summary>
        private Button _CriarBotaoTitleBarVetor(Geometry icone, bool hoverVermelho)
        {
            // With Stretch.None the geometry keeps its own coordinates inside a 10x10 box, and
            // round caps soften the stroke ends.
            var path = new System.Windows.Shapes.Path
            {
                Data = icone,
                Stroke = new SolidColorBrush(_Hex("#374151")),
                StrokeThickness = 1.2,
                Fill = Brushes.Transparent,
                Width = 10, Height = 10,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
            };

            // The 46x32 button is the clickable area, while the template below draws a smaller
            // hover shape inside it.
            var btn = new Button
            {
                // [v39.2] faixa mais fina (32px) para ficar delicada por cima do
                // banner gradient. X vetor 10x10 centralizado, hover arredondado 32x24.
                Content = path,
                Width = 46,
                Height = 32,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
                FocusVisualStyle = null
            };

            // Template arredondado: hover sobre area 32x24 (cabe folgada na faixa de 32px).
            string templateXaml =
@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='Button'>
    <Grid Background='Transparent'>
        <Border x:Name='Bg'
                Background='{TemplateBinding Background}'
                CornerRadius='6'
                Width='32' Height='24'
                HorizontalAlignment='Center'
                VerticalAlignment='Center'/>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Grid>
</ControlTemplate>";
            // The runtime-parsed template binds a 32x24 rounded Border to Background, so setting
            // btn.Background in the hover handlers colors only that rounded shape and not the full
            // 46x32 area.
            btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml);

            // Hover vermelho (close) ou cinza claro.
            Brush hoverBrush = hoverVermelho ? new SolidColorBrush(_Hex("#E81123")) : new SolidColorBrush(_Hex("#E5E7EB"));
            Brush normalBrush = Brushes.Transparent;
            // These brushes are created once per button and captured by the handlers below, so
            // each hover reuses the same instances.
            SolidColorBrush strokeNormal = new SolidColorBrush(_Hex("#374151"));
            SolidColorBrush strokeHoverClose = new SolidColorBrush(_Hex("#FFFFFF"));

            // Only the red-hover button switches its stroke to white on enter and back on leave;
            // the gray-hover variant changes only the background.
            btn.MouseEnter += (s, e) =>
            {
                btn.Background = hoverBrush;
                if (hoverVermelho) path.Stroke = strokeHoverClose;
            };
            btn.MouseLeave += (s, e) =>
            {
                btn.Background = normalBrush;
                if (hoverVermelho) path.Stroke = strokeNormal;
            };

            return btn;
        }
    }
}
