// Stand-in do RevitAPI: instância de família (o tipo dela é um FamilySymbol).
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { }
        public FamilySymbol Symbol { get; set; }
    }
}
