// Stand-in do RevitAPIUI: quem trata um ExternalEvent (roda no contexto da API do Revit).
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
