// Stand-in do RevitAPI (Autodesk.Revit.DB.PlanViewRange): faixa de vista de uma planta. Aqui todo
// plano é ilimitado (nenhum nível o corta).
namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

    public class PlanViewRange
    {
        public static readonly ElementId Unlimited = new ElementId(-1L);
        public static readonly ElementId Current = new ElementId(-2L);
        public static readonly ElementId LevelAbove = new ElementId(-3L);
        public static readonly ElementId LevelBelow = new ElementId(-4L);

        public ElementId GetLevelId(PlanViewPlane plano) => Unlimited;
        public double GetOffset(PlanViewPlane plano) => 0.0;
    }
}
