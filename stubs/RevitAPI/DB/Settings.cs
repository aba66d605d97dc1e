// Stand-in do RevitAPI (Autodesk.Revit.DB.Settings): configurações do documento; aqui só as categorias.
namespace Autodesk.Revit.DB
{
    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }
}
