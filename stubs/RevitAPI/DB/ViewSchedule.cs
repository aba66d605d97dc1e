// Stand-in do RevitAPI: tabelas (ViewSchedule) e a sua definição.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ViewSchedule(Document document) : base(document) { ViewType = ViewType.Schedule; }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
    }

    public class ScheduleDefinition
    {
        public bool IsMaterialTakeoff { get; set; }
    }
}
