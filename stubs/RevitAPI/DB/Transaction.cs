// Stand-in do RevitAPI: transações que só guardam seu estado (não há desfazer).
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        public Transaction(Document document) { }
        public Transaction(Document document, string name) { Name = name; }
        public string Name { get; set; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack; }
    }
}
