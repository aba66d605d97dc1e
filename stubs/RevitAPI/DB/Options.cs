// Stand-in do RevitAPI (Autodesk.Revit.DB.Options): opções de leitura da geometria.
namespace Autodesk.Revit.DB
{
    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }
}
