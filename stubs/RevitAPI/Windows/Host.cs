// Stand-in for the host's API (Autodesk Revit 2025): the host window's ribbon items, main window handle and quick access toolbar service.
using System;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        // No host window here.
        public static IntPtr ApplicationWindow => IntPtr.Zero;
    }

    public partial class RibbonItem
    {
        public string Name { get; internal set; }

        public string Id { get; internal set; }

        public string AutomationName { get; internal set; }

        public string UID { get; internal set; }
    }
}

namespace UIFrameworkServices
{
    /// <summary>
    /// Host-internal (no public documentation). Nothing is undone here.
    /// </summary>
    public static partial class QuickAccessToolBarService
    {
        public static void performMultipleUndoRedoOperations(bool undo, int count) { }
    }
}
