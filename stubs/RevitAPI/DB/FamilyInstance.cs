// Stand-in do RevitAPI: FamilyInstance, instância de família (tipo = FamilySymbol, conectores no MEPModel).
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { MEPModel = new MEPModel(this); }
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
        public MEPModel MEPModel { get; }
    }
}
