// Stand-in for the host's API (Autodesk Revit 2025): the host window's ribbon items, main window handle and quick access toolbar service.
using System;
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        // No host window here.
        public static IntPtr ApplicationWindow => IntPtr.Zero;
    }

    public partial class RibbonItem
    {
        internal RibbonItem() { }

        public string Name { get; internal set; }

        public string Id { get; internal set; }

        public string AutomationName { get; internal set; }

        public string UID { get; internal set; }
    }
}

namespace UIFrameworkServices
{
    /// <summary>
    /// Host-internal (no public documentation). Nothing is undone here: calls are recorded.
    /// </summary>
    public static partial class QuickAccessToolBarService
    {
        internal static readonly List<(bool Undo, int Count)> UndoRedoCalls = new List<(bool Undo, int Count)>();

        public static void performMultipleUndoRedoOperations(bool undo, int count) => UndoRedoCalls.Add((undo, count));
    }
}
