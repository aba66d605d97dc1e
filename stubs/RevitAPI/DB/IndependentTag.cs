// Stand-in do RevitAPI: IndependentTag, etiqueta de vista que aponta os elementos etiquetados.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        private readonly List<ElementId> _etiquetados = new List<ElementId>();

        public IndependentTag(Document document) : base(document) { }

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
                                            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = document.Adicionar(new IndependentTag(document));
            tag.OwnerViewId = ownerDBViewId;
            tag.Location = new LocationPoint(pnt);
            tag._etiquetados.Add(referenceToTag.ElementId);
            return tag;
        }

        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId>(_etiquetados);
    }
}
