// Stand-in do RevitAPI (Autodesk.Revit.DB.GroupTypeId): grupos de parâmetro (só "Dados").
namespace Autodesk.Revit.DB
{
    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }
}
