/*
 * Draws one series of scatter points on a plot and reports hover and change notifications to that
 * plot. Its point list is either rebuilt from the items of DataPointsSource or filled directly,
 * and any change queues one GraphChanged call to Plot. Pixel positions come from the plot's axis
 * scales. They are computed lazily, only on a render after Recalc has set the recalculation flag.
 * Mouse events look up the point under the cursor and publish it as HoverPoint, and they also tell
 * the plot about the hovered graph and point.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace RENRIVAN.WPFElements
{
    public class ScatterPlotGraph : PlotGraph
    {
        #region Public Dependency Properties

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static readonly DependencyProperty ShowHoverPointBalloonProperty =
            DependencyProperty.Register("ShowHoverPointBalloon", typeof(bool), typeof(ScatterPlotGraph),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// The key is private, so only this class can set HoverPoint, while others can read and
        /// bind it.
        /// </summary>
        private static readonly DependencyPropertyKey HoverPointPropertyKey =
            DependencyProperty.RegisterReadOnly("HoverPoint", typeof(ScatterPlotDataPoint), typeof(ScatterPlotGraph),
                null);

        public static readonly DependencyProperty HoverPointProperty = HoverPointPropertyKey.DependencyProperty;

        #endregion
        
        #region Public Properties

        public bool ShowHoverPointBalloon { get { return (bool)GetValue(ShowHoverPointBalloonProperty); } set { SetValue(ShowHoverPointBalloonProperty, value); } }

        public ScatterPlotDataPoint HoverPoint { get { return (ScatterPlotDataPoint)GetValue(HoverPointProperty); } private set { SetValue(HoverPointPropertyKey, value); } }

        public ObservableCollection<ScatterPlotDataPoint> DataPoints { get { return mDataPoints; } }

        public ScatterPlot Plot { get; set; }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Coalesces notifications: calls made before the queued Background callback runs produce a
        /// single GraphChanged. The flag is cleared before GraphChanged runs, so a call made during
        /// it queues a new notification.
        /// </summary>
        internal void InvokeGraphChanged()
        {
            if (!mGraphChangedInvoked)
            {
                mGraphChangedInvoked = true;
                Dispatcher.BeginInvoke((Action)delegate
                {
                    mGraphChangedInvoked = false;
                    if (Plot != null)
                    {
                        Plot.GraphChanged(this);
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Defers the position work to the next render instead of computing here.
        /// </summary>
        internal void Recalc()
        {
            mNeedCalc = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the range of data values, origin point included. When there is no origin point,
        /// the first point is appended instead, which leaves the bounds unchanged. For points (1,2)
        /// and (3,5) with origin (0,0), the result is Rect(0,0,3,5). With no points, it is an empty
        /// Rect at 0,0.
        /// </summary>
        internal Rect GetValueBounds()
        {
            if (mDataPoints.Count > 0)
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxY = double.MinValue, maxX = double.MinValue;
                foreach (ScatterPlotDataPoint dp in mDataPoints.Concat(new[] { mOriginDataPoint ?? mDataPoints.First() }))
                {
                    double val = dp.XValue;
                    if (val < minX) minX = val;
                    if (val > maxX) maxX = val;
                    val = dp.YValue;
                    if (val < minY) minY = val;
                    if (val > maxY) maxY = val;
                }

                return new Rect(minX, minY, maxX - minX, maxY - minY);
            }
            else
            {
                return new Rect();
            }
        }

        #endregion

        public ScatterPlotGraph()
        {
            // Every change to the list, including the Clear in HandleDataPointsSourceChange, runs
            // HandleDataPointsListChange, which then acts only when no source is set.
            mDataPoints.CollectionChanged += (s, e) => HandleDataPointsListChange();
        }

        #region Protected Methods

        public override PlotBase GetPlot()
        {
            return Plot;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == DataPointsSourceProperty)
            {
                // Unsubscribes from the previous source so that its later changes no longer
                // rebuild this graph.
                if (e.OldValue is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnDataPointsSourceCollectionChanged;
                }
                if (DataPointsSource is INotifyCollectionChanged)
                {
                    (DataPointsSource as INotifyCollectionChanged).CollectionChanged += OnDataPointsSourceCollectionChanged;
                }
                // Rebuilds the point list at once from the new source.
                HandleDataPointsSourceChange();
            }
            else if (e.Property == HoverPointProperty)
            {
                RaiseHoverPointChangedEvent();
            }
            else if (e.Property == DataPointsStyleProperty || e.Property == ShowProperty)
            {
                // Style or visibility changes are reapplied through whichever path owns the list,
                // then the plot is told immediately.
                if (DataPointsSource != null)
                {
                    HandleDataPointsSourceChange();
                }
                else
                {
                    HandleDataPointsListChange();
                }

                if (Plot != null)
                {
                    Plot.GraphChanged(this);
                }
            }
            else if (e.Property == OriginPointStyleProperty || e.Property == DataContextProperty)
            {
                // A new origin point is built whenever the style or DataContext changes, and it
                // shares the graph's DataContext.
                if (OriginPointStyle != null)
                {
                    mOriginDataPoint = new ScatterPlotDataPoint();
                    mOriginDataPoint.DataContext = DataContext;
                    mOriginDataPoint.Graph = this;
                    mOriginDataPoint.Style = OriginPointStyle;
                }
                else
                {
                    mOriginDataPoint = null;
                }

                if (Plot != null)
                {
                    Plot.GraphChanged(this);
                }
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            mHovering = true;
            Plot.GraphHovering(this, true);
            // A negative index means no point is under the cursor, and mPoints is indexed in
            // parallel with mDataPoints.
            mHoverPointIndex = GetPointIndex(e.GetPosition(this));
            if (mHoverPointIndex >= 0)
            {
                HoverPoint = mDataPoints[mHoverPointIndex];
                Plot.GraphPointHovering(this, mDataPoints[mHoverPointIndex], mPoints[mHoverPointIndex]);
            }
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            mHovering = false;
            Plot.GraphHovering(this, false);
            mHoverPointIndex = -1;
            HoverPoint = null;
            Plot.GraphPointHovering(this, null, new Point());
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            int newPointIndex = GetPointIndex(e.GetPosition(this));
            // Only a change of hovered point updates HoverPoint, notifies the plot and redraws.
            if (newPointIndex != mHoverPointIndex)
            {
                mHoverPointIndex = newPointIndex;
                if (mHoverPointIndex >= 0)
                {
                    HoverPoint = mDataPoints[mHoverPointIndex];
                    Plot.GraphPointHovering(this, mDataPoints[newPointIndex], mPoints[newPointIndex]);
                }
                else
                {
                    HoverPoint = null;
                    Plot.GraphPointHovering(this, null, new Point());
                }

                InvalidateVisual();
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

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Positions depend on arranged axis scales, so nothing is drawn until the plot and
            // both scales are ready.
            if (Plot == null || !Plot.XAxisScale.IsArrangeValid || !Plot.YAxisScale.IsArrangeValid)
            {
                return;
            }

            if (mNeedCalc)
            {
                Calculate();
            }

            // Clips drawing to this element's size, so points placed outside it are not painted
            // beyond its bounds.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, RenderSize.Width, RenderSize.Height)));
            DrawGraph(dc);
        }

        #endregion
    
        #region Private Methods

        private void HandleDataPointsListChange()
        {
            // Applies only to a directly filled list; points from DataPointsSource get their Graph
            // and Style when created.
            if (Show && DataPointsSource == null)
            {
                foreach(ScatterPlotDataPoint dp in DataPoints)
                {
                    dp.Graph = this;
                    dp.Style = DataPointsStyle;
                }
                InvokeGraphChanged();
            }
        }

        private void OnDataPointsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => HandleDataPointsSourceChange();

        private void HandleDataPointsSourceChange()
        {
            // The list is always cleared, so with Show false or no source the graph ends up with
            // no points.
            mDataPoints.Clear();

            if (Show && DataPointsSource != null)
            {
                // Each source item becomes the DataContext of a new point, which is how its values
                // reach the point.
                foreach (object item in DataPointsSource)
                {
                    ScatterPlotDataPoint dp = new ScatterPlotDataPoint();
                    dp.DataContext = item;
                    dp.Graph = this;
                    dp.Style = DataPointsStyle;
                    mDataPoints.Add(dp);
                }
                InvokeGraphChanged();
            }
        }
        private void Calculate()
        {
            // The stored hover index is reset because the positions it referred to are recomputed.
            mHoverPointIndex = -1;

            CalculateDataPoints();
            CalculateOriginPoint();

            mNeedCalc = false;
        }

        private void CalculateDataPoints()
        {
            ScatterPlotValueScale scaleX = Plot.XAxisScale, scaleY = Plot.YAxisScale;
            // Creates a new array sized to the current list, so index i always matches
            // mDataPoints[i].
            mPoints = new Point[mDataPoints.Count];
            for (int i = 0; i < mDataPoints.Count; ++i)
            {
                mPoints[i] = new Point(scaleX.GetPosition(mDataPoints[i].XValue), scaleY.GetPosition(mDataPoints[i].YValue));
            }
        }

        private void CalculateOriginPoint()
        {
            ScatterPlotValueScale scaleX = Plot.XAxisScale, scaleY = Plot.YAxisScale;
            // Stays null when no origin style is set.
            mOriginPoint = null;
            if (mOriginDataPoint != null)
            {
                mOriginPoint = new Point(scaleX.GetPosition(mOriginDataPoint.XValue), scaleY.GetPosition(mOriginDataPoint.YValue));
            }
        }

        #endregion

        #region Private fields
        private ObservableCollection<ScatterPlotDataPoint> mDataPoints = new ObservableCollection<ScatterPlotDataPoint>();
        /// <summary>
        /// Starts false, so no positions are computed until Recalc requests them.
        /// </summary>
        private bool mNeedCalc = false;

        /// <summary>
        /// Set while a GraphChanged callback is queued on the dispatcher.
        /// </summary>
        private bool mGraphChangedInvoked = false;
        private ScatterPlotDataPoint mOriginDataPoint = null;
        #endregion
    }
}
