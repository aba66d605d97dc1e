// Stand-in do RevitAPI (Autodesk.Revit.DB.ReferenceIntersector). O lançamento de raios é do núcleo
// geométrico, que não é refeito: nenhum raio acerta nada.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }

    public class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filtro, FindReferenceTarget alvo, View3D vista) { }
        public bool FindReferencesInRevitLinks { get; set; }
        public IList<ReferenceWithContext> Find(XYZ origem, XYZ direcao) => new List<ReferenceWithContext>();
    }
}
