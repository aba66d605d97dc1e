// Stand-in do RevitAPI: ViewPlan, vista de planta ligada a um nível (GenLevel).
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ViewPlan(Document document) : base(document) { }

        public Level GenLevel { get; set; }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var nivel = document.GetElement(levelId) as Level;
            var v = document.Adicionar(new ViewPlan(document) { GenLevel = nivel, ViewType = ViewType.FloorPlan });
            v.ChangeTypeId(viewFamilyTypeId);
            v.Name = nivel?.Name ?? "";
            return v;
        }
    }
}
