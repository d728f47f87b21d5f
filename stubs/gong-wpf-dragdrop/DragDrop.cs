// Replacement for the gong-wpf-dragdrop package (GongSolutions.Wpf.DragDrop), which is not served
// here: the attached settings and drop-target contract the add-in uses. It keeps no settings
// (nothing reads them back) and starts no drag.
using System;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static void SetIsDragSource(UIElement target, bool value) { }

        public static void SetIsDropTarget(UIElement target, bool value) { }

        public static void SetDropHandler(UIElement target, IDropTarget value) { }
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDropInfo
    {
        object Data { get; }
        Type DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
        int InsertIndex { get; }
    }

    public static class DropTargetAdorners
    {
        /// <summary>
        /// The adorner that marks the insert position between items.
        /// </summary>
        public static Type Insert { get; } = typeof(DropTargetAdorners);
    }
}
