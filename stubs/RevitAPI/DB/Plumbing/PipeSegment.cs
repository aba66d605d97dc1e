// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.PipeSegment): segmento de tubo; Create o põe no documento.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeSegment : Segment
    {
        public PipeSegment(Document document) : base(document) { }

        public static PipeSegment Create(Document document, ElementId materialId, ElementId scheduleId, ICollection<MEPSize> sizeSet) =>
            document.Adicionar(new PipeSegment(document) { MaterialId = materialId, ScheduleTypeId = scheduleId, _diametros = new List<MEPSize>(sizeSet) });
    }
}
