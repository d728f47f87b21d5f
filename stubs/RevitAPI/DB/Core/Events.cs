// Stand-in for the host's API (Autodesk Revit 2025): the application's document events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly List<ElementId> addedElementIds;

        /// <summary>
        /// Unlike Revit's class, it carries only added ids: no modified or deleted ids and no
        /// transaction names.
        /// </summary>
        internal DocumentChangedEventArgs(Document document, IEnumerable<ElementId> addedElementIds)
        {
            this.document = document;
            this.addedElementIds = addedElementIds?.ToList() ?? new List<ElementId>();
        }

        public ICollection<ElementId> GetAddedElementIds() => addedElementIds.ToList();

        public Document GetDocument() => document;
    }

    public partial class DocumentClosedEventArgs : EventArgs
    {
        internal DocumentClosedEventArgs() { }
    }

    public partial class RevitAPIPreDocEventArgs : EventArgs
    {
        internal RevitAPIPreDocEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public partial class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
        internal DocumentClosingEventArgs(Document document) : base(document) { }
    }
}
