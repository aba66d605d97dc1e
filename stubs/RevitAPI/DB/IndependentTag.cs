// Stand-in do RevitAPI (Autodesk.Revit.DB.IndependentTag): etiqueta numa vista; Create a põe no documento.
namespace Autodesk.Revit.DB
{
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public class IndependentTag : Element
    {
        private readonly System.Collections.Generic.List<ElementId> _etiquetados = new System.Collections.Generic.List<ElementId>();

        public IndependentTag(Document document) : base(document) { }

        public static IndependentTag Create(Document doc, ElementId vistaId, Reference referencia, bool comChamada,
            TagMode modo, TagOrientation orientacao, XYZ ponto)
        {
            var tag = doc.Adicionar(new IndependentTag(doc) { OwnerViewId = vistaId, Location = new LocationPoint(ponto) });
            tag._etiquetados.Add(referencia.ElementId);
            return tag;
        }

        public System.Collections.Generic.ICollection<ElementId> GetTaggedLocalElementIds() => new System.Collections.Generic.List<ElementId>(_etiquetados);
    }
}
