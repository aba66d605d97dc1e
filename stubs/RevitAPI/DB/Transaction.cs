// Stand-in do RevitAPI: transações guardam seu estado; RollBack (ou Dispose sem Commit) desfaz
// o que mudou desde Start no Document (elementos acrescentados ou apagados, tipos e parâmetros).
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private Action _desfazer;
        public Transaction(Document document) { _doc = document; }
        public Transaction(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; set; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start() { _desfazer = _doc?.Fotografar(); return _status = TransactionStatus.Started; }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { _desfazer?.Invoke(); return _status = TransactionStatus.RolledBack; }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
