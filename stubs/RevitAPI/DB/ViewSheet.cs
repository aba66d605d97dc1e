// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewSheet): uma prancha, com número e o aviso de marcador de posição.
// Create põe a prancha no documento com o número seguinte e, se há carimbo, uma instância dele
// (categoria OST_TitleBlocks) pertencente à prancha.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        public ViewSheet(Document document) : base(document) { }
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            int n = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).GetElementCount() + 1;
            var folha = document.Adicionar(new ViewSheet(document) { SheetNumber = "A" + (100 + n), Name = "Sem Nome", ViewType = ViewType.DrawingSheet });
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                var tipo = document.GetElement(titleBlockTypeId);
                var carimbo = document.Adicionar(new Element(document) { Category = tipo?.Category, OwnerViewId = folha.Id, Name = tipo?.Name ?? "" });
                carimbo.ChangeTypeId(titleBlockTypeId);
            }
            return folha;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elementos.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
    }
}
