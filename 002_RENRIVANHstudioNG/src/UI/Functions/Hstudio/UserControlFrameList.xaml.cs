/*
 * Hosts the frame list view and keeps its selection, drag-and-drop and lazy frame loading in step
 * with a VMRegularWorkspace data context. Selection changes are pushed to the workspace. A drag
 * packages the workspace's selected frames and an optional thumbnail, and the drag adorner is
 * built from that same data. Whenever the list's items change or its vertical scrollbar moves,
 * pending populate jobs are aborted and new background jobs are queued for a window of items, so
 * only frames near the selection or the scroll position are populated. The pending jobs sit in one
 * list that every abort empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.WPFElements;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

        namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
        {
            /// <summary>
            /// Interaction logic for UserControlFrameList.xaml
            /// </summary>
            public partial class UserControlFrameList : UserControl, INotifyPropertyChanged
            {
                /// <summary>
                /// Registered without metadata, so the property starts as false and the control is
                /// not a drag source unless this is set.
                /// </summary>
                public static readonly DependencyProperty IsDragDropSourceProperty =
                  DependencyProperty.Register("IsDragDropSource", typeof(bool), typeof(UserControlFrameList));


                public bool IsDragDropSource
                {
                    get { return (bool)GetValue(IsDragDropSourceProperty); }
                    set { SetValue(IsDragDropSourceProperty, value); }
                }

                /// <summary>
                /// Holds background dispatcher jobs queued by BeginPopulateOperations;
                /// AbortPopulateOperations aborts and empties it before each new batch is queued.
                /// </summary>
                private List<DispatcherOperation> mPopulateOperations = new List<DispatcherOperation>();

                public UserControlFrameList()
                {
                    InitializeComponent();

                    // In the designer, no events are wired, so no workspace or frames are needed.
                    if (DesignerProperties.GetIsInDesignMode(this)) { return; }

                    ((INotifyCollectionChanged)lvFrames.Items).CollectionChanged += lvFrames_CollectionChanged;

                    lvFrames.SelectionChanged += lvFrames_SelectionChanged;
                    
                    // Drag operation support
                    lvFrames.ListItemStartDrag += (list, dragItem) =>
                    {
                        if (IsDragDropSource == false) return;

                        // The payload is the workspace's whole frame selection, not only the item
                        // under the mouse.
                        List<VMFrameListFrame> draggedItems = (DataContext as VMRegularWorkspace).SelectedFrames.Cast<VMFrameListFrame>().ToList();
                        DataObject dragData = new DataObject();
                        dragData.SetData("VMFrameListFrames", draggedItems);

                        // The thumbnail of the item where the drag started becomes the drag image,
                        // but only when that item has one.
                        if (((VMFrameListFrame)dragItem.Content).Thumb != null)
                        {
                            dragData.SetImage(((VMFrameListFrame)dragItem.Content).Thumb);
                        }

                        // DoDragDrop returns only when the drop ends; only the Copy effect is
                        // offered.
                        DragDrop.DoDragDrop(list, dragData, DragDropEffects.Copy);
                    };

                    // Create drag adorner
                    lvFrames.DragListBegin += (DragEventArgs args) =>
                    {
                        // Returning null means no adorner is shown, for example when the data came
                        // from another source.
                        DragAdorner dragAdorner = null;

                        // Drag operation started, create drag adorner
                        if (IsDragDropSource && args.Data.GetDataPresent("VMFrameListFrames"))
                        {
                            ImageSource imageSource = (args.Data as DataObject).GetImage();
                            List<VMFrameListFrame> draggedItems = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;

                            // The last argument tells the adorner whether more than one frame is
                            // being dragged.
                            dragAdorner = DragAdorner.CreateImagesDragAdorner(lvFrames, imageSource, draggedItems.Count > 1);
                        }

                        return dragAdorner;
                    };
                }

                private void lvFrames_SelectionChanged(object sender, SelectionChangedEventArgs e)
                {
                    VMRegularWorkspace workspace = DataContext as VMRegularWorkspace;
                    // The list's selection becomes the workspace's frame selection.
                    workspace?.FrameSelectionChangedItemsAction(lvFrames.SelectedItems);

                    // Scrolls only when exactly one frame is selected, so the view does not jump
                    // during a multi-selection.
                    if (workspace != null && workspace.SelectedFrames.Count == 1)
                    {
                        if (lvFrames.SelectedItem != null)
                        {
                            lvFrames.ScrollIntoView(lvFrames.SelectedItem);
                        }
                    }
                }

                private void lvFrames_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
                {
                    // Queued jobs refer to item positions that may have shifted, so they are
                    // dropped before new ones are queued.
                    AbortPopulateOperations();

                    if (lvFrames.SelectedItem != null)
                    {
                        int item = lvFrames.Items.IndexOf(lvFrames.SelectedItem);
                        // This is a 40-item window around the selection. For example, index 50
                        // gives items 30 to 69. Index 5 gives -15 to 24, and because negative
                        // indices are skipped, items 0 to 24 are populated.
                        BeginPopulateOperations(item - 20, 40);
                    }
                    else
                    {
                        // With no selection, only the first 20 items are populated.
                        BeginPopulateOperations(0, 20);
                    }
                }

                private void rangeBase_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
                {
                    // Only vertical scrollbar changes count, and the new scroll value is used as
                    // the index of the first item to populate.
                    if (e.OriginalSource is ScrollBar && (e.OriginalSource as ScrollBar).Orientation == Orientation.Vertical)
                    {
                        AbortPopulateOperations();
                        BeginPopulateOperations((int)e.NewValue, 20);
                    }
                }

                private void BeginPopulateOperations(int start, int count)
                {
                    for (int i = start; i < start + count; i++)
                    {
                        // Indices outside the list, items that are not frames, and frames already
                        // populated are all skipped.
                        if (i >= 0 && i < lvFrames.Items.Count && lvFrames.Items[i] is VMFrameListFrame && (((VMFrameListFrame)lvFrames.Items[i]).Populated == false))
                        {
                            // Background priority lets input and rendering run first; each job
                            // receives its frame as the argument to Populate.
                            mPopulateOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                new Action<VMFrameListFrame>((f) => { f.Populate(); }), (lvFrames.Items[i] as VMFrameListFrame)));
                        }
                    }
                }

                private void AbortPopulateOperations()
                {
                    // Jobs that have already run are unaffected by Abort, so the list can be
                    // cleared whatever state its jobs are in.
                    foreach (DispatcherOperation op in mPopulateOperations) { op.Abort(); }
                    mPopulateOperations.Clear();
                }

                /// <summary>
                /// Event is raised when a property of this object has changed.
                /// </summary>
                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Cause PropertyChanged event to be raised.
                /// </summary>
                protected void NotifyPropertyChanged(string strPropertyName)
                {
                    if (null != PropertyChanged)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
                    }
                }

                private void lvFrames_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
                {
                    FrameworkElement element = sender as FrameworkElement;
                    if (element!=null)
                    {
                        ContextMenu menu = element.ContextMenu;
                        // The context menu gets the clicked element's DataContext, so its bindings
                        // act on that item.
                        menu.DataContext = element.DataContext;
                    }
                }
            }
        }
