// Stand-in do RevitAPI: vista 3D; CreateIsometric põe uma nova vista no Document.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public View3D(Document document) : base(document) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var vista = document.Adicionar(new View3D(document));
            vista.ChangeTypeId(viewFamilyTypeId);
            return vista;
        }
    }
}
