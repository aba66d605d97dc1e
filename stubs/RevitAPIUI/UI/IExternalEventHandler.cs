// Stand-in do RevitAPIUI: o tratador que um ExternalEvent executa no contexto da API.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
