// Stand-in do RevitAPI (Autodesk.Revit.DB.ElementTransformUtils): mover elementos pela sua posição.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translacao) { doc.GetElement(id)?.Location?.Move(translacao); }

        /// <summary>Cópia entre documentos: cada elemento vira uma cópia no destino, com id novo.</summary>
        public static ICollection<ElementId> CopyElements(Document origem, ICollection<ElementId> ids, Document destino,
                                                          Transform transformacao, CopyPasteOptions opcoes)
        {
            var novos = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = origem.GetElement(id);
                if (e != null) novos.Add(destino.Adicionar(e.Clonar()).Id);
            }
            return novos;
        }
    }
}
