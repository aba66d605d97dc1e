/*
 * Holds process-wide static state: a Revit UIApplication, a boolean flag and an optional postable
 * command.
 */
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.Shared
{
    public static class SketchfabSession
    {
        public static UIApplication UiApp;
        public static bool AbrirGerenciadorMateriais;
        /// <summary>
        /// Null means no command is set.
        /// </summary>
        public static PostableCommand? AbrirComandoAposClose;

    }
}
