// Stand-in for the host's API (Autodesk Revit 2025): the application (documents, events, tolerances).
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// CloseDocument raises DocumentClosing and DocumentClosed, with this application as sender; nothing raises DocumentChanged.
    /// </summary>
    public partial class Application
    {
        internal Application() { }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public double ShortCurveTolerance => Curve.ShortCurveTolerance;

        public string VersionNumber { get; internal set; } = "2025";

        internal Document NewDocument() => new Document(this);

        /// <summary>
        /// Closes a document as Revit does: Closing, the document becomes invalid, Closed.
        /// </summary>
        internal void CloseDocument(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
            document.IsValidObject = false;
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }
    }
}
