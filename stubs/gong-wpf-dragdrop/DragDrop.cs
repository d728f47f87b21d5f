// Replacement for the gong-wpf-dragdrop package (GongSolutions.Wpf.DragDrop), which is not served
// here: the attached settings and drop-target contract the add-in uses. It stores the settings;
// nothing in the add-in turns them on, so it starts no drag.
using System;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        private static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));

        private static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));

        private static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);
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
