// Stand-in do RevitAPI: a aplicação Revit (versão).
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2026";
    }

    public class Application : ControlledApplication
    {
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
    }
}
