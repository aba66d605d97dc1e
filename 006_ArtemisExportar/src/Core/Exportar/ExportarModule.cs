/*
 * Adds the export commands to a ribbon panel named "Exportar" on the given tab, reusing that panel
 * if the tab already has one. Each button loads its command class by full type name from the
 * assembly that holds this class. Each ribbon item that is created is passed to AcessoManager with
 * a string key. One large button comes first, then three smaller buttons stacked in a single
 * column.
 */
using System.Windows.Media;
using Artemis.Acesso;
using Autodesk.Revit.UI;

namespace Artemis.Exportar
{
    public class ExportarModule
    {
        /// <summary>
        /// The img callback gets isDark and an icon resource name, and its result is used directly
        /// as the button image.
        /// </summary>
        public void RegistrarRibbon(
            UIControlledApplication app,
            string tab,
            string dll,
            bool isDark,
            System.Func<bool, string, ImageSource> img)
        {
            var panel = _GetOrCreate(app, tab, "Exportar");
            // Every button's command comes from this assembly's file path, so the command classes
            // named below must live in this same DLL.
            var asmPath = typeof(ExportarModule).Assembly.Location;

            // The label ends with a line break and a space, which gives the large button a
            // two-line caption.
            var btnPranchas = new PushButtonData("cmdExportarPranchas", "Pranchas\n ", asmPath, "ExportarPranchas.Exportar")
            {
                ToolTip = "Exporte as pranchas do projeto (PDF / DWG)!",
                Image = img(isDark, "PranchasIcon16"),
                LargeImage = img(isDark, "PranchasIcon32")
            };
            AcessoManager.Registrar(panel.AddItem(btnPranchas), "botao_pranchas");

            // Hub de Lista de Materiais (Excel/PDF, Completa e Por Pavimento).
            var btnListaMateriais = new PushButtonData("cmdMaterialListHub", "Lista Materiais", asmPath, "ListaMateriaisHub.ListaMateriaisHubCommand")
            {
                ToolTip = "Hub de Lista de Materiais: Excel/PDF, Completa ou por Pavimento.",
                Image = img(isDark, "ListaMateriaisIcon16")
            };

            var btnIfcColorido = new PushButtonData("cmdExportarIFCColorido", "IFC Colorido", asmPath, "ExportarIFCColorido.Exportar")
            {
                ToolTip = "Exporte o IFC Colorizado do Projeto!",
                Image = img(isDark, "IFCColoridoIcon16")
            };

            var btnSketchfab = new PushButtonData("cmdExportarSketchfab", "Sketchfab", asmPath, "ExportarSketchfab.Exportar")
            {
                ToolTip = "Exporte um arquivo mais leve para abrir no Sketchfab!",
                Image = img(isDark, "SketchfabIcon16")
            };

            // The returned items are in the same order as the arguments, so the indices 0 to 2
            // below depend on that order.
            var stackedButtons = panel.AddStackedItems(btnListaMateriais, btnIfcColorido, btnSketchfab);
            AcessoManager.Registrar(stackedButtons[0], "botao_materiais");
            AcessoManager.Registrar(stackedButtons[1], "botao_ifc_colorido");
            AcessoManager.Registrar(stackedButtons[2], "sketchfab");
        }

        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            // The name must match exactly; the first match is returned, and a new panel is created
            // only when none matches.
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
