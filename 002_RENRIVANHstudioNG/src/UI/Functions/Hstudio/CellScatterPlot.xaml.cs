/*
 * Draws a square scatter plot of cells, placing each cell at its values for two chosen features,
 * with tick-labelled axes, an optional grid and axis names, filled region outlines and a region
 * the user is building. Bound dependency properties feed OnPropertyChanged, which either rebuilds
 * everything through Update or redoes only the layout steps it needs. All drawing shares one
 * mapping between data coordinates (mRealArea) and panel pixels (mVisualArea) through mXscale and
 * mYscale. The steps therefore run in a fixed order: margins, visual size, scale, then positions
 * and axes. The mouse wheel zooms and left-drag pans by changing mRealArea, turning AutoScale off
 * and writing the new range back to the axis properties. Hovering enlarges a cell, shows a tooltip
 * and publishes HoverCell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for CellScatterPlot.xaml
    /// </summary>
    public partial class CellScatterPlot : UserControl
    {
        /// <summary>
        /// Shared by every instance for the axis lines and tick marks.
        /// </summary>
        private static Pen blackPen = new Pen(Brushes.Black, 1.0);
        /// <summary>
        /// Data range of 0 to 100 on both axes, used at start and whenever auto-scaling finds no
        /// cells.
        /// </summary>
        private static Rect defaultRealArea = new Rect(0.0, 0.0, 100.0, 100.0);

        /// <summary>
        /// None of these properties registers metadata or callbacks; every change is handled in
        /// OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty XFeatureProperty =
            DependencyProperty.Register("XFeature", typeof(CellFeature), typeof(CellScatterPlot));

        public static readonly DependencyProperty YFeatureProperty =
            DependencyProperty.Register("YFeature", typeof(CellFeature), typeof(CellScatterPlot));

        public static readonly DependencyProperty CellsProperty =
            DependencyProperty.Register("Cells", typeof(IEnumerable<VMCell>), typeof(CellScatterPlot));

        public static readonly DependencyProperty AutoScaleProperty =
            DependencyProperty.Register("AutoScale", typeof(bool), typeof(CellScatterPlot));

        public static readonly DependencyProperty XAxisMinValueProperty =
            DependencyProperty.Register("XAxisMinValue", typeof(double), typeof(CellScatterPlot));

        public static readonly DependencyProperty XAxisMaxValueProperty =
            DependencyProperty.Register("XAxisMaxValue", typeof(double), typeof(CellScatterPlot));

        public static readonly DependencyProperty YAxisMinValueProperty =
            DependencyProperty.Register("YAxisMinValue", typeof(double), typeof(CellScatterPlot));

        public static readonly DependencyProperty YAxisMaxValueProperty =
            DependencyProperty.Register("YAxisMaxValue", typeof(double), typeof(CellScatterPlot));

        public static readonly DependencyProperty ShowGridProperty =
            DependencyProperty.Register("ShowGrid", typeof(bool), typeof(CellScatterPlot));

        public static readonly DependencyProperty ShowLabelsProperty =
            DependencyProperty.Register("ShowLabels", typeof(bool), typeof(CellScatterPlot));

        public static readonly DependencyProperty HighlightedCellProperty =
            DependencyProperty.Register("HighlightedCell", typeof(VMCell), typeof(CellScatterPlot));

        public static readonly DependencyProperty HoverCellProperty =
            DependencyProperty.Register("HoverCell", typeof(VMCell), typeof(CellScatterPlot));

        public static readonly DependencyProperty RegionUnderConstructionProperty =
            DependencyProperty.Register("RegionUnderConstruction", typeof(VMFeatureRegionUnderConstruction), typeof(CellScatterPlot));

        public static readonly DependencyProperty RegionsProperty =
            DependencyProperty.Register("Regions", typeof(IEnumerable<VMFeatureRegionLabel>), typeof(CellScatterPlot));

        /// <summary>
        /// Private snapshot of Cells, taken on each Cells change, so later plotting does not
        /// enumerate the bound sequence again.
        /// </summary>
        private List<VMCell> mCells = new List<VMCell>();

        /// <summary>
        /// Pair of features giving each cell's x and y values; rebuilt when either feature changes.
        /// </summary>
        private PlotCellFeatures mUnits;

        /// <summary>
        /// One visual per entry in mCells, rebuilt by Update; hover hit tests are matched against
        /// this list.
        /// </summary>
        private List<CellVisual> mCellVisuals = new List<CellVisual>();

        /// <summary>
        /// Visual of the region the user is building, or null when none is in progress.
        /// </summary>
        private RegionUnderConstruction mConstructRegion;

        private List<RegionVisual> mRegionVisuals = new List<RegionVisual>();

        private DrawingVisual mXAxisVisual = new DrawingVisual();
        private DrawingVisual mYAxisVisual = new DrawingVisual();

        private ToolTip mTooltip = new ToolTip();

        /// <summary>
        /// Visible data range: Left and Right are the x minimum and maximum, Top is the y minimum
        /// and Bottom the y maximum, since data y grows upward on screen.
        /// </summary>
        private Rect mRealArea;
        /// <summary>
        /// Pixel rectangle inside mPanel that is left after the margins; both panels are clipped to
        /// it.
        /// </summary>
        private Rect mVisualArea;
        /// <summary>
        /// Data units per pixel on each axis, which is mRealArea's size divided by mVisualArea's
        /// size.
        /// </summary>
        private double mXscale;
        private double mYscale;

        /// <summary>
        /// Cell visual currently drawn enlarged, either by hover or by HighlightedCell; the two
        /// share this field.
        /// </summary>
        private CellVisual mHoverCell;

        /// <summary>
        /// Pixel space reserved around the plot for tick labels and, when ShowLabels is on, the
        /// axis names.
        /// </summary>
        private double mLeftMargin;
        private double mRightMargin;
        private double mTopMargin;
        private double mBottomMargin;

        /// <summary>
        /// Mouse position at the last left-button press or drag step, in mPanel coordinates; null
        /// when no press is in progress.
        /// </summary>
        private Point? mDragPoint;
        /// <summary>
        /// Set once the pointer moves with the button down, so the release is not treated as a
        /// click.
        /// </summary>
        private bool mDragging;
        /// <summary>
        /// True while ReflectRealArea writes the axis properties, so OnPropertyChanged does not
        /// treat those writes as user input.
        /// </summary>
        private bool mRescaling;

        public CellScatterPlot()
        {
            this.InitializeComponent();

            // to solve designer missing
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Both axes draw into these two visuals on mScalePanel; DrawAxes replaces their
            // content in place rather than adding new visuals.
            mScalePanel.AddVisual(mXAxisVisual);
            mScalePanel.AddVisual(mYAxisVisual);

            // Margins depend on the label text at the range ends, so the range is set first.
            mRealArea = defaultRealArea;
            CalculateMargins();
        }

        public CellFeature XFeature
        {
            get { return (CellFeature)GetValue(XFeatureProperty); }
            set { SetValue(XFeatureProperty, value); }
        }

        public CellFeature YFeature
        {
            get { return (CellFeature)GetValue(YFeatureProperty); }
            set { SetValue(YFeatureProperty, value); }
        }

        public IEnumerable<VMCell> Cells
        {
            get { return (IEnumerable<VMCell>)GetValue(CellsProperty); }
            set { SetValue(CellsProperty, value); }
        }

        public bool AutoScale
        {
            get { return (bool)GetValue(AutoScaleProperty); }
            set { SetValue(AutoScaleProperty, value); }
        }

        public double XAxisMinValue
        {
            get { return (double)GetValue(XAxisMinValueProperty); }
            set { SetValue(XAxisMinValueProperty, value); }
        }

        public double XAxisMaxValue
        {
            get { return (double)GetValue(XAxisMaxValueProperty); }
            set { SetValue(XAxisMaxValueProperty, value); }
        }

        public double YAxisMinValue
        {
            get { return (double)GetValue(YAxisMinValueProperty); }
            set { SetValue(YAxisMinValueProperty, value); }
        }

        public double YAxisMaxValue
        {
            get { return (double)GetValue(YAxisMaxValueProperty); }
            set { SetValue(YAxisMaxValueProperty, value); }
        }

        public bool ShowGrid
        {
            get { return (bool)GetValue(ShowGridProperty); }
            set { SetValue(ShowGridProperty, value); }
        }

        public bool ShowLabels
        {
            get { return (bool)GetValue(ShowLabelsProperty); }
            set { SetValue(ShowLabelsProperty, value); }
        }

        public VMCell HighlightedCell
        {
            get { return (VMCell)GetValue(HighlightedCellProperty); }
            set
            {
                // Writes only when the value differs, so assigning the same cell raises no change
                // and no redraw.
                if ((VMCell)GetValue(HighlightedCellProperty) != value)
                    SetValue(HighlightedCellProperty, value);
            }
        }

        public VMCell HoverCell
        {
            get { return (VMCell)GetValue(HoverCellProperty); }
            set { SetValue(HoverCellProperty, value); }
        }

        public VMFeatureRegionUnderConstruction RegionUnderConstruction
        {
            get { return (VMFeatureRegionUnderConstruction)GetValue(RegionUnderConstructionProperty); }
            set { SetValue(RegionUnderConstructionProperty, value); }
        }

        public IEnumerable<VMFeatureRegionLabel> Regions
        {
            get { return (IEnumerable<VMFeatureRegionLabel>)GetValue(RegionsProperty); }
            set { SetValue(RegionsProperty, value); }
        }

        /// <summary>
        /// Style applied to the hover tooltip each time it opens; it is not a dependency property,
        /// so changing it redraws nothing.
        /// </summary>
        public Style CellHoverTooltipStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Routes each property change to the work it needs. Cells, features, Regions and turning
        /// AutoScale on rebuild everything through Update, and manual axis limits reset the range.
        /// The display switches only redo layout or the axes.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == CellsProperty)
            {
                // A null Cells becomes an empty list, so Update plots nothing and auto-scaling
                // falls back to the default range.
                mCells = Cells != null ? new List<VMCell>(Cells) : new List<VMCell>();
                Update();
            }
            else if (e.Property == XFeatureProperty ||
                e.Property == YFeatureProperty)
            {
                mUnits = new PlotCellFeatures() { xUnit = XFeature, yUnit = YFeature };
                // New features change the meaning of both axes, so the range is recomputed. If
                // AutoScale was false, this assignment re-enters this method and runs Update
                // before the call below. If it was already true, no change is raised, and the
                // explicit Update does the work.
                AutoScale = true;
                Update();
            }
            else if (e.Property == AutoScaleProperty)
            {
                // Turning AutoScale off leaves the current range as it is.
                if ((bool)e.NewValue)
                    Update();
            }
            else if ((e.Property == XAxisMinValueProperty ||
                e.Property == XAxisMaxValueProperty ||
                e.Property == YAxisMinValueProperty ||
                e.Property == YAxisMaxValueProperty) && !AutoScale && !mRescaling && (XAxisMinValue != mRealArea.Left ||
                XAxisMaxValue != mRealArea.Right ||
                YAxisMinValue != mRealArea.Top ||
                YAxisMaxValue != mRealArea.Bottom))
            {
                // Reached only for outside edits made while AutoScale is off, when the values
                // differ from the current range. A maximum below its minimum gives zero width or
                // height; for example, XAxisMinValue 10 with XAxisMaxValue 5 yields width 0.
                mRealArea.X = XAxisMinValue;
                mRealArea.Width = Math.Max(XAxisMaxValue - XAxisMinValue, 0);
                mRealArea.Y = YAxisMinValue;
                mRealArea.Height = Math.Max(YAxisMaxValue - YAxisMinValue, 0);
                Update();
            }
            else if (e.Property == HighlightedCellProperty)
                ShowHighlightCell();
            else if (e.Property == ShowGridProperty)
                DrawAxes();
            else if (e.Property == ShowLabelsProperty)
            {
                // Axis names add 12 pixels below and 15 pixels to the left, so margins, plot area,
                // scale and every position are recomputed, but cells are not rebuilt.
                CalculateMargins();
                CalculateVisualSize();
                CalculateScale();
                TranslateCellVisuals();
                foreach (RegionVisual r in mRegionVisuals)
                    r.DrawOutline(RealPointToVisual);
                if (mConstructRegion != null)
                    mConstructRegion.Draw();
                DrawAxes();
            }
            else if (e.Property == RegionUnderConstructionProperty)
            {
                // Replaces any region being built with a new one matching the bound object.
                SetConstructRegion(this.RegionUnderConstruction);
            }
            else if (e.Property == RegionsProperty)
            {
                // Moves the collection-change subscription from the old Regions collection to the
                // new one, so adding or removing a region rebuilds the plot and the old collection
                // no longer triggers rebuilds.
                if (e.OldValue is INotifyCollectionChanged)
                    (e.OldValue as INotifyCollectionChanged).CollectionChanged -= Regions_CollectionChanged;
                if (e.NewValue is INotifyCollectionChanged)
                    (e.NewValue as INotifyCollectionChanged).CollectionChanged += Regions_CollectionChanged;
                Update();
            }
        }

        public System.Windows.Media.Imaging.BitmapSource GrabAsImage()
        {
            // Renders the whole grid, including axes and panels, at 96 dpi, with its actual size
            // truncated to whole pixels.
            System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)mGrid.ActualWidth, (int)mGrid.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Default);

            bitmap.Render(mGrid);
            return bitmap;
        }

        /// <summary>
        /// Full rebuild: fixes the range, lays out margins, area and scale, and redraws the axes,
        /// then recreates every cell and region visual. The layout steps must come first because
        /// positions and outlines are computed from mVisualArea and the scales.
        /// </summary>
        private void Update()
        {
            if (AutoScale)
                DoAutoScale();

            CalculateMargins();
            CalculateVisualSize();
            CalculateScale();
            DrawAxes();

            // A rebuild abandons any region still being built.
            if (mConstructRegion != null)
                mConstructRegion.Cancel();

            foreach (CellVisual c in mCellVisuals)
                mPanel.DeleteVisual(c);
            mCellVisuals.Clear();
            // Old visuals are gone, so no cell stays marked as hovered or highlighted.
            mHoverCell = null;

            foreach (VMCell cell in mCells)
            {
                // Each visual is drawn once around its own origin and placed only by its
                // transform, so later pans and zooms move it without redrawing it.
                CellVisual v = new CellVisual();
                v.Transform = new MatrixTransform(v.transformMatrix);
                mCellVisuals.Add(v);
                // Position in data units is the cell's value for each selected feature.
                Point realPos = new Point(
                    PlotOperations.GetCellUnitValue(cell, mUnits.xUnit),
                    PlotOperations.GetCellUnitValue(cell, mUnits.yUnit));
                v.realPos = realPos;
                v.cellRef = cell;
                v.color = cell.Color;
                v.Draw();
            }

            // Sets each transform offset from realPos before the visuals are added to the panel.
            TranslateCellVisuals();

            foreach (CellVisual v in mCellVisuals)
                mPanel.AddVisual(v);

            foreach (RegionVisual v in mRegionVisuals)
                mRegionPanel.DeleteVisual(v);
            mRegionVisuals.Clear();

            // Region outlines are recreated from Regions only when HasElements reports any;
            // otherwise the region panel stays empty.
            if (Regions.HasElements())
            {
                foreach (VMFeatureRegionLabel r in Regions)
                {
                    RegionVisual rv = new RegionVisual(r);
                    rv.DrawOutline(RealPointToVisual);
                    mRegionVisuals.Add(rv);
                    mRegionPanel.AddVisual(rv);
                }
            }
        }

        /// <summary>
        /// Changes the AxisMin/MaxValues to reflect the real area.
        /// </summary>
        private void ReflectRealArea()
        {
            // The flag keeps the four writes out of the manual-limits branch of OnPropertyChanged.
            // Without it, the first write would already differ from the other three old values and
            // rebuild mRealArea from a mix of new and old limits.
            mRescaling = true;
            XAxisMinValue = mRealArea.Left;
            XAxisMaxValue = mRealArea.Right;
            YAxisMinValue = mRealArea.Top;
            YAxisMaxValue = mRealArea.Bottom;
            mRescaling = false;
        }

        private void DoAutoScale()
        {
            // Fits the range to the cells, then widens it by four pixels' worth on each side so
            // that edge points are not cut off by the clip. The scale is taken from the unpadded
            // range. Example: x data from 0 to 100 over a 200-pixel plot gives mXscale 0.5, so the
            // range becomes -2 to 102.
            if (mCells.Count > 0)
            {
                PlotOperations.GetMaxMin(mCells, mUnits, out mRealArea);
                CalculateMargins();
                CalculateVisualSize();
                CalculateScale();
                mRealArea.X -= mXscale * 4;
                mRealArea.Width += mXscale * 8;
                mRealArea.Y -= mYscale * 4;
                mRealArea.Height += mYscale * 8;
            }
            else
                mRealArea = defaultRealArea;
            // Publishes the new range to the axis properties, whether or not there were cells.
            ReflectRealArea();
        }

        /// <summary>
        /// Assumes visualCoord relative to mPanel
        /// </summary>
        private Point VisualPointToReal(Point visual)
        {
            // Inverse of RealPointToVisual; y is measured upward from the bottom of the plot area.
            return new Point(mRealArea.Left + (visual.X - mVisualArea.Left) * mXscale,
                            mRealArea.Top + (mVisualArea.Bottom - visual.Y) * mYscale);
        }

        /// <summary>
        /// Returns relative to mPanel
        /// </summary>
        private Point RealPointToVisual(Point real)
        {
            // Pixel x grows with data x from the left edge, and pixel y falls as data y grows,
            // from the bottom edge. Example: a plot area from (40,10) to (240,210) with a range of
            // 0 to 100 on both axes gives a scale of 0.5, so data point (50,50) maps to pixel
            // (140,110).
            return new Point(mVisualArea.Left + (real.X - mRealArea.Left) / mXscale,
                mVisualArea.Bottom - (real.Y - mRealArea.Top) / mYscale);
        }

        /// <summary>
        /// Returns true if the margin changed.
        /// </summary>
        private bool CalculateMargins()
        {
            // Previous margins are kept so the caller can tell whether layout must be redone; the
            // mouse wheel relies on this.
            double lastLeftMargin = mLeftMargin, lastTopMargin = mTopMargin,
                lastRightMargin = mRightMargin, lastBottomMargin = mBottomMargin;

            FormattedText ft;
            // The x maximum label sits centred on the right edge, so half its width is reserved on
            // the right (at least 10 pixels), and its height plus spacing is reserved below.
            ft = new FormattedText(PlotOperations.ConvertToString(mRealArea.Right), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
            mBottomMargin = 10 + (ShowLabels ? 12 : 0) + ft.Height;
            mRightMargin = Math.Max(3 + ft.Width / 2, 10);

            // Left margin fits the wider of the labels for the y maximum and the y minimum.
            ft = new FormattedText(PlotOperations.ConvertToString(mRealArea.Bottom), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
            FormattedText ft2 = new FormattedText(PlotOperations.ConvertToString(mRealArea.Top), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
            mLeftMargin = 7 + (ShowLabels ? 15 : 0) + Math.Max(ft.Width, ft2.Width);
            mTopMargin = 10;

            return lastLeftMargin != mLeftMargin || lastTopMargin != mTopMargin ||
                lastRightMargin != mRightMargin || lastBottomMargin != mBottomMargin;
        }

        /// <summary>
        /// Requires Panel's calculated size and the margins
        /// </summary>
        private void CalculateVisualSize()
        {
            // When the panel is no larger than the margins, the previous plot area and clip stay
            // in effect.
            if (mPanel.ActualWidth > mLeftMargin + mRightMargin &&
                mPanel.ActualHeight > mTopMargin + mBottomMargin)
            {
                mVisualArea = new Rect(mLeftMargin, mTopMargin,
                    mPanel.ActualWidth - mLeftMargin - mRightMargin,
                    mPanel.ActualHeight - mTopMargin - mBottomMargin);
                // Clipping both panels to the plot area hides cells, crosshairs and region
                // outlines that fall outside the range.
                mPanel.Clip = new RectangleGeometry(mVisualArea);
                mRegionPanel.Clip = new RectangleGeometry(mVisualArea);
            }
        }

        private void CalculateScale()
        {
            // Must be recomputed after any change to either rectangle, since both conversions
            // divide or multiply by these values.
            mXscale = mRealArea.Width / mVisualArea.Width;
            mYscale = mRealArea.Height / mVisualArea.Height;
        }

        private void TranslateCellVisuals()
        {
            foreach (CellVisual v in mCellVisuals)
            {
                Point visualPos = RealPointToVisual(v.realPos);
                // Translate adds to the existing offset, so adding the difference from the current
                // offset leaves the offset equal to the target pixel position. Matrix is a value
                // type, so the edited copy is then assigned back to the MatrixTransform for the
                // change to show.
                v.transformMatrix.Translate(visualPos.X - v.transformMatrix.OffsetX, visualPos.Y - v.transformMatrix.OffsetY);
                (v.Transform as MatrixTransform).Matrix = v.transformMatrix;
            }
        }
        /// <summary>
        /// Marks the cell equal to HighlightedCell with a crosshair and returns the previously
        /// marked visual to normal size. It shares mHoverCell with hovering, so hovering over
        /// another cell later removes the crosshair. A cell not in the plot, or null, just clears
        /// the mark.
        /// </summary>
        private void ShowHighlightCell()
        {
            if (mHoverCell != null && mHoverCell.cellRef == HighlightedCell)
                return;
            if (mHoverCell != null)
                mHoverCell.Draw();

            mHoverCell = mCellVisuals.FirstOrDefault(c => c.cellRef == HighlightedCell);
            if (mHoverCell != null)
                mHoverCell.DrawHighlight();
        }

        /// <summary>
        /// Redraws both axes into their visuals from the current area and scale. Five equal
        /// intervals give six ticks per axis, each labelled with the data value at that tick, plus
        /// dashed grid lines and the axis names when those are enabled.
        /// </summary>
        private void DrawAxes()
        {
            double xDistance = mVisualArea.Width / 5;
            double yDistance = mVisualArea.Height / 5;
            FormattedText ft;
            using (DrawingContext c = mXAxisVisual.RenderOpen())
            {
                c.DrawLine(blackPen, new Point(mVisualArea.Left, mVisualArea.Bottom + 1),
                    new Point(mVisualArea.Right, mVisualArea.Bottom + 1));
                for (int i = 0; i < 6; i++)
                {
                    double x = mVisualArea.Left + i * xDistance;
                    c.DrawLine(blackPen, new Point(x, mVisualArea.Bottom), new Point(x, mVisualArea.Bottom + 4));
                    // Tick value is the left data value plus the tick's pixel distance converted
                    // to data units. Example: a range of 0 to 100 over 200 pixels gives xDistance
                    // 40, so tick 3 reads 0 + 0.5 * 120 = 60.
                    ft = new FormattedText(PlotOperations.ConvertToString(mRealArea.Left + mXscale * (i * xDistance))
                        , System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                    c.DrawText(ft, new Point(x - ft.Width / 2, mVisualArea.Bottom + 7));
                    // No grid line at i 0, where it would lie on the y axis.
                    if (ShowGrid && i > 0)
                    {
                        Pen pen = new Pen(Brushes.Black, 0.5);
                        pen.DashStyle = DashStyles.DashDot;
                        c.DrawLine(pen, new Point(x, mVisualArea.Top), new Point(x, mVisualArea.Bottom));
                    }
                }
                if (ShowLabels)
                {
                    ft = new FormattedText(CellFeatures.NameAndUnit(mUnits.xUnit),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Arial"), 12, Brushes.Black);
                    // Axis name is drawn centred below the tick labels, but only when it fits the
                    // plot width.
                    if (mVisualArea.Width >= ft.Width)
                    {
                        Point loc = new Point(mVisualArea.Left + (mVisualArea.Width - ft.Width) / 2,
                            mVisualArea.Bottom + 20);
                        c.DrawText(ft, loc);
                    }
                }
            }
            using (DrawingContext c = mYAxisVisual.RenderOpen())
            {
                c.DrawLine(blackPen, new Point(mVisualArea.Left - 1, mVisualArea.Bottom), new Point(mVisualArea.Left - 1, mVisualArea.Top));
                for (int i = 0; i < 6; i++)
                {
                    double y = mVisualArea.Top + i * yDistance;
                    c.DrawLine(blackPen, new Point(mVisualArea.Left - 4, y), new Point(mVisualArea.Left, y));
                    // Values are computed from Top (the y minimum) but placed counting up from the
                    // bottom, so the lowest tick shows the minimum; the 6-pixel shift roughly
                    // centres the text on its tick.
                    ft = new FormattedText(PlotOperations.ConvertToString(mRealArea.Top + mYscale * (i * yDistance)),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                    c.DrawText(ft, new Point(mVisualArea.Left - 5 - ft.Width, mVisualArea.Bottom - i * yDistance - 6));
                    // i 5 lies on the bottom edge, where the x axis already is.
                    if (ShowGrid && i < 5)
                    {
                        Pen pen = new Pen(Brushes.Black, 0.5);
                        pen.DashStyle = DashStyles.DashDot;
                        c.DrawLine(pen, new Point(mVisualArea.Left, y), new Point(mVisualArea.Right, y));
                    }
                }
                if (ShowLabels)
                {
                    ft = new FormattedText(CellFeatures.NameAndUnit(mUnits.yUnit),
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Arial"), 12, Brushes.Black);
                    // Name is rotated to read from bottom to top, so its width must fit within the
                    // plot height.
                    if (mVisualArea.Height >= ft.Width)
                    {
                        // The rotation turns the text about loc, so loc starts half the text width
                        // below the centre and the rotated text ends up vertically centred near
                        // the left edge.
                        Point loc = new Point(1, mVisualArea.Top + (mVisualArea.Height + ft.Width) / 2);
                        Geometry geo = ft.BuildGeometry(loc);
                        geo.Transform = new RotateTransform(270, loc.X, loc.Y);
                        c.DrawGeometry(Brushes.Black, null, geo);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the region being built: removes the old visual, creates one for the new shape,
        /// and hands it the bound object, the current range and both conversion functions. A null
        /// region, or a shape not covered by the switch, leaves none.
        /// </summary>
        private void SetConstructRegion(VMFeatureRegionUnderConstruction region)
        {
            if (mConstructRegion != null)
            {
                mPanel.DeleteVisual(mConstructRegion);
                mConstructRegion = null;
            }
            if (region != null)
            {
                switch (region.Shape)
                {
                    case VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape.Arbitrary:
                        mConstructRegion = new ArbitraryRegion();
                        break;
                    case VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape.Linear:
                        mConstructRegion = new LinearRegion();
                        break;
                    case VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape.XAxis:
                        mConstructRegion = new XAxisRegion();
                        break;
                    case VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape.YAxis:
                        mConstructRegion = new YAxisRegion();
                        break;
                }
            }
            if (mConstructRegion != null)
            {
                mConstructRegion.ConstructRegion = region;
                // Rect is a value type, so the region receives a copy; pan and zoom assign it
                // again after each range change.
                mConstructRegion.realArea = mRealArea;
                mConstructRegion.visualToReal = VisualPointToReal;
                mConstructRegion.realToVisual = RealPointToVisual;
                mConstructRegion.panel = mPanel;
                mPanel.AddVisual(mConstructRegion);
            }
        }

        /// <summary>
        /// Any add, remove or reset in the bound Regions collection rebuilds the whole plot.
        /// </summary>
        private void Regions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Keeps the plot square: all three stacked panels take the smaller constraint dimension as
        /// both width and height, and that square is the requested size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (constraint.Width > constraint.Height)
            {
                mPanel.Width = constraint.Height;
                mPanel.Height = constraint.Height;
                mScalePanel.Width = constraint.Height;
                mScalePanel.Height = constraint.Height;
                mRegionPanel.Width = constraint.Height;
                mRegionPanel.Height = constraint.Height;
                return new Size(constraint.Height, constraint.Height);
            }
            else
            {
                mPanel.Width = constraint.Width;
                mPanel.Height = constraint.Width;
                mScalePanel.Width = constraint.Width;
                mScalePanel.Height = constraint.Width;
                mRegionPanel.Width = constraint.Width;
                mRegionPanel.Height = constraint.Width;
                return new Size(constraint.Width, constraint.Width);
            }
        }
        /// <summary>
        /// Resize handler: margins depend only on the range and labels, so only the plot area,
        /// scale, positions, outlines and axes are redone.
        /// </summary>
        private void this_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateVisualSize();
            CalculateScale();
            TranslateCellVisuals();
            foreach (RegionVisual r in mRegionVisuals)
                r.DrawOutline(RealPointToVisual);
            if (mConstructRegion != null)
                mConstructRegion.Draw();
            DrawAxes();
        }

        private void mPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            mTooltip.IsOpen = false;
            // Start of a possible pan; whether it becomes a drag or a click is decided in
            // MouseMove and MouseLeftButtonUp.
            mDragPoint = e.GetPosition(mPanel);
            // While a region is being built, the grabbing cursor is set only once the pointer
            // moves, so a plain click keeps the arrow.
            if (mConstructRegion == null)
                this.Cursor = ((TextBlock)this.Resources["CursorGrabbing"]).Cursor;
        }

        private void mPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A press and release without movement counts as a click and is passed to the region
            // being built; a finished drag is not.
            if (!mDragging && mConstructRegion != null)
            {
                Point p = e.GetPosition(mPanel);
                mConstructRegion.MouseClick(p);
            }
            this.Cursor = Cursors.Arrow;
            mDragging = false;
            mDragPoint = null;
        }

        private void mPanel_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Right button cancels the region being built; the event is left unhandled when there
            // is none.
            if (mConstructRegion != null)
            {
                mConstructRegion.Cancel();
                e.Handled = true;
            }
        }

        private void mPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // Wheel up zooms in by a factor of 1.1, and wheel down zooms out by its inverse.
            double zoom = e.Delta > 0 ? 1.1 : 0.909090909090909090;
            Point mouse = e.GetPosition(mPanel);
            Point real = VisualPointToReal(mouse);
            // Scaling the range by 1/zoom about the data point under the mouse keeps that point
            // fixed on screen. Example: with a range of 0 to 100 and the mouse at 50, zooming in
            // gives about 4.55 to 95.45.
            Matrix m = new ScaleTransform(1 / zoom, 1 / zoom, real.X, real.Y).Value;
            mRealArea.Transform(m);
            CalculateScale();
            // New labels at the range ends can change the margins; only then are the plot area and
            // scale redone.
            if (CalculateMargins())
            {
                CalculateVisualSize();
                CalculateScale();
                TranslateCellVisuals();
            }
            TranslateCellVisuals();
            DrawAxes();
            foreach (RegionVisual r in mRegionVisuals)
                r.DrawOutline(RealPointToVisual);
            if (mConstructRegion != null)
            {
                mConstructRegion.realArea = mRealArea;
                mConstructRegion.Draw();
            }

            // A manual zoom turns auto-scaling off, which does not trigger a rebuild, and the new
            // range is written to the axis properties.
            AutoScale = false;
            ReflectRealArea();
        }

        private void mPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(mPanel);
            DrawingVisual dv = mPanel.GetVisual(p);
            // Leaving the panel returns the marked cell, whether hovered or highlighted, to normal
            // size and ends any drag.
            if (mHoverCell != null)
            {
                mHoverCell.Draw();
                mHoverCell = null;
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;
            mDragging = false;
            mDragPoint = null;
            mTooltip.IsOpen = false;
        }

        private void mPanel_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            Point p = e.GetPosition(mPanel);
            // Moving with the left button held after a press over the panel pans the view.
            if (mDragPoint != null && e.LeftButton == MouseButtonState.Pressed)
            {
                // Scale manually
                mDragging = true;
                if (mConstructRegion != null)
                    this.Cursor = ((TextBlock)this.Resources["CursorGrabbing"]).Cursor;
                // The range shifts opposite to the pointer in x; y is added because pixel y grows
                // downward while data y grows upward. Example: at mXscale 0.5, dragging 10 pixels
                // to the right lowers the x range by 5.
                mRealArea.X -= (p.X - mDragPoint.Value.X) * mXscale;
                mRealArea.Y += (p.Y - mDragPoint.Value.Y) * mYscale;

                CalculateMargins();
                CalculateVisualSize();
                CalculateScale();

                TranslateCellVisuals();
                DrawAxes();
                foreach (RegionVisual r in mRegionVisuals)
                    r.DrawOutline(RealPointToVisual);
                if (mConstructRegion != null)
                {
                    mConstructRegion.realArea = mRealArea;
                    mConstructRegion.Draw();
                }

                // Each move pans by the step since the previous event, not since the press.
                mDragPoint = p;

                AutoScale = false;
                ReflectRealArea();
            }
            else if (mConstructRegion != null)
            {
                // While a region is being built and no drag is in progress, the region receives
                // the pointer position and redraws.
                mConstructRegion.MouseMove(p);
                mConstructRegion.Draw();
            }
            else
            {
                // Hit test: only visuals in mCellVisuals count as cells; any other visual found
                // there leaves no hover.
                DrawingVisual dv = mPanel.GetVisual(p);
                if (dv != null)
                {
                    // Moving onto a different visual returns the previous cell to normal size and
                    // closes its tooltip.
                    if (mHoverCell != null && mHoverCell != dv)
                    {
                        mHoverCell.Draw();
                        mTooltip.IsOpen = false;
                    }
                    mHoverCell = mCellVisuals.FirstOrDefault(c => c == dv);
                    if (mHoverCell != null)
                    {
                        mHoverCell.DrawHover();
                        mTooltip.Content = mHoverCell.cellRef;
                        mTooltip.Style = CellHoverTooltipStyle;
                        mTooltip.IsOpen = true;
                    }
                }
                else if (mHoverCell != null)
                {
                    mHoverCell.Draw();
                    mHoverCell = null;
                    mTooltip.IsOpen = false;
                }
            }
            // Written on every move from mHoverCell, which may also hold the cell marked through
            // HighlightedCell.
            HoverCell = mHoverCell != null ? mHoverCell.cellRef : null;
        }

        /// <summary>
        /// Square marker for one cell, drawn centred on its own origin and positioned by its
        /// transform; realPos is its data position, and cellRef is the cell shown in the tooltip.
        /// </summary>
        private class CellVisual : DrawingVisual
        {
            public System.Windows.Point realPos;
            public System.Windows.Media.Matrix transformMatrix;
            public VMCell cellRef;

            private const int HOVER_SIZE = 12;
            private const int NORMAL_SIZE = 6;
            /// <summary>
            /// Length of each crosshair line; the panel clip trims whatever falls outside the plot
            /// area.
            /// </summary>
            private const int HIGHLIGHT_SIZE = 2000;

            public System.Windows.Media.Color color = System.Windows.Media.Colors.Red;
            public System.Windows.Media.Color outlineColor = System.Windows.Media.Colors.Black;

            public void Draw()
            {
                using (DrawingContext c = this.RenderOpen())
                {
                    // Integer division gives a 6-pixel square running from -3 to 3 around the
                    // origin.
                    c.DrawRectangle(new SolidColorBrush(color),
                        new Pen(new SolidColorBrush(outlineColor), 1),
                        new Rect(0 - NORMAL_SIZE / 2, 0 - NORMAL_SIZE / 2, NORMAL_SIZE, NORMAL_SIZE));
                }
            }
            public void DrawHover()
            {
                using (DrawingContext c = this.RenderOpen())
                {
                    // Hover marker is twice as wide, at 12 pixels, with a 2-pixel outline.
                    c.DrawRectangle(new SolidColorBrush(color),
                        new Pen(new SolidColorBrush(outlineColor), 2),
                        new Rect(0 - HOVER_SIZE / 2, 0 - HOVER_SIZE / 2, HOVER_SIZE, HOVER_SIZE));
                }
            }
            public void DrawHighlight()
            {
                using (DrawingContext c = this.RenderOpen())
                {
                    c.DrawRectangle(new SolidColorBrush(color),
                        new Pen(new SolidColorBrush(outlineColor), 1),
                        new Rect(0 - NORMAL_SIZE / 2, 0 - NORMAL_SIZE / 2, NORMAL_SIZE, NORMAL_SIZE));
                    // Crosshair lines through the cell use its fill colour.
                    Pen p = new Pen(new SolidColorBrush(color), 1);
                    c.DrawLine(p, new Point(-HIGHLIGHT_SIZE / 2, 0), new Point(HIGHLIGHT_SIZE / 2, 0));
                    c.DrawLine(p, new Point(0, -HIGHLIGHT_SIZE / 2), new Point(0, HIGHLIGHT_SIZE / 2));
                }
            }
        }

        /// <summary>
        /// Filled, outlined polygon for one labelled region, redrawn whenever the mapping from data
        /// to pixels changes.
        /// </summary>
        private class RegionVisual : DrawingVisual
        {
            public VMFeatureRegionLabel mRegion;

            public RegionVisual(VMFeatureRegionLabel region)
            {
                this.mRegion = region;
            }

            public void DrawOutline(RealToVisualDelegate realToVisual)
            {
                List<Point> points = mRegion.Points;
                // With no points nothing is rendered, and any earlier drawing stays.
                if (points.Count > 0)
                {
                    Pen p = new Pen(mRegion.ColorBrush, 1);
                    Point last = realToVisual(points[0]);
                    using (DrawingContext c = this.RenderOpen())
                    {
                        StreamGeometry sg = new StreamGeometry();
                        StreamGeometryContext sgc = sg.Open();
                        // Figure is filled and closed, so the last point joins back to the first.
                        sgc.BeginFigure(last, true, true);
                        for (int i = 1; i < points.Count; i++)
                            sgc.LineTo(realToVisual(points[i]), true, false);
                        sgc.Close();
                        Brush b = new SolidColorBrush(mRegion.Color);
                        // Fill at 10% opacity keeps the cells under the region visible.
                        b.Opacity = 0.1;
                        c.DrawGeometry(b, p, sg);
                    }
                }
            }
        }
    }
}
