// Stand-in do RevitAPI (Autodesk.Revit.DB.FamilyInstance): instância de família e suas subcomponentes.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { }
        /// <summary>O tipo da instância (o FamilySymbol do seu GetTypeId); pôr outro troca o tipo.</summary>
        public FamilySymbol Symbol { get => Document?.GetElement(GetTypeId()) as FamilySymbol; set => ChangeTypeId(value?.Id ?? ElementId.InvalidElementId); }
        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();

        private MEPModel _mepModel;
        public MEPModel MEPModel => _mepModel ??= new MEPModel(this);
    }
}
