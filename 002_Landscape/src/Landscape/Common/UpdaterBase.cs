/*
 * Base for Revit dynamic model updaters that registers itself and its trigger on construction and
 * unregisters on Dispose. Subclasses supply the GUID, element filter, change type, execution and
 * priority. The updater id combines the active add-in id with that GUID.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


using System;

namespace Landscape.Common
{
    public abstract class UpdaterBase : IUpdater, IDisposable
    {
        private string _UpdaterName;
        private UpdaterId _UpdaterId { get; }

        public abstract Guid Guid { get; }
        public abstract ChangeType ChangeType { get; }
        public abstract ElementFilter ElementFilter { get; }

        public UpdaterBase(UIApplication uiapp)
        {
            // Guid here, and the filter and change type in Register, are read before a subclass
            // constructor body runs. They must not depend on fields that constructor sets.
            _UpdaterId = new UpdaterId(uiapp.ActiveAddInId, this.Guid);
            this.Register();
        }

        public abstract void Execute(UpdaterData data);
        public abstract ChangePriority GetChangePriority();

        public virtual void Register()
        {
            // Registration and trigger are skipped when the same id is already registered, so a
            // second instance adds no second trigger.
            if (!UpdaterRegistry.IsUpdaterRegistered(_UpdaterId))
            {
                UpdaterRegistry.RegisterUpdater(this);
                UpdaterRegistry.AddTrigger(_UpdaterId, this.ElementFilter, this.ChangeType);
            }
        }

        public virtual string GetAdditionalInformation() { return "Updater"; }

        public UpdaterId GetUpdaterId()
        {
            return _UpdaterId;
        }
        /// <summary>
        /// The name is computed once from the runtime type's full name and cached.
        /// </summary>
        public virtual string GetUpdaterName() { return _UpdaterName ?? (_UpdaterName = GetType().FullName); }

        public void Dispose()
        {
            // Unregistering goes by id, so disposing any one instance removes the registration for
            // every instance sharing that id.
            if (UpdaterRegistry.IsUpdaterRegistered(_UpdaterId))
            {
                UpdaterRegistry.UnregisterUpdater(_UpdaterId);
            }
        }
    }
}
