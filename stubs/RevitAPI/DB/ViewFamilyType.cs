// Stand-in do RevitAPI: tipo de família de vista (diz de que família de vistas é: 3D, planta, ...).
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document) : base(document) { }
        public ViewFamily ViewFamily { get; set; }
    }
}
