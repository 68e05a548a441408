using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.WPFElements {
	public class StackedBalloonsPanel : FrameworkElement {
		public ObservableCollection<BalloonPointer> Children => mChildren;
		public Orientation Orientation { get; set; }

		private ObservableCollection<BalloonPointer> mChildren = new ObservableCollection<BalloonPointer>();

		private BalloonPointer[] mChildrenCopy = new BalloonPointer[0];
		private BalloonPointer[] mVisibleChildren = new BalloonPointer[0];

		public StackedBalloonsPanel() {
			mChildren.CollectionChanged += mChildren_CollectionChanged;
			Orientation = Orientation.Vertical;
		}

		protected override Visual GetVisualChild(int index) {
			return mVisibleChildren[index];
		}

		protected override int VisualChildrenCount {
			get {
				return mVisibleChildren.Length;
			}
		}

		protected override Size MeasureOverride(Size constraint) {
			if (Children.Count == 0) {
				return new Size();
			}


			foreach (var c in Children) {
				c.Measure(constraint);
			}

			double lastBottom = 0;
			double maxWidth = 0;

			double bufferBetweenItems = 1;

			var sortedChildren = mChildren.OrderBy(b => b.PointLocation.Y).ToArray();

			var children = new double[sortedChildren.Length];
			var childrenHeight = new double[sortedChildren.Length];
			int i = 0;
			for (i = 0; i < sortedChildren.Length; i++) {
				childrenHeight[i] = sortedChildren[i].DesiredSize.Height;
			}

			// Seeding with the first child's height means a single label reports its own height as
			// the desired height, since the loop below only updates this when i > 0.
			lastBottom = childrenHeight[0];
			for (i = 0; i < sortedChildren.Length; i ++) {
				var item = sortedChildren[i];
				var height = childrenHeight[i];

				maxWidth = Math.Max(maxWidth, item.DesiredSize.Width);

				var newTop = item.PointLocation.Y - height/2.0;

				if (newTop < 0) {
					newTop = 0;
				} else if (newTop + height > constraint.Height) {
					newTop = constraint.Height - height;
				}

				if (i > 0) {
					var bottom = children[i - 1] + childrenHeight[i - 1] + bufferBetweenItems;
					if (bottom > newTop) {
						//we will need to make space
						//we attempt to make space by shifting the preceding labels up as much as we can, starting at the closest one, and moving ourselves down.
						//if not all of the space can be made, the label is placed below the previous one anyway (even if it overlaps)
						double offset = 0;
						if (bottom + height > constraint.Height) {
							offset = bottom + height - constraint.Height;
						}
						else {
							// When there is room below, half the overlap is taken from the earlier
							// labels and the current label moves down to absorb the rest.
							offset = (bottom - newTop) / 2;
						}
						// Walks back from the nearest earlier label; each one may rise only as far
						// as the gap above it, down to the previous label's bottom plus the buffer
						// or 0 for the first, so labels never cross or go above the top.
						for (var j = i - 1; j >= 0 && offset > 0; j--) {
							double top = j > 0 ? children[j - 1] + childrenHeight[j - 1] + bufferBetweenItems : 0;
							if (children[j] - top > 0) {
								double newOffset = Math.Min(offset, children[j] - top);

								//move the preceding items
								for (var k = j; k < i; k++) {
									children[k] -= newOffset;
								}
								offset -= newOffset;
							}
						}
					}
					//reset the last bottom position to be as low as possible, and also, account for the added height to the current control. This means that overlapped items are fixed
					bottom = children[i - 1] + childrenHeight[i - 1] + bufferBetweenItems;
					lastBottom = bottom - bufferBetweenItems;
					if (bottom > newTop) {
						newTop = bottom;
						// The loop exits here, so i is the first label that could not fit; it and
						// every later label are neither positioned nor kept visible.
						if (newTop + height > constraint.Height) {
							//ok, we need to trim this thing
							break;
						}
					}
				}

				children[i] = newTop;

			}

			var lastChild = i - 1;
			for (i = 0; i <= lastChild; i++) {
				sortedChildren[i].Top = children[i];
			}

			//now, the logical bits
			var oldVisible = mVisibleChildren;
			var newVisible = sortedChildren.Take(lastChild + 1).ToArray();

			// Only visuals that changed membership are added or removed, so labels that stay
			// visible are not detached and reattached on every measure.
			foreach(var c in newVisible.Where(p => !oldVisible.Contains(p))) {
				AddVisualChild(c);
			}
			foreach (var c in oldVisible.Where(p => !newVisible.Contains(p))) {
				RemoveVisualChild(c);
			}
			mVisibleChildren = newVisible;

			// An infinite constraint height can carry through to here, and WPF does not accept a
			// NaN or infinite desired size.
			if (double.IsNaN(lastBottom) || double.IsInfinity(lastBottom)) {
				lastBottom = 0;
			}

			return new Size(maxWidth, lastBottom);
		}

		protected override Size ArrangeOverride(Size arrangeSize) {
			foreach(var c in mVisibleChildren) {
				c.Arrange(new Rect(new Point(0, 0), arrangeSize));
			}
			return arrangeSize;
		}

		private void mChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			// Every change rebuilds the logical children from the previous snapshot and clears the
			// visuals; the next measure decides again which labels are shown.
			foreach (var c in mVisibleChildren) {
				RemoveVisualChild(c);
			}
			foreach (var c in mChildrenCopy) {
				RemoveLogicalChild(c);
			}
			foreach (var c in mChildren) {
				AddLogicalChild(c);
			}

			mVisibleChildren = new BalloonPointer[0];
			mChildrenCopy = mChildren.ToArray();
			InvalidateMeasure();
		}
	}
}
