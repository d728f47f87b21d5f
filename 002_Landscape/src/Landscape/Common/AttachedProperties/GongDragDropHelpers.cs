/*
 * Lets XAML turn a WPF Selector, such as a ListView or TreeView, into a drag source and drop
 * target for reordering its own items through the GongSolutions drag-drop library. Setting the
 * EnableDragDrop attached property runs the change callback. For Move, that callback marks the
 * control as both source and target and installs a DropTargetMoveImplementation bound to that
 * control. On drop, the handler finds the bound item list, removes the dragged items and reinserts
 * them at the drop position, so the bound collection itself is reordered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

using GongSolutions.Wpf.DragDrop;

namespace Landscape.Common.AttachedProperties {
    class GongDragDropHelpers
    {
        /// <summary>
        /// Stored per element as a DragDropEffects value with default None, so nothing is enabled
        /// until a value is set.
        /// </summary>
        public static readonly DependencyProperty EnableDragDropProperty =
            DependencyProperty.RegisterAttached( "EnableDragDrop",
                                                 typeof( DragDropEffects ),
                                                 typeof( GongDragDropHelpers ),
                                                 new PropertyMetadata( EnableDragDropPropertyChanged ) );

        public static DragDropEffects GetEnableDragDrop(DependencyObject obj)
        {
            return (DragDropEffects)obj.GetValue(EnableDragDropProperty);
        }

        public static void SetEnableDragDrop(DependencyObject obj, DragDropEffects value)
        {
            obj.SetValue(EnableDragDropProperty, value);
        }

        private static void EnableDragDropPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Hosts that are not a Selector are ignored, because the move handler reads
            // ItemsSource from a Selector.
            if (d is not Selector hostObject)
                return;

            switch ((DragDropEffects)e.NewValue)
            {
                // Each Move assignment builds a new handler tied to this exact control, and that
                // handler reads the control's ItemsSource only when a drop happens.
                case DragDropEffects.Move:
                    GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(hostObject, true);
                    GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(hostObject, true);
                    GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(hostObject, new DropTargetMoveImplementation(hostObject));
                    break;

                case DragDropEffects.Link:
                case DragDropEffects.Scroll:
                case DragDropEffects.All:
                    // 현재는 지원하지 않음. Move 만 지원
                    throw new NotSupportedException($"{e.NewValue} Drag drop is not supported");

                // Copy, None and any other value attach nothing and leave any earlier registration
                // as it was.
                case DragDropEffects.Copy:
                case DragDropEffects.None:
                default:
                    break;
            }
        }

        /// <summary>
        /// DropInfo 구현체. 특정 Selector(ListView, TreeView) 에서의 drop 동작에 대한 정의
        /// </summary>
        internal class DropTargetMoveImplementation: IDropTarget
        {
            /// <summary>
            /// Read on every Drop, so an ItemsSource replaced after setup is still found.
            /// </summary>
            private readonly Selector selectorObject;

            public DropTargetMoveImplementation(Selector hostObject) 
                : base()
            {
                selectorObject = hostObject;
            }

            public void DragEnter( IDropInfo dropInfo )
            {
            }

            public void DragLeave( IDropInfo dropInfo )
            {
            }

            /// <summary>
            /// Accepts every drag with the insert adorner and the Move effect; the dragged data is
            /// not checked here.
            /// </summary>
            public void DragOver( IDropInfo dropInfo )
            {
                // 드래그 중에 표시될 마우스 커서 서식 & 드래그할 대상에 따라서 달라질 수 있다.
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                dropInfo.Effects = DragDropEffects.Move;
            }

            public void Drop( IDropInfo dropInfo )
            {
                List<Object> draggedItems = new List<Object>();

                // Convert Multi mode to list. & Distinguish Multi mode with Single mode.
                if( dropInfo.Data is IEnumerable<Object> draggedItemCollection ) { 
                    draggedItems.AddRange(draggedItemCollection);
                }
                else {
                    draggedItems.Add( dropInfo.Data );
                }

                if( draggedItems.Count == 0 ) {
                    return;
                }

                // Items are moved in the source list itself; an ItemsSource that is a plain IList
                // is used directly.
                IList itemsSourceList = ( selectorObject.ItemsSource as IList );
                if( itemsSourceList is null ) {
                    ICollectionView iCollectionView = ( selectorObject.ItemsSource as ICollectionView );
                    // An ICollectionView is used only when it has no sorting or grouping, because
                    // only then does its display order match the source list that InsertIndex
                    // refers to; a null description collection counts as empty.
                    if( iCollectionView is not null && iCollectionView.SortDescriptions?.Any() != true && iCollectionView.GroupDescriptions?.Any() != true ) {
                        itemsSourceList = iCollectionView.SourceCollection as IList;

                        if( itemsSourceList is null ) {
                            return;
                        }
                    }
                    else {
                        // Cannot Drag when sorted, grouped or without a collection view
                        return;
                    }
                }

                // Pairs each item with its current index and sorts by that index in ascending
                // order; an item not in the list gets index -1 and sorts first.
                var itemsToMove = draggedItems.Select( x => ( itemsSourceList.IndexOf( x ), x ) )
                    .OrderBy( x => x.Item1 )
                    .ToList();

                // Each dragged item that sits before the drop point shifts the drop point left by
                // one once it is removed. Example: in the list A B C D E F, dragging B (1) and D
                // (3) onto InsertIndex 4, before E, gives two indices below 4, so the target
                // becomes 2.
                Int32 visibleNoneOrderConcernedInsertIndex = dropInfo.InsertIndex;
                foreach( (Int32 itemsToMoveIndex, Object itemsToMoveObj) in itemsToMove ) {
                    if( itemsToMoveIndex >= 0 && itemsToMoveIndex < dropInfo.InsertIndex ) {
                        --visibleNoneOrderConcernedInsertIndex;
                    }
                }

                // Remove Mode
                foreach( (Int32 removedIndex, Object removedObj) in itemsToMove ) {
                    // Remove deletes the first occurrence of each object.
                    itemsSourceList.Remove( removedObj );
                }

                // Insert Mode
                for( Int32 i = ( itemsToMove.Count - 1 ); i >= 0 ; --i ) {
                    (Int32 insertIndex, Object insertObj) = itemsToMove[i];
                    // Inserting in reverse order at one fixed index keeps the dragged items in
                    // their original order. Continuing the example: after removal the list is A C
                    // E F, D goes in at 2, then B at 2, giving A C B D E F.
                    itemsSourceList.Insert( visibleNoneOrderConcernedInsertIndex, insertObj );
                }
            } // END Drop
        } // END DropTargetMoveImplementation
    }
}
