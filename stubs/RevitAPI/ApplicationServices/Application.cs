// Stand-in for the host's API (Autodesk Revit 2025): the application (documents, events, tolerances).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The events are raised by test calls, with this application as sender.
    /// </summary>
    public partial class Application
    {
        internal Application() { }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public double ShortCurveTolerance => 0.00256026455729167;

        public string VersionNumber { get; internal set; } = "2025";

        internal Document NewDocument() => new Document(this);

        internal void RaiseDocumentChanged(Document document, IEnumerable<ElementId> addedElementIds)
            => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document, addedElementIds));

        internal void RaiseDocumentClosing(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));

        internal void RaiseDocumentClosed() => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());

        /// <summary>
        /// Closes a document as Revit does: Closing, the document becomes invalid, Closed.
        /// </summary>
        internal void CloseDocument(Document document)
        {
            RaiseDocumentClosing(document);
            document.IsValidObject = false;
            RaiseDocumentClosed();
        }
    }
}
