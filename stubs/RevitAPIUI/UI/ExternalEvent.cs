// Stand-in do RevitAPIUI (Autodesk.Revit.UI.ExternalEvent): Raise roda o handler na hora
// (no Revit ele roda quando o Revit fica livre).
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise() { _handler.Execute(UIApplication.Atual); return ExternalEventRequest.Accepted; }
    }
}
