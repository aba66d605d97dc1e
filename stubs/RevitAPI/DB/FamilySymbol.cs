// Stand-in do RevitAPI: FamilySymbol, tipo de família (precisa estar ativo para ser inserido).
namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document) : base(document) { }
        public Family Family { get; set; }
        public bool IsActive { get; set; }
        public void Activate() { IsActive = true; }
    }
}
