// Stand-in do RevitAPI (Autodesk.Revit.DB.FamilyInstance): instância de família e suas subcomponentes.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { }
        public FamilySymbol Symbol { get; set; }
        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();

        private MEPModel _mepModel;
        public MEPModel MEPModel => _mepModel ??= new MEPModel(this);
    }
}
