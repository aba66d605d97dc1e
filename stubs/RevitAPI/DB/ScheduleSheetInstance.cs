// Stand-in do RevitAPI: uma tabela colocada numa prancha; Point é o canto superior esquerdo (pés).
namespace Autodesk.Revit.DB
{
    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance(Document document) : base(document) { }
        public ElementId ScheduleId { get; private set; }
        public XYZ Point { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin) =>
            document.Adicionar(new ScheduleSheetInstance(document) { ScheduleId = scheduleId, OwnerViewId = viewSheetId, Point = origin });
    }
}
