// Stand-in do RevitAPI (Autodesk.Revit.DB.FamilyParameter): parâmetro de um documento de família.
namespace Autodesk.Revit.DB
{
    public class FamilyParameter
    {
        public Definition Definition { get; set; }
        public System.Guid GUID { get; set; }
        public bool IsShared { get; set; }
        public StorageType StorageType { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
