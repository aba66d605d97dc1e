// Stand-in do RevitAPI: Autodesk.Revit.Exceptions.OperationCanceledException (o usuário cancelou a operação).
namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : System.InvalidOperationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
