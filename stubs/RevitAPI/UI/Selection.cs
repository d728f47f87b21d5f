// Stand-in for the host's API (Autodesk Revit 2025): the selection and the pick prompts, answered from a queue a test fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
    }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0,
    }

    public enum PickBoxStyle
    {
        Crossing = 0,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);

        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class PickedBox
    {
        internal PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; }

        public XYZ Max { get; }
    }

    /// <summary>
    /// Each Pick* call takes the next queued answer (a test queues a Reference, a list of them, an XYZ
    /// or a PickedBox). A queued reference the filter rejects could not be picked, so it is skipped. An empty queue is the user pressing
    /// Esc: OperationCanceledException.
    /// </summary>
    public partial class Selection
    {
        private readonly Document document;
        private readonly Queue<object> picks = new Queue<object>();
        private List<ElementId> elementIds = new List<ElementId>();

        internal Selection(Document document) { this.document = document; }

        internal void QueuePick(object answer) => picks.Enqueue(answer);

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(elementIds);

        public void SetElementIds(ICollection<ElementId> elementIds) => this.elementIds = new List<ElementId>(elementIds);

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => Next<Reference>(r => Allows(objectType, selectionFilter, r));

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => PickObjects(objectType, selectionFilter, null);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => Next<List<Reference>>(_ => true).Where(r => Allows(objectType, selectionFilter, r)).ToList();

        // The queued list is the final selection; the preselected references are not added to it.
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected)
            => PickObjects(objectType, selectionFilter, statusPrompt);

        public XYZ PickPoint() => Next<XYZ>(_ => true);

        public XYZ PickPoint(string statusPrompt) => Next<XYZ>(_ => true);

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => Next<XYZ>(_ => true);

        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => Next<PickedBox>(_ => true);

        private T Next<T>(Func<T, bool> accept) where T : class
        {
            while (picks.Count > 0)
            {
                var item = picks.Dequeue();
                if (!(item is T answer))
                    throw new InvalidOperationException($"The next queued pick is a {item.GetType().Name}, not a {typeof(T).Name}.");
                if (accept(answer)) return answer;
            }
            throw new OperationCanceledException();
        }

        /// <summary>
        /// AllowElement sees the host element (the link instance for a linked reference);
        /// AllowReference is asked too unless a host element is picked as a whole.
        /// </summary>
        private bool Allows(ObjectType objectType, ISelectionFilter filter, Reference reference)
        {
            if (filter == null) return true;
            var element = document.GetElement(reference.ElementId);
            if (element == null || !filter.AllowElement(element)) return false;
            var linked = reference.LinkedElementId is ElementId id && id != ElementId.InvalidElementId;
            return objectType == ObjectType.Element && !linked || filter.AllowReference(reference, reference.GlobalPoint);
        }
    }
}
