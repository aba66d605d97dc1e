// Stand-in do RevitAPI: opções de Application.OpenDocumentFile.
namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
    }
}
