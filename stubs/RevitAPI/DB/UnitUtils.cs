// Stand-in do RevitAPI: unidades. Unidade interna de comprimento = pé; conversão real para as unidades pedidas.
namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters");
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double valor, ForgeTypeId unidade) =>
            unidade == UnitTypeId.Millimeters ? valor * 304.8 : valor;
        public static double ConvertToInternalUnits(double valor, ForgeTypeId unidade) =>
            unidade == UnitTypeId.Millimeters ? valor / 304.8 : unidade == UnitTypeId.Meters ? valor / 0.3048 : valor;
    }
}
