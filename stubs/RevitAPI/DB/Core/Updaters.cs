// Stand-in for the host's API (Autodesk Revit 2025): dynamic model updaters and their registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class AddInId
    {
        internal AddInId(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }

        public override bool Equals(object obj) => obj is AddInId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid)
        {
            AddInId = addInId;
            Guid = guid;
        }

        internal AddInId AddInId { get; }

        internal Guid Guid { get; }

        public override bool Equals(object obj) => obj is UpdaterId other && other.Guid == Guid && Equals(other.AddInId, AddInId);

        public override int GetHashCode() => Guid.GetHashCode() ^ (AddInId?.GetHashCode() ?? 0);
    }

    public enum ChangePriority
    {
        Annotations,
        FloorsRoofsStructuralWalls,
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        string GetAdditionalInformation();

        ChangePriority GetChangePriority();

        UpdaterId GetUpdaterId();

        string GetUpdaterName();
    }

    public partial class UpdaterData
    {
        private readonly Document document;
        private readonly List<ElementId> modifiedElementIds;

        internal UpdaterData(Document document, IEnumerable<ElementId> modifiedElementIds)
        {
            this.document = document;
            this.modifiedElementIds = modifiedElementIds?.ToList() ?? new List<ElementId>();
        }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetModifiedElementIds() => modifiedElementIds.ToList();
    }

    /// <summary>
    /// A recorded AddTrigger call: Document null = every document; either ElementIds or Filter is set.
    /// </summary>
    internal partial class UpdaterTrigger
    {
        internal Document Document;
        internal ICollection<ElementId> ElementIds;
        internal ElementFilter Filter;
        internal ChangeType ChangeType;
    }

    /// <summary>
    /// Process-wide, as in Revit. Nothing fires updaters: tests call IUpdater.Execute.
    /// </summary>
    public static partial class UpdaterRegistry
    {
        // The triggers of each registered updater.
        private static readonly Dictionary<UpdaterId, List<UpdaterTrigger>> updaters = new Dictionary<UpdaterId, List<UpdaterTrigger>>();

        // Updaters whose triggers are switched off until they are enabled again.
        private static readonly HashSet<UpdaterId> disabled = new HashSet<UpdaterId>();

        /// <summary>
        /// A null updater fails here with a NullReferenceException from GetUpdaterId; Revit checks
        /// the argument and throws an ArgumentNullException.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater)
        {
            var id = updater.GetUpdaterId();
            lock (updaters)
            {
                // This throws System.InvalidOperationException; Revit reports a duplicate id with
                // Autodesk.Revit.Exceptions.InvalidOperationException, so a catch of the Revit
                // type will not see this one.
                if (updaters.ContainsKey(id)) throw new InvalidOperationException("An updater with this id is already registered.");
                updaters[id] = new List<UpdaterTrigger>();
            }
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            lock (updaters) return updaters.ContainsKey(id);
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            lock (updaters)
                if (!updaters.Remove(id)) throw new Exceptions.ArgumentException("The updater is not registered.");
        }

        public static void DisableUpdater(UpdaterId id)
        {
            lock (updaters)
            {
                if (!updaters.ContainsKey(id)) throw new Exceptions.ArgumentException("The updater is not registered.");
                disabled.Add(id);
            }
        }

        public static void EnableUpdater(UpdaterId id)
        {
            lock (updaters) disabled.Remove(id);
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
            => Add(id, new UpdaterTrigger { Filter = filter, ChangeType = change });

        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change)
            => Add(id, new UpdaterTrigger { Document = document, Filter = filter, ChangeType = change });

        public static void AddTrigger(UpdaterId id, Document document, ICollection<ElementId> elementIds, ChangeType change)
            => Add(id, new UpdaterTrigger { Document = document, ElementIds = new HashSet<ElementId>(elementIds), ChangeType = change });

        private static void Add(UpdaterId id, UpdaterTrigger trigger)
        {
            lock (updaters)
            {
                if (!updaters.TryGetValue(id, out var triggers)) throw new Exceptions.ArgumentException("The updater is not registered.");
                triggers.Add(trigger);
            }
        }

        internal static IList<UpdaterTrigger> GetTriggers(UpdaterId id)
        {
            lock (updaters) return updaters.TryGetValue(id, out var triggers) && !disabled.Contains(id) ? triggers.ToList() : new List<UpdaterTrigger>();
        }
    }
}
