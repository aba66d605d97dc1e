// Stand-in do RevitAPI: Family e FamilySymbol. Uma família guarda os ids dos seus símbolos (tipos);
// o nome do tipo fica no parâmetro SYMBOL_NAME_PARAM, como as páginas de tags o leem.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal readonly List<ElementId> _simbolos = new List<ElementId>();
        public Family(Document document) : base(document) { }
        public ISet<ElementId> GetFamilySymbolIds() => new SortedSet<ElementId>(_simbolos);
        public bool IsEditable { get; set; } = true;

        /// <summary>Põe um tipo na família (é assim que o modelo de teste monta famílias com tipos).</summary>
        public FamilySymbol AdicionarSimbolo(FamilySymbol simbolo)
        {
            Document.Adicionar(simbolo);
            simbolo.Family = this;
            _simbolos.Add(simbolo.Id);
            return simbolo;
        }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document) : base(document) { }
        public Family Family { get; internal set; }
        public bool IsActive { get; set; }
        public void Activate() { IsActive = true; }
    }
}
