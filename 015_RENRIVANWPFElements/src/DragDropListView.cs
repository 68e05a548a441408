/*
 * A ListView that acts both as a drop target and as a drag source. As a target, it works like
 * DragDropBorder: a handler-supplied DragAdorner follows the pointer in the adorner layer, and
 * completion reports true on drop and false on leave, guarded by _dragBegin. As a source, it
 * records the item under a left press and stores the position of the first move with the button
 * held. It raises ListItemStartDrag once the pointer has moved past the system drag distance.
 * Releasing the button, leaving the list, or moving without the button clears that gesture state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;


namespace RENRIVAN.WPFElements
{
    public class DragDropListView : ListView
    {
        public event Func<DragEventArgs, DragAdorner> DragListBegin;
        public event Action<DragEventArgs> DragListHover;
        public event Action<DragEventArgs, bool> DragListComplete;
        /// <summary>
        /// Raised with this list and the pressed item. This class itself never calls DoDragDrop.
        /// </summary>
        public event Action<DragDropListView, ListViewItem> ListItemStartDrag;

        private DragAdorner _dragAdorner;
        private AdornerLayer _dragAdornerLayer;
        /// <summary>
        /// Window-relative position (GetPosition(null)) of the first move with the button held. It
        /// is null while no gesture is being measured.
        /// </summary>
        private Point? _mouseDragPoint;
        private ListViewItem _mouseDragItem;
        private bool _dragBegin;

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);

            if (MouseUtils.IsMouseOver(this))
            {
                if (DragListBegin != null && !_dragBegin)
                {
                    RemoveDragAdorner();
                    _dragAdorner = DragListBegin(e);
                    PositionDragAdorner();
                    if (_dragAdorner != null)
                    {
                        _dragAdornerLayer = AdornerLayer.GetAdornerLayer(this);
                        _dragAdornerLayer.Add(_dragAdorner);
                    }
                }

                _dragBegin = true;
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);

            PositionDragAdorner();

            if (DragListHover != null && _dragBegin)
            {
                DragListHover(e);
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);

            RemoveDragAdorner();

            if (DragListComplete != null && _dragBegin)
            {
                DragListComplete(e, true);
            }

            _dragBegin = false;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);

            if (!MouseUtils.IsMouseOver(this))
            {
                RemoveDragAdorner();

                if (DragListComplete != null && _dragBegin)
                {
                    DragListComplete(e, false);
                }

                _dragBegin = false;
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            // Preview events tunnel, so this runs before the item container handles the press and
            // records the item even when DragDropListViewItem skips base handling. The value is
            // null when the press is not on an item, which blocks a drag start.
            _mouseDragItem = VisualUtils.FindVisualAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);   
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);

            _mouseDragPoint = null;
            _mouseDragItem = null;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // Leaving the list cancels a pending gesture, so coming back with the button still
            // held cannot start a drag from the old item.
            _mouseDragPoint = null;
            _mouseDragItem = null;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            // With no pressed item or no subscriber, there is nothing to measure.
            if (_mouseDragItem == null || ListItemStartDrag == null)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!_mouseDragPoint.HasValue)
                {
                    // The origin is taken at the first move, not at the press, so the threshold
                    // counts from here.
                    _mouseDragPoint = e.GetPosition(null);
                }
                else
                {
                    var difference = _mouseDragPoint.Value - e.GetPosition(null);
                    // Either axis alone is enough. With both minima at 4, a move from (100,100) to
                    // (103,106) gives a difference of (-3,-6); Y passes because 6 > 4.
                    if (Math.Abs(difference.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(difference.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // The event fires only if something is selected. In both cases the gesture
                        // is reset, so one press starts at most one drag.
                        if (SelectedItems.Count > 0)
                        {
                            ListItemStartDrag(this, _mouseDragItem);
                        }

                        _mouseDragPoint = null;
                        _mouseDragItem = null;
                    }
                }
            }
            else
            {
                // Any move without the left button cancels the pending gesture.
                _mouseDragPoint = null;
                _mouseDragItem = null;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Every row is a DragDropListViewItem, so pressing an already selected row keeps a
            // multi-selection until release.
            return new DragDropListViewItem();
        }

        private void PositionDragAdorner()
        {
            if (_dragAdorner != null)
            {
                var position = MouseUtils.GetMousePosition(this);
                _dragAdorner.SetOffsets(position.X, position.Y);
            }
        }

        private void RemoveDragAdorner()
        {
            if (_dragAdornerLayer != null && _dragAdorner != null)
            {
                _dragAdornerLayer.Remove(_dragAdorner);
                _dragAdorner = null;
            }
        }
    }
}
