// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewSection): corte (e elevação); o recorte é a caixa dada,
// com a sua transformação (BasisX à direita, BasisY para cima, BasisZ para quem olha: a vista olha para -BasisZ).
namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        public ViewSection(Document document) : base(document) { }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            // Every section gets the same name here, while Revit numbers them.
            var corte = document.Adicionar(new ViewSection(document) { Name = "Corte", ViewType = ViewType.Section, CropBox = sectionBox, CropBoxActive = true, Scale = 100,
                RightDirection = sectionBox.Transform.BasisX, UpDirection = sectionBox.Transform.BasisY });
            corte.ChangeTypeId(viewFamilyTypeId);
            return corte;
        }
    }
}
