// Stand-in do RevitAPI: uma vista colocada numa prancha, com o centro da caixa em coordenadas da folha (pés).
// Uma vista (fora as legendas) só entra numa prancha uma vez.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        private XYZ _centro;

        public Viewport(Document document) : base(document) { }
        public ElementId SheetId { get; private set; }
        public ElementId ViewId { get; private set; }
        public XYZ GetBoxCenter() => _centro;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            var vista = document.GetElement(viewId) as View;
            if (vista == null || vista is ViewSheet || vista is ViewSchedule || !(document.GetElement(viewSheetId) is ViewSheet)) return false;
            var colocadas = document.Elementos.OfType<Viewport>().Where(v => v.ViewId == viewId);
            return vista.ViewType == ViewType.Legend ? !colocadas.Any(v => v.SheetId == viewSheetId) : !colocadas.Any();
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new System.ArgumentException("A vista não pode ser colocada nesta prancha.");
            return document.Adicionar(new Viewport(document)
            {
                SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId, _centro = point,
                Category = new Category(BuiltInCategory.OST_Viewports, "Viewports"),
            });
        }
    }
}
