// Stand-in for the host's API (Autodesk Revit 2025): transactions over the in-memory document.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has Pending and Error, which this stub leaves out.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
    }

    /// <summary>
    /// Changes to a document happen only while one is started (on its own or inside a started edit
    /// scope); RollBack puts every element back as Start found it. Commit first runs failure
    /// processing on the failures queued on the document.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        private readonly Document document;
        private List<(Element element, Element state)> snapshot;
        private object outerChange;
        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();

        /// <summary>
        /// The name is dropped in this stub, unlike Revit, where it stays as the transaction's
        /// name.
        /// </summary>
        public Transaction(Document document, string name) { this.document = document; }

        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            // This throws System.InvalidOperationException, not the
            // Autodesk.Revit.Exceptions.InvalidOperationException that Revit's Start throws.
            if (Status == TransactionStatus.Started || (document.OpenChange != null && !(document.OpenChange is EditScope)))
                throw new InvalidOperationException("Another transaction is already open.");
            snapshot = document.TakeSnapshot();
            outerChange = document.OpenChange;
            document.OpenChange = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            var result = failureHandlingOptions.Process(document);
            document.OpenChange = outerChange;
            if (result == FailureProcessingResult.ProceedWithRollBack)
            {
                document.RestoreSnapshot(snapshot);
                return Status = TransactionStatus.RolledBack;
            }
            return Status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.RestoreSnapshot(snapshot);
            document.QueuedFailures.Clear();
            document.OpenChange = outerChange;
            return Status = TransactionStatus.RolledBack;
        }

        private void EnsureStarted()
        {
            if (Status != TransactionStatus.Started || document.OpenChange != this)
                throw new InvalidOperationException("The transaction has not been started.");
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) { failureHandlingOptions = options; }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started && document.OpenChange == this) RollBack();
        }
    }

    /// <summary>
    /// Groups transactions: Assimilate keeps their changes as one, RollBack undoes them all.
    /// </summary>
    public partial class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private List<(Element element, Element state)> snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        /// <summary>
        /// As with Transaction, the name is not kept here, though Revit keeps it.
        /// </summary>
        public TransactionGroup(Document document, string name) { this.document = document; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started || document.OpenChange is Transaction)
                throw new InvalidOperationException("A transaction group cannot start while a transaction is open.");
            snapshot = document.TakeSnapshot();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate()
        {
            EnsureStarted();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.RestoreSnapshot(snapshot);
            return status = TransactionStatus.RolledBack;
        }

        private void EnsureStarted()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction group has not been started.");
            if (document.OpenChange is Transaction) throw new InvalidOperationException("A transaction inside the group is still open.");
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started && !(document.OpenChange is Transaction)) RollBack();
        }
    }
}
