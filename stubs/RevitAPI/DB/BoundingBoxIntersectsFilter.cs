// Stand-in do RevitAPI (Autodesk.Revit.DB.BoundingBoxIntersectsFilter): passa os elementos cuja caixa
// (feita dos pontos da Location e dos conectores; sem núcleo geométrico) toca a Outline.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Tests only Location points and connector origins, not the element's real bounding box as
    /// Revit does, so an element with none of these never passes.
    /// </summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        public override bool PassesFilter(Element e)
        {
            var pts = new List<XYZ>();
            if (e.Location is LocationPoint lp) pts.Add(lp.Point);
            if (e.Location is LocationCurve lc) { pts.Add(lc.Curve.GetEndPoint(0)); pts.Add(lc.Curve.GetEndPoint(1)); }
            var cm = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (cm != null) pts.AddRange(cm.Connectors.Cast<Connector>().Select(c => c.Origin));
            if (pts.Count == 0) return false;
            return pts.Min(p => p.X) <= _outline.MaximumPoint.X && pts.Max(p => p.X) >= _outline.MinimumPoint.X
                && pts.Min(p => p.Y) <= _outline.MaximumPoint.Y && pts.Max(p => p.Y) >= _outline.MinimumPoint.Y
                && pts.Min(p => p.Z) <= _outline.MaximumPoint.Z && pts.Max(p => p.Z) >= _outline.MinimumPoint.Z;
        }
    }
}
