// Stand-in do RevitAPI (Autodesk.Revit.DB.FailureHandlingOptions): opções de tratamento de falhas de
// uma transação (não há falhas aqui; as opções só ficam guardadas).
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        public bool ForcedModalHandling { get; private set; } = true;
        public bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetForcedModalHandling(bool valor) { ForcedModalHandling = valor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool valor) { ClearAfterRollback = valor; return this; }
    }
}
