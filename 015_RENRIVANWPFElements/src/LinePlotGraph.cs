/*
 * Draws one line series of a LinePlot. Each data point is matched by Key against the plot's
 * current series range and turned into a screen position through the series scale and the left or
 * right value scale. The mouse position then picks the hovered point from those positions. Data
 * points come either straight from DataPoints or, one per item, from DataPointsSource, and each
 * gets this graph and DataPointsStyle. Changes only set flags: mNeedBuildDic makes BuildDic
 * rebuild the key lookup, and mNeedCalc makes the next OnRender run Calculate before drawing.
 * Change reports to the plot are merged into one Background-priority dispatcher callback.
 */
namespace RENRIVAN.WPFElements
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;


    public class LinePlotGraph : PlotGraph
    {
        /// <summary>
        /// Chooses RightValueScale instead of LeftValueScale for vertical positions; OnRender then
        /// also waits for the right scale to be arranged.
        /// </summary>
        public static readonly DependencyProperty UseRightValueScaleProperty = DependencyProperty.Register("UseRightValueScale", typeof(bool), typeof(LinePlotGraph), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        public bool UseRightValueScale
        {
            get { return (bool)this.GetValue(UseRightValueScaleProperty); }
            set { this.SetValue(UseRightValueScaleProperty, value); }
        }

        /// <summary>
        /// Changing it makes the plot update its balloons, through OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ShowPointBalloonProperty = DependencyProperty.Register("ShowPointBalloon", typeof(bool), typeof(LinePlotGraph), new FrameworkPropertyMetadata(true));
        public bool ShowPointBalloon
        {
            get { return (bool)this.GetValue(ShowPointBalloonProperty); }
            set { this.SetValue(ShowPointBalloonProperty, value); }
        }

        public static readonly DependencyProperty ShowHoverPointBalloonProperty = DependencyProperty.Register("ShowHoverPointBalloon", typeof(bool), typeof(LinePlotGraph), new FrameworkPropertyMetadata(true));
        public bool ShowHoverPointBalloon
        {
            get { return (bool)this.GetValue(ShowHoverPointBalloonProperty); }
            set { this.SetValue(ShowHoverPointBalloonProperty, value); }
        }

        /// <summary>
        /// Read-only to callers; only this class sets it through the key, and each change raises
        /// the hover event from OnPropertyChanged.
        /// </summary>
        private static readonly DependencyPropertyKey HoverPointPropertyKey = DependencyProperty.RegisterReadOnly("HoverPoint", typeof(LinePlotDataPoint), typeof(LinePlotGraph), null);
        public static readonly DependencyProperty HoverPointProperty = HoverPointPropertyKey.DependencyProperty;
        public LinePlotDataPoint HoverPoint
        {
            get { return (LinePlotDataPoint)this.GetValue(HoverPointProperty); }
            private set { this.SetValue(HoverPointPropertyKey, value); }
        }

        public ObservableCollection<LinePlotDataPoint> DataPoints => mDataPoints;

        public LinePlot Plot { get; set; }

        private bool mNeedCalc;
        /// <summary>
        /// Series point to pixel position, filled by Calculate only for series points that have a
        /// matching data point; mPoints is built from its Values, so index i in mPoints matches
        /// Keys.ElementAt(i).
        /// </summary>
        private Dictionary<LinePlotSeriesPoint, Point> mValuePoints = new Dictionary<LinePlotSeriesPoint, Point>();
        /// <summary>
        /// Data point by Key, holding only keys found in Plot.CurrentSeriesRange; BuildDic rebuilds
        /// it only when mNeedBuildDic is set.
        /// </summary>
        private Dictionary<object, LinePlotDataPoint> mDataPointsDic = new Dictionary<object, LinePlotDataPoint>();
        private bool mNeedBuildDic = true;
        private ObservableCollection<LinePlotDataPoint> mDataPoints = new ObservableCollection<LinePlotDataPoint>();
        /// <summary>
        /// An extra point made from OriginPointStyle; it is not part of DataPoints and is placed
        /// separately by Calculate.
        /// </summary>
        private LinePlotDataPoint mOriginDataPoint;
        /// <summary>
        /// True while a dispatcher callback is queued, so any number of changes before it runs
        /// queue only one GraphChanged.
        /// </summary>
        private bool mGraphChangedInvoked;

        public LinePlotGraph()
        {
            // Any add, remove or reset of DataPoints re-adopts and restyles the points.
            mDataPoints.CollectionChanged += (s, e) => HandleDataPointsListChange();
        }

        /// <summary>
        /// Returns null when the key is missing from the lookup, which includes keys outside the
        /// current series range and any lookup before BuildDic has run.
        /// </summary>
        public LinePlotDataPoint GetPoint(LinePlotSeriesPoint seriesPoint)
        {
            if (mDataPointsDic.TryGetValue(seriesPoint.Key, out var point))
            {
                return point;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the position from the last Calculate; series points with no data point, or with no
        /// calculation yet, come back as (0,0).
        /// </summary>
        public Point GetPointPosition(LinePlotSeriesPoint seriesPoint)
        {
            if (mValuePoints.TryGetValue(seriesPoint, out var point))
            {
                return point;
            }
            else
            {
                return new Point(0, 0);
            }
        }

        /// <summary>
        /// With a range, only points whose keys are in both the range and Plot.CurrentSeriesRange
        /// count, and double.MinValue comes back when none match; without one, all DataPoints count
        /// and an empty list gives 0. Example: values 3 and 7 give 7.
        /// </summary>
        public double GetMax(IEnumerable<LinePlotSeriesPoint> range = null)
        {
            if (range != null)
            {
                // The plot's series range may have changed since the last build, so the
                // dictionary is built again for it.
                mNeedBuildDic = true;
                BuildDic();

                var max = double.MinValue;
                foreach (var sp in range)
                {
                    var p = GetPoint(sp);
                    if (p != null && p.Max > max)
                    {
                        max = p.Max;
                    }
                }

                return max;
            }

            if (mDataPoints.Count > 0)
            {
                return mDataPoints.Max(p => p.Max);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Mirrors GetMax: with a range and no match the result is double.MaxValue; without a range
        /// an empty list gives 0. Example: values 3 and 7 give 3.
        /// </summary>
        public double GetMin(IEnumerable<LinePlotSeriesPoint> range = null)
        {
            if (range != null)
            {
                // The plot's series range may have changed since the last build, so the
                // dictionary is built again for it.
                mNeedBuildDic = true;
                BuildDic();

                var min = double.MaxValue;
                foreach (var sp in range)
                {
                    var p = GetPoint(sp);
                    if (p != null && p.Min < min)
                    {
                        min = p.Min;
                    }
                }

                return min;
            }

            if (mDataPoints.Count > 0)
            {
                return mDataPoints.Min(p => p.Min);
            }
            else
            {
                return 0;
            }
        }

        public override PlotBase GetPlot() => Plot;

        /// <summary>
        /// Only marks work as pending; InvalidateVisual leads to OnRender, which runs Calculate.
        /// </summary>
        internal void Recalc()
        {
            mNeedCalc = true;
            mNeedBuildDic = true;
            this.InvalidateVisual();
        }

        /// <summary>
        /// GraphToRender is called at once on the first change, while GraphChanged waits for the
        /// dispatcher.
        /// </summary>
        internal void InvokeGraphChanged()
        {
            if (!mGraphChangedInvoked)
            {
                // Plot may not be attached yet when a point or list change arrives, so it is
                // checked here as in the queued action.
                if (Plot != null)
                    Plot.GraphToRender(this);

                mGraphChangedInvoked = true;
                this.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // The flag is cleared before GraphChanged runs, so a change raised during
                        // that call can queue another callback.
                        this.mGraphChangedInvoked = false;
                        if (Plot != null)
                            Plot.GraphChanged(this);
                    }), DispatcherPriority.Background);
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == DataPointsSourceProperty)
            {
                // The old source's handler is removed before one is attached to the new source.
                if (e.OldValue is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= OnDataPointsSourceCollectionChanged;
                if (DataPointsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)DataPointsSource).CollectionChanged += OnDataPointsSourceCollectionChanged;

                HandleDataPointsSourceChange();
            }
            else if (e.Property == DataPointsStyleProperty || e.Property == ShowProperty)
            {
                // A style or visibility change restyles the points: the source path builds them
                // again, and otherwise the existing DataPoints are restyled.
                if (DataPointsSource != null)
                    HandleDataPointsSourceChange();
                else
                    HandleDataPointsListChange();

                if (Plot != null)
                    Plot.GraphChanged(this);
            }
            else if (e.Property == HoverPointProperty)
            {
                RaiseHoverPointChangedEvent();
            }
            else if (e.Property == ShowPointBalloonProperty)
            {
                if (Plot != null)
                    Plot.UpdateBalloons(this);
            }
            else if (e.Property == OriginPointStyleProperty || e.Property == DataContextProperty)
            {
                // Key and Value are not set here, so they come from OriginPointStyle, with the
                // graph's DataContext as the binding source; a new point is made on every style or
                // DataContext change.
                if (OriginPointStyle != null)
                {
                    mOriginDataPoint = new LinePlotDataPoint();
                    mOriginDataPoint.DataContext = this.DataContext;
                    mOriginDataPoint.Graph = this;
                    mOriginDataPoint.Style = OriginPointStyle;
                }
                else
                {
                    mOriginDataPoint = null;
                }

                if (Plot != null)
                    Plot.GraphChanged(this);
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            mHovering = true;
            Plot.GraphHovering(this, true);

            // A negative index means no point is under the cursor.
            mHoverPointIndex = GetPointIndex(e.GetPosition(this));
            if (mHoverPointIndex >= 0)
            {
                // mHoverPointIndex indexes mPoints, which follows the key order of mValuePoints,
                // so the data point is looked up through the matching series point.
                HoverPoint = GetPoint(mValuePoints.Keys.ElementAt(mHoverPointIndex));
                Plot.GraphPointHovering(this, HoverPoint, mPoints[mHoverPointIndex]);
            }

            this.InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            mHovering = false;
            Plot.GraphHovering(this, false);

            // Leaving always clears the hover state and reports an empty Point to the plot.
            mHoverPointIndex = -1;
            HoverPoint = null;
            Plot.GraphPointHovering(this, null, new Point());

            this.InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Work happens only when the index changes, so moving within the same point neither
            // raises hover again nor redraws.
            var i = GetPointIndex(e.GetPosition(this));
            if (i != mHoverPointIndex)
            {
                mHoverPointIndex = i;
                if (mHoverPointIndex >= 0)
                {
                    HoverPoint = GetPoint(mValuePoints.Keys.ElementAt(i));
                    Plot.GraphPointHovering(this, HoverPoint, mPoints[i]);
                }
                else
                {
                    HoverPoint = null;
                    Plot.GraphPointHovering(this, null, new Point());
                }

                this.InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            HandleClick(false);
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            HandleClick(true);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Nothing is drawn until the scales it needs are arranged; the right scale is checked
            // only when it is used. mNeedCalc stays set, so a later render still calculates.
            if (!Show || Plot == null || !Plot.SeriesScale.IsArrangeValid || (UseRightValueScale && !Plot.RightValueScale.IsArrangeValid) || !Plot.LeftValueScale.IsArrangeValid)
                return;

            if (mNeedCalc)
            {
                Calculate();
                // redo is true only for the DrawGraph call that follows a fresh Calculate.
                redo = true;
            }

            // Drawing may reach 15 px past the left and right edges, but it is cut at the top and
            // bottom.
            drawingContext.PushClip(new RectangleGeometry(new Rect(-15, 0, this.RenderSize.Width + 30, this.RenderSize.Height)));

            DrawGraph(drawingContext);

            redo = false;

            Plot.GraphRendered(this);
        }

        /// <summary>
        /// When DataPointsSource is set, the source path owns DataPoints, so this only clears the
        /// lookup. That also covers its own Clear and Add calls, which raise CollectionChanged
        /// here. With Show false, points are neither adopted nor reported.
        /// </summary>
        private void HandleDataPointsListChange()
        {
            mDataPointsDic.Clear();
            mNeedBuildDic = true;
            if (Show && DataPointsSource == null)
            {
                foreach (var dp in DataPoints)
                {
                    dp.Graph = this;
                    dp.Style = DataPointsStyle;
                }

                InvokeGraphChanged();
            }
        }

        private void OnDataPointsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => HandleDataPointsSourceChange();

        /// <summary>
        /// Rebuilds every point from scratch, with each source item as its DataContext, so Key and
        /// Value come from DataPointsStyle bindings. With Show false, DataPoints stays empty.
        /// </summary>
        private void HandleDataPointsSourceChange()
        {
            mDataPoints.Clear();
            mDataPointsDic.Clear();
            mNeedBuildDic = true;
            if (Show && DataPointsSource != null)
            {
                foreach (var o in DataPointsSource)
                {
                    var dp = new LinePlotDataPoint();
                    dp.DataContext = o;
                    dp.Graph = this;
                    dp.Style = DataPointsStyle;
                    mDataPoints.Add(dp);
                }

                InvokeGraphChanged();
            }
        }

        /// <summary>
        /// For each series point, the first data point with an equal, non-null Key is stored, so
        /// with duplicate keys the earlier point wins. Example: DataPoints keys A, B, C and range
        /// B, C, D give a lookup of B and C.
        /// </summary>
        private void BuildDic()
        {
            if (mNeedBuildDic)
            {
                mDataPointsDic.Clear();
                foreach (var sp in Plot.CurrentSeriesRange)
                {
                    var dp = mDataPoints.FirstOrDefault(p => p.Key != null && p.Key.Equals(sp.Key));
                    if (dp != null && dp.Key != null)
                    {
                        mDataPointsDic[dp.Key] = dp;
                    }
                }

                mNeedBuildDic = false;
            }
        }

        private void Calculate()
        {
            // Positions are about to change, so the old hover index and point array are dropped
            // first.
            mHoverPointIndex = -1;
            mValuePoints.Clear();
            mPoints = null;

            BuildDic();

            if (Show)
            {
                var ss = Plot.SeriesScale;
                var vs = this.UseRightValueScale ? Plot.RightValueScale : Plot.LeftValueScale;

                foreach (var sp in Plot.CurrentSeriesRange)
                {
                    var p = GetPoint(sp);
                    if (p != null)
                    {
                        // X comes from the series scale for the series point, Y from the chosen
                        // value scale for the point's Value; series points with no data point are
                        // skipped. Example: a range of three with data for two gives two
                        // positions.
                        mValuePoints[sp] = new Point(ss.GetPosition(sp), vs.GetPosition(p.Value));
                    }
                }

                mPoints = mValuePoints.Values.ToArray();

                // The origin gets a position only when its Key is found in the current series
                // range; otherwise it stays null.
                mOriginPoint = null;
                if (mOriginDataPoint != null)
                {
                    // Keys are compared with Equals here, like the match used in BuildDic, so a
                    // boxed value key matches.
                    var spOrigin = Plot.CurrentSeriesRange.FirstOrDefault(p => object.Equals(p.Key, mOriginDataPoint.Key));
                    if (spOrigin != null)
                    {
                        mOriginPoint = new Point(ss.GetPosition(spOrigin), vs.GetPosition(mOriginDataPoint.Value));
                    }
                }
            }

            // The flag is cleared before the notification, so the graph counts as calculated when
            // the plot is told.
            mNeedCalc = false;

            NotifyGraphChanged();
        }
    }
}
