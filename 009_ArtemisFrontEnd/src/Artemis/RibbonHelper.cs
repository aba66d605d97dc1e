/*
 * Adjusts the Revit ribbon at run time through reflection. It finds the AdWindows ribbon, walks
 * its tab, panel and item objects by property name, and sets their properties without compile-time
 * references to those types. Each lookup starts from _ObterRibbon, goes through _AcharTab,
 * _AcharPainel or _AcharBotao, and ends in _GetPropSeguro, _SetPropSeguro or _SetEnumProp, which
 * turn missing members and failures into null or no-ops. The ribbon may not exist yet when the
 * add-in starts, so the two Idling-based schedulers at the top let callers delay the setters until
 * it does. Panel-order locking keeps one tab and one order in static fields and re-checks them on
 * Idling at most once per 100 milliseconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Artemis
{
    /// <summary>
    /// Ajustes na Ribbon do Revit via reflection sobre Autodesk.Windows.ComponentManager
    /// (AdWindows) para encontrar tabs/panels/items.
    /// </summary>
    public static class RibbonHelper
    {
        // Estado da trava de ordem dos painéis
        private static List<string> _ordemTravada = null;
        /// <summary>
        /// Tab title and desired panel names, set by TravarOrdemPaineis and read by
        /// _ReordenarSeNecessario. A later call replaces both, so only one tab's order is locked at
        /// a time. While either field is null, the reorder does nothing.
        /// </summary>
        private static string _tabTravada = null;
        /// <summary>
        /// Time of the last reorder check, used by _OnIdling for throttling; starting at MinValue
        /// makes the first Idling run the check at once.
        /// </summary>
        private static DateTime _ultimoCheckOrdem = DateTime.MinValue;

        /// <summary>
        /// Aplica configs no próximo Idling, se a Ribbon estiver disponível.
        /// O handler é removido após esse Idling.
        /// </summary>
        public static void AplicarConfiguracoes(
            Autodesk.Revit.UI.UIControlledApplication app,
            System.Action acao)
        {
            if (acao == null) return;
            // Declared before it is assigned so the lambda can refer to its own delegate and
            // unsubscribe itself.
            EventHandler<IdlingEventArgs> handler = null;
            handler = (s, e) =>
            {
                try
                {
                    // This return still passes through finally, so the handler is removed after
                    // the first Idling whether or not the ribbon was found and the action ran.
                    if (_ObterRibbon() == null) return;
                    acao();
                }
                catch { }
                finally
                {
                    try { app.Idling -= handler; } catch { }
                }
            };
            app.Idling += handler;
        }

        /// <summary>
        /// Aplica as configs em Idling e reaplica até N execuções bem-sucedidas.
        /// </summary>
        public static void AplicarConfiguracoesPersistente(
            Autodesk.Revit.UI.UIControlledApplication app, int repeticoes,
            System.Action acao)
        {
            // Zero or negative repetitions, or a null action, subscribe nothing.
            if (acao == null || repeticoes <= 0) return;
            // Captured by the lambda and shared across Idling events. It counts only runs where
            // the ribbon was found and the action finished without throwing, so a throwing action
            // is retried on later events.
            int contador = 0;
            EventHandler<IdlingEventArgs> handler = null;
            handler = (s, e) =>
            {
                try
                {
                    if (_ObterRibbon() == null) return;
                    acao();
                    contador++;
                }
                catch { }
                finally
                {
                    // With repeticoes 3, the handler stays subscribed until the third successful
                    // run and then removes itself; Idling events with no ribbon or a failed action
                    // do not count.
                    if (contador >= repeticoes)
                    {
                        try { app.Idling -= handler; } catch { }
                    }
                }
            };
            app.Idling += handler;
        }

        // ========================================================================
        // Layout do painel
        // ========================================================================

        /// <summary>
        /// Fixa largura X no painel: aplica em Panel e no Source.
        /// </summary>
        public static void FixarLargura(string tabName, string panelTitle, int largura)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;

                // Setting CustomPanelWidth, MinWidth, MaxWidth and Width to the same value pins
                // the panel at that width. The cast to double matters because _SetPropSeguro
                // silently skips a value whose type does not match the property.
                _SetPropSeguro(panel, "CustomPanelWidth", (double)largura);
                _SetPropSeguro(panel, "MinWidth", (double)largura);
                _SetPropSeguro(panel, "MaxWidth", (double)largura);
                _SetPropSeguro(panel, "Width", (double)largura);

                // The same bounds are repeated on the object held in the panel's Source property,
                // wherever it has those properties.
                var source = _GetPropSeguro(panel, "Source");
                if (source != null)
                {
                    _SetPropSeguro(source, "MinWidth", (double)largura);
                    _SetPropSeguro(source, "MaxWidth", (double)largura);
                    _SetPropSeguro(source, "Width", (double)largura);
                }
            }
            catch { }
        }

        /// <summary>
        /// Define largura MÍNIMA (e CustomPanelWidth) do painel.
        /// </summary>
        public static void SetarLarguraMinima(string tabName, string panelTitle, int largura)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;
                // Only the lower bound and CustomPanelWidth are set; MaxWidth and Width are left
                // as they are, so the panel can still grow beyond largura.
                _SetPropSeguro(panel, "MinWidth", (double)largura);
                _SetPropSeguro(panel, "CustomPanelWidth", (double)largura);
                var source = _GetPropSeguro(panel, "Source");
                if (source != null)
                {
                    _SetPropSeguro(source, "MinWidth", (double)largura);
                }
            }
            catch { }
        }

        // ========================================================================
        // Título + Ícones
        // ========================================================================

        /// <summary>
        /// Remove o título visual do painel (string vazia no Source.Title).
        /// </summary>
        public static void OcultarTitulo(string tabName, string panelTitle)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;
                var source = _GetPropSeguro(panel, "Source");
                if (source == null) return;
                // After this the panel's Title no longer equals its name, so later lookups in
                // _AcharPainel and the panel reorder can find it only through AutomationName or
                // Name.
                _SetPropSeguro(source, "Title", "");
            }
            catch { }
        }

        /// <summary>
        /// Forca icone GRANDE — nao depende de ShowText.
        /// </summary>
        public static void IconeGrande(string commandId, int tamanho = 64)
        {
            try
            {
                object btn = _AcharBotao(commandId);
                if (btn == null) return;

                // Size and ResizeStyle take enum values parsed by name from whichever loaded
                // assembly defines them; if an enum type is not found, that property stays
                // unchanged.
                _SetEnumProp(btn, "Size", "Autodesk.Windows.RibbonItemSize", "Large");
                _SetPropSeguro(btn, "ShowImage", true);
                _SetPropSeguro(btn, "MinWidth", (double)tamanho);
                // Height gets 16 more than the width, e.g. the default 64 gives MinWidth 64 and
                // MinHeight 80.
                _SetPropSeguro(btn, "MinHeight", (double)(tamanho + 16));
                _SetEnumProp(btn, "ResizeStyle", "Autodesk.Windows.RibbonItemResizeStyles", "NoResize");

                try
                {
                    // The WPF Orientation enum is resolved by assembly-qualified name; if that
                    // fails, the earlier settings remain applied and only the orientation is
                    // skipped.
                    var orientEnumType = System.Type.GetType(
                        "System.Windows.Controls.Orientation, PresentationFramework");
                    if (orientEnumType != null)
                    {
                        var vertical = Enum.Parse(orientEnumType, "Vertical");
                        _SetPropSeguro(btn, "Orientation", vertical);
                    }
                }
                catch { }
            }
            catch { }
        }

        // ========================================================================
        // Padding/espaço
        // ========================================================================

        /// <summary>
        /// Adiciona padding visual no painel — espaço vazio inicial e final.
        /// </summary>
        public static void AdicionarPaddingPainel(string tabName, string panelTitle, double larguraPx = 16)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;

                var source = _GetPropSeguro(panel, "Source");
                if (source == null) return;

                // Cast to IList because items must be inserted; a Source whose Items is not an
                // IList ends the method with nothing added.
                var items = _GetPropSeguro(source, "Items") as IList;
                if (items == null) return;

                // Tipos AdWindows
                var separatorType = _GetTypeAdWindows("Autodesk.Windows.RibbonSeparator");
                var sepStyleEnum = _GetTypeAdWindows("Autodesk.Windows.RibbonSeparatorStyle");

                // Without the separator type there is nothing to insert; the style enum is
                // optional, and if it is missing the separators keep their default style.
                if (separatorType == null) return;

                // Cria separadores spacer
                var sep1 = Activator.CreateInstance(separatorType);
                // Two separate instances are created, one for each end of the panel.
                var sep2 = Activator.CreateInstance(separatorType);

                // Set SeparatorStyle = Spacer
                if (sepStyleEnum != null && sepStyleEnum.IsEnum)
                {
                    object spacer = null;
                    try { spacer = Enum.Parse(sepStyleEnum, "Spacer", true); }
                    catch { }
                    if (spacer != null)
                    {
                        _SetPropSeguro(sep1, "SeparatorStyle", spacer);
                        _SetPropSeguro(sep2, "SeparatorStyle", spacer);
                    }
                }

                // IsSeparator, MinWidth and Width are tried on each separator; any property the
                // runtime type lacks is skipped.
                _SetPropSeguro(sep1, "IsSeparator", true);
                _SetPropSeguro(sep2, "IsSeparator", true);
                _SetPropSeguro(sep1, "MinWidth", larguraPx);
                _SetPropSeguro(sep2, "MinWidth", larguraPx);
                _SetPropSeguro(sep1, "Width", larguraPx);
                _SetPropSeguro(sep2, "Width", larguraPx);

                // Insere no começo e no fim do Items do source
                try { items.Insert(0, sep1); } catch { }
                // Each call adds another pair, so calling this twice leaves two spacers at each
                // end.
                try { items.Add(sep2); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Espaça entre os botões dentro do painel com separators.
        /// </summary>
        public static void EspacarEntreBotoes(string tabName, string panelTitle, double larguraPx = 8)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;

                var source = _GetPropSeguro(panel, "Source");
                if (source == null) return;

                var items = _GetPropSeguro(source, "Items") as IList;
                if (items == null) return;

                var separatorType = _GetTypeAdWindows("Autodesk.Windows.RibbonSeparator");
                var sepStyleEnum = _GetTypeAdWindows("Autodesk.Windows.RibbonSeparatorStyle");

                if (separatorType == null) return;

                // Snapshot atual
                var existentes = new List<object>();
                // The copy keeps the original order while items is cleared and refilled below.
                foreach (var it in items) existentes.Add(it);

                items.Clear();

                // n items produce n−1 separators, with none after the last item. For example, 3
                // buttons become button, separator, button, separator, button. Existing separators
                // count as items, so a second call turns those 5 entries into 9.
                for (int i = 0; i < existentes.Count; i++)
                {
                    items.Add(existentes[i]);
                    if (i < existentes.Count - 1)
                    {
                        var sep = Activator.CreateInstance(separatorType);
                        if (sepStyleEnum != null && sepStyleEnum.IsEnum)
                        {
                            try
                            {
                                // Parsed once per separator; if parsing fails, the separator is
                                // still added with its default style.
                                var spacer = Enum.Parse(sepStyleEnum, "Spacer", true);
                                _SetPropSeguro(sep, "SeparatorStyle", spacer);
                            }
                            catch { }
                        }
                        _SetPropSeguro(sep, "IsSeparator", true);
                        _SetPropSeguro(sep, "MinWidth", larguraPx);
                        _SetPropSeguro(sep, "Width", larguraPx);
                        items.Add(sep);
                    }
                }
            }
            catch { }
        }

        /// <summary>Esconde texto no botão (mostra só ícone)</summary>
        public static void OcultarTextoBotao(string commandId)
        {
            try
            {
                var btn = _AcharBotao(commandId);
                if (btn == null) return;
                // Only ShowText is changed; the image settings are left as they are.
                _SetPropSeguro(btn, "ShowText", false);
            }
            catch { }
        }

        /// <summary>
        /// Mostra texto no botão (restaura padrão do Revit).
        /// Força ShowText=true + ShowImage=true.
        /// </summary>
        public static void MostrarTextoBotao(string commandId)
        {
            try
            {
                var btn = _AcharBotao(commandId);
                if (btn == null) return;

                // Reset agressivo: força tudo para padrão Revit com texto
                _SetPropSeguro(btn, "ShowText", true);
                _SetPropSeguro(btn, "ShowImage", true);
                _SetPropSeguro(btn, "IsTextVisible", true);
                _SetPropSeguro(btn, "IsLargeIcon", false);
                // NaN replaces the fixed MinWidth and Width that IconeGrande or FixarLargura may
                // have set.
                _SetPropSeguro(btn, "MinWidth", double.NaN);
                _SetPropSeguro(btn, "Width", double.NaN);

                // Size default (Standard)
                _SetEnumProp(btn, "Size", "Autodesk.Windows.RibbonItemSize", "Standard");
                // Orientation horizontal
                _SetEnumProp(btn, "Orientation", "System.Windows.Controls.Orientation", "Horizontal");
            }
            catch { }
        }

        /// <summary>
        /// Mostra texto em TODOS os botões listados pelo commandId.
        /// Use quando o painel inteiro deve mostrar texto.
        /// </summary>
        public static void MostrarTextoEm(params string[] commandIds)
        {
            // A null array returns at once. Each id is handled on its own, so an id that is not
            // found does not stop the others.
            if (commandIds == null) return;
            foreach (var cid in commandIds)
            {
                try { MostrarTextoBotao(cid); }
                catch { }
            }
        }

        /// <summary>
        /// Mostra texto nos botões internos (segundo nível) de um painel,
        /// forçando Standard+texto.
        /// </summary>
        public static void MostrarTextoPainelTodo(string tabName, string panelTitle)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;
                var source = _GetPropSeguro(panel, "Source");
                if (source == null) return;

                // Desliga slide-out e limpa ResizeStyle do painel
                _SetPropSeguro(source, "IsSlideOutPanelVisible", false);
                _SetPropSeguro(source, "ResizeStyle", null);

                var items = _GetPropSeguro(source, "Items") as IEnumerable;
                if (items == null) return;
                foreach (var it in items)
                {
                    // Only second-level items are changed, that is, the Items of each top-level
                    // entry. Top-level entries without their own Items collection, such as single
                    // buttons, are left untouched.
                    var innerItems = _GetPropSeguro(it, "Items") as IEnumerable;
                    if (innerItems != null)
                    {
                        foreach (var inner in innerItems)
                        {
                            try
                            {
                                _SetPropSeguro(inner, "ShowText", true);
                                _SetPropSeguro(inner, "ShowImage", true);
                                _SetPropSeguro(inner, "IsTextVisible", true);
                                _SetPropSeguro(inner, "IsLargeIcon", false);
                                _SetPropSeguro(inner, "MinWidth", double.NaN);
                                _SetPropSeguro(inner, "Width", double.NaN);
                                // The try wraps each inner item, so one item that throws does not
                                // stop the rest.
                                _SetEnumProp(inner, "Size", "Autodesk.Windows.RibbonItemSize", "Standard");
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>Trava painel — não pode ser arrastado.</summary>
        public static void ImpedirDrag(string tabName, string panelTitle)
        {
            try
            {
                object panel = _AcharPainel(tabName, panelTitle);
                if (panel == null) return;

                // Props diretas no Panel
                _SetPropSeguro(panel, "IsDraggable", false);
                _SetPropSeguro(panel, "CanDrag", false);
                _SetPropSeguro(panel, "AllowDrag", false);
                _SetPropSeguro(panel, "CanFloat", false);
                _SetPropSeguro(panel, "CanCollapse", false);
                _SetPropSeguro(panel, "IsEnabled", true);  // garante que ainda responde a clique
                _SetPropSeguro(panel, "IsLocked", true);
                _SetPropSeguro(panel, "Floating", false);

                // Props no Source (PanelSource)
                var source = _GetPropSeguro(panel, "Source");
                if (source != null)
                {
                    // The Source object gets its own set of lock properties, kept separate from
                    // the panel's own.
                    _SetPropSeguro(source, "IsDraggable", false);
                    _SetPropSeguro(source, "CanDrag", false);
                    _SetPropSeguro(source, "AllowDrag", false);
                    _SetPropSeguro(source, "IsLocked", true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-aplica a ordem dos painéis a cada Idling (throttle 100ms).
        /// </summary>
        public static void TravarOrdemPaineis(UIControlledApplication app, string tabName, params string[] ordemDesejada)
        {
            _tabTravada = tabName;
            _ordemTravada = new List<string>(ordemDesejada);
            // Applies the order once right away if the ribbon exists, then keeps re-applying it
            // through _OnIdling.
            _ReordenarSeNecessario();

            // Each call subscribes _OnIdling again. Since the handler reads the shared static
            // fields, every subscription applies the most recent tab and order.
            app.Idling += _OnIdling;
        }

        private static void _OnIdling(object sender, IdlingEventArgs e)
        {
            // Uses the wall clock, so an Idling 50 ms after the last check is skipped and one 120
            // ms after runs the check.
            if ((DateTime.Now - _ultimoCheckOrdem).TotalMilliseconds < 100) return;
            _ultimoCheckOrdem = DateTime.Now;
            try
            {
                // Exceptions here are swallowed so a ribbon in an unexpected state does not break
                // the Idling event.
                _ReordenarSeNecessario();
            }
            catch { }
        }

        private static void _ReordenarSeNecessario()
        {
            // Nothing to do until TravarOrdemPaineis has set both fields.
            if (_ordemTravada == null || _tabTravada == null) return;

            var tab = _AcharTab(_tabTravada);
            if (tab == null) return;

            var panelsObj = _GetPropSeguro(tab, "Panels");
            var panelsEnum = panelsObj as IEnumerable;
            if (panelsEnum == null) return;

            // Materialized into a list so that IndexOf below works on a fixed snapshot taken
            // before any removal.
            var todos = panelsEnum.Cast<object>().ToList();

            // Achar painéis na ordem desejada que EXISTEM
            var paineisParaOrdenar = new List<object>();
            // Names with no matching panel are skipped. For each name, the first panel whose
            // Source Title, AutomationName or Name matches it, ignoring case, is taken.
            foreach (var nome in _ordemTravada)
            {
                var p = todos.FirstOrDefault(panel =>
                {
                    var src = _GetPropSeguro(panel, "Source");
                    if (src == null) return false;
                    var title = _GetPropSeguro(src, "Title") as string;
                    var auto  = _GetPropSeguro(src, "AutomationName") as string;
                    var name  = _GetPropSeguro(src, "Name") as string;
                    return string.Equals(title, nome, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(auto, nome, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, nome, StringComparison.OrdinalIgnoreCase);
                });
                if (p != null) paineisParaOrdenar.Add(p);
            }

            // No listed panel exists on the tab yet, so there is nothing to order; later Idling
            // checks try again.
            if (paineisParaOrdenar.Count == 0) return;

            // FAST PATH: se já estão em ordem, NÃO mexe (não causa flicker)
            var indices = paineisParaOrdenar.Select(p => todos.IndexOf(p)).ToList();
            bool emOrdem = true;
            for (int i = 1; i < indices.Count; i++)
            {
                if (indices[i] < indices[i - 1]) { emOrdem = false; break; }
            }
            if (emOrdem) return;

            // Reorder real: remove + add (1x por mudança)
            var runtimeType = panelsObj.GetType();
            var removeMethod = runtimeType.GetMethod("Remove",
                BindingFlags.Public | BindingFlags.Instance);
            var addMethod = runtimeType.GetMethod("Add",
                BindingFlags.Public | BindingFlags.Instance);

            if (removeMethod == null || addMethod == null) return;

            // All found panels are removed first and then added back in the desired order, so they
            // end up after any unlisted panels. For example, with [A, X, B] and order [B, A], the
            // indices are [2, 0], which is out of order. Removing both leaves [X], and adding
            // gives [X, B, A]. The next check sees indices [1, 2] and stops.
            foreach (var p in paineisParaOrdenar)
            {
                try { removeMethod.Invoke(panelsObj, new[] { p }); } catch { }
            }
            foreach (var p in paineisParaOrdenar)
            {
                try { addMethod.Invoke(panelsObj, new[] { p }); } catch { }
            }
        }

        // ========================================================================
        // HELPERS DE REFLECTION
        // ========================================================================

        private static object _ObterRibbon()
        {
            try
            {
                // The ComponentManager type is found by name among the loaded assemblies rather
                // than referenced directly.
                var t = _GetTypeAdWindows("Autodesk.Windows.ComponentManager");
                if (t == null) return null;
                var prop = t.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static);
                // Reads the public static Ribbon property. A null here is what makes the Idling
                // schedulers wait and the finders return null.
                return prop?.GetValue(null);
            }
            catch { return null; }
        }

        private static object _AcharTab(string tabName)
        {
            try
            {
                var ribbon = _ObterRibbon();
                if (ribbon == null) return null;
                var tabsObj = _GetPropSeguro(ribbon, "Tabs") as IEnumerable;
                if (tabsObj == null) return null;
                foreach (var tab in tabsObj)
                {
                    // Tab titles are compared ignoring case, and the first match is returned.
                    if (string.Equals(_GetPropSeguro(tab, "Title") as string, tabName, StringComparison.OrdinalIgnoreCase))
                        return tab;
                }
            }
            catch { }
            return null;
        }

        private static object _AcharPainel(string tabName, string panelTitle)
        {
            try
            {
                var tab = _AcharTab(tabName);
                if (tab == null) return null;
                var panelsObj = _GetPropSeguro(tab, "Panels") as IEnumerable;
                if (panelsObj == null) return null;
                // Panels without a Source are skipped. The first panel whose Source Title,
                // AutomationName or Name equals panelTitle, ignoring case, is returned.
                foreach (var panel in panelsObj)
                {
                    var source = _GetPropSeguro(panel, "Source");
                    if (source != null)
                    {
                        var title = _GetPropSeguro(source, "Title") as string;
                        var auto  = _GetPropSeguro(source, "AutomationName") as string;
                        var name  = _GetPropSeguro(source, "Name") as string;
                        if (string.Equals(title, panelTitle, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(auto, panelTitle, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(name, panelTitle, StringComparison.OrdinalIgnoreCase))
                        {
                            return panel;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static object _AcharBotao(string commandId)
        {
            try
            {
                var ribbon = _ObterRibbon();
                if (ribbon == null) return null;
                var tabsObj = _GetPropSeguro(ribbon, "Tabs") as IEnumerable;
                if (tabsObj == null) return null;
                // Searches every tab and panel in ribbon order and returns the first item with a
                // matching Id anywhere in the ribbon.
                foreach (var tab in tabsObj)
                {
                    var panelsObj = _GetPropSeguro(tab, "Panels") as IEnumerable;
                    if (panelsObj == null) continue;
                    foreach (var panel in panelsObj)
                    {
                        var source = _GetPropSeguro(panel, "Source");
                        if (source == null) continue;
                        var itemsObj = _GetPropSeguro(source, "Items") as IEnumerable;
                        if (itemsObj == null) continue;
                        var achado = _ProcurarRecursivo(itemsObj, commandId);
                        if (achado != null) return achado;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Depth first: each item's Id is compared before descending into its own Items, with no
        /// depth limit, and the first match found is returned.
        /// </summary>
        private static object _ProcurarRecursivo(IEnumerable items, string commandId)
        {
            foreach (var it in items)
            {
                if (string.Equals(_GetPropSeguro(it, "Id") as string, commandId, StringComparison.OrdinalIgnoreCase))
                    return it;
                var inner = _GetPropSeguro(it, "Items") as IEnumerable;
                if (inner != null)
                {
                    var achado = _ProcurarRecursivo(inner, commandId);
                    if (achado != null) return achado;
                }
            }
            return null;
        }

        private static Type _GetTypeAdWindows(string fullName)
        {
            // Every loaded assembly is tried; an assembly that throws during lookup is skipped
            // rather than ending the search.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            // If no loaded assembly defines the type, this falls back to resolving it by the
            // partial assembly name AdWindows.
            try { return Type.GetType(fullName + ", AdWindows", false); }
            catch { return null; }
        }

        /// <summary>
        /// Only public instance properties are read. Null is returned both for a missing property
        /// and for a property whose value is null, so callers cannot tell the two apart.
        /// </summary>
        private static object _GetPropSeguro(object obj, string prop)
        {
            try
            {
                if (obj == null) return null;
                var pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
                if (pi == null) return null;
                return pi.GetValue(obj);
            }
            catch { return null; }
        }

        private static void _SetPropSeguro(object obj, string prop, object valor)
        {
            try
            {
                if (obj == null) return;
                var pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
                // Missing or read-only properties are skipped. A value of the wrong type makes
                // SetValue throw, and the catch turns that into a silent no-op.
                if (pi != null && pi.CanWrite) pi.SetValue(obj, valor);
            }
            catch { }
        }

        private static void _SetEnumProp(object obj, string prop, string enumTypeFullName, string enumValue)
        {
            try
            {
                var t = _GetTypeAdWindows(enumTypeFullName);
                if (t == null || !t.IsEnum) return;
                // Parsing ignores case. An unknown value name throws, the catch swallows it, and
                // the property is left unchanged.
                var ev = Enum.Parse(t, enumValue, true);
                _SetPropSeguro(obj, prop, ev);
            }
            catch { }
        }
    }
}
