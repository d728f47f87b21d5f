using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DA.WPF.Extensions;

namespace DA.WPF;

/// <summary>
/// Reports a long job line by line, and its progress as a percentage in the window's title. The window comes from
/// the factory (one with the controls txtHistory, btnClose and btnCancel) and runs on its own STA thread and
/// Dispatcher, because the host's thread is busy with the job. It is held as object and driven only by
/// <see cref="WindowDriver"/>, so with a null factory, or one returning null, nothing here touches WPF.
/// </summary>
public class ProgressInformation : IDisposable
{
    private readonly string title;
    private readonly bool reportProgress;
    private readonly List<string> lines = new List<string>();
    private object window;
    private bool isShowHistory;
    private bool keepOpen;
    private volatile bool isCancelled;

    /// <param name="createWindow">Makes the window, on its own thread; null for none.</param>
    /// <param name="reportProgress">Show the percentage in the title.</param>
    /// <param name="cancellable">Show the Cancel button (as does <paramref name="showCancel"/>).</param>
    /// <param name="showBackground">Show the window without activating it.</param>
    public ProgressInformation(Func<object> createWindow, string title = null, double max = 100, bool reportProgress = true,
        bool cancellable = false, bool showCancel = false, bool showBackground = false)
    {
        this.title = title;
        this.reportProgress = reportProgress;
        Maximum = max;
        if (createWindow != null)
            window = WindowDriver.Open(createWindow, this, cancellable || showCancel, showBackground);
        Refresh();
    }

    public double Maximum { get; set; }

    public double CurrentValue { get; private set; }

    /// <summary>
    /// Set by the Cancel button. The next UpdateProgress then throws OperationCanceledException, which ends the job.
    /// </summary>
    public bool IsCancelled => isCancelled;

    /// <summary>
    /// Whether the window shows every line so far; otherwise it shows the latest line only.
    /// </summary>
    public bool IsShowHistory
    {
        get => isShowHistory;
        set { isShowHistory = value; Refresh(); }
    }

    public void UpdateProgress(string message) => UpdateProgress(message, 0);

    public void UpdateProgress(double step) => UpdateProgress(null, step);

    /// <summary>
    /// Adds the message as a line (none when null) and advances by the step.
    /// </summary>
    public void UpdateProgress(string message, double step)
    {
        if (isCancelled) throw new OperationCanceledException();
        if (message != null) lines.Add(message);
        CurrentValue += step;
        Refresh();
    }

    /// <summary>
    /// With newLine false the message replaces the last line.
    /// </summary>
    public void UpdateProgress(string message, bool newLine)
    {
        if (!newLine && !isCancelled && lines.Count > 0) lines.RemoveAt(lines.Count - 1);
        UpdateProgress(message, 0);
    }

    public void SetCurrentProgressValue(double value)
    {
        CurrentValue = value;
        Refresh();
    }

    /// <summary>
    /// Ends the job: Cancel is disabled and Close enabled. With showHistory the window shows every line and stays
    /// open after Dispose, for the user to read and close; otherwise Dispose closes it.
    /// </summary>
    public void Finish(bool showHistory)
    {
        keepOpen = showHistory;
        if (showHistory) IsShowHistory = true;
        if (window != null) WindowDriver.Finish(window);
    }

    public void Dispose()
    {
        if (window != null && !keepOpen) WindowDriver.Close(window);
        window = null;
    }

    private void Refresh()
    {
        if (window == null) return;
        var text = isShowHistory ? string.Join(Environment.NewLine, lines) : lines.LastOrDefault() ?? "";
        var percent = Maximum > 0 ? Math.Min(100, Math.Max(0, CurrentValue * 100 / Maximum)) : 0;
        WindowDriver.Show(window, reportProgress ? $"{title} - {percent:0}%" : title, text);
    }

    // All WPF names of this class are here; its methods run only when there is a window.
    private static class WindowDriver
    {
        public static object Open(Func<object> createWindow, ProgressInformation progress, bool showCancel, bool showBackground)
        {
            Window window = null;
            Exception error = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                    window = createWindow() as Window;
                    if (window != null) Prepare(window, progress, showCancel, showBackground);
                }
                catch (Exception e) { error = e; }
                finally { ready.Set(); }
                if (window != null && error == null) Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the host alive when it exits.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            if (error != null) throw error;
            return window;
        }

        private static void Prepare(Window window, ProgressInformation progress, bool showCancel, bool showBackground)
        {
            var close = (Button)window.FindName("btnClose");
            var cancel = (Button)window.FindName("btnCancel");
            close.IsEnabled = false;
            close.Click += (s, e) => window.Close();
            cancel.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            cancel.Click += (s, e) =>
            {
                progress.isCancelled = true;
                cancel.IsEnabled = false;
            };
            // The thread ends with its window.
            window.Closed += (s, e) => window.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            window.ShowInTaskbar = false;
            window.ShowActivated = !showBackground;
            window.AssignCurrentProcessAsOwner();
            window.Show();
            window.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle, HorizontalAlignment.Center, VerticalAlignment.Center, 0, 0);
        }

        public static void Show(object window, string title, string text) => Post(window, w =>
        {
            w.Title = title;
            var history = (TextBox)w.FindName("txtHistory");
            history.Text = text;
            history.ScrollToEnd();
        });

        public static void Finish(object window) => Post(window, w =>
        {
            ((Button)w.FindName("btnClose")).IsEnabled = true;
            ((Button)w.FindName("btnCancel")).IsEnabled = false;
        });

        public static void Close(object window) => Post(window, w => w.Close());

        // Runs on the window's thread, in order; does nothing once the window has closed.
        private static void Post(object window, Action<Window> action)
        {
            var w = (Window)window;
            w.Dispatcher.BeginInvoke(new Action(() => action(w)));
        }
    }
}
