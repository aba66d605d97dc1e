/*
 * Adds a "Clashes" panel to a Revit ribbon tab, reusing one that already has that name, and puts
 * three push buttons on it: one full-size button and two stacked ones. Each button names its
 * command class by full type name, either in this assembly or in Artemis.Produtividade.dll. Every
 * ribbon item created is passed to AcessoManager.Registrar with its own key. Icons come from the
 * caller's img delegate, which gets the dark-theme flag and an icon name.
 */
using System;
using System.IO;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace Artemis.Clashes
{
    /// <summary>Registra o painel de Clashes no Ribbon.</summary>
    public class ClashesModule
    {
        public void RegistrarRibbon(UIControlledApplication app, string tab, string dll,
                                     bool isDark, Func<bool, string, ImageSource> img)
        {
            var panel = _GetOrCreate(app, tab, "Clashes");
            string coreDll = typeof(ClashesModule).Assembly.Location;
            // The Produtividade path is built from this assembly's folder, so that DLL must be
            // deployed next to it.
            string prodDll = Path.Combine(Path.GetDirectoryName(coreDll), "Artemis.Produtividade.dll");

            var btnFuro = new PushButtonData("cmdFuro", "Furos\n ",
                coreDll, "FuracaoPlugin.Furos")
            {
                ToolTip      = "Crie furos no projeto!",
                Image        = img(isDark, "FurosIcon16"),
                LargeImage   = img(isDark, "FurosIcon32")
            };
            AcessoManager.Registrar(panel.AddItem(btnFuro), "botao_furos");

            var btnConflitosInternos = new PushButtonData("cmdConflitosInternos", "Conflitos Int.",
                coreDll, "FurosArtemis.ConflitosInternosCommand")
            {
                ToolTip    = "Identifica tubos que passam por DENTRO de outros tubos no projeto.",
                Image      = img(isDark, "ConflitosInternosIcon16")
            };

            var btnDesviarVigas = new PushButtonData("cmdDesviarVigas", "Desviar Vigas",
                prodDll, "ProdutividadeArtemis.DesviarVigasCommand")
            {
                ToolTip  = "Cria desvio em 'S' de 45 graus no tubo selecionado para passar por baixo de uma viga.",
                Image    = img(isDark, "DesviarVigasIcon16")
            };

            // AddStackedItems returns the items in argument order, so index 0 is the
            // internal-conflicts button and index 1 is the beam-detour button.
            var stacked = panel.AddStackedItems(btnConflitosInternos, btnDesviarVigas);
            AcessoManager.Registrar(stacked[0], "botao_conflitos");
            AcessoManager.Registrar(stacked[1], "botao_desviar_vigas");
        }

        /// <summary>
        /// Returns the first panel in the tab whose name matches exactly, and creates a new one
        /// only when none is found.
        /// </summary>
        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
