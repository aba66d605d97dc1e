// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewPlan): planta.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ViewPlan(Document document) : base(document) { }

        /// <summary>Planta do nível dado (GenLevel), com o nome do nível.</summary>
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
