/*
 * Revit command entry point for hole creation. It stops unless AcessoManager.EhPlanoDev passes,
 * then shows the MainWindowFR dialog modally. When that dialog reports Executar, it opens the
 * modeless FuracaoWindow parented to Revit's main window, but a still-visible audit window held in
 * the static field is brought forward instead.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace FuracaoPlugin
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Furos : IExternalCommand
    {
        /// <summary>
        /// Static so it outlives a single command run; Execute only reads it.
        /// </summary>
        public static AuditoriaWindow _auditoriaWindow = null;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("RaltaTix")
                {
                    TitleAutoPrefix = false,
                    MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin-vendor.example"
                }.Show();
                // Cancelled is returned before any window is built or the document is touched.
                return Result.Cancelled;
            }

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            Artemis.FrontEnd.FurosFE.MainWindowFR ventana = new Artemis.FrontEnd.FurosFE.MainWindowFR(doc, uidoc);
            ventana.ShowDialog();

            // Closing the first dialog without confirming ends the command as succeeded, not
            // cancelled.
            if (!ventana.Executar)
                return Result.Succeeded;

            try
            {
                if (_auditoriaWindow != null && _auditoriaWindow.IsVisible)
                {
                    _auditoriaWindow.Activate();
                    return Result.Succeeded;
                }

                FuracaoWindow wpfWindow = new FuracaoWindow(doc, uidoc);
                var hwnd = new System.Windows.Interop.WindowInteropHelper(wpfWindow);
                // Owning the modeless window by Revit's main window handle keeps it in front of
                // Revit and minimised with it.
                hwnd.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                wpfWindow.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure while opening the windows is reported to the user and turned into
                // Result.Failed instead of propagating to Revit.
                TaskDialog.Show("RaltaTix - Furos", "Erro ao abrir: " + ex.Message);
                return Result.Failed;
            }
        }
    }
}
