// Stand-in for the host's API (Autodesk Revit 2025): external events, which run an add-in's handler in the API context.
using System;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted = 0,
        Denied = 1,
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    /// <summary>
    /// Revit runs the handler later, when it is idle; here Raise runs it at once with the last
    /// UIApplication made in the process.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
            => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            if (handler == null) return ExternalEventRequest.Denied;
            handler.Execute(UIApplication.Last);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => handler = null;
    }
}
