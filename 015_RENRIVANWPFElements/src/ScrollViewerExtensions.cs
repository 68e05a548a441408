/*
 * Attached behaviours for ScrollViewer. When IsVisibleChildrenChangedSource is set to true, every
 * ScrollChanged raises a bubbling VisibleChildrenChanged event that carries the panel children
 * currently inside the viewport; XAML can attach handlers through the Add/Remove pair. When
 * AutoScroll is set to true, the viewer jumps to the end at once and scrolls to the bottom
 * whenever the height of its content changes. Setting either property back to false unhooks its
 * handler.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.WPFElements
{
    public static class ScrollViewerExtensions
    {
        public class VisibleChildrenChangedEventArgs : RoutedEventArgs
        {
            /// <summary>
            /// VisibleChildren is left unset here; the scroll handler fills it before raising the
            /// event.
            /// </summary>
            public VisibleChildrenChangedEventArgs(RoutedEvent @event) : base(@event) { }

            public IEnumerable<FrameworkElement> VisibleChildren { get; set; }
        }

        /// <summary>
        /// Declared with the plain RoutedEventHandler type, so handlers must cast the args to
        /// VisibleChildrenChangedEventArgs to read VisibleChildren.
        /// </summary>
        public static readonly RoutedEvent VisibleChildrenChangedEvent = EventManager.RegisterRoutedEvent(
            "VisibleChildrenChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
            typeof(ScrollViewerExtensions));

        public static readonly DependencyProperty IsVisibleChildrenChangedSourceProperty =
            DependencyProperty.RegisterAttached(
                "IsVisibleChildrenChangedSource",
                typeof(bool),
                typeof(ScrollViewerExtensions),
                new FrameworkPropertyMetadata(OnIsVisibleChildrenChangedSourceChanged));

        /// <summary>
        /// Returns an empty list when the viewer is hidden, has zero width or height, or its
        /// content is not a Panel. Only direct children of that panel are tested, and a child that
        /// is only partly in view still counts.
        /// </summary>
        public static IEnumerable<FrameworkElement> GetVisibleChildren(this ScrollViewer viewer)
        {
            var children = new List<FrameworkElement>();

            if (viewer.IsVisible
                && viewer.RenderSize.Width != 0
                && viewer.RenderSize.Height != 0
                && viewer.Content is Panel panel) {
                var viewPortBounds = new Rect(new Point(0, 0), viewer.RenderSize);

                foreach (FrameworkElement child in panel.Children) {
                    if (!child.IsVisible) {
                        continue;
                    }

                    // Maps the child's bounds into the viewer's coordinates, so children scrolled
                    // out of view fall outside the viewport rectangle that starts at the viewer's
                    // origin.
                    Rect childBounds = child.TransformToAncestor(viewer)
                        .TransformBounds(new Rect(new Point(0, 0), child.RenderSize));

                    if (viewPortBounds.IntersectsWith(childBounds)) {
                        children.Add(child);
                    }
                }
            }

            return children;
        }

        /// <summary>
        /// The Add/Remove naming follows the WPF attached-event pattern, which lets XAML attach
        /// handlers. Objects that are not a UIElement are ignored.
        /// </summary>
        public static void AddVisibleChildrenChangedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement uiElement) {
                uiElement.AddHandler(VisibleChildrenChangedEvent, handler);
            }
        }

        public static void RemoveVisibleChildrenChangedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement uiElement) {
                uiElement.RemoveHandler(VisibleChildrenChangedEvent, handler);
            }
        }

        public static bool GetIsVisibleChildrenChangedSource(DependencyObject d)
        {
            return (bool)d.GetValue(IsVisibleChildrenChangedSourceProperty);
        }

        public static void SetIsVisibleChildrenChangedSource(DependencyObject d, bool ids)
        {
            d.SetValue(IsVisibleChildrenChangedSourceProperty, ids);
        }

        private static void OnIsVisibleChildrenChangedSourceChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Only a ScrollViewer is hooked; on other elements the property has no effect. The
            // change callback runs only when the value actually changes, so setting true twice
            // does not subscribe twice.
            if (d is ScrollViewer sv) {
                if ((bool)e.NewValue) {
                    sv.ScrollChanged += HandleScrollViewerScrollChanged;
                } else {
                    sv.ScrollChanged -= HandleScrollViewerScrollChanged;
                }
            }
        }

        private static void HandleScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is ScrollViewer sv) {
                var vcargs = new VisibleChildrenChangedEventArgs(VisibleChildrenChangedEvent) {
                    VisibleChildren = sv.GetVisibleChildren()
                };

                // Raised on the viewer itself, so the event bubbles up to its ancestors.
                sv.RaiseEvent(vcargs);
            }
        }

        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached("AutoScroll", typeof(bool),
                typeof(ScrollViewerExtensions), new PropertyMetadata(false, AutoScrollPropertyChanged));

        public static void AutoScrollPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ScrollViewer scrollViewer = obj as ScrollViewer;
            if (scrollViewer != null && (bool)args.NewValue) {
                scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                scrollViewer.ScrollToEnd();
            } else if (scrollViewer != null) {
                scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            }
        }

        private static void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a change in content height triggers this, so a user scroll that changes just
            // the offset is not pulled back to the bottom.
            if (e.ExtentHeightChange != 0) {
                ScrollViewer scrollViewer = sender as ScrollViewer;
                scrollViewer?.ScrollToBottom();
            }
        }

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }
    }
}
