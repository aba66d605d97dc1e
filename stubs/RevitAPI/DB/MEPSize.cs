// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPSize): um diâmetro de segmento (o projeto só o repassa).
namespace Autodesk.Revit.DB
{
    public class MEPSize
    {
    }
}
