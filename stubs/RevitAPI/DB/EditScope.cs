// Stand-in for the host's API (Autodesk Revit 2025): edit scopes (sketch and topography editing).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// While started, the document may be changed, directly or in transactions started inside the
    /// scope; Commit runs failure processing, Cancel puts the
    /// document back as Start found it.
    /// </summary>
    public abstract partial class EditScope : IDisposable
    {
        private List<(Element element, Element state)> snapshot;

        internal EditScope(Document document, string name) { Document = document; }

        internal Document Document { get; }

        internal bool IsActive { get; private set; }

        /// <summary>
        /// Called by the subclass's Start once it has checked its element.
        /// </summary>
        internal void Begin()
        {
            if (Document.OpenChange != null)
                throw new InvalidOperationException("Another transaction or edit scope is already open.");
            snapshot = Document.TakeSnapshot();
            Document.OpenChange = this;
            Document.ActiveEditScope = this;
            IsActive = true;
        }

        public void Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            EnsureActive();
            var result = new FailureHandlingOptions().SetFailuresPreprocessor(failuresPreprocessor).Process(Document);
            if (result == FailureProcessingResult.ProceedWithRollBack) Document.RestoreSnapshot(snapshot);
            Document.OpenChange = null;
            IsActive = false;
        }

        public void Cancel()
        {
            EnsureActive();
            Document.RestoreSnapshot(snapshot);
            Document.QueuedFailures.Clear();
            Document.OpenChange = null;
            IsActive = false;
        }

        private void EnsureActive()
        {
            if (!IsActive) throw new InvalidOperationException("The edit scope is not active.");
            if (Document.OpenChange != this) throw new InvalidOperationException("A transaction inside the edit scope is still open.");
        }

        public void Dispose()
        {
            if (IsActive && Document.OpenChange == this) Cancel();
        }
    }
}
