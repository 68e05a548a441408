/*
 * Abstract WPF element that draws one data series as a line through points, with a marker (bullet)
 * at each point. It can restyle the series while hovered, split it at a highlight index, and style
 * the last point separately. The drawing and hit-testing methods read mPoints, mOriginPoint,
 * mHovering and mHoverPointIndex, which this class never assigns, so a derived class must set them
 * before calling DrawGraph or DrawGraph2 and the index lookups. Each style choice uses IsSet to
 * pick between a specific property and a fallback: hover settings override the base ones,
 * highlight settings apply at HighlightIndex, and after-highlight settings apply beyond it.
 * DrawGraph redraws from scratch each time, while DrawGraph2 caches frozen geometries until the
 * protected redo flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections;
using System.Windows.Threading;
using System.Windows.Media.Effects;



namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Base for plot series. Derived classes supply the plot owner through GetPlot and call the
    /// protected drawing and hit-test helpers.
    /// </summary>
    public abstract class PlotGraph : FrameworkElement
    {
        /// <summary>
        /// Bubbling routed event, so handlers on ancestor elements also see a change of hovered
        /// point.
        /// </summary>
        public static readonly RoutedEvent HoverPointChangedEvent = EventManager.RegisterRoutedEvent("HoverPointChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlotGraph));
        public static readonly DependencyProperty DataPointsSourceProperty = DependencyProperty.Register("DataPointsSource", typeof(IEnumerable), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// Properties registered with AffectsRender make WPF re-render the element when their value
        /// changes. Properties without it, such as DataPointsSource, Title and the command
        /// properties, do not trigger a redraw by themselves.
        /// </summary>
        public static readonly DependencyProperty DataPointsStyleProperty = DependencyProperty.Register("DataPointsStyle", typeof(Style), typeof(PlotGraph), new FrameworkPropertyMetadata((Style)null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowProperty = DependencyProperty.Register("Show", typeof(bool), typeof(PlotGraph), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(PlotGraph), new FrameworkPropertyMetadata(string.Empty));
        public static readonly DependencyProperty BrushProperty = DependencyProperty.Register("Brush", typeof(Brush), typeof(PlotGraph), new FrameworkPropertyMetadata(Brushes.Plum, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty LineThicknessProperty = DependencyProperty.Register("LineThickness", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(1.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty OriginPointStyleProperty = DependencyProperty.Register("OriginPointStyle", typeof(Style), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty OriginLineThicknessProperty = DependencyProperty.Register("OriginLineThickness", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(1.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty OriginLineStyleProperty = DependencyProperty.Register("OriginLineStyle", typeof(DashStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(DashStyles.Solid, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// The default Round draws an outline bullet with a white fill. Hover drawing turns it into
        /// RoundFilled unless HoverBulletStyle is set.
        /// </summary>
        public static readonly DependencyProperty BulletStyleProperty = DependencyProperty.Register("BulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.Round, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BulletSizeProperty = DependencyProperty.Register("BulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(6.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// The Hover* and HoverPoint* properties are read only through IsSet, so their defaults
        /// (null, 0, None) only matter once a value is set.
        /// </summary>
        public static readonly DependencyProperty HoverBrushProperty = DependencyProperty.Register("HoverBrush", typeof(Brush), typeof(PlotGraph), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverLineThicknessProperty = DependencyProperty.Register("HoverLineThickness", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(0.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverBulletStyleProperty = DependencyProperty.Register("HoverBulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.None, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverBulletSizeProperty = DependencyProperty.Register("HoverBulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(0.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverPointBulletStyleProperty = DependencyProperty.Register("HoverPointBulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.None, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HoverPointBulletSizeProperty = DependencyProperty.Register("HoverPointBulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(0.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// A value of -1 or an unset value means nothing is highlighted. The drawing methods then
        /// treat the whole series as before the highlight.
        /// </summary>
        public static readonly DependencyProperty HighlightIndexProperty = DependencyProperty.Register("HighlightIndex", typeof(int), typeof(PlotGraph), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HighlightBulletStyleProperty = DependencyProperty.Register("HighlightBulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.None, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HighlightBulletSizeProperty = DependencyProperty.Register("HighlightBulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(0.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// After-highlight properties style the points and segments beyond HighlightIndex. Each one
        /// falls back to the current main value when it is not set.
        /// </summary>
        public static readonly DependencyProperty AfterHighlightBrushProperty = DependencyProperty.Register("AfterHighlightBrush", typeof(Brush), typeof(PlotGraph), new FrameworkPropertyMetadata(Brushes.Plum, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty AfterHighlightLineThicknessProperty = DependencyProperty.Register("AfterHighlightLineThickness", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(1.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty AfterHighlightBulletStyleProperty = DependencyProperty.Register("AfterHighlightBulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.Round, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty AfterHighlightBulletSizeProperty = DependencyProperty.Register("AfterHighlightBulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(6.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// DrawGraph applies the end bullet style and size to the last point only through IsSet, so
        /// these defaults are not used until a value is set.
        /// </summary>
        public static readonly DependencyProperty EndBulletStyleProperty = DependencyProperty.Register("EndBulletStyle", typeof(PlotBulletStyle), typeof(PlotGraph), new FrameworkPropertyMetadata(PlotBulletStyle.SquareFilled, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty EndBulletSizeProperty = DependencyProperty.Register("EndBulletSize", typeof(double), typeof(PlotGraph), new FrameworkPropertyMetadata(5.0D, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// The balloon style and template are stored here only; nothing in this class reads them.
        /// </summary>
        public static readonly DependencyProperty HoverPointBalloonStyleProperty = DependencyProperty.Register("HoverPointBalloonStyle", typeof(Style), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty HoverPointBalloonContentTemplateProperty = DependencyProperty.Register("HoverPointBalloonContentTemplate", typeof(DataTemplate), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// The click commands run through HandleClick, each with its matching parameter.
        /// </summary>
        public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register("LeftClickCommand", typeof(ICommand), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty LeftClickCommandParameterProperty = DependencyProperty.Register("LeftClickCommandParameter", typeof(object), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty RightClickCommandProperty = DependencyProperty.Register("RightClickCommand", typeof(ICommand), typeof(PlotGraph), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty RightClickCommandParameterProperty = DependencyProperty.Register("RightClickCommandParameter", typeof(object), typeof(PlotGraph), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Points in element coordinates, in series order. DrawGraph returns early when this is
        /// null or empty, but the index lookups assume it is non-null.
        /// </summary>
        protected Point[] mPoints = null;
        /// <summary>
        /// Optional start point. When present, DrawGraph joins it to the first plotted point with a
        /// line in the origin dash style.
        /// </summary>
        protected Point? mOriginPoint = null;

        /// <summary>
        /// True while the series as a whole is hovered. It switches the drawing methods to the
        /// Hover* settings.
        /// </summary>
        protected bool mHovering = false;
        /// <summary>
        /// Index of the hovered point in mPoints, or -1 for none. That point gets the hover-point
        /// bullet and is exempt from the end-bullet overrides.
        /// </summary>
        protected int mHoverPointIndex = -1;
        /// <summary>
        /// Guards InvokeInvalidate so only one queued redraw is pending at a time.
        /// </summary>
        private bool mInvalidateInvoked = false;

        public PathGeometry pathGeometry;
        public Pen linePenUsed;
        /// <summary>
        /// Cached frozen line geometry (geom1) and bullet geometry (geom2) used by DrawGraph2. They
        /// are rebuilt only while redo is true.
        /// </summary>
        private StreamGeometry geom1;
        private StreamGeometry geom2;

        /// <summary>
        /// Routed-event wrapper, so subscribing with += goes through the element's routed handler
        /// store.
        /// </summary>
        public event RoutedEventHandler HoverPointChanged
        {
            add
            {
                AddHandler(HoverPointChangedEvent, value);
            }
            remove
            {
                RemoveHandler(HoverPointChangedEvent, value);
            }
        }

        /// <summary>
        /// Plain CLR event raised by NotifyGraphChanged, with the graph itself as argument.
        /// </summary>
        public event Action<PlotGraph> GraphChanged;

        /// <summary>
        /// Raises HoverPointChangedEvent from this element so it bubbles up the tree.
        /// </summary>
        protected void RaiseHoverPointChangedEvent()
        {
            RoutedEventArgs eventArgs = new RoutedEventArgs(PlotGraph.HoverPointChangedEvent);
            RaiseEvent(eventArgs);
        }

        /// <summary>
        /// Lets callers reach the plot that owns this series.
        /// </summary>
        public abstract PlotBase GetPlot();

        public IEnumerable DataPointsSource
        {
            get { return (IEnumerable)GetValue(DataPointsSourceProperty); }
            set { SetValue(DataPointsSourceProperty, value); }
        }

        public Style DataPointsStyle
        {
            get { return (Style)GetValue(DataPointsStyleProperty); }
            set { SetValue(DataPointsStyleProperty, value); }
        }

        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Brush Brush
        {
            get { return (Brush)GetValue(BrushProperty); }
            set { SetValue(BrushProperty, value); }
        }

        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        public Style OriginPointStyle
        {
            get { return (Style)GetValue(OriginPointStyleProperty); }
            set { SetValue(OriginPointStyleProperty, value); }
        }

        public double OriginLineThickness
        {
            get { return (double)GetValue(OriginLineThicknessProperty); }
            set { SetValue(OriginLineThicknessProperty, value); }
        }

        public DashStyle OriginLineStyle
        {
            get { return (DashStyle)GetValue(OriginLineStyleProperty); }
            set { SetValue(OriginLineStyleProperty, value); }
        }

        public PlotBulletStyle BulletStyle
        {
            get { return (PlotBulletStyle)GetValue(BulletStyleProperty); }
            set { SetValue(BulletStyleProperty, value); }
        }

        public double BulletSize
        {
            get { return (double)GetValue(BulletSizeProperty); }
            set { SetValue(BulletSizeProperty, value); }
        }

        public Brush HoverBrush
        {
            get { return (Brush)GetValue(HoverBrushProperty); }
            set { SetValue(HoverBrushProperty, value); }
        }

        public double HoverLineThickness
        {
            get { return (double)GetValue(HoverLineThicknessProperty); }
            set { SetValue(HoverLineThicknessProperty, value); }
        }

        public PlotBulletStyle HoverBulletStyle
        {
            get { return (PlotBulletStyle)GetValue(HoverBulletStyleProperty); }
            set { SetValue(HoverBulletStyleProperty, value); }
        }

        public double HoverBulletSize
        {
            get { return (double)GetValue(HoverBulletSizeProperty); }
            set { SetValue(HoverBulletSizeProperty, value); }
        }

        public PlotBulletStyle HoverPointBulletStyle
        {
            get { return (PlotBulletStyle)GetValue(HoverPointBulletStyleProperty); }
            set { SetValue(HoverPointBulletStyleProperty, value); }
        }

        public double HoverPointBulletSize
        {
            get { return (double)GetValue(HoverPointBulletSizeProperty); }
            set { SetValue(HoverPointBulletSizeProperty, value); }
        }

        public int HighlightIndex
        {
            get { return (int)GetValue(HighlightIndexProperty); }
            set { SetValue(HighlightIndexProperty, value); }
        }

        public PlotBulletStyle HighlightBulletStyle
        {
            get { return (PlotBulletStyle)GetValue(HighlightBulletStyleProperty); }
            set { SetValue(HighlightBulletStyleProperty, value); }
        }

        public double HighlightBulletSize
        {
            get { return (double)GetValue(HighlightBulletSizeProperty); }
            set { SetValue(HighlightBulletSizeProperty, value); }
        }

        public Brush AfterHighlightBrush
        {
            get { return (Brush)GetValue(AfterHighlightBrushProperty); }
            set { SetValue(AfterHighlightBrushProperty, value); }
        }

        public double AfterHighlightLineThickness
        {
            get { return (double)GetValue(AfterHighlightLineThicknessProperty); }
            set { SetValue(AfterHighlightLineThicknessProperty, value); }
        }

        public PlotBulletStyle AfterHighlightBulletStyle
        {
            get { return (PlotBulletStyle)GetValue(AfterHighlightBulletStyleProperty); }
            set { SetValue(AfterHighlightBulletStyleProperty, value); }
        }

        public double AfterHighlightBulletSize
        {
            get { return (double)GetValue(AfterHighlightBulletSizeProperty); }
            set { SetValue(AfterHighlightBulletSizeProperty, value); }
        }

        public PlotBulletStyle EndBulletStyle
        {
            get { return (PlotBulletStyle)GetValue(EndBulletStyleProperty); }
            set { SetValue(EndBulletStyleProperty, value); }
        }

        public double EndBulletSize
        {
            get { return (double)GetValue(EndBulletSizeProperty); }
            set { SetValue(EndBulletSizeProperty, value); }
        }

        public Style HoverPointBalloonStyle
        {
            get { return (Style)GetValue(HoverPointBalloonStyleProperty); }
            set { SetValue(HoverPointBalloonStyleProperty, value); }
        }

        public DataTemplate HoverPointBalloonContentTemplate
        {
            get { return (DataTemplate)GetValue(HoverPointBalloonContentTemplateProperty); }
            set { SetValue(HoverPointBalloonContentTemplateProperty, value); }
        }

        public ICommand LeftClickCommand
        {
            get { return (ICommand)GetValue(LeftClickCommandProperty); }
            set { SetValue(LeftClickCommandProperty, value); }
        }

        public object LeftClickCommandParameter
        {
            get { return GetValue(LeftClickCommandParameterProperty); }
            set { SetValue(LeftClickCommandParameterProperty, value); }
        }

        public ICommand RightClickCommand
        {
            get { return (ICommand)GetValue(RightClickCommandProperty); }
            set { SetValue(RightClickCommandProperty, value); }
        }

        public object RightClickCommandParameter
        {
            get { return GetValue(RightClickCommandParameterProperty); }
            set { SetValue(RightClickCommandParameterProperty, value); }
        }

        /// <summary>
        /// Does nothing when there are no subscribers; otherwise passes this graph to each handler.
        /// </summary>
        protected void NotifyGraphChanged()
        {
            if (GraphChanged != null)
                GraphChanged(this);
        }

        /// <summary>
        /// Coalesces repeated requests into one redraw. The first call sets the flag and posts a
        /// Background-priority callback, and later calls are ignored until it runs. The callback
        /// clears the flag before InvalidateVisual, so requests made during or after that redraw
        /// queue a new one.
        /// </summary>
        private void InvokeInvalidate()
        {
            if (!mInvalidateInvoked)
            {
                mInvalidateInvoked = true;
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        mInvalidateInvoked = false;
                        InvalidateVisual();
                    }),
                    DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Chooses the left or right command by the flag. A command runs only when it is non-null
        /// and CanExecute returns true for its parameter; otherwise the click is ignored.
        /// </summary>
        protected void HandleClick(bool rightButton)
        {
            if (!rightButton)
            {
                if (LeftClickCommand != null && LeftClickCommand.CanExecute(LeftClickCommandParameter))
                    LeftClickCommand.Execute(LeftClickCommandParameter);
            }
            else
            {
                if (RightClickCommand != null && RightClickCommand.CanExecute(RightClickCommandParameter))
                    RightClickCommand.Execute(RightClickCommandParameter);
            }
        }

        /// <summary>
        /// Calls the base first so normal dependency-property handling, including AffectsRender,
        /// still happens. Then it requests a redraw for HighlightIndex.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == HighlightIndexProperty)
                InvalidateVisual();

        }

        /// <summary>
        /// Faster drawing path that builds the whole line and all bullets as two frozen
        /// StreamGeometry objects and reuses them on later renders while redo is false. Every
        /// bullet is a circle with a white fill and the main pen. The cached geometries still
        /// reflect mPoints, hover state and highlight index as they were at build time, so whoever
        /// changes those must set redo to true for this method to show the change.
        /// </summary>
        protected void DrawGraph2(DrawingContext dc)
        {
            if (mPoints == null || mPoints.Length == 0)
                return;

            // Bullets are built only for indices below this value. With HighlightIndex unset or
            // negative it is the point count, so every point gets a bullet; with HighlightIndex 3,
            // points 0 to 2 do.
            int index = IsSet(HighlightIndexProperty)
                ? (HighlightIndex >= 0 ? HighlightIndex : mPoints.Length)
                : mPoints.Length;

            // Chọn thông số dựa vào trạng thái hover
            Brush brush = Brush;
            double lineThickness = LineThickness;
            PlotBulletStyle bulletStyle = BulletStyle;
            double bulletSize = BulletSize;

            // Each hover setting falls back separately: brush and sizes keep the base value, and
            // the style becomes the filled form of BulletStyle.
            if (mHovering)
            {
                brush = IsSet(HoverBrushProperty) ? HoverBrush : brush;
                lineThickness = IsSet(HoverLineThicknessProperty) ? HoverLineThickness : LineThickness;
                bulletStyle = IsSet(HoverBulletStyleProperty) ? HoverBulletStyle : ToFilledBulletStyle(BulletStyle);
                bulletSize = IsSet(HoverBulletSizeProperty) ? HoverBulletSize : BulletSize;
            }

            // The hovered point defaults to the filled form of the current bullet style and twice
            // its size, e.g. 6 becomes 12.
            PlotBulletStyle hoverPointBulletStyle = IsSet(HoverPointBulletStyleProperty)
                ? HoverPointBulletStyle
                : ToFilledBulletStyle(bulletStyle);

            double hoverPointBulletSize = IsSet(HoverPointBulletSizeProperty)
                ? HoverPointBulletSize
                : bulletSize * 2.0;

            // Tạo bút chính và bút highlight
            Pen pen = new Pen(brush, lineThickness)
            {
                MiterLimit = 0
            };

            // After-highlight brush and thickness fall back to the hover-adjusted main values when
            // not set.
            Brush afterHighlightBrush = IsSet(AfterHighlightBrushProperty) ? AfterHighlightBrush : brush;
            double afterHighlightLinethickness = IsSet(AfterHighlightLineThicknessProperty)
                ? AfterHighlightLineThickness
                : lineThickness;

            Pen afterHighlightPen = new Pen(afterHighlightBrush, afterHighlightLinethickness)
            {
                MiterLimit = 0
            };

            // Bullet outlines are at least 0.5 wide, so a series drawn with LineThickness 0 still
            // shows outlined bullets.
            Pen bulletPen = new Pen(brush, Math.Max(lineThickness, 0.5));

            // Rebuilds and freezes both geometries only when redo is set. Freezing makes them
            // read-only, so they must be replaced rather than edited.
            if (redo)
            {
                geom1 = new StreamGeometry();
                var context = geom1.Open();

                // The line figure starts at the first point with isFilled and isClosed false, so
                // it is stroked as an open polyline and not filled.
                context.BeginFigure(mPoints[0], false, false);
                // Skip(1).Take(Length - 1) yields every point after the first; with a single point
                // the list is empty and the figure has no segments.
                context.PolyLineTo(
                    mPoints.Skip(1).Take(mPoints.Length - 1).ToList(),
                    isStroked: true,
                    isSmoothJoin: false
                );
                context.Close();
                geom1.Freeze();


                // All bullets go into one geometry as separate closed, filled figures. The using
                // block closes the context before the geometry is frozen.
                geom2 = new StreamGeometry();
                using (var d = geom2.Open())
                {
                    for (int i = 0; i < mPoints.Length; i++)
                    {
                        // Size is the full diameter. The hovered point takes the hover-point size,
                        // and the last point takes EndBulletSize when that is set and the point is
                        // not hovered.
                        double PointSize = bulletSize;

                        if (i == mHoverPointIndex)
                            PointSize = hoverPointBulletSize;

                        if (i == mPoints.Length - 1)
                        {
                            if (IsSet(EndBulletSizeProperty) && i != mHoverPointIndex)
                                PointSize = EndBulletSize;
                        }

                        if (i < index)
                        {
                            // A circle is drawn as two clockwise half arcs. With size 6 the radius
                            // is 3: the figure starts at (x+3, y), arcs to (x-3, y), then back to
                            // the start.
                            var radius = new Size(PointSize / 2, PointSize / 2);
                            d.BeginFigure(new Point(mPoints[i].X + radius.Width, mPoints[i].Y), true, true);
                            d.ArcTo(new Point(mPoints[i].X - radius.Width, mPoints[i].Y), radius, 0, false, SweepDirection.Clockwise, true, false);
                            d.ArcTo(new Point(mPoints[i].X + radius.Width, mPoints[i].Y), radius, 0, false, SweepDirection.Clockwise, true, false);
                        }
                    }
                }

                // Clearing redo makes later renders reuse these geometries.
                redo = false;
                geom2.FillRule = FillRule.Nonzero;
                geom2.Freeze();
            }

            // Vẽ các đường và điểm đã layer
            dc.DrawGeometry(null, pen, geom1);
            // The bullet geometry is drawn after the line, so bullets sit on top of it with a
            // white fill.
            dc.DrawGeometry(Brushes.White, bulletPen, geom2);
        }

        /// <summary>
        /// Full drawing path run on each render. It draws segments and bullets one by one with
        /// before- and after-highlight styling, per-point bullet styles, the hovered point and the
        /// end point.
        /// </summary>
        protected void DrawGraph(DrawingContext dc)
        {
            // Unlike DrawGraph2, a set negative HighlightIndex is used as it stands. With -1 every
            // segment and every bullet takes the after-highlight styling.
            int index = IsSet(HighlightIndexProperty) ? HighlightIndex : (mPoints == null ? 0 : mPoints.Length);

            if (mPoints != null && mPoints.Length > 0)
            {
                Brush brush = this.Brush;
                double lineThickness = this.LineThickness;
                PlotBulletStyle bulletStyle = this.BulletStyle;
                double bulletSize = this.BulletSize;

                // Same hover fallbacks as DrawGraph2: unset hover values keep the base ones, and
                // the style becomes the filled form of BulletStyle.
                if (mHovering)
                {
                    brush = IsSet(HoverBrushProperty) ? this.HoverBrush : brush;
                    lineThickness = IsSet(HoverLineThicknessProperty) ? this.HoverLineThickness : this.LineThickness;
                    bulletStyle = IsSet(HoverBulletStyleProperty) ? this.HoverBulletStyle : ToFilledBulletStyle(this.BulletStyle);
                    bulletSize = IsSet(HoverBulletSizeProperty) ? this.HoverBulletSize : this.BulletSize;
                }

                PlotBulletStyle hoverPointbulletStyle = IsSet(HoverPointBulletStyleProperty) ? this.HoverPointBulletStyle : ToFilledBulletStyle(bulletStyle);
                double hoverPointBulletSize = IsSet(HoverPointBulletSizeProperty) ? this.HoverPointBulletSize : (bulletSize * 2.0);

                Pen pen = new Pen(brush, lineThickness);

                Brush afterHighlightBrush = IsSet(AfterHighlightBrushProperty) ? this.AfterHighlightBrush : brush;
                double afterHighlightLinethickness = IsSet(AfterHighlightLineThicknessProperty) ? this.AfterHighlightLineThickness : lineThickness;
                Pen afterHighlightPen = new Pen(afterHighlightBrush, afterHighlightLinethickness);

                // Points with a NaN Y are left out of the line, so the line joins the neighbours
                // on either side of a gap. The bullet loop below still walks all of mPoints.
                Point[] displayPoints = mPoints.Where(p => !double.IsNaN(p.Y)).ToArray();

                // The origin line uses the series brush and origin thickness and dash style, and
                // runs to the first non-NaN point.
                if (mOriginPoint.HasValue && displayPoints.Length > 0)
                {
                    Pen originPen = new Pen(brush, this.OriginLineThickness);
                    originPen.DashStyle = this.OriginLineStyle;
                    dc.DrawLine(originPen, mOriginPoint.Value, displayPoints[0]);
                }

                // Segment i joins plotted points i-1 and i. With index 2, segments 0-1 and 1-2 use
                // the main pen and later ones the after-highlight pen. Index here counts positions
                // in displayPoints, not mPoints.
                for (int i = 1; i < displayPoints.Length; ++i)
                {
                    if (i <= index)
                        dc.DrawLine(pen, displayPoints[i - 1], displayPoints[i]);
                    else
                        dc.DrawLine(afterHighlightPen, displayPoints[i - 1], displayPoints[i]);
                }

                // Outline pens are at least 0.5 wide, so bullets keep a visible edge when the line
                // thickness is 0.
                Pen bulletPen = new Pen(brush, Math.Max(lineThickness, 0.5));
                Pen afterHighlightBulletPen = new Pen(afterHighlightBrush, Math.Max(afterHighlightLinethickness, 0.5));

                // After-highlight bullet style and size fall back to the hover-adjusted main
                // values.
                PlotBulletStyle afterHighlightBulletStyle = IsSet(AfterHighlightBulletStyleProperty) ? AfterHighlightBulletStyle : bulletStyle;
                double afterHighlightBulletSize = IsSet(AfterHighlightBulletSizeProperty) ? AfterHighlightBulletSize : bulletSize;

                // Each point's bullet is chosen in order: base or hover values, then the
                // hovered-point override, then the end-point override, then the before, at or
                // after highlight rule.
                for (int i = 0; i < mPoints.Length; ++i)
                {
                    double bulletPointSize = bulletSize;
                    PlotBulletStyle actualBulletStyle = bulletStyle;

                    if (i == mHoverPointIndex)
                    {
                        bulletPointSize = hoverPointBulletSize;
                        actualBulletStyle = hoverPointbulletStyle;
                    }

                    // The last point takes the end bullet style and size only when they are set,
                    // and never when it is the hovered point.
                    if (i == mPoints.Length - 1)
                    {
                        if (IsSet(EndBulletSizeProperty) && i != mHoverPointIndex)
                            bulletPointSize = this.EndBulletSize;
                        if (IsSet(EndBulletStyleProperty) && i != mHoverPointIndex)
                            actualBulletStyle = this.EndBulletStyle;
                    }

                    // Points before the highlight use the main brush and pen with the style worked
                    // out above.
                    if (i < index)
                        DrawBullet(dc, brush, bulletPen, mPoints[i], bulletPointSize, actualBulletStyle);
                    else if (i == index)
                    {
                        // At the highlight index, highlight settings apply when set, otherwise the
                        // value already resolved for this point.
                        double highlightBulletSize = IsSet(HighlightBulletSizeProperty) ? this.HighlightBulletSize : bulletPointSize;
                        PlotBulletStyle highlightBulletStyle = IsSet(HighlightBulletStyleProperty) ? this.HighlightBulletStyle : actualBulletStyle;

                        // A hovered highlight point uses the hover-point size and the filled form
                        // of the highlight style.
                        double pointSizeToUse = i == mHoverPointIndex ? hoverPointBulletSize : highlightBulletSize;
                        PlotBulletStyle pointStyleToUse = i == mHoverPointIndex ? ToFilledBulletStyle(highlightBulletStyle) : highlightBulletStyle;

                        DrawBullet(dc, brush, bulletPen, mPoints[i], pointSizeToUse, pointStyleToUse);
                    }
                    else
                    {
                        // Points after the highlight use the after-highlight size and style, or
                        // the hover-point size and the filled after-highlight style when hovered.
                        double pointSizeToUse = i == mHoverPointIndex ? hoverPointBulletSize : afterHighlightBulletSize;
                        PlotBulletStyle pointStyleToUse = i == mHoverPointIndex ? ToFilledBulletStyle(afterHighlightBulletStyle) : afterHighlightBulletStyle;

                        if (i == mPoints.Length - 1 && index > i)
                        {
                            if (IsSet(EndBulletSizeProperty) && i != mHoverPointIndex)
                                pointSizeToUse = this.EndBulletSize;
                            if (IsSet(EndBulletStyleProperty) && i != mHoverPointIndex)
                                pointStyleToUse = this.EndBulletStyle;
                        }

                        // After-highlight bullets use the after-highlight brush and outline pen.
                        DrawBullet(dc, afterHighlightBrush, afterHighlightBulletPen, mPoints[i], pointSizeToUse, pointStyleToUse);
                    }
                }
            }
        }
        /// <summary>
        /// Size is the full width: circles get radius size/2 and squares a size-by-size box centred
        /// on the position. Outline styles fill with white and filled styles with the given brush.
        /// None, and any value without a case, draws nothing.
        /// </summary>
        protected void DrawBullet(DrawingContext dc, Brush brush, Pen pen, Point position, double size, PlotBulletStyle style)
        {
            switch (style)
            {
                case PlotBulletStyle.None:
                    break;
                case PlotBulletStyle.Round:
                    dc.DrawEllipse(Brushes.White, pen, position, size / 2, size / 2);
                    break;
                case PlotBulletStyle.RoundFilled:
                    dc.DrawEllipse(brush, pen, position, size / 2, size / 2);
                    break;
                case PlotBulletStyle.Square:
                    dc.DrawRectangle(Brushes.White, pen, new Rect(position.X - size / 2, position.Y - size / 2, size, size));
                    break;
                case PlotBulletStyle.SquareFilled:
                    dc.DrawRectangle(brush, pen, new Rect(position.X - size / 2, position.Y - size / 2, size, size));
                    break;
            }
        }

        /// <summary>
        /// Asks the DependencyProps helper whether the property is set on this element; the drawing
        /// code uses it to choose between a specific property and its fallback.
        /// </summary>
        protected bool IsSet(DependencyProperty property)
        {
            return DependencyProps.IsSet(property, this);
        }

        /// <summary>
        /// Maps Round to RoundFilled and Square to SquareFilled. Any other value, including None
        /// and styles that are already filled, is returned unchanged.
        /// </summary>
        protected PlotBulletStyle ToFilledBulletStyle(PlotBulletStyle style)
        {
            switch (style)
            {
                case PlotBulletStyle.Round: return PlotBulletStyle.RoundFilled;
                case PlotBulletStyle.Square: return PlotBulletStyle.SquareFilled;
                default: return style;
            }
        }

        /// <summary>
        /// Returns the index of the point nearest to pos, or -1 when mPoints is empty. Squared
        /// distances are compared, which gives the same order without a square root. Because the
        /// test is strictly less than, a tie keeps the lower index, and a point whose distance is
        /// NaN is never picked.
        /// </summary>
        protected int GetClosestPointIndex(Point pos)
        {
            double minDist = double.MaxValue;
            int index = -1;

            for (int i = 0; i < mPoints.Length; ++i)
            {
                double dist = (((Vector)pos) - (Vector)mPoints[i]).LengthSquared;

                if (dist < minDist)
                {
                    minDist = dist;
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// Returns the first point in array order whose distance from pos is within the hit radius,
        /// or -1 if none is. When hit areas overlap this is not always the nearest point.
        /// </summary>
        protected int GetPointIndex(Point pos)
        {
            // The hit radius is half of bullet size plus line thickness. With the defaults 6 and 1
            // it is 3.5. It uses the base BulletSize even while hover sizes are drawn.
            double pointDist = (BulletSize + LineThickness) / 2.0;

            for (int i = 0; i < mPoints.Length; ++i)
                if ((((Vector)pos) - (Vector)mPoints[i]).Length <= pointDist)
                    return i;

            return -1;
        }
        /// <summary>
        /// Tells DrawGraph2 to rebuild its cached geometries. It starts true so the first call
        /// builds them, and DrawGraph2 clears it after rebuilding.
        /// </summary>
        protected bool redo = true;
    }
}
