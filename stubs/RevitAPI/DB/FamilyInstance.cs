// Stand-in do RevitAPI (Autodesk.Revit.DB.FamilyInstance): instância de família (conexão, aparelho, ...).
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { MEPModel = new MEPModel(this); }
        public MEPModel MEPModel { get; }
    }
}
