// Stand-in for the host's API (Autodesk Revit 2025): the UI application, the add-in entry interfaces, ribbon panels and UI events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public partial class UIApplication
    {
        // The latest UIApplication made for each Application, so that a UIDocument built from a
        // bare Document finds it.
        private static readonly ConditionalWeakTable<Application, UIApplication> byApplication = new ConditionalWeakTable<Application, UIApplication>();

        internal UIApplication(Application application)
        {
            Application = application;
            Last = this;
            if (application == null) return;
            byApplication.Remove(application);
            byApplication.Add(application, this);
        }

        // The last one made in the process: the one an external event's handler gets.
        internal static UIApplication Last { get; private set; }

        internal static UIApplication For(Application application)
            => application == null ? null : byApplication.TryGetValue(application, out var uiapp) ? uiapp : new UIApplication(application);

        public Application Application { get; }

        public AddInId ActiveAddInId { get; internal set; }

        public UIDocument ActiveUIDocument { get; internal set; }

        public bool IsValidObject { get; internal set; } = true;

        // The add-in makes no ribbon panels here, so a tab has none: an empty list (inferred).
        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        internal void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

        internal void RaiseViewActivated(View currentActiveView) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(currentActiveView));
    }

    public partial class UIControlledApplication
    {
        // Named and typed as in the real API: the add-in's bootstrapper reads it by reflection.
        private readonly UIApplication m_uiapplication;

        internal UIControlledApplication(UIApplication uiapplication) { m_uiapplication = uiapplication; }

        public AddInId ActiveAddInId => m_uiapplication.ActiveAddInId;
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel() { }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>();
    }

    public partial class RibbonItem
    {
        internal RibbonItem() { }

        // Non-public as in the real API; the add-in reaches it by reflection. No item is made here.
        internal Autodesk.Windows.RibbonItem getRibbonItem() => null;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs() { }
    }

    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View currentActiveView) { CurrentActiveView = currentActiveView; }

        public View CurrentActiveView { get; }
    }
}
