/*
 * Code-behind for a list of frames to export, which the user fills and reorders by drag and drop.
 * Dragging selected rows carries them as "VMImageExportFrames". Rows dropped from another list
 * arrive as "VMFrameListFrames" and pass through the view model's AddFramesInteractiveAsync first.
 * While dragging, HandleDragOver works out from the mouse position which item the drop would land
 * before, keeps it in mDragOverItem, animates a gap in front of it and scrolls the list near its
 * edges. On drop, InsertOrMoveFrames places the frames at that item's index, or at the end when
 * mDragOverItem is null.
 */
using RENRIVAN.WPFElements;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ImageExportMain.xaml
    /// </summary>
    public partial class ImageExportMain : UserControl
    {
        /// <summary>
        /// The item the dragged frames would be inserted before, marked by a widened left margin;
        /// null means the end of the list. The hover code and the drop handler share it, and the
        /// drop handler clears it after every drag.
        /// </summary>
        private ListViewItem mDragOverItem;

        public ImageExportMain()
        {
            InitializeComponent();

            // Starts a move drag only when the view model reports selected frames. The whole
            // selection is carried, and the thumb of the item under the pointer is used as the
            // drag image.
            lvFrames.ListItemStartDrag += (list, dragItem) =>
            {
                if (DataContext is VMImageExportMain vm)
                {
                    List<VMImageExportFrame> frames = vm.SelectedFrames;
                    if (frames.Count > 0)
                    {
                        DataObject dragData = new DataObject();
                        dragData.SetData("VMImageExportFrames", frames);
                        dragData.SetImage(((VMImageExportFrame)dragItem.Content).Thumb);
                        DragDrop.DoDragDrop(list, dragData, DragDropEffects.Move);
                    }
                }
            };

            // Builds a drag-image adorner for either known format and marks it as multiple when
            // more than one frame is dragged. For any other data no adorner is built and null is
            // returned. The gap is placed right away rather than waiting for the first hover.
            lvFrames.DragListBegin += (args) =>
            {
                DragAdorner dragAdorner = null;
                if (args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    ImageSource dragImage = ((DataObject)args.Data).GetImage();
                    List<VMFrameListFrame> frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    dragAdorner = RENRIVAN.WPFElements.DragAdorner.CreateImagesDragAdorner(lvFrames, dragImage, frames.Count > 1);
                }
                else if (args.Data.GetDataPresent("VMImageExportFrames"))
                {
                    ImageSource dragImage = ((DataObject)args.Data).GetImage();
                    List<VMImageExportFrame> frames = args.Data.GetData("VMImageExportFrames") as List<VMImageExportFrame>;
                    dragAdorner = RENRIVAN.WPFElements.DragAdorner.CreateImagesDragAdorner(lvFrames, dragImage, frames.Count > 1);
                }

                HandleDragOver();

                return dragAdorner;
            };

            lvFrames.DragListHover += (args) =>
            {
                HandleDragOver();
            };

            // Runs for both finished and aborted drags: the gap always closes, but frames are
            // inserted only when complete is true.
            lvFrames.DragListComplete += async (args, complete) =>
            {
                StopDragOverAnimation();

                if (complete)
                {
                    // The insertion index is read from the item carrying the gap before any await.
                    int index = mDragOverItem == null ? lvFrames.Items.Count : lvFrames.ItemContainerGenerator.IndexFromContainer(mDragOverItem);
                    if (args.Data.GetDataPresent("VMFrameListFrames"))
                    {
                        ImageSource dragImage = ((DataObject)args.Data).GetImage();
                        List<VMFrameListFrame> frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                        ObservableCollection<VMImageExportFrame> currentFrames =
                                    lvFrames.ItemsSource as ObservableCollection<VMImageExportFrame>;

                        // Frames whose ID already appears in the list are filtered out, so
                        // dropping the same frame twice does not duplicate it. The view model
                        // turns the rest into export frames, which are then inserted.
                        InsertOrMoveFrames(
                                await (DataContext as VMImageExportMain).AddFramesInteractiveAsync(
                                    frames.Where((f) => currentFrames.FirstOrDefault((g) => g.ID == f.ID) == null)), index);
                    }
                    else if (args.Data.GetDataPresent("VMImageExportFrames"))
                    {
                        ImageSource dragImage = ((DataObject)args.Data).GetImage();
                        List<VMImageExportFrame> frames = args.Data.GetData("VMImageExportFrames") as List<VMImageExportFrame>;
                        // Frames from this list are moved rather than copied, since
                        // InsertOrMoveFrames finds them already present.
                        InsertOrMoveFrames(frames, index);
                    }
                }
                mDragOverItem = null;
            };
        }

        /// <summary>
        /// Hands the highlighted frames to the view model, which removes or restyles them.
        /// </summary>
        private void lvFrames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as VMImageExportMain)?.FrameSelectionChangedItemsAction(lvFrames.SelectedItems.Cast<object>().ToList());
        }

        /// <summary>
        /// rightSide reports whether the pointer is past the horizontal middle of target, and it is
        /// set even when the return value is false.
        /// </summary>
        private bool MouseOver(Visual target, out bool rightSide)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            rightSide = mousePos.X > bounds.Width / 2;
            return bounds.Contains(mousePos);
        }

        private bool MouseOnDifferentRow(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.Y > bounds.Bottom || mousePos.Y < 0;
        }

        /// <summary>
        /// True when the pointer's Y lies between the top of target and the bottom of its bounds,
        /// that is, on the same horizontal band.
        /// </summary>
        public static bool MouseOnSameRow(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.Y >= 0 && mousePos.Y <= bounds.Bottom;
        }

        /// <summary>
        /// Halves are measured from the top of target's bounds, and anything above the top also
        /// counts as the upper half.
        /// </summary>
        public static bool MouseOnUpperHalfOrAbove(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.Y < (bounds.Height / 2);
        }

        /// <summary>
        /// Anything below target's bounds also counts as the lower half.
        /// </summary>
        public static bool MouseOnLowerHalfOrBelow(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.Y >= (bounds.Height / 2);
        }

        /// <summary>
        /// Used on the last item to decide on a drop at the end: true when the pointer is below
        /// that item, or is level with or below its top and past its middle.
        /// </summary>
        public static bool MouseAfter(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.Y > bounds.Bottom || (mousePos.Y >= 0 && mousePos.X > bounds.Width / 2);
        }

        /// <summary>
        /// Zero or negative while the pointer is left of target's right edge; positive values grow
        /// the further target lies to the left of the pointer.
        /// </summary>
        public static double MouseDiffToRightSide(Visual target)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = MouseUtils.GetMousePosition(target);
            return mousePos.X - bounds.Width;
        }

        /// <summary>
        /// Returns the first item, in list order, whose bounds contain the pointer, with rightSide
        /// set for that item. Returns null when the pointer is between or outside all items.
        /// </summary>
        private ListViewItem MouseOverItem(ref bool rightSide)
        {
            for (int i = 0; i < lvFrames.Items.Count; i++)
            {
                ListViewItem item = (ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(i);
                if (MouseOver(item, out rightSide))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the item that starts the next row when the pointer is to the right of the last
        /// item in its row, so the gap opens before that item and the drop lands after the row's
        /// end.
        /// </summary>
        private ListViewItem MouseLastOnRow()
        {
            double minDiff = Double.MaxValue;
            ListViewItem prevItem = null;
            for (int i = 0; i < lvFrames.Items.Count; i++)
            {
                ListViewItem item = (ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(i);
                // Along a row, diff shrinks from item to item, so a rise means the list wrapped to
                // a new row. Example: 100-wide items at X 0, 100 and 200 with the pointer at X 350
                // give diffs 250, 150 and 50, then 250 for the next row's first item, which is
                // returned if the third item is on the pointer's row.
                double diff = MouseDiffToRightSide(item);
                if (diff <= 0)
                {
                    // An item on the pointer's row that reaches past the pointer means the pointer
                    // is not beyond the row's end, so no item is chosen.
                    if (ImageExportMain.MouseOnSameRow(item))
                    {
                        return null;
                    }
                }
                else if (diff > minDiff)
                {
                    if (prevItem != null && ImageExportMain.MouseOnSameRow(prevItem))
                    {
                        return item;
                    }
                    minDiff = Double.MaxValue;
                }
                minDiff = diff;
                prevItem = item;
            }
            return null;
        }

        /// <summary>
        /// Scrolls by one row when the pointer is over the edge rows of the visible area, letting
        /// the user drag beyond what is shown.
        /// </summary>
        private void DragScrollView()
        {
            ListViewItem item = null;
            // lastItem trails the loop by one item. In the first loop it ends as the item just
            // above the visible area, and in the second as the one just below it.
            ListViewItem lastItem = null;
            for (int i = 0; i < lvFrames.Items.Count; i++)
            {
                item = (ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(i);
                Point itemLoc = item.TranslatePoint(new Point(0, 0), lvFrames);
                if (itemLoc.Y >= 0)
                {
                    // Found start of list
                    if (ImageExportMain.MouseOnUpperHalfOrAbove(item) && lastItem != null)
                    {
                        // Scroll up a row if inside upper part of item or above
                        lvFrames.ScrollIntoView(lastItem.Content);
                        return;
                    }
                    break;
                }
                lastItem = item;
            }

            lastItem = null;
            for (int i = lvFrames.Items.Count - 1; i >= 0; i--)
            {
                item = (ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(i);
                // An item counts as the visible end when its bottom lies within the list's height.
                if (item.TranslatePoint(new Point(0, 0), lvFrames).Y + item.ActualHeight <= lvFrames.ActualHeight)
                {
                    // Found end of list
                    if (ImageExportMain.MouseOnLowerHalfOrBelow(item) && lastItem != null)
                    {
                        // Scroll down a row if inside lower part of item or below
                        lvFrames.ScrollIntoView(lastItem.Content);
                        return;
                    }
                    break;
                }
                lastItem = item;
            }
        }

        /// <summary>
        /// Opens the gap by animating the item's left margin from 0 to 90 over 200 ms. HoldEnd
        /// keeps the margin at 90 until another animation replaces it.
        /// </summary>
        private void StartDragOverAnimation()
        {
            if (mDragOverItem != null)
            {
                ThicknessAnimation animation = new ThicknessAnimation()
                {
                    From = new Thickness(0),
                    To = new Thickness(90, 0, 0, 0),
                    AccelerationRatio = 0.2,
                    FillBehavior = FillBehavior.HoldEnd,
                    DecelerationRatio = 0.8,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200))
                };
                mDragOverItem.BeginAnimation(ListViewItem.MarginProperty, animation);
            }
        }

        private void StopDragOverAnimation()
        {
            if (mDragOverItem != null)
            {
                // Starts from the current, possibly half-animated margin, so an interrupted
                // opening closes without a jump.
                ThicknessAnimation animation = new ThicknessAnimation()
                {
                    From = mDragOverItem.Margin,
                    To = new Thickness(0),
                    AccelerationRatio = 0.2,
                    FillBehavior = FillBehavior.HoldEnd,
                    DecelerationRatio = 0.8,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200))
                };
                mDragOverItem.BeginAnimation(ListViewItem.MarginProperty, animation);
            }
        }

        /// <summary>
        /// An index equal to Items.Count leaves the current gap unchanged. The end-of-list case is
        /// cleared in HandleDragOver.
        /// </summary>
        private void SwitchDragOver(int newIndex)
        {
            // -1 when there is no gap, so any valid index counts as a change.
            int index = mDragOverItem == null ? -1 : lvFrames.ItemContainerGenerator.IndexFromContainer(mDragOverItem);
            if (index != newIndex)
            {
                if (newIndex < lvFrames.Items.Count)
                {
                    // The old item's gap is closed before mDragOverItem is reassigned, because
                    // StopDragOverAnimation acts on that field.
                    StopDragOverAnimation();
                    mDragOverItem = (ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(newIndex);
                    StartDragOverAnimation();
                }
            }
        }

        private void HandleDragOver()
        {
            bool rightSide = false;
            // Three cases are handled: over an item, past the end of a row, or past the last item.
            // When none applies, for example between two items, the current gap stays.
            ListViewItem item = MouseOverItem(ref rightSide);
            if (item != null)
            {
                int index = lvFrames.ItemContainerGenerator.IndexFromContainer(item);
                // Right half means the drop goes after this item, so the gap moves to the next
                // item. The last item has no next one, so the gap is cleared, which means the end
                // of the list.
                if (rightSide)
                {
                    if (index + 1 < lvFrames.Items.Count)
                    {
                        SwitchDragOver(index + 1);
                    }
                    else
                    {
                        StopDragOverAnimation();
                        mDragOverItem = null;
                    }
                }
                else
                {
                    // Left half means the drop goes before this item.
                    SwitchDragOver(index);
                }
            }
            else
            {
                ListViewItem lastItem = MouseLastOnRow();
                // The animation restarts only when the row-end item differs from the item already
                // holding the gap.
                if (lastItem != null && mDragOverItem != lastItem)
                {
                    StopDragOverAnimation();
                    mDragOverItem = lastItem;
                    StartDragOverAnimation();
                }
                else
                {
                    bool last = false;
                    if (lvFrames.Items.Count > 0)
                    {
                        last = MouseAfter((ListViewItem)lvFrames.ItemContainerGenerator.ContainerFromIndex(lvFrames.Items.Count - 1));
                    }
                    if (last)
                    {
                        StopDragOverAnimation();
                        mDragOverItem = null;
                    }
                }
            }

            // Scrolling is checked on every hover, whichever case applied above.
            DragScrollView();
        }

        /// <summary>
        /// Places the frames in the given order starting at toIndex, moving frames already in the
        /// collection and inserting the rest.
        /// </summary>
        private void InsertOrMoveFrames(IEnumerable<VMImageExportFrame> frames, int toIndex)
        {
            ObservableCollection<VMImageExportFrame> currentFrames = lvFrames.ItemsSource as ObservableCollection<VMImageExportFrame>;
            foreach (VMImageExportFrame frame in frames)
            {
                int index = currentFrames.IndexOf(frame);
                if (index >= 0)
                {
                    // Moving an item from before toIndex shifts everything after it down by one,
                    // hence toIndex - 1. Example: with A B C D and [A, B] dropped at 3, A moves to
                    // 2 (B C A D), then B moves to 2 (C A B D).
                    if (index < toIndex)
                    {
                        currentFrames.Move(currentFrames.IndexOf(frame), toIndex - 1);
                    }
                    else
                    {
                        currentFrames.Move(currentFrames.IndexOf(frame), toIndex);
                    }
                    // The next frame goes right after this one, which keeps the dragged frames
                    // together in their dragged order.
                    toIndex = currentFrames.IndexOf(frame) + 1;
                }
                else
                {
                    // Inserted frames also advance toIndex, so later frames follow them.
                    currentFrames.Insert(toIndex++, frame);
                }
            }
        }
    }
}
