// Stand-in do RevitAPI (Autodesk.Revit.DB.Segment): segmento de tubulação (material, classe e diâmetros).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Segment : Element
    {
        internal List<MEPSize> _diametros = new List<MEPSize>();

        public Segment(Document document) : base(document) { }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public ElementId ScheduleTypeId { get; set; } = ElementId.InvalidElementId;
        public ICollection<MEPSize> GetSizes() => new List<MEPSize>(_diametros);
    }
}
