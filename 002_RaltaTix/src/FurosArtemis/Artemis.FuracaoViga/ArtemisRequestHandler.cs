/*
 * Runs the delegate assigned to ActionToExecute when Revit raises the external event; an unset
 * delegate does nothing, and any exception is shown in an error dialog instead of propagating.
 */
using Autodesk.Revit.UI;
using System;

namespace FuracaoPlugin
{
    public class ArtemisRequestHandler : IExternalEventHandler
    {
        public Action<UIApplication> ActionToExecute { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                ActionToExecute?.Invoke(app);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ArtemisX - Erro", ex.Message);
            }
        }

        public string GetName() => "ArtemisX Event Handler";
    }
}
