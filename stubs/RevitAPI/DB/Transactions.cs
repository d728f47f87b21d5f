// Stand-in for the host's API (Autodesk Revit 2025): transactions over the in-memory document.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
        Pending,
        Error,
        Proceed,
    }

    /// <summary>
    /// Changes to a document happen only while one is started; RollBack puts every element back as
    /// Start found it.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private List<(Element element, Element state)> snapshot;
        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();

        public Transaction(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        internal string Name { get; }

        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (document.OpenChange != null)
                throw new InvalidOperationException("Another transaction or edit scope is already open.");
            snapshot = document.TakeSnapshot();
            document.OpenChange = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            var result = failureHandlingOptions.Process(document);
            document.OpenChange = null;
            if (result == FailureProcessingResult.ProceedWithRollBack)
            {
                document.RestoreSnapshot(snapshot);
                return Status = TransactionStatus.RolledBack;
            }
            return Status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            document.RestoreSnapshot(snapshot);
            document.OpenChange = null;
            return Status = TransactionStatus.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) { failureHandlingOptions = options; }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>
    /// Groups transactions: Assimilate keeps their changes as one, RollBack undoes them all.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private List<(Element element, Element state)> snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "") { }

        public TransactionGroup(Document document, string name) { this.document = document; }

        public TransactionStatus Start()
        {
            snapshot = document.TakeSnapshot();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => status = TransactionStatus.Committed;

        public TransactionStatus RollBack()
        {
            document.RestoreSnapshot(snapshot);
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
