// Stand-in do RevitAPIUI: evento externo. Sem Revit não há fila: Raise executa o tratador na hora.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(new UIApplication(new Application()));
            return ExternalEventRequest.Accepted;
        }
    }
}
