// Stand-in do RevitAPI (Autodesk.Revit.DB.PlanViewRange): faixa de vista de uma planta. Toda planta
// tem a faixa padrão do modelo métrico, presa ao nível da vista: topo 2300 mm, corte 1200 mm,
// fundo e profundidade 0.
namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

    public class PlanViewRange
    {
        public static readonly ElementId Unlimited = new ElementId(-1L);
        public static readonly ElementId Current = new ElementId(-2L);
        public static readonly ElementId LevelAbove = new ElementId(-3L);
        public static readonly ElementId LevelBelow = new ElementId(-4L);

        public ElementId GetLevelId(PlanViewPlane plano) => Current;
        public double GetOffset(PlanViewPlane plano) =>
            plano == PlanViewPlane.TopClipPlane ? 2300 / 304.8 : plano == PlanViewPlane.CutPlane ? 1200 / 304.8 : 0.0;
    }
}
