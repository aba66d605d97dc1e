// Stand-in do RevitAPI: transformação (aqui só a identidade que a cópia entre documentos usa).
namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public static Transform Identity => new Transform();
    }
}
