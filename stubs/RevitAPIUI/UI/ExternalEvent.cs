// Stand-in do RevitAPIUI: evento externo. Raise roda o handler na hora, com a UIApplication em uso.
namespace Autodesk.Revit.UI
{
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public void Raise() => _handler.Execute(UIApplication.Atual);
    }
}
