// Stand-in do RevitAPI: opções de Document.SaveAs.
namespace Autodesk.Revit.DB
{
    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; }
        public bool Compact { get; set; }
    }
}
