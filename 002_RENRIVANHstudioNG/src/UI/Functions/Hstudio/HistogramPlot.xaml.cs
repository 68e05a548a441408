/*
 * Draws a histogram of one cell feature over a set of cells, with each bar split into stacked
 * segments by cell color, and exposes bin count and value interval as bindable properties. A
 * property change goes to OnPropertyChanged, which usually runs Update and then writes the
 * computed interval and bin counts back to the properties. Update copies and filters the cells,
 * chooses the interval and bin count, builds the bins, lays out and draws. Layout lives in the
 * margin fields and mVisualArea, so CalculateMargins must run before CalculateVisualSize, and both
 * before DrawBins and DrawAxes. Bins and axes are DrawingVisuals held by mPanel, which also
 * answers the mouse hit tests behind the highlight tooltip.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for HistogramPlot.xaml
    /// </summary>
    public partial class HistogramPlot : UserControl
    {
        public static readonly DependencyProperty FeatureProperty = DependencyProperty.Register("Feature", typeof(CellFeature), typeof(HistogramPlot));

        public static readonly DependencyProperty CellsProperty = DependencyProperty.Register("Cells", typeof(IEnumerable<VMCell>), typeof(HistogramPlot));

        /// <summary>
        /// When true, the bin count is derived from the cell count and NbrOfBins is overwritten
        /// with it. When false, NbrOfBins is used, clamped to 1..MaxNbrOfBins.
        /// </summary>
        public static readonly DependencyProperty AutoNbrOfBinsProperty = DependencyProperty.Register("AutoNbrOfBins", typeof(bool), typeof(HistogramPlot));

        public static readonly DependencyProperty NbrOfBinsProperty = DependencyProperty.Register("NbrOfBins", typeof(int), typeof(HistogramPlot));

        /// <summary>
        /// Acts as an output: Update overwrites it with the cell count clamped to 1..150, and
        /// CalculateNbrOfBins never reads it.
        /// </summary>
        public static readonly DependencyProperty MaxNbrOfBinsProperty = DependencyProperty.Register("MaxNbrOfBins", typeof(int), typeof(HistogramPlot));

        /// <summary>
        /// When true the interval spans the data's minimum and maximum. When false
        /// IntervalMinimum/IntervalMaximum are used and cells outside them are dropped before
        /// binning.
        /// </summary>
        public static readonly DependencyProperty AutoIntervalProperty = DependencyProperty.Register("AutoInterval", typeof(bool), typeof(HistogramPlot));

        public static readonly DependencyProperty IntervalMinimumProperty = DependencyProperty.Register("IntervalMinimum", typeof(double), typeof(HistogramPlot));

        public static readonly DependencyProperty IntervalMaximumProperty = DependencyProperty.Register("IntervalMaximum", typeof(double), typeof(HistogramPlot));

        public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register("ShowGrid", typeof(bool), typeof(HistogramPlot));

        public static readonly DependencyProperty ShowLabelsProperty = DependencyProperty.Register("ShowLabels", typeof(bool), typeof(HistogramPlot));

        /// <summary>
        /// Static so Bin, a nested class, can use them: the thin pen outlines a bar normally, the
        /// thick pen outlines the highlighted bar.
        /// </summary>
        private static Pen blackPen = new Pen(Brushes.Black, 1);

        private static Pen blackPenThick = new Pen(Brushes.Black, 3);

        /// <summary>
        /// Working copy of Cells, filtered to the manual interval; rebuilt from scratch on every
        /// Update.
        /// </summary>
        private List<VMCell> mCells = new List<VMCell>();

        /// <summary>
        /// Cached copy of Feature; AREAUM2 is used until Feature is first changed.
        /// </summary>
        private CellFeature mFeature = CellFeature.AREAUM2;

        /// <summary>
        /// Plot rectangle inside the margins; keeps its previous value when the panel is too small
        /// to hold the margins.
        /// </summary>
        private Rect mVisualArea;

        /// <summary>
        /// Effective interval used for binning and axis labels; may differ from
        /// IntervalMinimum/IntervalMaximum until written back.
        /// </summary>
        private double mMinValue;

        private double mMaxValue;

        /// <summary>
        /// Effective bin count; at least 1 after CalculateNbrOfBins, so the divisions by it in
        /// CreateBins and DrawAxes are safe.
        /// </summary>
        private int mNbrOfBins;

        private int mMaxNbrOfBins;

        /// <summary>
        /// Created once, added to mPanel in the constructor, and re-rendered in place by DrawAxes
        /// through RenderOpen.
        /// </summary>
        private DrawingVisual mXAxisVisual = new DrawingVisual();

        private DrawingVisual mYAxisVisual = new DrawingVisual();

        private ToolTip mTooltip = new ToolTip();

        /// <summary>
        /// Bin currently under the mouse, or null when none is highlighted.
        /// </summary>
        private Bin mHighlightedBin;

        /// <summary>
        /// Every bin here is also a visual in mPanel, so CreateBins must delete those visuals
        /// before clearing the list.
        /// </summary>
        private List<Bin> mBins = new List<Bin>();

        /// <summary>
        /// Top of the frequency axis; after CreateBins it is always an exact multiple of
        /// mFrequencySteps.
        /// </summary>
        private int mFrequencyTop;

        private int mFrequencySteps;

        /// <summary>
        /// Filled by CalculateMargins from label text sizes; read by CalculateVisualSize.
        /// </summary>
        private double mLeftMargin;

        private double mRightMargin;

        private double mTopMargin;

        private double mBottomMargin;

        public CellFeature Feature
        {
            get { return (CellFeature)GetValue(FeatureProperty); }
            set { SetValue(FeatureProperty, value); }
        }

        public IEnumerable<VMCell> Cells
        {
            get { return (IEnumerable<VMCell>)GetValue(CellsProperty); }
            set { SetValue(CellsProperty, value); }
        }

        public bool AutoNbrOfBins
        {
            get { return (bool)GetValue(AutoNbrOfBinsProperty); }
            set { SetValue(AutoNbrOfBinsProperty, value); }
        }

        public int NbrOfBins
        {
            get
            {
                return (int)GetValue(NbrOfBinsProperty);
            }
            set
            {
                SetValue(NbrOfBinsProperty, value);
            }
        }

        public int MaxNbrOfBins
        {
            get
            {
                return (int)GetValue(MaxNbrOfBinsProperty);
            }
            set
            {
                SetValue(MaxNbrOfBinsProperty, value);
            }
        }

        public bool AutoInterval
        {
            get
            {
                return (bool)GetValue(AutoIntervalProperty);
            }
            set
            {
                SetValue(AutoIntervalProperty, value);
            }
        }

        public double IntervalMinimum
        {
            get
            {
                return (double)GetValue(IntervalMinimumProperty);
            }
            set
            {
                SetValue(IntervalMinimumProperty, value);
            }
        }

        public double IntervalMaximum
        {
            get
            {
                return (double)GetValue(IntervalMaximumProperty);
            }
            set
            {
                SetValue(IntervalMaximumProperty, value);
            }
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

        /// <summary>
        /// Writing computed values back to a property re-enters this method whenever the value
        /// actually changes. For example, writing IntervalMinimum runs Update again with the value
        /// just written.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == CellsProperty)
            {
                // Cells replaced: rebuild everything, then publish the derived bin limits and
                // interval so bound editors show them.
                Update();

                MaxNbrOfBins = mMaxNbrOfBins;
                NbrOfBins = mNbrOfBins;
                IntervalMinimum = mMinValue;
                IntervalMaximum = mMaxValue;
            }
            else if (e.Property == FeatureProperty)
            {
                // mFeature must be set before Update, which reads it for every cell value.
                mFeature = Feature;
                Update();

                MaxNbrOfBins = mMaxNbrOfBins;
                NbrOfBins = mNbrOfBins;
                IntervalMinimum = mMinValue;
                IntervalMaximum = mMaxValue;
            }
            else if (e.Property == HistogramPlot.AutoNbrOfBinsProperty && (bool)e.OldValue != AutoNbrOfBins)
            {
                // Switching between automatic and manual bin count; the write-back shows the count
                // actually used.
                Update();

                NbrOfBins = mNbrOfBins;
            }
            else if (e.Property == HistogramPlot.NbrOfBinsProperty && (int)e.OldValue != NbrOfBins)
            {
                // No write-back here, so an out-of-range NbrOfBins keeps its set value while the
                // plot uses the clamped count.
                Update();
            }
            else if (e.Property == HistogramPlot.AutoIntervalProperty && (bool)e.OldValue != AutoInterval)
            {
                Update();

                IntervalMinimum = mMinValue;
                IntervalMaximum = mMaxValue;
                MaxNbrOfBins = mMaxNbrOfBins;
                NbrOfBins = mNbrOfBins;
            }
            else if (e.Property == HistogramPlot.IntervalMaximumProperty || e.Property == HistogramPlot.IntervalMinimumProperty)
            {
                // A new interval changes which cells survive the filter, and so the maximum bin
                // count.
                Update();

                MaxNbrOfBins = mMaxNbrOfBins;
            }
            else if (e.Property == ShowGridProperty)
            {
                // The grid lives only in the axis visuals, so the bins need no redraw.
                DrawAxes();
            }
            else if (e.Property == ShowLabelsProperty)
            {
                // Labels change the margins, so the layout is redone, but the bin contents are
                // kept without rebinning.
                CalculateMargins();
                CalculateVisualSize();
                DrawAxes();
                DrawBins();
            }
        }

        public HistogramPlot()
        {
            InitializeComponent();

            // In the designer there is no data and no panel setup; return before touching mPanel.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            mPanel.AddVisual(mXAxisVisual);
            mPanel.AddVisual(mYAxisVisual);

            // Builds an initial state from the still empty mCells. With default property values
            // this gives the interval 0..0, one bin and a frequency axis of 0..100 in 10 steps. No
            // visual area is set yet, so nothing appears until a resize or Update computes one.
            CalculateInterval();
            CalculateNbrOfBins();
            CreateBins();
            CalculateMargins();

            // The control's own ToolTip is reused for every bin; ShowHighlight only changes its
            // content and placement.
            ToolTip = mTooltip;
            mTooltip.Style = (Style)Resources["ToolTipStyle"];
        }

        public BitmapSource GrabAsImage()
        {
            // Renders mGrid at 96 DPI, so one device-independent unit maps to one pixel; sizes are
            // truncated to whole pixels.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)mGrid.ActualWidth, (int)mGrid.ActualHeight, 96d, 96d, PixelFormats.Default);
            rtb.Render(mGrid);
            return rtb;
        }

        private void Update()
        {
            // Copy so that the filtering below never alters the caller's collection.
            mCells = Cells != null ? new List<VMCell>(Cells) : new List<VMCell>();

            // Must follow the copy, since CalculateInterval checks mCells.Count, and must precede
            // the filter, which uses the interval.
            CalculateInterval();
            if (!AutoInterval)
            {
                // Manual interval: drop cells outside [min, max], inclusive at both ends, so the
                // bin limits below count only the cells that remain.
                mCells.RemoveAll(c => c.Model.Features[mFeature] > mMaxValue || c.Model.Features[mFeature] < mMinValue);
            }

            // Order matters: the bin count needs the filtered count, the bins need both count and
            // interval, the margins need mFrequencyTop from CreateBins, and the visual size needs
            // the margins.
            CalculateNbrOfBins();
            CreateBins();
            CalculateMargins();
            CalculateVisualSize();
            DrawBins();
            DrawAxes();
        }

        /// <summary>
        /// Manual values are kept unless cells exist and min &gt; max; then, as in auto mode, the
        /// data range is used. Example: manual 50..10 with cells gives the data range, while manual
        /// 50..10 with no cells stays 50..10. Auto mode with no cells gives 0..100.
        /// </summary>
        private void CalculateInterval()
        {
            if (!AutoInterval)
            {
                mMinValue = IntervalMinimum;
                mMaxValue = IntervalMaximum;
            }
            else
            {
                mMinValue = 0;
                mMaxValue = 100;
            }

            if (mCells.Count > 0)
            {
                if (AutoInterval || mMinValue > mMaxValue)      // default intervals for empty data or invalid ranges
                {
                    // Fills both bounds from the cells' feature values. A NaN or infinite result
                    // falls back to 0..100 so that bin widths and labels stay finite.
                    PlotOperations.GetMaxMin(mCells, mFeature, out mMinValue, out mMaxValue);
                    if (double.IsNaN(mMinValue) || double.IsInfinity(mMinValue) || double.IsNaN(mMaxValue) || double.IsInfinity(mMaxValue))
                    {
                        mMinValue = 0;
                        mMaxValue = 100;
                    }
                }
            }
        }

        /// <summary>
        /// The upper limit is the cell count clamped to 1..150; auto mode uses the floor of its
        /// square root. Example: 30 cells give at most 30 bins and sqrt(30) = 5.47 → 5 bins. 400
        /// cells give 20 bins, and a manual 200 would be cut to 150.
        /// </summary>
        private void CalculateNbrOfBins()
        {
            int minimumNumberOfBins = 1;
            int maximumNumberOfBins = Math.Min(Math.Max(mCells.Count, minimumNumberOfBins), 150);
            mMaxNbrOfBins = maximumNumberOfBins;

            if (!AutoNbrOfBins)
            {
                mNbrOfBins = NbrOfBins;
            }
            else if (mCells.Count > 0)
            {
                mNbrOfBins = (int)Math.Sqrt(mCells.Count);
            }

            if (mNbrOfBins < minimumNumberOfBins)
            {
                mNbrOfBins = minimumNumberOfBins;
            }

            if (mNbrOfBins > maximumNumberOfBins)
            {
                mNbrOfBins = maximumNumberOfBins;
            }
        }

        private void CreateBins()
        {
            // Example: interval 0..100 with 4 bins gives width 25 and the bins [0,25), [25,50),
            // [50,75), [75,∞).
            double realBinWidth = (mMaxValue - mMinValue) / mNbrOfBins;
            double binLower = mMinValue;

            // Old bins are visuals in mPanel; without deleting them they would stay drawn and
            // hit-testable.
            foreach (Bin b in mBins)
            {
                mPanel.DeleteVisual(b);
            }
            mBins.Clear();

            for (int i = 0; i < mNbrOfBins; i++)
            {
                Bin bin = new Bin();
                bin.Low = binLower;
                bin.High = bin.Low + realBinWidth;
                // Each bin starts exactly where the previous one ended, so the bins leave no gaps.
                binLower = bin.High;

                // The last bin's upper bound is double.MaxValue, so a value equal to mMaxValue is
                // counted. Values below mMinValue, and NaN values, fail the test and land in no
                // bin.
                foreach (VMCell cell in mCells.Where(c => PlotOperations.GetCellUnitValue(c, mFeature) >= bin.Low && PlotOperations.GetCellUnitValue(c, mFeature) < ((i == mNbrOfBins - 1) ? double.MaxValue : bin.High)))
                {
                    int count;
                    // Counts cells per color so Bin.Draw can stack one segment per color.
                    if (!bin.colors.TryGetValue(cell.Color, out count))
                    {
                        bin.colors.Add(cell.Color, 1);
                    }
                    else
                    {
                        bin.colors[cell.Color] = count + 1;
                    }
                    bin.Frequency++;
                }
                mBins.Add(bin);
                mPanel.AddVisual(bin);
            }

            // sets the max value and the number of steps for the axis
            if (mBins.Count > 0 && mCells.Count > 0)
            {
                mFrequencyTop = mBins.Max(c => c.Frequency);
                // At most 10 steps, and never more steps than the top value, so each step spans at
                // least one cell.
                mFrequencySteps = mFrequencyTop > 0 ? Math.Min(10, mFrequencyTop) : 10;
            }
            else
            {
                // No data: use a fixed 0..100 axis so the empty plot still has a scale.
                mFrequencyTop = 100;
                mFrequencySteps = 10;
            }

            // fit the number of steps to the max value. E.g. for the max value 57 fit in 9 (instead of 10) steps so that exactly 7 ticks fit between the shown values and the maximum
            if (mFrequencyTop % mFrequencySteps > 0)
            {
                int multipleUpper = mFrequencySteps + 1;
                int multipleLower = mFrequencySteps - 1;

                // Rounds up when the next multiple of the step count is close enough. Example: top
                // 57 with 10 steps gives 10 − 7 = 3 ≤ 57 / 10 = 5, so the top becomes 60 with 10
                // steps of 6.
                if (mFrequencySteps - mFrequencyTop % mFrequencySteps <= mFrequencyTop / mFrequencySteps)
                {
                    // frequencyTop is around next multiple of mFrequencySteps (tolerance is value / steps) -> fit axis to multiple and add missing values
                    mFrequencyTop += mFrequencySteps - mFrequencyTop % mFrequencySteps;
                }
                else
                {
                    // frequencyTop is not near mFrequencySteps --> search for next better steps count. Expand bounds outwards by checking which bound has the smaller "distance".
                    for (; mFrequencyTop % multipleUpper > 0 && mFrequencyTop % multipleLower > 0; multipleLower--, multipleUpper++)     // breaks when upper bound has less "distance", if values are equal then lower bound is lower and will break on next check (priorizise neare point with higher bound)
                    {
                        // Tries step counts further and further from the start, upper first.
                        // Example: top 23 with 10 steps fails the check above (7 > 2). The 11/9
                        // pair fails, then 12 gives 12 − 11 = 1 ≤ 23 / 12 = 1, so there are 12
                        // steps and the top becomes 24.
                        if (multipleUpper - mFrequencyTop % multipleUpper <= mFrequencyTop / multipleUpper)
                        {
                            mFrequencySteps = multipleUpper;
                            mFrequencyTop += mFrequencySteps - mFrequencyTop % mFrequencySteps;
                            break;
                        }
                        else if (multipleLower - mFrequencyTop % multipleLower <= mFrequencyTop / multipleLower)
                        {
                            mFrequencySteps = multipleLower;
                            mFrequencyTop += mFrequencySteps - mFrequencyTop % mFrequencySteps;
                            break;
                        }
                    }
                    // fallback if no valid frequencySteps found yet
                    if (mFrequencyTop % mFrequencySteps > 0)
                    {
                        // Reached when the loop ended because a step count divides the top
                        // exactly. It stops at the latest when multipleLower is 1. Example: top 13
                        // with 10 steps finds no rounding until multipleUpper reaches 13, giving
                        // 13 steps of 1.
                        mFrequencySteps = mFrequencyTop % multipleUpper == 0 ? multipleUpper : multipleLower;
                    }
                }
            }

            // Each bin scales its bar height against this shared top.
            foreach (Bin b in mBins)
            {
                b.frequencyTop = mFrequencyTop;
            }
        }

        /// <summary>
        /// The bottom and right margins depend on the label for mMaxValue, and the left margin on
        /// the label for mFrequencyTop. Returns true when any margin changed.
        /// </summary>
        private bool CalculateMargins()
        {
            double prevLeft = mLeftMargin;
            double prevTop = mTopMargin;
            double prevRight = mRightMargin;
            double prevBottom = mBottomMargin;
            FormattedText formattedText = new FormattedText(PlotOperations.ConvertToString(mMaxValue), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
            mBottomMargin = 10 + (ShowLabels ? 12 : 0) + formattedText.Height;
            // The max label is centered on the right end of the x axis, so half its width must fit
            // in the right margin, with at least 10 units.
            mRightMargin = Math.Max(3 + formattedText.Width / 2, 10);
            formattedText = new FormattedText(mFrequencyTop.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
            // mFrequencyTop has the widest text of all y-axis labels, so the left margin fits each
            // of them.
            mLeftMargin = 7 + (ShowLabels ? 12 : 0) + formattedText.Width;
            mTopMargin = 10;
            return prevLeft != mLeftMargin || prevTop != mTopMargin || prevRight != mRightMargin || prevBottom != mBottomMargin;
        }

        private void DrawBins()
        {
            // Skips drawing until bins exist and the panel has produced a visual area with
            // positive size.
            if (mNbrOfBins > 0 && mBins.Count == mNbrOfBins && mVisualArea.Width > 0 && mVisualArea.Height > 0)
            {
                double visualBinWidth = mVisualArea.Width / mNbrOfBins;
                int i = 0;
                foreach (Bin c in mBins)
                {
                    // Leaves a gap of 2% of the bin width on each side. Example: a 50-unit bin
                    // draws a 48-unit bar starting 1 unit in.
                    double renderOffset = visualBinWidth * 0.02;
                    if (visualBinWidth <= 2.0 * renderOffset)
                    {
                        renderOffset = 0;   // no visible gap
                    }
                    // boundRect is kept on the bin for its own drawing and for placing the
                    // tooltip.
                    c.boundRect = new Rect(mVisualArea.Left + i * visualBinWidth + renderOffset, mVisualArea.Top, visualBinWidth - renderOffset * 2, mVisualArea.Height);
                    c.DrawNormal();
                    i++;
                }
            }
        }

        /// <summary>
        /// Labels the tick indices left..right by bisection. The middle tick is labeled only if its
        /// text, padded by 3 units, fits strictly between leftX and rightX. Each half is then
        /// searched with the middle label's edges as its new bounds, and recursion stops once the
        /// range is empty.
        /// </summary>
        private void DrawAxisLabels(DrawingContext context, double realBinWidth, double visualBinWidth, double leftX, double rightX, int left, int right)
        {
            int mid = left + (right - left) / 2;
            if (mid >= left && mid <= right)
            {
                FormattedText formattedText = new FormattedText(PlotOperations.ConvertToString(mMinValue + mid * realBinWidth), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                double x = mVisualArea.Left + mid * visualBinWidth - formattedText.Width / 2;
                if (x - 3 > leftX && x + formattedText.Width + 3 < rightX)
                {
                    context.DrawText(formattedText, new Point(x, mVisualArea.Bottom + 7));
                }
                // The bounds narrow to this label's position even if it was not drawn, so
                // neighbors keep clear of where it would have been.
                DrawAxisLabels(context, realBinWidth, visualBinWidth, leftX, x, left, mid - 1);
                DrawAxisLabels(context, realBinWidth, visualBinWidth, x + formattedText.Width, rightX, mid + 1, right);
            }
        }

        private void DrawAxes()
        {
            // Both divisors are at least 1 here, as set by CalculateNbrOfBins and CreateBins.
            double realBinWidth = (mMaxValue - mMinValue) / mNbrOfBins;
            double visualBinWidth = mVisualArea.Width / mNbrOfBins;
            double visualStepHeight = mVisualArea.Height / mFrequencySteps;
            double realStepHeight = (double)mFrequencyTop / mFrequencySteps;
            FormattedText formattedText;
            using (DrawingContext context = mXAxisVisual.RenderOpen())
            {
                // Drawn one unit below the plot area so the line does not cover the bottom edge of
                // the bars.
                context.DrawLine(blackPen, new Point(mVisualArea.Left, mVisualArea.Bottom + 1), new Point(mVisualArea.Right, mVisualArea.Bottom + 1));
                // ticks
                for (int i = 0; i < mNbrOfBins + 1; i++)
                {
                    // One tick at each of the mNbrOfBins + 1 bin boundaries.
                    context.DrawLine(blackPen, new Point(mVisualArea.Left + i * visualBinWidth, mVisualArea.Bottom), new Point(mVisualArea.Left + i * visualBinWidth, mVisualArea.Bottom + 4));
                }

                // axis start labels
                formattedText = new FormattedText(PlotOperations.ConvertToString(mMinValue), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                // The min label is centered under the left end; its right half becomes the left
                // bound for the middle labels, and the max label's left half bounds them on the
                // right.
                context.DrawText(formattedText, new Point(mVisualArea.Left - formattedText.Width / 2, mVisualArea.Bottom + 7));
                double lowerLabelBound = mVisualArea.Left + formattedText.Width / 2;
                formattedText = new FormattedText(PlotOperations.ConvertToString(mMaxValue), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                context.DrawText(formattedText, new Point(mVisualArea.Right - formattedText.Width / 2, mVisualArea.Bottom + 7));
                double upperLabelBound = mVisualArea.Right - formattedText.Width / 2;

                // axis middle labels
                DrawAxisLabels(context, realBinWidth, visualBinWidth, lowerLabelBound, upperLabelBound, 1, mNbrOfBins - 1);

                // name
                if (ShowLabels)
                {
                    // Feature name and unit, centered below the labels; it is left out if it is
                    // wider than the plot area.
                    formattedText = new FormattedText(CellFeatures.NameAndUnit(mFeature), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 12, Brushes.Black);
                    if (mVisualArea.Width >= formattedText.Width)
                    {
                        Point p = new Point(mVisualArea.Left + (mVisualArea.Width - formattedText.Width) / 2, mVisualArea.Bottom + 20);
                        context.DrawText(formattedText, p);
                    }
                }

                // grid
                if (ShowGrid)
                {
                    // On the x axis the grid adds only a vertical line at the right edge, closing
                    // the frame.
                    Pen gridPen = new Pen(Brushes.Black, 0.5);
                    gridPen.DashStyle = DashStyles.DashDot;
                    context.DrawLine(gridPen, new Point(mVisualArea.Right, mVisualArea.Top), new Point(mVisualArea.Right, mVisualArea.Bottom));
                }
            }

            using (DrawingContext context = mYAxisVisual.RenderOpen())
            {
                // The y axis sits one unit left of the plot area, mirroring the x axis offset.
                context.DrawLine(blackPen, new Point(mVisualArea.Left - 1, mVisualArea.Bottom), new Point(mVisualArea.Left - 1, mVisualArea.Top));
                //ticks
                for (int i = 0; i < mFrequencySteps + 1; i++)
                {
                    double visualStepPosition = mVisualArea.Bottom - i * visualStepHeight;

                    context.DrawLine(blackPen, new Point(mVisualArea.Left - 4, visualStepPosition), new Point(mVisualArea.Left, visualStepPosition));
                    // mFrequencyTop is a multiple of mFrequencySteps, so each label is a whole
                    // count. Example: top 24 with 12 steps gives 0, 2, …, 24.
                    formattedText = new FormattedText(((int)(i * realStepHeight)).ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.Black);
                    context.DrawText(formattedText, new Point(mVisualArea.Left - 5 - formattedText.Width, visualStepPosition - 6));

                    // grid
                    if (ShowGrid && i > 0)
                    {
                        Pen gridPen = new Pen(Brushes.Black, 0.5);
                        gridPen.DashStyle = DashStyles.DashDot;
                        context.DrawLine(gridPen, new Point(mVisualArea.Left, visualStepPosition), new Point(mVisualArea.Right, visualStepPosition));
                    }
                }

                // name
                if (ShowLabels)
                {
                    formattedText = new FormattedText("Cell count", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 12, Brushes.Black);
                    // After rotation the text runs vertically, so its width must fit in the plot
                    // height.
                    if (mVisualArea.Height >= formattedText.Width)
                    {
                        // Rotating by 270° about p makes the text read upward from p. Placing p
                        // half the text width below the vertical middle centers the text.
                        Point p = new Point(0, mVisualArea.Top + (mVisualArea.Height + formattedText.Width) / 2);
                        Geometry textGeometry = formattedText.BuildGeometry(p);
                        textGeometry.Transform = new RotateTransform(270, p.X, p.Y);
                        context.DrawGeometry(Brushes.Black, null, textGeometry);
                    }
                }
            }
        }

        private void CalculateVisualSize()
        {
            // Leaves the previous area unchanged when the margins don't fit, so drawing uses the
            // last usable size.
            if (mPanel.ActualWidth > mLeftMargin + mRightMargin && mPanel.ActualHeight > mTopMargin + mBottomMargin)
            {
                mVisualArea = new Rect(mLeftMargin, mTopMargin, mPanel.ActualWidth - mLeftMargin - mRightMargin, mPanel.ActualHeight - mTopMargin - mBottomMargin);
            }
        }

        /// <summary>
        /// Needs mHighlightedBin to be set first; the tooltip's content is the Bin object itself.
        /// </summary>
        private void ShowHighlight()
        {
            mHighlightedBin.DrawHighlighted();
            mTooltip.Content = mHighlightedBin;
            mTooltip.PlacementRectangle = mHighlightedBin.boundRect;
            mTooltip.IsOpen = true;
        }

        private void CancelHighlight()
        {
            if (mHighlightedBin != null)
            {
                mHighlightedBin.DrawNormal();
                mHighlightedBin = null;
            }
            // The tooltip is closed even when no bin was highlighted.
            mTooltip.IsOpen = false;
        }

        /// <summary>
        /// Orders colors by packed RGB so that each bar stacks its color segments in the same
        /// order.
        /// </summary>
        private class ColorComparer : IComparer<Color>
        {
            public int Compare(Color c1, Color c2)
            {
                // Alpha is ignored, so colors differing only in alpha count as the same key. The
                // values fit in 24 bits, so the subtraction cannot overflow.
                int v1 = c1.R << 16 | c1.G << 8 | c1.B;
                int v2 = c2.R << 16 | c2.G << 8 | c2.B;
                return v1 - v2;
            }
        }

        /// <summary>
        /// One histogram bar, drawn as its own visual so mPanel can hit-test it. Low/High are its
        /// value range, and frequencyTop and boundRect must be set before drawing.
        /// </summary>
        private class Bin : DrawingVisual
        {
            public int frequencyTop;
            public Rect boundRect;

            public double Low { get; set; }

            public double High { get; set; }

            public int Frequency { get; set; }

            public void DrawNormal()
            {
                Draw(blackPen);
            }

            public void DrawHighlighted()
            {
                Draw(blackPenThick);
            }

            private void Draw(Pen outerPen)
            {
                // Example: frequency 3, top 12, height 200 gives a 50-unit bar.
                double visualHeight = ((double)Frequency / frequencyTop) * boundRect.Height;
                // Non-empty bins get at least 4 units so they remain visible and hoverable. Empty
                // bins draw nothing.
                if (Frequency > 0 && visualHeight < 4)
                {
                    visualHeight = 4;
                }
                if (visualHeight > 0)
                {
                    using (DrawingContext context = RenderOpen())
                    {
                        double heightOffset = 0;
                        foreach (Color color in colors.Keys)
                        {
                            // Each color's share of the bar height, stacked upward from the
                            // bottom. Example: one red and two blue cells in a 50-unit bar give
                            // 16.7 and 33.3 units.
                            double colorVisHeight = (double)colors[color] / Frequency * visualHeight;
                            context.DrawRectangle(new SolidColorBrush(color), null, new Rect(boundRect.Left, boundRect.Bottom - colorVisHeight - heightOffset, boundRect.Width, colorVisHeight));
                            heightOffset += colorVisHeight;
                        }
                        // The outline goes around the whole bar after the segments, so it is drawn
                        // on top of them.
                        context.DrawRectangle(null, outerPen, new Rect(boundRect.Left, boundRect.Bottom - visualHeight, boundRect.Width, visualHeight));
                    }
                }
            }

            /// <summary>
            /// Count of cells per color in this bin, ordered by ColorComparer.
            /// </summary>
            public SortedDictionary<Color, int> colors = new SortedDictionary<Color, int>(new ColorComparer());
        }

        /// <summary>
        /// A resize changes only the layout; the bins keep their contents and are just redrawn.
        /// </summary>
        private void this_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateMargins();
            CalculateVisualSize();
            DrawAxes();
            DrawBins();
        }

        private void mPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            CancelHighlight();
        }

        private void mPanel_MouseMove(object sender, MouseEventArgs e)
        {
            // Marks the event handled so it does not bubble further up the tree.
            e.Handled = true;
            Point p = e.GetPosition(mPanel);
            DrawingVisual v = mPanel.GetVisual(p);
            // Anything other than a bin, such as an axis visual or empty space, removes the
            // highlight.
            if (v is Bin)
            {
                Bin c = v as Bin;
                // Re-highlights only when the hovered bin changes, which avoids redrawing and
                // reopening the tooltip on every mouse move.
                if (c != mHighlightedBin)
                {
                    CancelHighlight();
                    mHighlightedBin = c;
                    ShowHighlight();
                }
            }
            else
            {
                CancelHighlight();
            }
        }
    }
}
