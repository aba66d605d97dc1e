// Stand-in do RevitAPI: a aplicação Revit (versão).
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2026";
    }

    public class Application : ControlledApplication
    {
        /// <summary>Documentos gravados com SaveAs, pelo caminho completo: o que OpenDocumentFile abre.</summary>
        internal static readonly System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.Document> Gravados =
            new System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.Document>(System.StringComparer.OrdinalIgnoreCase);

        public string DefaultProjectTemplate { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>Arquivo de parâmetros compartilhados em uso; OpenSharedParameterFile o lê (null se não existe).</summary>
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() =>
            System.IO.File.Exists(SharedParametersFilename) ? new Autodesk.Revit.DB.DefinitionFile(SharedParametersFilename) : null;
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;

        /// <summary>Dispara o evento DocumentChanged uma vez (o que o Revit faz a cada transação confirmada).</summary>
        public void DispararDocumentChanged() => DocumentChanged?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentChangedEventArgs());

        public Autodesk.Revit.DB.Document OpenDocumentFile(Autodesk.Revit.DB.ModelPath caminho, Autodesk.Revit.DB.OpenOptions opcoes) =>
            Gravados.TryGetValue(System.IO.Path.GetFullPath(caminho.Caminho), out var doc) ? doc : null;

        public Autodesk.Revit.DB.Document NewProjectDocument(string template) =>
            System.IO.File.Exists(template) ? new Autodesk.Revit.DB.Document("Projeto") { Application = this } : null;
    }
}
