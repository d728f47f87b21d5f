using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace DA.WPF;

public static class WPFUtils
{
    /// <summary>
    /// Makes the host's main window the owner, so the window stays above it and closes with it.
    /// </summary>
    public static void AssignCurrentProcessAsOwner(this Window window)
        => new WindowInteropHelper(window).Owner = Process.GetCurrentProcess().MainWindowHandle;
}
