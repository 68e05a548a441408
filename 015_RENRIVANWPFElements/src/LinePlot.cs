/*
 * Draws one or more line graphs against a shared series (horizontal) scale and a left and optional
 * right value scale, with a guider line, per-graph point balloons, a hover balloon, a legend and a
 * slider docked around the drawing grid. Graphs come either from the Graphs collection or from
 * GraphsSource, where each source item gets a generated LinePlotGraph whose DataContext is that
 * item. Series points come from SeriesPoints or are rebuilt from SeriesPointsSource through the
 * key, label and distance path bindings. Every graph that belongs to the plot is an entry in
 * mGraphData, and additions, removals and series changes all end in RecalcSeriesScale,
 * RecalcValueScales and RecalcGraphs. The visual tree is assembled in OnInitialized, so scales and
 * hover balloon settings are read from whatever was assigned before that point.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RENRIVAN.Common;

namespace RENRIVAN.WPFElements {

    /// <summary>
    /// The plot's behaviour is driven by property changes routed through OnPropertyChanged, by
    /// collection change events on graphs and series points, and by internal callbacks that each
    /// LinePlotGraph makes into this control.
    /// </summary>
    public class LinePlot : PlotBase {

        /// <summary>
        /// Default scales are created here so that OnInitialized can add them to mGrid. Assigning
        /// null to RightValueScale is ignored by its setter, so there is no right scale unless a
        /// non-null one is assigned before initialization.
        /// </summary>
        public LinePlot() {
            LeftValueScale = new LinePlotValueScale();
            RightValueScale = null;
            SeriesScale = new LinePlotSeriesScale();

            // Edits to the local point list only trigger a rebuild when no SeriesPointsSource is
            // set. HandleSeriesPointsListChange checks for that.
            this.mSeriesPoints.CollectionChanged += (s, e) => {
                this.HandleSeriesPointsListChange();
            };
            this.mGraphs.CollectionChanged += HandleGraphsCollectionChanged;

            //create the balloon visual template...
            var pointBallonDt = new DataTemplate();
            // The default balloon template is a horizontal StackPanel holding one bold white
            // TextBlock, padded by 4, bound to the data point's Value. It is sealed, and the same
            // instance serves both the pinned balloons and the hover balloon.
            pointBallonDt.DataType = typeof(LinePlotDataPoint);
            var pointBallonDtSpfe = new FrameworkElementFactory(typeof(StackPanel));
            pointBallonDtSpfe.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var pointBallonDataTextDsc = new FrameworkElementFactory(typeof(TextBlock));
            pointBallonDataTextDsc.SetBinding(TextBlock.TextProperty, new Binding("Value"));
            pointBallonDataTextDsc.SetValue(TextBlock.PaddingProperty, new Thickness(4));
            pointBallonDataTextDsc.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            pointBallonDataTextDsc.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            pointBallonDtSpfe.AppendChild(pointBallonDataTextDsc);
            pointBallonDt.VisualTree = pointBallonDtSpfe;
            pointBallonDt.Seal();
            PointBalloonContentTemplate = pointBallonDt;
            HoverPointBalloonContentTemplate = pointBallonDt;

            // Enter and leave only toggle the guider in MouseOver mode, and only while
            // mGuiderCanShow is true. UpdateGuider sets that flag from whether GuiderKey matches a
            // series point.
            mGrid.MouseEnter += (s, e) => {
                if (GuiderVisibility == LinePlotGuiderVisibility.MouseOver && mGuiderCanShow) {
                    mGuider.Visibility = Visibility.Visible;
                }
            };
            mGrid.MouseLeave += (s, e) => {
                if (GuiderVisibility == LinePlotGuiderVisibility.MouseOver && mGuiderCanShow) {
                    mGuider.Visibility = Visibility.Collapsed;
                }
            };
            // The X position relative to the graph panel is mapped to the closest series point,
            // and that point's key goes into GuiderKey. OnPropertyChanged then moves the guider
            // and the balloons. A null result, for example with no series points, leaves the
            // current key unchanged.
            mGrid.MouseMove += (s, e) => {
                if (GuiderBehavior == LinePlotGuiderBehavior.FollowMouse) {
                    var point = mSeriesScale.ClosestPoint(e.GetPosition(this.mGraphPanel).X);
                    if (point != null) {
                        GuiderKey = point.Key;
                    }
                }
            };
            // Same mapping as the move handler, but applied only when the left button is released
            // in ClickToMove mode.
            mGrid.MouseLeftButtonUp += (s, e) => {
                if (GuiderBehavior == LinePlotGuiderBehavior.ClickToMove) {
                    var point = mSeriesScale.ClosestPoint(e.GetPosition(this.mGraphPanel).X);
                    if (point != null) {
                        GuiderKey = point.Key;
                    }
                }
            };
        }

        /// <summary>
        /// Only mGrid is rendered, at 96 DPI and at its actual size truncated to whole pixels. The
        /// legend and the slider sit outside mGrid in the dock panel, so they are not part of the
        /// image.
        /// </summary>
        public override BitmapSource GetGraphAreaAsBitmap() {
            var bitmap = new RenderTargetBitmap((int)mGrid.ActualWidth, (int)mGrid.ActualHeight, 96, 96, PixelFormats.Default);
            bitmap.Render(mGrid);
            return bitmap;
        }

        /// <summary>
        /// This bubbling routed event is raised from OnPropertyChanged whenever HoverGraphProperty
        /// changes.
        /// </summary>
        public event RoutedEventHandler HoverGraphChanged {
            add { AddHandler(HoverGraphChangedEvent, value); }
            remove { RemoveHandler(HoverGraphChangedEvent, value); }
        }

        public void RaiseHoverGraphChangedEvent() {
            var newEventArgs = new RoutedEventArgs(HoverGraphChangedEvent);
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// OnPropertyChanged maps this flag to the legend's Visibility, and OnInitialized applies
        /// it once at startup.
        /// </summary>
        public bool LegendEnabled {
            set { SetValue(LegendEnabledProperty, value); }
            get { return (bool)GetValue(LegendEnabledProperty); }
        }

        /// <summary>
        /// This flag is read only in OnInitialized to set the slider's visibility.
        /// OnPropertyChanged has no branch for it, so later changes do not update the slider.
        /// </summary>
        public bool RangeSelectorEnabled {
            set { SetValue(RangeSelectorEnabledProperty, value); }
            get { return (bool)GetValue(RangeSelectorEnabledProperty); }
        }

        /// <summary>
        /// Changes to this collection go through HandleGraphsCollectionChanged into the same
        /// mGraphData map that GraphsSource uses.
        /// </summary>
        public ObservableCollection<LinePlotGraph> Graphs {
            get { return mGraphs; }
        }

        /// <summary>
        /// Both values are read only when a graph's balloon is first created in UpdateBalloons.
        /// Balloons that already exist keep the style and content they were built with.
        /// </summary>
        public Style PointBalloonStyle { get; set; }
        public DataTemplate PointBalloonContentTemplate { get; set; }

        /// <summary>
        /// While SeriesPointsSource is set, this collection is cleared and refilled from the source
        /// on every source change, so direct edits do not persist past the next rebuild.
        /// </summary>
        public ObservableCollection<LinePlotSeriesPoint> SeriesPoints {
            get { return mSeriesPoints; }
        }

        /// <summary>
        /// Items that are already LinePlotSeriesPoint objects are used as they are. Any other item
        /// is wrapped only when all three path properties are non-null, and otherwise it is
        /// skipped.
        /// </summary>
        public System.Collections.IEnumerable SeriesPointsSource {
            set { SetValue(SeriesPointsSourceProperty, value); }
            get { return (System.Collections.IEnumerable)GetValue(SeriesPointsSourceProperty); }
        }

        public string SeriesPointsKeyPath {
            set { SetValue(SeriesPointsKeyPathProperty, value); }
            get { return (string)GetValue(SeriesPointsKeyPathProperty); }
        }

        public string SeriesPointsLabelPath {
            set { SetValue(SeriesPointsLabelPathProperty, value); }
            get { return (string)GetValue(SeriesPointsLabelPathProperty); }
        }

        public string SeriesPointsDistancePath {
            set { SetValue(SeriesPointsDistancePathProperty, value); }
            get { return (string)GetValue(SeriesPointsDistancePathProperty); }
        }

        /// <summary>
        /// Null is ignored. A scale change redraws the graphs and repositions the guider, because
        /// the guider's position comes from this scale. Turning off hit testing lets mouse input
        /// reach mGrid's handlers through the scale.
        /// </summary>
        public LinePlotSeriesScale SeriesScale {
            get { return mSeriesScale; }
            set {
                if (value != null) {
                    mSeriesScale = value;
                    this.mSeriesScale.Plot = this;
                    this.mSeriesScale.ScaleChanged += (s) => {
                        RecalcGraphs();
                        UpdateGuider();
                    };
                    this.mSeriesScale.IsHitTestVisible = false;
                    RecalcSeriesScale();
                }
            }
        }

        /// <summary>
        /// Null is ignored. The scale is fixed to the left side. Its changes only redraw the
        /// graphs, since the guider depends on the series scale alone.
        /// </summary>
        public LinePlotValueScale LeftValueScale {
            get { return mLeftValueScale; }
            set {
                if (value != null) {
                    mLeftValueScale = value;
                    this.mLeftValueScale.Placement = PlotScalePlacement.Left;
                    this.mLeftValueScale.Plot = this;
                    this.mLeftValueScale.ScaleChanged += (s) => {
                        RecalcGraphs();
                    };
                    this.mLeftValueScale.IsHitTestVisible = false;
                    RecalcValueScales();
                }
            }
        }

        /// <summary>
        /// Same pattern as the left scale. This scale appears in mGrid only if it is non-null when
        /// OnInitialized runs.
        /// </summary>
        public LinePlotValueScale RightValueScale {
            get { return mRightValueScale; }
            set {
                if (value != null) {
                    mRightValueScale = value;
                    this.mRightValueScale.Placement = PlotScalePlacement.Right;
                    this.mRightValueScale.Plot = this;
                    this.mRightValueScale.ScaleChanged += (s) => {
                        RecalcGraphs();
                    };
                    this.mRightValueScale.IsHitTestVisible = false;
                    RecalcValueScales();
                }
            }
        }

        /// <summary>
        /// This defaults to true. While it is true, RecalcValueScales overwrites the left scale's
        /// MinValue and MaxValue from the graphs that are shown on the left.
        /// </summary>
        public bool LeftValueScaleAutoRange {
            get { return (bool)GetValue(LeftValueScaleAutoRangeProperty); }
            set { SetValue(LeftValueScaleAutoRangeProperty, value); }
        }

        public bool RightValueScaleAutoRange {
            get { return (bool)GetValue(RightValueScaleAutoRangeProperty); }
            set { SetValue(RightValueScaleAutoRangeProperty, value); }
        }

        /// <summary>
        /// This returns the same collection as SeriesPoints. It is used as the range for graph min
        /// and max lookups and for finding the guider point.
        /// </summary>
        public ObservableCollection<LinePlotSeriesPoint> CurrentSeriesRange {
            get { return this.mSeriesPoints; }
        }

        public LinePlotGraph HoverGraph {
            get { return (LinePlotGraph)GetValue(HoverGraphProperty); }
            private set { SetValue(HoverGraphPropertyKey, value); }
        }

        /// <summary>
        /// The key is compared with each series point's Key using object.Equals. When no point
        /// matches, UpdateGuider hides the guider and UpdateBalloons hides every balloon.
        /// </summary>
        public object GuiderKey {
            get { return GetValue(GuiderKeyProperty); }
            set { SetValue(GuiderKeyProperty, value); }
        }

        public LinePlotGuiderVisibility GuiderVisibility {
            get { return (LinePlotGuiderVisibility)GetValue(GuiderVisibilityProperty); }
            set { SetValue(GuiderVisibilityProperty, value); }
        }

        public LinePlotGuiderBehavior GuiderBehavior {
            get { return (LinePlotGuiderBehavior)GetValue(GuiderBehaviorProperty); }
            set { SetValue(GuiderBehaviorProperty, value); }
        }

        /// <summary>
        /// This is true while mGraphsToRender holds at least one graph, as set by GraphToRender and
        /// cleared by GraphRendered.
        /// </summary>
        public bool Busy {
            get { return (bool)GetValue(BusyProperty); }
            set { SetValue(BusyProperty, value); }
        }

        /// <summary>
        /// A graph calls this when it changes. Calls from graphs that are no longer in mGraphData
        /// are dropped.
        /// </summary>
        internal void GraphChanged(LinePlotGraph graph) {
            // if graph has been removed...
            if (!this.mGraphData.ContainsKey(graph)) {
                return;
            }

            // This returns true when auto-ranging moved a value scale bound. In that case the
            // per-graph step below is skipped.
            var handled = RecalcValueScales();

            if (!handled) {
                // Panel membership follows Show, and balloons are refreshed only when membership
                // actually changes, the same as one pass of RecalcGraphs. The graph is then
                // recalculated either way.
                if (!graph.Show) {
                    var visual = mGraphPanel.Children.FirstOrDefault(c => c == graph);
                    if (visual != null) {
                        mGraphPanel.Children.Remove(graph);
                        UpdateBalloons(graph);
                    }
                }
                else {
                    var visual = mGraphPanel.Children.FirstOrDefault(c => c == graph);
                    if (visual == null) {
                        mGraphPanel.Children.Add(graph);
                        UpdateBalloons(graph);
                    }
                }
                graph.Recalc();
            }
        }

        /// <summary>
        /// A graph is queued once no matter how many times it is reported, and any queued graph
        /// makes the plot Busy.
        /// </summary>
        internal void GraphToRender(LinePlotGraph graph) {
            if (!mGraphsToRender.Contains(graph)) {
                mGraphsToRender.Add(graph);
                Busy = true;
            }
        }

        /// <summary>
        /// Busy clears only when the last queued graph reports. For example, with A and B queued, A
        /// finishing leaves Busy true and B finishing sets it to false. Graphs that were not queued
        /// are ignored.
        /// </summary>
        internal void GraphRendered(LinePlotGraph graph) {
            if (mGraphsToRender.Contains(graph)) {
                mGraphsToRender.Remove(graph);
                if (mGraphsToRender.Count == 0) {
                    Busy = false;
                }
            }
        }

        /// <summary>
        /// A null argument refreshes every graph's balloon, and a graph not in mGraphData refreshes
        /// nothing. A balloon is shown only when its graph is shown, ShowPointBalloon is set,
        /// GuiderKey matches a series point, the graph has a data point at that series point, and
        /// that point lies inside the graph panel. In every other case an existing balloon is
        /// collapsed rather than removed.
        /// </summary>
        internal void UpdateBalloons(PlotGraph graph = null) {
            List<GraphData> graphDatas;
            if (graph == null) {
                graphDatas = mGraphData.Values.ToList();
            }
            else {
                graphDatas = new List<GraphData>();
                var graphData = mGraphData.Values.FirstOrDefault(d => d.graph == graph);
                if (graphData != null) {
                    graphDatas.Add(graphData);
                }
            }
            foreach (var d in graphDatas) {
                bool balloonVisible = false;
                if (d.graph.Show && d.graph.ShowPointBalloon) {
                    var point = GetGuiderSeriesPoint();
                    if (point != null) {
                        var dataPoint = d.graph.GetPoint(point);
                        if (dataPoint != null) {
                            var dataPointLocation = d.graph.GetPointPosition(point);
                            // The rectangle starts at 0,0 with the panel's render size, so a data
                            // point drawn outside the visible panel area hides its balloon.
                            if (new Rect(mGraphPanel.RenderSize).Contains(dataPointLocation)) {
                                // Each graph gets at most one balloon, created on first need and
                                // reused afterwards. Its background follows the graph's Brush
                                // through a binding.
                                if (d.balloon == null) {
                                    // create the balloon...
                                    d.balloon = new BalloonPointer() {
                                        Child = PointBalloonContentTemplate.LoadContent() as FrameworkElement,
                                        Style = PointBalloonStyle
                                    };

                                    d.balloon.SetBinding(BalloonPointer.BackgroundProperty,
                                                       new Binding("Brush") { Source = d.graph });

                                    this.mBalloonPanel.Children.Add(d.balloon);
                                }
                                d.balloon.DataContext = dataPoint;
                                d.balloon.PointLocation = d.graph.GetPointPosition(point);
                                balloonVisible = true;
                            }
                        }
                    }
                }
                if (d.balloon != null) {
                    d.balloon.Visibility = balloonVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Bringing the graph to the front keeps a hovered line above the others. Nothing is
        /// restored when hovering ends.
        /// </summary>
        internal void GraphHovering(LinePlotGraph graph, bool hovering) {
            if (hovering) {
                mGraphPanel.MoveVisualToFront(graph);
            }
        }

        /// <summary>
        /// The hover balloon is passed on only when the graph allows it. Then the pinned balloon
        /// panel fades over 0.3 s: to 0 while a data point is hovered, or, when dataPoint is null,
        /// with To left null, which makes the DoubleAnimation run back to the panel's base Opacity.
        /// </summary>
        internal void GraphPointHovering(LinePlotGraph graph, Object dataPoint, Point hoverPoint = new Point()) {
            DoPointHovering(mGraphData.Keys, graph, dataPoint, hoverPoint, (graph.ShowHoverPointBalloon) ? this.mHoverBalloon : null);
            var hoverBalloonOpacityAnimation = new DoubleAnimation();
            hoverBalloonOpacityAnimation.To = (dataPoint != null) ? 0 : new Nullable<double>();
            hoverBalloonOpacityAnimation.Duration = new Duration(TimeSpan.FromSeconds(.3));
            mBalloonPanel.BeginAnimation(OpacityProperty, hoverBalloonOpacityAnimation);
        }

        /// <summary>
        /// This record belongs to one graph in mGraphData. Its balloon stays null until
        /// UpdateBalloons first needs it.
        /// </summary>
        class GraphData {
            public LinePlotGraph graph;
            public BalloonPointer balloon;
        }

        // protected

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
            base.OnPropertyChanged(e);

            if (e.Property == GraphsSourceProperty) {
                this.HandleGraphsSourceChanged();
            }
            else if (e.Property == GraphStyleProperty) {
                // A style change regenerates the source-made graphs so that the new GraphStyle is
                // applied to fresh instances.
                this.HandleGraphsSourceChanged();
            }
            else if (e.Property == SeriesPointsSourceProperty) {
                // The source's own change notifications trigger the same rebuild, so points added
                // later are picked up. The old source's handler is removed first.
                if (e.OldValue is INotifyCollectionChanged oldSource) {
                    oldSource.CollectionChanged -= HandleSeriesPointsSourceCollectionChanged;
                }
                if (this.SeriesPointsSource is INotifyCollectionChanged) {
                    (this.SeriesPointsSource as INotifyCollectionChanged).CollectionChanged += HandleSeriesPointsSourceCollectionChanged;
                }
                this.HandleSeriesPointsSourceChange();
            }
            else if (e.Property == SeriesPointsKeyPathProperty ||
                     e.Property == SeriesPointsLabelPathProperty ||
                     e.Property == SeriesPointsDistancePathProperty) {

                // A changed path affects how every non-LinePlotSeriesPoint item is wrapped, so all
                // points are rebuilt.
                this.HandleSeriesPointsSourceChange();
            }
            else if (e.Property == HoverGraphProperty) {
                RaiseHoverGraphChangedEvent();
            }
            else if (e.Property == GuiderKeyProperty) {
                // The guider is updated before the balloons. UpdateGuider refreshes
                // mGuiderCanShow, and both calls look up the same guider series point.
                UpdateGuider();
                UpdateBalloons();
            }
            else if (e.Property == GuiderVisibilityProperty) {
                UpdateGuider();
            }
            else if (e.Property == LegendEnabledProperty) {
                mLegend.Visibility = LegendEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (e.Property == LeftValueScaleAutoRangeProperty ||
                     e.Property == RightValueScaleAutoRangeProperty) {
                RecalcValueScales();
            }
            else if (e.Property == GraphAreaSquareProperty) {
                // Turning square mode on or off changes the margins of every grid child.
                SetGraphMargins();
            }
        }

        /// <summary>
        /// The hover balloon reads HoverPointBalloonContentTemplate and HoverPointBalloonStyle only
        /// here, so they must be set before initialization. It starts fully transparent.
        /// </summary>
        protected override void OnInitialized(EventArgs e) {
            base.OnInitialized(e);

            this.mHoverBalloon = new BalloonPointer() { Orientation = Orientation.Vertical, PointerDistance = 30 };
            this.mHoverBalloon.Opacity = 0;
            this.mHoverBalloon.Child = new ContentControl() {
                ContentTemplate = this.HoverPointBalloonContentTemplate
            };
            this.mHoverBalloon.Style = this.HoverPointBalloonStyle;
            mHoverBalloonPanel.Children.Add(this.mHoverBalloon);

            // Square mode depends on the grid's actual size, so margins are recomputed on every
            // resize.
            mGrid.SizeChanged += (s, se) => {
                SetGraphMargins();
            };
            // The order of addition sets the drawing order: scales, then guider, then graphs, then
            // pinned balloons, then the hover balloon, with the right scale drawn last on top.
            mGrid.Children.Add(mSeriesScale);
            mGrid.Children.Add(mLeftValueScale);
            mGrid.Children.Add(mGuider);
            mGrid.Children.Add(mGraphPanel);
            mGrid.Children.Add(mBalloonPanel);
            mGrid.Children.Add(mHoverBalloonPanel);
            if (mRightValueScale != null) {
                mGrid.Children.Add(mRightValueScale);
            }
            this.mLegend.Visibility = LegendEnabled ? Visibility.Visible : Visibility.Collapsed;
            this.mLegend.SetValue(DockPanel.DockProperty, Dock.Right);
            this.mRangeSelector.Visibility = RangeSelectorEnabled ? Visibility.Visible : Visibility.Collapsed;
            this.mRangeSelector.SetValue(DockPanel.DockProperty, Dock.Bottom);
            // The slider docks at the bottom and the legend at the right. mGrid is added last, so
            // the dock panel lets it fill the remaining space.
            var dockPanel = new DockPanel();
            dockPanel.Children.Add(mRangeSelector);
            dockPanel.Children.Add(mLegend);
            dockPanel.Children.Add(mGrid);
            BindingOperations.SetBinding(mGrid, Control.BackgroundProperty, new Binding("Background") { Source = this });
            BindingOperations.SetBinding(dockPanel, Control.BackgroundProperty, new Binding("Background") { Source = this });
            Content = dockPanel;
        }

        // private

        private void HandleSeriesPointsListChange() {
            if (SeriesPointsSource == null) {
                foreach (var p in this.mSeriesPoints) {
                    p.Plot = this;
                }
                InvokeSeriesChanged();
            }
        }

        private void HandleSeriesPointsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            this.HandleSeriesPointsSourceChange();
        }

        /// <summary>
        /// When the source is null, only the Clear runs. Its CollectionChanged event reaches
        /// HandleSeriesPointsListChange, which sees no source and schedules the recalculation.
        /// </summary>
        private void HandleSeriesPointsSourceChange() {
            this.mSeriesPoints.Clear();

            if (this.SeriesPointsSource != null) {
                foreach (var o in SeriesPointsSource) {
                    if (o is LinePlotSeriesPoint) {
                        this.mSeriesPoints.Add(o as LinePlotSeriesPoint);
                    }
                    else if (SeriesPointsKeyPath != null && SeriesPointsLabelPath != null &&
                             SeriesPointsDistancePath != null) {

                        // The bindings keep the wrapped point's Key, Label and Distance in step
                        // with the source item's properties.
                        var newSeriesPoint = new LinePlotSeriesPoint();
                        BindingOperations.SetBinding(newSeriesPoint, LinePlotSeriesPoint.KeyProperty, new Binding(SeriesPointsKeyPath) { Source = o });
                        BindingOperations.SetBinding(newSeriesPoint, LinePlotSeriesPoint.LabelProperty, new Binding(SeriesPointsLabelPath) { Source = o });
                        BindingOperations.SetBinding(newSeriesPoint, LinePlotSeriesPoint.DistanceProperty, new Binding(SeriesPointsDistancePath) { Source = o });
                        this.mSeriesPoints.Add(newSeriesPoint);
                    }
                }
                // Every point needs its Plot set to this control, whether it came from the source
                // directly or was wrapped.
                foreach (var p in this.mSeriesPoints) {
                    p.Plot = this;
                }
                InvokeSeriesChanged();
            }
        }

        /// <summary>
        /// This coalesces bursts of changes. The flag stays set until the Background-priority
        /// callback runs, so adding 100 points one by one schedules a single recalculation. The
        /// flag is cleared first inside the callback, so a change made during the recalculation
        /// schedules another pass.
        /// </summary>
        internal void InvokeSeriesChanged() {
            if (!mSeriesChangedInvoked) {
                mSeriesChangedInvoked = true;
                this.Dispatcher.BeginInvoke((Action)(() => {
                    mSeriesChangedInvoked = false;
                    // The series scale goes first because the value scales and the graphs use the
                    // updated series positions and range.
                    RecalcSeriesScale();
                    RecalcValueScales();
                    RecalcGraphs();
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// A negative index or one beyond the current count appends. For example, a
        /// NewStartingIndex of -1 places the legend entries at the end. Each added graph takes the
        /// next legend slot.
        /// </summary>
        private void AddGraphs(IList<LinePlotGraph> graphs, int index = -1) {
            if (index < 0 || index > this.mGraphData.Count) {
                index = this.mGraphData.Count;
            }

            foreach (var g in graphs) {
                var data = new GraphData();
                data.graph = g;
                data.balloon = null;
                data.graph.Plot = this;
                // GraphStyleSelector takes priority over GraphStyle, and it is called with the
                // graph's DataContext, which is the source item for generated graphs.
                data.graph.Style = (GraphStyleSelector != null) ? GraphStyleSelector.SelectStyle(data.graph.DataContext, data.graph) : GraphStyle;
                // This subscribes to the graph's own change event so its balloon follows its data.
                // It is separate from the internal GraphChanged method of this control.
                data.graph.GraphChanged += (graph) => {
                    UpdateBalloons(graph);
                };
                this.mGraphData[g] = data;
                this.mLegend.AddEntryForGraph(data.graph, index++);
            }

            // Auto-ranged bounds depend on which graphs are present, so they are recomputed before
            // the graphs are redrawn against them.
            RecalcValueScales();
            RecalcGraphs();
        }

        /// <summary>
        /// Each graph's visual, balloon, legend entry and map entry are removed. The value scales
        /// are then recomputed from the graphs that remain.
        /// </summary>
        private void RemoveGraphs(IList<LinePlotGraph> graphs) {
            foreach (var g in graphs) {
                this.mGraphPanel.Children.Remove(g);
                GraphData data;
                if (this.mGraphData.TryGetValue(g, out data)) {
                    if (data.balloon != null) {
                        this.mBalloonPanel.Children.Remove(data.balloon);
                    }
                }
                this.mLegend.RemoveEntryForGraph(g);
                this.mGraphData.Remove(g);
            }

            RecalcValueScales();
            RecalcGraphs();
        }

        /// <summary>
        /// Everything is cleared first. With a null list the scales and graphs are still
        /// recalculated, which AddGraphs would otherwise do.
        /// </summary>
        private void ResetGraphs(IList<LinePlotGraph> graphs) {
            this.mGraphPanel.Children.Clear();
            this.mBalloonPanel.Children.Clear();
            this.mLegend.RemoveAllEntries();
            this.mGraphData.Clear();

            if (graphs != null) {
                AddGraphs(graphs);
            }
            else {
                RecalcValueScales();
                RecalcGraphs();
            }
        }

        /// <summary>
        /// On Reset the plot rebuilds from the current contents of mGraphs. For other actions, old
        /// items are removed before new ones are added, so a Move or Replace removes the graph and
        /// then reinserts it at NewStartingIndex.
        /// </summary>
        private void HandleGraphsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) {
            if (args.Action == NotifyCollectionChangedAction.Reset) {
                ResetGraphs(mGraphs);
            }
            else {
                if (args.OldItems != null) {
                    var oldList = new List<LinePlotGraph>();
                    foreach (var o in args.OldItems) {
                        oldList.Add(o as LinePlotGraph);
                    }
                    RemoveGraphs(oldList);
                }
                if (args.NewItems != null) {
                    var newList = new List<LinePlotGraph>();
                    foreach (var o in args.NewItems) {
                        newList.Add(o as LinePlotGraph);
                    }
                    AddGraphs(newList, args.NewStartingIndex);
                }
            }
        }

        /// <summary>
        /// A new view is wired up, and the old view's handler is removed so that stale
        /// notifications stop.
        /// </summary>
        private void HandleGraphsSourceChanged() {

            var newCollectionView = CollectionViewSource.GetDefaultView(this.GraphsSource);
            if (mGraphsSourceCollectionView != null) {
                mGraphsSourceCollectionView.CollectionChanged -= HandleGraphsSourceCollectionChanged;
            }
            mGraphsSourceCollectionView = newCollectionView;
            if (mGraphsSourceCollectionView != null) {
                mGraphsSourceCollectionView.CollectionChanged += HandleGraphsSourceCollectionChanged;
            }

            // Graphs are regenerated only when a style or selector is set. Otherwise only the view
            // subscription changes and the existing graphs are left as they are.
            if (GraphStyle != null || GraphStyleSelector != null) {
                // rebuild all graphs with new style...
                var graphs = new List<LinePlotGraph>();
                if (mGraphsSourceCollectionView != null) {
                    foreach (var o in mGraphsSourceCollectionView) {
                        graphs.Add(new LinePlotGraph() { DataContext = o });
                    }
                }
                ResetGraphs(graphs);
            }
        }
        /// <summary>
        /// On Reset the current graphs are matched to the view's items by comparing DataContext
        /// with the == operator on object, which is reference equality. Graphs without a matching
        /// item are removed, items without a graph get a new one, and the legend is reordered to
        /// follow the view.
        /// </summary>
        private void HandleGraphsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) {
            if (args.Action == NotifyCollectionChangedAction.Reset) {

                // remove any graphs that don't have items in collection...
                var graphsToRemove = new List<LinePlotGraph>();
                foreach (var g in mGraphData.Keys) {
                    var stayAround = (from o in mGraphsSourceCollectionView.Cast<Object>()
                                      where g.DataContext == o
                                      select o).Any();
                    if (!stayAround) {
                        graphsToRemove.Add(g);
                    }
                }
                RemoveGraphs(graphsToRemove);

                // add any graphs for items that don't have a graph already (ignore graphs alreadys in collection)...
                var graphsToAdd = new List<LinePlotGraph>();
                foreach (var o in mGraphsSourceCollectionView) {
                    var previouslyAdded = (from g in mGraphData.Keys
                                           where g.DataContext == o
                                           select g).Any();
                    if (!previouslyAdded) {
                        graphsToAdd.Add(new LinePlotGraph() { DataContext = o });
                    }
                }
                AddGraphs(graphsToAdd);

                // First() relies on every view item having a graph, which the add step just above
                // ensures.
                mLegend?.OrderEntries(from o in mGraphsSourceCollectionView.OfType<Object>() select (from g in mGraphData.Keys where g.DataContext == o select g).First());
            }
            else {
                // Removed items are matched to graphs by DataContext. Each added item gets a fresh
                // graph at NewStartingIndex, and a Replace runs both branches.
                if (args.OldItems != null) {
                    var graphList = new List<LinePlotGraph>();
                    foreach (var o in args.OldItems) {
                        graphList.AddRange(from g in mGraphData.Keys where g.DataContext == o select g);
                    }
                    RemoveGraphs(graphList);
                }
                if (args.NewItems != null) {
                    var graphList = new List<LinePlotGraph>();
                    foreach (var o in args.NewItems) {
                        graphList.Add(new LinePlotGraph() { DataContext = o });
                    }
                    AddGraphs(graphList, args.NewStartingIndex);
                }
            }
        }

        /// <summary>
        /// Graphs with Show off are taken out of the panel, and graphs with Show on are put back,
        /// refreshing balloons only when membership changes. Every graph is recalculated either
        /// way.
        /// </summary>
        private void RecalcGraphs() {
            foreach (var graph in mGraphData.Keys) {
                if (!graph.Show) {
                    var visual = mGraphPanel.Children.FirstOrDefault(c => c == graph);
                    if (visual != null) {
                        mGraphPanel.Children.Remove(graph);
                        UpdateBalloons(graph);
                    }
                }
                else {
                    var visual = mGraphPanel.Children.FirstOrDefault(c => c == graph);
                    if (visual == null) {
                        mGraphPanel.Children.Add(graph);
                        UpdateBalloons(graph);
                    }
                }
                graph.Recalc();
            }
        }

        /// <summary>
        /// For each side whose scale exists and auto-ranges, the shown graphs on that side are
        /// gathered, and the lowest GetMin and highest GetMax over the current series range are
        /// passed to PlotHelper.GetAxisBounds. For example, left graphs spanning 2..7 and -1..5
        /// pass -1 and 7. Bounds are written only when they differ, and a side with no shown graphs
        /// is left untouched. The method returns whether any bound was written.
        /// </summary>
        private bool RecalcValueScales() {
            bool valueScaleChanged = false;

            if (mLeftValueScale != null && LeftValueScaleAutoRange) {
                var displayingGraphs = from g in this.mGraphData.Keys where g.Show && !g.UseRightValueScale select g;
                if (displayingGraphs.FirstOrDefault() != null) {
                    var lowest = displayingGraphs.Min(g => g.GetMin(this.CurrentSeriesRange));
                    var highest = displayingGraphs.Max(g => g.GetMax(this.CurrentSeriesRange));
                    var range = PlotHelper.GetAxisBounds(lowest, highest);
                    if (mLeftValueScale.MinValue != range.Min || mLeftValueScale.MaxValue != range.Max) {
                        mLeftValueScale.MinValue = range.Min;
                        mLeftValueScale.MaxValue = range.Max;
                        valueScaleChanged = true;
                    }
                }
            }
            if (mRightValueScale != null && RightValueScaleAutoRange) {
                var displayingGraphs = from g in this.mGraphData.Keys where g.Show && g.UseRightValueScale select g;
                if (displayingGraphs.FirstOrDefault() != null) {
                    var lowest = displayingGraphs.Min(g => g.GetMin(this.CurrentSeriesRange));
                    var highest = displayingGraphs.Max(g => g.GetMax(this.CurrentSeriesRange));
                    var range = PlotHelper.GetAxisBounds(lowest, highest);
                    if (mRightValueScale.MinValue != range.Min || mRightValueScale.MaxValue != range.Max) {
                        mRightValueScale.MinValue = range.Min;
                        mRightValueScale.MaxValue = range.Max;
                        valueScaleChanged = true;
                    }
                }
            }
            return valueScaleChanged;
        }

        private void RecalcSeriesScale() {
            if (mSeriesScale != null) {
                mSeriesScale.Recalc();
            }
        }

        /// <summary>
        /// The guider takes its label and position from the matching series point. Always shows it,
        /// while Never or having no point hides it. In MouseOver mode visibility is left here for
        /// the grid's enter and leave handlers to set.
        /// </summary>
        private void UpdateGuider() {
            var point = GetGuiderSeriesPoint();
            mGuiderCanShow = (point != null); // if we don't have a valid point, don't allow guider to show
            if (mGuiderCanShow) {
                var position = mSeriesScale.GetPosition(point);
                mGuider.Text = point.Label;
                mGuider.Position = position;
            }
            if (mGuiderCanShow && GuiderVisibility == LinePlotGuiderVisibility.Always) {
                mGuider.Visibility = Visibility.Visible;
            }
            if (!mGuiderCanShow || GuiderVisibility == LinePlotGuiderVisibility.Never) {
                mGuider.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This searches the current series range in order and returns the first point whose Key
        /// equals the data point's Key, or null when none matches.
        /// </summary>
        private LinePlotSeriesPoint GetSeriesPoint(LinePlotDataPoint dataPoint) {
            foreach (LinePlotSeriesPoint p in CurrentSeriesRange) {
                if (p.Key.Equals(dataPoint.Key)) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// object.Equals tolerates null point keys. If several points share the key, the first one
        /// wins.
        /// </summary>
        LinePlotSeriesPoint GetGuiderSeriesPoint() {
            if (GuiderKey != null) {
                return CurrentSeriesRange.FirstOrDefault(p => object.Equals(p.Key, GuiderKey));
            }
            return null;
        }

        /// <summary>
        /// GraphAreaPadding is applied to every grid child. In square mode the longer side gets
        /// half the difference added to each of its edges. For example, a 500x300 grid with padding
        /// 10 gives an inner size of 480x280, so 100 is added to Left and Right, making each 110.
        /// Thickness is a struct, so GraphAreaPadding itself is not changed.
        /// </summary>
        private void SetGraphMargins() {
            var margins = GraphAreaPadding;
            if (this.GraphAreaSquare) {
                var width = mGrid.ActualWidth - GraphAreaPadding.Left - GraphAreaPadding.Right;
                var height = mGrid.ActualHeight - GraphAreaPadding.Top - GraphAreaPadding.Bottom;
                if (width > height) {
                    // pad width...
                    var diff = (width - height) / 2;
                    margins.Left = margins.Left + diff;
                    margins.Right = margins.Right + diff;
                }
                else if (height > width) {
                    // pad height...
                    var diff = (height - width) / 2;
                    margins.Top = margins.Top + diff;
                    margins.Bottom = margins.Bottom + diff;
                }
            }
            foreach (FrameworkElement c in mGrid.Children) {
                c.Margin = margins;
            }
        }

        /// <summary>
        /// Registered as a bubbling event, so containers can handle hover graph changes from this
        /// plot.
        /// </summary>
        public static readonly RoutedEvent HoverGraphChangedEvent =
           EventManager.RegisterRoutedEvent("HoverGraphChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LinePlot));

        public static readonly DependencyProperty LegendEnabledProperty =
            DependencyProperty.Register("LegendEnabled", typeof(bool), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty RangeSelectorEnabledProperty =
            DependencyProperty.Register("RangeSelectorEnabled", typeof(bool), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SeriesPointsSourceProperty =
            DependencyProperty.Register("SeriesPointsSource", typeof(System.Collections.IEnumerable), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SeriesPointsKeyPathProperty =
            DependencyProperty.Register("SeriesPointsKeyPath", typeof(string), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SeriesPointsLabelPathProperty =
            DependencyProperty.Register("SeriesPointsLabelPath", typeof(string), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SeriesPointsDistancePathProperty =
            DependencyProperty.Register("SeriesPointsDistancePath", typeof(string), typeof(LinePlot), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty LeftValueScaleAutoRangeProperty =
            DependencyProperty.Register("LeftValueScaleAutoRange", typeof(bool), typeof(LinePlot), new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty RightValueScaleAutoRangeProperty =
            DependencyProperty.Register("RightValueScaleAutoRange", typeof(bool), typeof(LinePlot), new FrameworkPropertyMetadata(true));

        /// <summary>
        /// The key stays private, so HoverGraph can only be set from inside this class, through its
        /// private setter.
        /// </summary>
        private static readonly DependencyPropertyKey HoverGraphPropertyKey = DependencyProperty.RegisterReadOnly("HoverGraph", typeof(LinePlotGraph), typeof(LinePlot), null);
        public static readonly DependencyProperty HoverGraphProperty = HoverGraphPropertyKey.DependencyProperty;

        public static readonly DependencyProperty GuiderKeyProperty =
            DependencyProperty.Register("GuiderKey", typeof(object), typeof(LinePlot));

        /// <summary>
        /// By default the guider appears on mouse over and follows the mouse.
        /// </summary>
        public static readonly DependencyProperty GuiderVisibilityProperty =
            DependencyProperty.Register("GuiderVisibility", typeof(LinePlotGuiderVisibility), typeof(LinePlot),
                new PropertyMetadata(LinePlotGuiderVisibility.MouseOver));

        public static readonly DependencyProperty GuiderBehaviorProperty =
            DependencyProperty.Register("GuiderBehavior", typeof(LinePlotGuiderBehavior), typeof(LinePlot),
                new PropertyMetadata(LinePlotGuiderBehavior.FollowMouse));

        public static readonly DependencyProperty BusyProperty =
            DependencyProperty.Register("Busy", typeof(bool), typeof(LinePlot), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// These hold the graph visuals, the pinned per-graph balloons and the single hover
        /// balloon, in that order, and each is a layer in mGrid.
        /// </summary>
        private VisualsPanel mGraphPanel = new VisualsPanel();
        private StackedBalloonsPanel mBalloonPanel = new StackedBalloonsPanel();
        private VisualsPanel mHoverBalloonPanel = new VisualsPanel();
        private Legend mLegend = new Legend() { Margin = new Thickness(10) };
        /// <summary>
        /// This Slider is the range selector. It is docked at the bottom and shown according to
        /// RangeSelectorEnabled.
        /// </summary>
        private FrameworkElement mRangeSelector = new Slider() {
            Margin = new Thickness(5, 10, 5, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 25
        };
        /// <summary>
        /// The guider starts collapsed until UpdateGuider or the mouse handlers reveal it.
        /// </summary>
        private LinePlotGuider mGuider = new LinePlotGuider() { LineThickness = 2, Visibility = Visibility.Collapsed };

        /// <summary>
        /// These are the graphs that currently belong to the plot. Recalculation, balloon updates
        /// and source diffing all iterate these keys.
        /// </summary>
        private Dictionary<LinePlotGraph, GraphData> mGraphData = new Dictionary<LinePlotGraph, GraphData>();
        private Grid mGrid = new Grid();
        private ObservableCollection<LinePlotGraph> mGraphs = new ObservableCollection<LinePlotGraph>();
        private ObservableCollection<LinePlotSeriesPoint> mSeriesPoints = new ObservableCollection<LinePlotSeriesPoint>();
        /// <summary>
        /// These are the graphs reported as pending a render. Busy is true while this list is not
        /// empty.
        /// </summary>
        private List<LinePlotGraph> mGraphsToRender = new List<LinePlotGraph>();

        private LinePlotSeriesScale mSeriesScale;
        private LinePlotValueScale mLeftValueScale;
        private LinePlotValueScale mRightValueScale;
        /// <summary>
        /// This is set by UpdateGuider, and it stops the mouse handlers from showing a guider that
        /// has no matching series point.
        /// </summary>
        private bool mGuiderCanShow;
        private BalloonPointer mHoverBalloon;

        /// <summary>
        /// The view currently subscribed to is kept so its handler can be removed when GraphsSource
        /// or GraphStyle changes.
        /// </summary>
        private ICollectionView mGraphsSourceCollectionView;

        /// <summary>
        /// This is the coalescing flag for InvokeSeriesChanged. It is true while a recalculation is
        /// queued on the dispatcher.
        /// </summary>
        private bool mSeriesChangedInvoked;
    }
}
