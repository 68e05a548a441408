using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RENRIVAN.Common;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Plot of scatter graphs over two value scales, X below and Y at the left. Both scales are
    /// fitted to the points of the shown graphs. Graphs are added to Graphs, or made from the
    /// items of GraphsSource with GraphStyle or GraphStyleSelector.
    /// </summary>
    public class ScatterPlot : PlotBase
    {
        private Grid mGrid = new Grid();
        private VisualsPanel mGraphPanel = new VisualsPanel();
        private VisualsPanel mHoverBalloonPanel = new VisualsPanel();
        private BalloonPointer mHoverBalloon;
        private ObservableCollection<ScatterPlotGraph> mGraphs = new ObservableCollection<ScatterPlotGraph>();
        private ScatterPlotValueScale mXAxisScale;
        private ScatterPlotValueScale mYAxisScale;

        public ScatterPlot()
        {
            XAxisScale = new ScatterPlotValueScale();
            YAxisScale = new ScatterPlotValueScale();
            mGraphs.CollectionChanged += HandleGraphsCollectionChanged;

            // The hover balloon shows the point's X and Y values.
            var balloonDt = new DataTemplate { DataType = typeof(ScatterPlotDataPoint) };
            var balloonSpfe = new FrameworkElementFactory(typeof(StackPanel));
            balloonSpfe.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            foreach (var path in new[] { "XValue", "YValue" })
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding(path));
                text.SetValue(TextBlock.PaddingProperty, new Thickness(4));
                text.SetValue(TextBlock.ForegroundProperty, Brushes.White);
                text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                balloonSpfe.AppendChild(text);
            }
            balloonDt.VisualTree = balloonSpfe;
            balloonDt.Seal();
            HoverPointBalloonContentTemplate = balloonDt;
        }

        public ObservableCollection<ScatterPlotGraph> Graphs => mGraphs;

        /// <summary>
        /// Null is ignored. The scale is placed below the graph area.
        /// </summary>
        public ScatterPlotValueScale XAxisScale
        {
            get { return mXAxisScale; }
            set
            {
                if (value != null)
                {
                    mXAxisScale = value;
                    mXAxisScale.Placement = PlotScalePlacement.Below;
                    mXAxisScale.Plot = this;
                    mXAxisScale.ScaleChanged += (s) => RecalcGraphs();
                    mXAxisScale.IsHitTestVisible = false;
                    RecalcScales();
                }
            }
        }

        /// <summary>
        /// Null is ignored. The scale is placed left of the graph area.
        /// </summary>
        public ScatterPlotValueScale YAxisScale
        {
            get { return mYAxisScale; }
            set
            {
                if (value != null)
                {
                    mYAxisScale = value;
                    mYAxisScale.Placement = PlotScalePlacement.Left;
                    mYAxisScale.Plot = this;
                    mYAxisScale.ScaleChanged += (s) => RecalcGraphs();
                    mYAxisScale.IsHitTestVisible = false;
                    RecalcScales();
                }
            }
        }

        /// <summary>
        /// Called back by a graph when its points or Show flag change. Graphs no longer in Graphs
        /// are ignored. When a scale moves, its ScaleChanged recalculates every graph instead.
        /// </summary>
        internal void GraphChanged(ScatterPlotGraph graph)
        {
            if (!mGraphs.Contains(graph))
            {
                return;
            }

            if (!RecalcScales())
            {
                ShowOrHideGraph(graph);
                graph.Recalc();
            }
        }

        /// <summary>
        /// The hovered graph is brought to the front, above overlapping graphs.
        /// </summary>
        internal void GraphHovering(ScatterPlotGraph graph, bool hovering)
        {
            if (hovering)
            {
                mGraphPanel.MoveVisualToFront(graph);
            }
        }

        internal void GraphPointHovering(ScatterPlotGraph graph, object dataPoint, Point hoverPoint)
        {
            DoPointHovering(mGraphs, graph, dataPoint, hoverPoint, graph.ShowHoverPointBalloon ? mHoverBalloon : null);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == GraphsSourceProperty)
            {
                if (e.OldValue is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnGraphsSourceCollectionChanged;
                }
                if (GraphsSource is INotifyCollectionChanged)
                {
                    (GraphsSource as INotifyCollectionChanged).CollectionChanged += OnGraphsSourceCollectionChanged;
                }
                RebuildGraphsFromSource();
            }
            else if (e.Property == GraphStyleProperty || e.Property == GraphStyleSelectorProperty)
            {
                RebuildGraphsFromSource();
            }
            else if (e.Property == GraphAreaSquareProperty || e.Property == GraphAreaPaddingProperty)
            {
                SetGraphMargins();
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            mHoverBalloon = new BalloonPointer() { Orientation = Orientation.Vertical, PointerDistance = 30, Opacity = 0 };
            mHoverBalloon.Child = new ContentControl() { ContentTemplate = HoverPointBalloonContentTemplate };
            mHoverBalloon.Style = HoverPointBalloonStyle;
            mHoverBalloonPanel.Children.Add(mHoverBalloon);

            mGrid.SizeChanged += (s, se) => SetGraphMargins();
            // Scales lie beneath the graphs, and the hover balloon above them.
            mGrid.Children.Add(mXAxisScale);
            mGrid.Children.Add(mYAxisScale);
            mGrid.Children.Add(mGraphPanel);
            mGrid.Children.Add(mHoverBalloonPanel);
            BindingOperations.SetBinding(mGrid, Panel.BackgroundProperty, new Binding("Background") { Source = this });
            Content = mGrid;
        }

        private void OnGraphsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RebuildGraphsFromSource();

        /// <summary>
        /// Keeps one graph per item of GraphsSource, each with the item as DataContext. Nothing is
        /// made without a GraphStyle or GraphStyleSelector to give the graphs their bindings.
        /// </summary>
        private void RebuildGraphsFromSource()
        {
            if (GraphStyle == null && GraphStyleSelector == null)
            {
                return;
            }
            mGraphs.Clear();
            if (GraphsSource != null)
            {
                foreach (var o in GraphsSource)
                {
                    mGraphs.Add(new ScatterPlotGraph() { DataContext = o });
                }
            }
        }

        private void HandleGraphsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Reset reports no old items, so every graph no longer in the list is dropped.
            foreach (var visual in mGraphPanel.Children.OfType<ScatterPlotGraph>().Where(g => !mGraphs.Contains(g)).ToList())
            {
                mGraphPanel.Children.Remove(visual);
            }
            if (args.NewItems != null)
            {
                foreach (ScatterPlotGraph graph in args.NewItems)
                {
                    graph.Plot = this;
                    // A GraphStyleSelector takes precedence over GraphStyle; a graph keeps a style
                    // of its own when neither is set.
                    var style = (GraphStyleSelector != null) ? GraphStyleSelector.SelectStyle(graph.DataContext, graph) : GraphStyle;
                    if (style != null)
                    {
                        graph.Style = style;
                    }
                }
            }

            RecalcScales();
            RecalcGraphs();
        }

        private void RecalcGraphs()
        {
            foreach (var graph in mGraphs)
            {
                ShowOrHideGraph(graph);
                graph.Recalc();
            }
        }

        private void ShowOrHideGraph(ScatterPlotGraph graph)
        {
            var shown = mGraphPanel.Children.Contains(graph);
            if (graph.Show && !shown)
            {
                mGraphPanel.Children.Add(graph);
            }
            else if (!graph.Show && shown)
            {
                mGraphPanel.Children.Remove(graph);
            }
        }

        /// <summary>
        /// Fits both scales to the value bounds of the shown graphs that have points. Bounds are
        /// written only when they differ, and the result tells whether either scale moved.
        /// </summary>
        private bool RecalcScales()
        {
            if (mXAxisScale == null || mYAxisScale == null)
            {
                return false;
            }

            var bounds = Rect.Empty;
            foreach (var graph in mGraphs.Where(g => g.Show && g.DataPoints.Count > 0))
            {
                bounds.Union(graph.GetValueBounds());
            }
            if (bounds.IsEmpty)
            {
                return false;
            }

            var changed = false;
            var xRange = PlotHelper.GetAxisBounds(bounds.Left, bounds.Right);
            if (mXAxisScale.MinValue != xRange.Min || mXAxisScale.MaxValue != xRange.Max)
            {
                mXAxisScale.MinValue = xRange.Min;
                mXAxisScale.MaxValue = xRange.Max;
                changed = true;
            }
            var yRange = PlotHelper.GetAxisBounds(bounds.Top, bounds.Bottom);
            if (mYAxisScale.MinValue != yRange.Min || mYAxisScale.MaxValue != yRange.Max)
            {
                mYAxisScale.MinValue = yRange.Min;
                mYAxisScale.MaxValue = yRange.Max;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Gives every layer of the grid the GraphAreaPadding margins, so scales and graphs share
        /// one drawing area. With GraphAreaSquare the longer side is padded equally on both ends.
        /// </summary>
        private void SetGraphMargins()
        {
            var margins = GraphAreaPadding;
            if (GraphAreaSquare)
            {
                var width = mGrid.ActualWidth - GraphAreaPadding.Left - GraphAreaPadding.Right;
                var height = mGrid.ActualHeight - GraphAreaPadding.Top - GraphAreaPadding.Bottom;
                if (width > height)
                {
                    margins.Left += (width - height) / 2;
                    margins.Right += (width - height) / 2;
                }
                else if (height > width)
                {
                    margins.Top += (height - width) / 2;
                    margins.Bottom += (height - width) / 2;
                }
            }
            foreach (FrameworkElement c in mGrid.Children)
            {
                c.Margin = margins;
            }
        }
    }
}
