// Stand-in do RevitAPIUI (Autodesk.Revit.UI.IExternalEventHandler): o trabalho que um ExternalEvent roda.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
