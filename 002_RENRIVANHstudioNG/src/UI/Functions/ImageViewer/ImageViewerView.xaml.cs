/*
 * Code-behind for the image viewer that keeps a thumbnail list box and a tree view in step with a
 * VMImageView data context. List box selection changes are copied into the view model's
 * SelectedFrames. When the list's items change, when it scrolls or when it becomes visible,
 * PopulateThumbs asks the view model to fill only the thumbnails currently on screen. Mouse and
 * key events on the tree view keep IsControlDown matching the state of the Ctrl key.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// Interaction logic for ImageViewerView.xaml
    /// </summary>
    public partial class ImageViewerView : UserControl
    {
        /// <summary>
        /// A dependency property so XAML bindings can react to Ctrl; it defaults to false and is
        /// refreshed by the tree view's mouse-move and key handlers.
        /// </summary>
        public static readonly DependencyProperty IsControlDownProperty =
           DependencyProperty.Register("IsControlDown", typeof(bool), typeof(ImageViewerView), new PropertyMetadata(false));

        public bool IsControlDown
        {
            get { return (bool)GetValue(IsControlDownProperty); }
            set { SetValue(IsControlDownProperty, value); }
        }

        public ImageViewerView()
        {
            InitializeComponent();

            // The handler is attached only if the Items view raises change notifications;
            // otherwise thumbnails are refreshed only by scroll and visibility events.
            if (mThumbsListBox.Items is INotifyCollectionChanged items)
            {
                items.CollectionChanged += HandleThumbsListboxCollectionChanged;
            }
            mThumbsListBox.SelectionChanged += HandleThumbsListboxSelectionChanged;

            // This allows to populate thumbs after ListBox has been updated after being shown for the first time.
            mThumbsListBox.IsVisibleChanged += (s, e) =>
            {
                if (mThumbsListBox.IsVisible)
                {
                    // The 200 ms delay gives the list time to create its item containers, so
                    // GetVisibleChildren can find them.
                    SimpleTimer.Schedule(mThumbsListBox, TimeSpan.FromMilliseconds(200), PopulateThumbs);
                }
            };
        }

        private void HandleThumbsListboxCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Item changes are ignored until a VMImageView is the data context, because
            // PopulateThumbs needs its PopulateFrameThumbs.
            if (!(DataContext is VMImageView))
            {
                return;
            }

            // we make sure that we have the actual selected item, and not that one plus some other items otherwise (in case of multi-selection)
            mThumbsListBox.ScrollIntoView(mThumbsListBox.SelectedItem);

            PopulateThumbs();
        }

        private void HandleThumbsListboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The break limits scrolling to the first added item, so a multi-selection does not
            // jump the list to its last item.
            foreach (var newItem in e.AddedItems)
            {
                (sender as ListBox).ScrollIntoView(newItem);
                break;
            }

            // need to add/remove explicitly due to multi-selection
            if (DataContext is VMImageView viewModel)
            {
                // SelectedFrames is updated from this event's delta only, so it stays correct only
                // while every selection change passes through here; non-frame items are cast to
                // null.
                foreach (var removedItem in e.RemovedItems)
                {
                    viewModel.SelectedFrames.Remove(removedItem as VMImageViewFrame);
                }
                foreach (var addedItem in e.AddedItems)
                {
                    viewModel.SelectedFrames.Add(addedItem as VMImageViewFrame);
                }
            }
        }

        private void HandleThumbScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            PopulateThumbs();
        }

        private void PopulateThumbs()
        {
            if (DataContext is VMImageView viewModel)
            {
                // repopulate any item that is currently visible:
                var visibleChildren = mThumbsListBox.FindVisualChild<ScrollViewer>()?.GetVisibleChildren().Select(v => v.DataContext).OfType<VMImageViewFrame>();
                // The value is null when FindVisualChild finds no ScrollViewer, and then nothing
                // is populated.
                if (visibleChildren != null)
                {
                    viewModel.PopulateFrameThumbs(visibleChildren);
                }
            }
        }

        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking double-clicks handled in the preview phase stops the tree from acting on
            // them, while single clicks pass through.
            if (e.ClickCount > 1)
            {
                e.Handled = true;
            }
        }

        private void TreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moving the mouse over the tree gives it keyboard focus, so its preview key handlers
            // receive Ctrl presses without a click first.
            mTreeView.Focus();
            IsControlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }

        private void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            IsControlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }

        private void TreeView_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            IsControlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }
    }
}
