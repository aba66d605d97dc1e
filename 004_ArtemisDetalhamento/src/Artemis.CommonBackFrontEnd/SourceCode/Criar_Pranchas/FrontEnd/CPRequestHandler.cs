/*
 * Runs whatever action is assigned before the external event is raised, passing it the Revit
 * application, and shows any exception's message in a dialog.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public class CPRequestHandler : IExternalEventHandler
    {
        public Action<UIApplication> ActionToExecute { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                // Does nothing when no action is assigned.
                ActionToExecute?.Invoke(app);
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("ArtemisX", ex.Message);
            }
        }

        public string GetName() => "Artemis Criar Pranchas Handler";
    }
}
