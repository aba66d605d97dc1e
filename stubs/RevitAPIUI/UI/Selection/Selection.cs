// Stand-in do RevitAPIUI (Autodesk.Revit.UI.Selection.Selection): a seleção do documento.
// Não há tela aqui: a seleção interativa não pega nada.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> ids) { _ids = new List<ElementId>(ids); }
        public IList<Reference> PickObjects(ObjectType tipo, ISelectionFilter filtro, string instrucao) => new List<Reference>();

        /// <summary>Sem clique aqui: responde como o Revit quando o usuário cancela.</summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("Seleção cancelada: " + statusPrompt);
        /// <summary>Sem tela para desenhar a caixa: é como o usuário apertar Esc.</summary>
        public PickedBox PickBox(PickBoxStyle estilo, string instrucao) => throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }
}
