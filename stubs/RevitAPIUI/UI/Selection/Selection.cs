// Stand-in do RevitAPIUI: Selection do UIDocument. Sem interface aqui não há clique: PickObject
// responde como o Revit quando o usuário cancela (OperationCanceledException).
namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        public Autodesk.Revit.DB.Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("Seleção cancelada: " + statusPrompt);
        }
    }
}
