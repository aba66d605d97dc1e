// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewPlan): planta.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ViewPlan(Document document) : base(document) { }

        /// <summary>Planta nova no nível dado (escala 1:100, como o Revit); nível inexistente é recusado.</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (!(document.GetElement(levelId) is Level nivel)) throw new System.ArgumentException("Nível inválido.", nameof(levelId));
            var planta = document.Adicionar(new ViewPlan(document) { Name = nivel.Name, ViewType = ViewType.FloorPlan, GenLevel = nivel, LevelId = levelId, Scale = 100 });
            planta.ChangeTypeId(viewFamilyTypeId);
            return planta;
        }
    }
}
