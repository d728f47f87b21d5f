// Stand-in for the host's API (Autodesk Revit 2025): sub-transactions inside an open transaction or edit scope.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Starts only while the document is modifiable; RollBack puts every element back as Start
    /// found it, Commit keeps the changes for the enclosing transaction to commit or undo.
    /// </summary>
    public partial class SubTransaction : IDisposable
    {
        private readonly Document document;
        private List<(Element element, Element state)> snapshot;
        private object outerChange;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { this.document = document; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started || document.OpenChange == null)
                throw new InvalidOperationException("A sub-transaction can only start inside an open transaction.");
            snapshot = document.TakeSnapshot();
            outerChange = document.OpenChange;
            document.OpenChange = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            document.OpenChange = outerChange;
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.RestoreSnapshot(snapshot);
            document.OpenChange = outerChange;
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;

        private void EnsureStarted()
        {
            if (status != TransactionStatus.Started || document.OpenChange != this)
                throw new InvalidOperationException("The sub-transaction has not been started.");
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started && document.OpenChange == this) RollBack();
        }
    }
}
