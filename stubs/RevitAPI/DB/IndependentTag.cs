// Stand-in do RevitAPI (Autodesk.Revit.DB.IndependentTag): etiqueta numa vista; Create a põe no documento.
namespace Autodesk.Revit.DB
{
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public class IndependentTag : Element
    {
        public IndependentTag(Document document) : base(document) { }

        public static IndependentTag Create(Document doc, ElementId vistaId, Reference referencia, bool comChamada,
            TagMode modo, TagOrientation orientacao, XYZ ponto)
        {
            return doc.Adicionar(new IndependentTag(doc) { OwnerViewId = vistaId });
        }
    }
}
