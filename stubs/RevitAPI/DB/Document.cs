// Stand-in for the host's API (Autodesk Revit 2025): a document, an in-memory store of elements.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        private long nextId = 1;

        internal Document(Application application)
        {
            Application = application;
            Create = new Creation.Document(this);
            Settings = new Settings(this);
            // Revit's documents are made with their project base point.
            OpenChange = this;
            AddElement(new BasePoint(Settings.Categories.get_Item(BuiltInCategory.OST_ProjectBasePoint)));
            OpenChange = null;
        }

        public Application Application { get; }

        public Creation.Document Create { get; }

        public Settings Settings { get; }

        public View ActiveView { get; internal set; }

        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();

        public bool IsLinked { get; internal set; }

        public string PathName { get; internal set; } = "";

        public bool IsValidObject { get; internal set; } = true;

        internal Units Units = new Units();

        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypeIds = new Dictionary<ElementTypeGroup, ElementId>();

        /// <summary>
        /// The started transaction or edit scope that allows changes; null when none is open.
        /// </summary>
        internal object OpenChange;

        /// <summary>
        /// The last started edit scope (active while its IsActive holds).
        /// </summary>
        internal EditScope ActiveEditScope;

        /// <summary>
        /// True while a transaction, sub-transaction or edit scope is open.
        /// </summary>
        public bool IsModifiable => OpenChange != null;

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>
        /// Failures the next Commit raises (queued by a test or by a regeneration); cleared by a rollback.
        /// </summary>
        internal readonly List<FailureMessageAccessor> QueuedFailures = new List<FailureMessageAccessor>();

        internal FailureMessageAccessor QueueFailure(FailureDefinitionId failureId, IEnumerable<ElementId> failingElementIds = null, bool isError = false)
        {
            var failure = new FailureMessageAccessor(failureId, failingElementIds, isError);
            QueuedFailures.Add(failure);
            return failure;
        }

        /// <summary>
        /// The next id of the document's id sequence, for things that are not stored elements (subcategories).
        /// </summary>
        internal ElementId NewElementId() => new ElementId(nextId++);

        /// <summary>
        /// Throws as Revit does when the model is changed with no transaction open.
        /// </summary>
        internal void EnsureModifiable()
        {
            if (OpenChange == null)
                throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
        }

        /// <summary>
        /// Stores a new element under the next id. Needs an open transaction.
        /// </summary>
        internal T AddElement<T>(T element) where T : Element
        {
            EnsureModifiable();
            element.Document = this;
            element.Id = NewElementId();
            element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
            elements.Add(element.Id.Value, element);
            return element;
        }

        public Units GetUnits() => Units;

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
            => DefaultTypeIds.TryGetValue(defaultTypeId, out var id) ? id : ElementId.InvalidElementId;

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>
        /// Deletes the elements and what depends on them; returns every deleted id.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            var deleted = new List<ElementId>();
            var pending = new Queue<Element>(elementIds.Select(GetElement).Where(e => e != null));
            while (pending.Count > 0)
            {
                var element = pending.Dequeue();
                if (!elements.Remove(element.Id.Value)) continue;
                element.IsValidObject = false;
                deleted.Add(element.Id);
                foreach (var dependent in elements.Values.Where(e => e.IsDependentOn(element)).ToList())
                    pending.Enqueue(dependent);
            }
            return deleted;
        }

        /// <summary>
        /// The state of every element, for a rollback.
        /// </summary>
        internal List<(Element element, Element state)> TakeSnapshot() => elements.Values.Select(e => (e, e.Snapshot())).ToList();

        /// <summary>
        /// Puts the document back as a snapshot found it: later elements go, deleted ones come back.
        /// </summary>
        internal void RestoreSnapshot(List<(Element element, Element state)> snapshot)
        {
            foreach (var element in elements.Values) element.IsValidObject = false;
            elements.Clear();
            foreach (var (element, state) in snapshot)
            {
                element.Restore(state);
                element.IsValidObject = true;
                elements[element.Id.Value] = element;
            }
        }

        /// <summary>
        /// A no-op in the stand-in.
        /// </summary>
        public void Regenerate() { }
    }

    public enum ElementTypeGroup
    {
        TextNoteType,
    }
}
