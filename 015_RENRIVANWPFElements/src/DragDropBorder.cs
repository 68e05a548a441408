/*
 * A Border that turns WPF drag-and-drop routed events into three events of its own. On entry, a
 * handler may return a DragAdorner. The border adds it to its adorner layer and moves it to the
 * mouse position on every drag-over. Hover events pass through only while a drag is active. A drop
 * or a real leave removes the adorner and reports completion: true for a drop, false for a leave.
 * The _dragBegin flag links these steps, so hover and completion fire only after an entry was
 * seen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RENRIVAN.WPFElements
{
    public class DragDropBorder : Border
    {
        public event Func<DragEventArgs, DragAdorner> DragBorderEnter;
        public event Action<DragEventArgs> DragBorderHover;
        public event Action<DragEventArgs, bool> DragBorderComplete;

        private DragAdorner _dragAdorner;
        private AdornerLayer _dragAdornerLayer;
        /// <summary>
        /// Set once an entry over this border is confirmed. It keeps repeated DragEnter events,
        /// such as ones bubbling up from child elements, from asking for a new adorner.
        /// </summary>
        private bool _dragBegin;

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);

            // An entry counts only when MouseUtils reports the pointer over this border.
            if (MouseUtils.IsMouseOver(this))
            {
                if (DragBorderEnter != null && !_dragBegin)
                {
                    // Any leftover adorner is removed before a new one is requested, so the layer
                    // holds at most one.
                    RemoveDragAdorner();
                    _dragAdorner = DragBorderEnter(e);
                    // Offsets are set before the adorner is added to the layer, so it starts at
                    // the pointer.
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

            if (DragBorderHover != null && _dragBegin)
            {
                DragBorderHover(e);
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);

            RemoveDragAdorner();

            if (DragBorderComplete != null && _dragBegin)
            {
                DragBorderComplete(e, true);
            }

            _dragBegin = false;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);

            // DragLeave also arrives when the pointer moves between children. The drag ends only
            // when the pointer has really left the border; otherwise the adorner and the flag
            // stay.
            if (!MouseUtils.IsMouseOver(this))
            {
                RemoveDragAdorner();

                if (DragBorderComplete != null && _dragBegin)
                {
                    DragBorderComplete(e, false);
                }

                _dragBegin = false;
            }
        }

        private void PositionDragAdorner()
        {
            if (_dragAdorner != null)
            {
                var position = MouseUtils.GetMousePosition(this);
                _dragAdorner.SetOffsets(position.X, position.Y);
            }
        }

        /// <summary>
        /// Works only after a layer has been recorded. The layer reference is kept for later drags.
        /// </summary>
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
