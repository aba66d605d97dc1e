// Stand-in do RevitAPI: Family, a família de um FamilySymbol.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public Family(Document document) : base(document) { }
    }
}
