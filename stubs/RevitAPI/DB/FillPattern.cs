// Stand-in do RevitAPI (Autodesk.Revit.DB.FillPattern): definição de um padrão de preenchimento.
namespace Autodesk.Revit.DB
{
    public class FillPattern
    {
        public bool IsSolidFill { get; set; }
    }
}
