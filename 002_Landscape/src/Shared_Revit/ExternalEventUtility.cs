using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Shared_Revit
{
    /// <summary>
    /// Runs code in Revit's API context from modeless windows and other threads: actions are
    /// queued and one external event runs them in order. Each returned Task completes after its
    /// action ran, or faults with its exception.
    /// </summary>
    public static class ExternalEventUtility
    {
        private static readonly ConcurrentQueue<(Action action, TaskCompletionSource<object> done)> queue
            = new ConcurrentQueue<(Action, TaskCompletionSource<object>)>();

        private static ExternalEvent externalEvent;

        /// <summary>
        /// The application given to Initialize; null before it and after Terminate.
        /// </summary>
        public static UIApplication Uiapp { get; private set; }

        /// <summary>
        /// Must be called in the API context (e.g. in a command). The event is otherwise made on
        /// the first Run, which then has to come from the API context too (e.g. an updater).
        /// The awaiting code comes back on its own synchronization context, so the one given here
        /// is not needed.
        /// </summary>
        public static void Initialize(UIApplication uiapp, SynchronizationContext synchronizationContext)
        {
            Uiapp = uiapp;
            externalEvent ??= ExternalEvent.Create(new Handler());
        }

        public static Task Run(Action action)
        {
            var done = new TaskCompletionSource<object>();
            queue.Enqueue((action, done));
            externalEvent ??= ExternalEvent.Create(new Handler());
            externalEvent.Raise();
            return done.Task;
        }

        /// <summary>
        /// then runs in the API context after action, whether or not action succeeded.
        /// </summary>
        public static Task Run(Action action, Action then) => Run(() =>
        {
            try { action(); }
            finally { then(); }
        });

        /// <summary>
        /// Runs action in a transaction named name, committed when commit, else rolled back.
        /// The last two parameters are accepted for the one caller that passes them (false, null);
        /// no caller shows their meaning.
        /// </summary>
        public static Task RunInTransaction(Action action, Document document, bool commit, string name, bool reserved = false, object state = null)
            => Run(() => document.RunInTransaction(name, commit, action));

        /// <summary>
        /// Drops the event; actions still queued are cancelled. The next Initialize or Run makes a
        /// new one.
        /// </summary>
        public static void Terminate()
        {
            externalEvent?.Dispose();
            externalEvent = null;
            Uiapp = null;
            while (queue.TryDequeue(out var item)) item.done.TrySetCanceled();
        }

        private class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                while (queue.TryDequeue(out var item))
                {
                    try
                    {
                        item.action();
                        item.done.TrySetResult(null);
                    }
                    catch (Exception ex)
                    {
                        item.done.TrySetException(ex);
                    }
                }
            }

            public string GetName() => nameof(ExternalEventUtility);
        }
    }
}
