// Stand-in for the host's API (Autodesk Revit 2025): edit scopes (sketch and topography editing).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// While started, the document may be changed as inside a transaction; Commit keeps the changes,
    /// Cancel puts the document back as Start found it.
    /// </summary>
    public abstract class EditScope : IDisposable
    {
        private List<(Element element, Element state)> snapshot;

        internal EditScope(Document document, string name)
        {
            Document = document;
            Name = name;
        }

        internal Document Document { get; }

        internal string Name { get; }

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
            IsActive = true;
        }

        public void Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (!IsActive) throw new InvalidOperationException("The edit scope is not active.");
            OnCommit();
            Document.OpenChange = null;
            IsActive = false;
        }

        public void Cancel()
        {
            if (!IsActive) throw new InvalidOperationException("The edit scope is not active.");
            Document.RestoreSnapshot(snapshot);
            Document.OpenChange = null;
            IsActive = false;
        }

        /// <summary>
        /// Applies the scope's edits to its element (a sketch rebuilds its slab).
        /// </summary>
        internal virtual void OnCommit() { }

        public void Dispose()
        {
            if (IsActive) Cancel();
        }
    }
}
