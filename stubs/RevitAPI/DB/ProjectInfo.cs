// Stand-in do RevitAPI: ProjectInfo, as informações do projeto (doc.ProjectInformation).
namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document) { }
    }
}
