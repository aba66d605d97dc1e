// Stand-in do RevitAPI (Autodesk.Revit.Exceptions.OperationCanceledException): o usuário cancelou (ex. Esc ao selecionar).
namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : System.Exception
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string mensagem) : base(mensagem) { }
    }
}
