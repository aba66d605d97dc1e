// Stand-in do RevitAPIUI: a aplicação de interface, comandos externos e diálogos.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _abas = new Dictionary<string, List<RibbonPanel>>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (_abas.ContainsKey(tabName)) throw new ArgumentException("A aba já existe: " + tabName);
            _abas[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_abas.TryGetValue(tabName, out var paineis)) throw new ArgumentException("Aba inexistente: " + tabName);
            // Unlike Revit, which throws when the tab already has a panel with this name, this
            // stub adds a second panel with the same name.
            var p = new RibbonPanel(panelName);
            paineis.Add(p);
            return p;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _abas.TryGetValue(tabName, out var paineis) ? new List<RibbonPanel>(paineis) : new List<RibbonPanel>();

        /// <summary>Dispara o evento Idling uma vez (o que o Revit faz quando fica ocioso).</summary>
        public void DispararIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; Atual = this; }
        /// <summary>A aplicação em uso (a última criada): a que o ExternalEvent passa ao seu handler.</summary>
        internal static UIApplication Atual { get; private set; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Dispara o evento Idling uma vez (o que o Revit faz quando fica ocioso).</summary>
        public void DispararIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        /// <summary>
        /// Empty body here, while Revit zooms the active view to bring the element into sight.
        /// </summary>
        public void ShowElements(ElementId id) { }
        public void ShowElements(Element element) { }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainContent { get; set; }
        public TaskDialogResult Show() => Show(Title, MainContent);

        /// <summary>Sem interface aqui: escreve título e texto no console.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Close;
        }

        /// <summary>
        /// The buttons argument is ignored here, and Close always comes back, whereas Revit shows
        /// those buttons and returns the one the user clicks.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => Show(title, mainInstruction);

    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public enum PostableCommand { Default3DView, Materials }
}
